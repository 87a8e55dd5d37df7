/*
 * Marker type; when present, it writes an empty emptyValue element.
 */
namespace Dorveren.LN.WebClient.Bde {
	public class EmptyValue {
    }
}
