/*
 * Environment contextual menu choices, implicitly numbered 0 to 2, so ConnectionSettings is the
 * default.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public enum EnvironmentContextualMenuItemValue { ConnectionSettings, RestartWithThisEnvironment, Delete }
}
