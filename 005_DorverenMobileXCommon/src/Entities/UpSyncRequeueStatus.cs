namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Deleted is the last member, after MarkForDelete.
    /// </summary>
    public enum UpSyncRequeueStatus
    {
        ErrorPending,
        Deactivated,
        Requeue,
        MarkForDelete,
        Deleted,
        Done,
        None
    }
}
