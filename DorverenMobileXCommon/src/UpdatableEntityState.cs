/*
 * Sync state of an editable entity; Synced is the zero default.
 */
namespace Dorveren.MobileX.Common
{
    public enum UpdatableEntityState
    {
        Synced,
        New,
        Edited,
        Deleted
    }
}
