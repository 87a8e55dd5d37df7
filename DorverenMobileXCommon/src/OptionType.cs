/*
 * Which option was chosen: Ok, Cancel or Other.
 */
namespace Dorveren.MobileX.Common
{
    public enum OptionType
    {
        Ok,
        Cancel,
        Other
    }
}
