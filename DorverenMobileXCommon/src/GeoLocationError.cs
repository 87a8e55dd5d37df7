/*
 * Reason a geolocation lookup failed; NA is the zero default.
 */
namespace Dorveren.MobileX.Common
{
	public enum GeoLocationError {
		NA,
		NotEstablished,
		DisabledUnsupported
	}
}
