/*
 * Holds a connect reply read with XmlSerializer, each property bound to one named XML element;
 * company, firstdayofweek and timeout must parse as integers.
 */
namespace Dorveren.LN.WebClient
{
	using System.Xml.Serialization;

	public class ConnectResponse
	{		
		[XmlElementAttribute("company")]
		public int Company { get; set; }

		[XmlElementAttribute("companydesc")]
		public string Companydesc { get; set; }

		[XmlElementAttribute("currentpack")]
		public string Currentpack { get; set; }

		[XmlElementAttribute("firstdayofweek")]
		public int Firstdayofweek { get; set; }

		[XmlElementAttribute("lnuser")]
		public string Lnuser { get; set; }

		/// <summary>
		/// The XML element is userdesc, though the property name differs.
		/// </summary>
		[XmlElementAttribute("userdesc")]
		public string LnuserDescription { get; set; }

		[XmlElementAttribute("timeout")]
		public int Timeout { get; set; }

		[XmlElementAttribute("backendid")]
		public string BackendId { get; set; }				
	}
}
