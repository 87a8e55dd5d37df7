namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Deleted comes after MarkForDelete.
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
