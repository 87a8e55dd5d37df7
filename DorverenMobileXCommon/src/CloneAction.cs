/*
 * Names seven modes for cloning; Regular is zero and so the default.
 */
namespace Dorveren.MobileX.Common
{
    public enum CloneAction
    {
        Regular,
        RegularNullified,
        OnlyLogicalKeyValues,
        UseOriginalValues,
        OnlyDirty,
        Update,
        RegularWithDirtyInfo
    }
}
