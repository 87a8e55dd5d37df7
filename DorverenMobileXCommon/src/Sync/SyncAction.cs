/*
 * Requested sync kind; Undetermined is zero and distinct from None.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public enum SyncAction
    {
        Undetermined,
        None,
        UpSync,
        DownSync,
        UpAndDownSync,
        DownSyncBasedOnDownSyncQueue,
        Parse
    }
}
