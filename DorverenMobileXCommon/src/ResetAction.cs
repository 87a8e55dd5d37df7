/*
 * Whether a reset restores property values or original values.
 */
namespace Dorveren.MobileX.Common
{
    public enum ResetAction
    {
        ToPropertyValues,
        ToOriginalValues
    }
}
