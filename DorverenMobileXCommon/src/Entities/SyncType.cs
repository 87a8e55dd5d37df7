/*
 * Kind of change a sync entry carries; Undetermined is the zero default.
 */
namespace Dorveren.MobileX.Common.Entities
{
    public enum SyncType
    {
        Undetermined,
        Update,
        Create,
        Delete
    }
}
