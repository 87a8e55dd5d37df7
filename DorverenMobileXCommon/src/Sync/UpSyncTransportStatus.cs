/*
 * Transport stages of an up-sync entry, from Waiting through Queued and Sent to an outcome.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public enum UpSyncTransportStatus
    {
        Waiting,
        Queued,
        Sent,
        Success,
        Ignore,
        Error
    }
}
