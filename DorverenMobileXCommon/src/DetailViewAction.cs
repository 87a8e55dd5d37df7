/*
 * Tells a detail view whether it adds a new item or edits one.
 */
namespace Dorveren.MobileX.Common
{
    public enum DetailViewAction
    {
        Add,
        Edit
    }
}
