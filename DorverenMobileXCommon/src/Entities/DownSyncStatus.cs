/*
 * Stages of down-sync handling; Undetermined, value zero, is the default.
 */
namespace Dorveren.MobileX.Common.Entities
{
    public enum DownSyncStatus
    {
        Undetermined,
        ToDownSync,
        DownSynced,
        Parsed,
        SkippedDueToFullDataDownload
    }
}
