/*
 * Selects one of three database kinds: Common, Preferences or AppSpecific.
 */
namespace Dorveren.MobileX.Common
{
    public enum DatabaseType {
        Common,
        Preferences,
        AppSpecific
    }
}
