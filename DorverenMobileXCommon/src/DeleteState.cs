/*
 * State of a delete request; Deleted is zero and so the default.
 */
namespace Dorveren.MobileX.Common
{
    public enum DeleteState
    {
        Deleted,
        NotDeleted,
        NothingToDelete,
        ToDelete
    }
}
