/*
 * Names 23 update actions, numbered 0 to 22 in listed order, so reordering changes each later
 * value.
 */
namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// ChangeValue is the default value.
    /// </summary>
    public enum UpdateAction
    {
        ChangeValue,
        Confirm,
        /// <summary>
        /// None is 2, so an unset field is ChangeValue, not None.
        /// </summary>
        None,
        New,
        Change,
        ChangeRequest,
        Complete,
        Confirmation,
        CreatePlaceHolders,
        Delete,
        Deleted,
        ForcedChange,
        FullOnLine,
        FullOnLineWithDeleteAndMove,
        GeneratePlaceholder,
        Increment,
        Insert,
        NotSpecified,
        Pick,
        Unchanged,
        Update,
        UpdateOnlyDirty,
        UpdatedRecord
    }
}
