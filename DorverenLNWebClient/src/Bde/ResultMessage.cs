/*
 * Result-typed BaseMessage, which BDEResponseData holds as ErrorResult.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
	[XmlType("Result")]
	public class ResultMessage : BaseMessage {
	}
}
