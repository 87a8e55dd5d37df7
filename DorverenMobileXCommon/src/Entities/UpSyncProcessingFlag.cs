/*
 * Declares two flags; PredecessorDependent comes first, so it is the default.
 */
namespace Dorveren.MobileX.Common.Entities
{
    public enum UpSyncProcessingFlag
    {
        PredecessorDependent,
        None
    }
}
