/*
 * Whether a check never warns, warns, blocks, or uses the default.
 */
namespace Dorveren.MobileX.Common.Lib
{
    public enum WarningSetting
    {
        Never, 
        Warn, 
        Block,
        Default
    }
}
