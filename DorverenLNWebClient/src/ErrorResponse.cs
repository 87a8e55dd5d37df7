/*
 * Carries an error reply deserialized from XML; XmlType names the type error, and each property
 * maps to one child element.
 */
namespace Dorveren.LN.WebClient
{
	using System.Xml.Serialization;

	[XmlTypeAttribute("error")]
	public class ErrorResponse 
	{
		[XmlElementAttribute("message")]
		public string Message { get; set; }

		[XmlElementAttribute("info")]
		public string Info { get; set; }

		[XmlElementAttribute("stacktrace")]
		public string Stacktrace { get; set; }

		[XmlElementAttribute("disconnected")]
		public bool Disconnected { get; set; }		
	}
}
