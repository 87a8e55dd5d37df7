namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Has only one member.
    /// </summary>
    public enum UpSyncProcessingFlag
    {
        PredecessorDependent,
        None
    }
}
