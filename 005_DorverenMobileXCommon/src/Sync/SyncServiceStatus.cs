namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Undetermined is the default value. The CancelledByNewSync members each mark a sync part
    /// stopped by a new sync.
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
        Success,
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
        DownSynchronizing,
        UpSynchronizing,
        Error,
        Inactive,
        Error_Ign_Now,
        Error_Ign_Later
    }
}
