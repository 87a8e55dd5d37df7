/*
 * Declares the contract for an object that reports the device's geographic location.
 */
namespace Dorveren.MobileX.Common.Droid
{
    public interface ILocationProvider
    {
        GeoLocationResult GetGeoLocation();
    }
}
