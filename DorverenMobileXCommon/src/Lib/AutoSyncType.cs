/*
 * Manual sync, auto sync, or auto sync after the next start-up.
 */
namespace Dorveren.MobileX.Common.Lib
{
    public enum AutoSyncType
    {
        ManualSync,
        AutoSync,
        AutoSyncAfterNextStartUp
    }
}
