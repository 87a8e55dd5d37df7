namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Undetermined is the default value. The CancelledByNewSync members each mark a sync part
    /// stopped by a new sync. The order counts: statuses from ConnectionError on are errors, and
    /// the down and up synchronizing statuses are in progress, before Success.
    /// </summary>
    public enum SyncServiceStatus
    {
        Undetermined,
        NoSyncData,
        Started,
        CleanDatabase,
        PartiallyCleanDatabase,
        DatabaseCleaned,
        InProgress,
        DownSynchronizing,
        UpSynchronizing,
        Success,
        FailedToDownloadMetaData,
        FinalizeStarted,
        CancelledByUser,
        ImageSyncCancelledByNewSync,
        DocumentMetaDataSyncCancelledByNewSync,
        DocumentSyncCancelledByNewSync,
        ConnectionError,
        NoConnection,
        ConnectionLost,
        LogicalError,
        LogicalConnectionError,
        DeviceNotRegistrated,
        SystemError,
        Error,
        Inactive,
        Error_Ign_Now,
        Error_Ign_Later,
        Rejected
    }
}
