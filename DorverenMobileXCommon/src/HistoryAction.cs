/*
 * Kind of change recorded in a history row; Unknown is zero.
 */
namespace Dorveren.MobileX.Common
{
    public enum HistoryAction
    {
        Unknown,
        New,
        Update,
        Delete,
        NoLongerRead
    }
}
