/*
 * Message-typed BaseMessage that adds no members of its own.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
	[XmlType("Message")]
	public class Message : BaseMessage	{
	}
}
