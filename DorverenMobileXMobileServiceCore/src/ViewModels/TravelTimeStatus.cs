/*
 * Travel time states, implicitly numbered 0 to 2, so an unset TravelTimeStatus reads as
 * Unconfirmed.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public enum TravelTimeStatus { Unconfirmed, Traveling, Confirmed }
}
