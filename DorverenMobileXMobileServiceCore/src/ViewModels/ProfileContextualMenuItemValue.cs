/*
 * Profile contextual menu choices, implicitly numbered 0 to 2, so ChangeActiveEnvironment is the
 * default.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public enum ProfileContextualMenuItemValue { ChangeActiveEnvironment, ChangePassword, Delete }
}
