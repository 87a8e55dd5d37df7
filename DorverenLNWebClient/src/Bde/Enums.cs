/*
 * Message severities and processing scopes for XML exchange; the XmlEnum attributes give each
 * marked member the text it is read and written as, in place of its C# name.
 */
namespace Dorveren.LN.WebClient.Bde
{
	/*BEGIN-NO-DOC*/
	public enum MessageType
	{
		[System.Xml.Serialization.XmlEnumAttribute("Error")]
		ERROR,
		[System.Xml.Serialization.XmlEnumAttribute("Warning")]
		WARNING,
		[System.Xml.Serialization.XmlEnumAttribute("Information")]
		INFO
	}
	public enum ProcessingScope
	{
		/// <summary>
		/// EMPTY is the default value and has no attribute, so it serializes under its own name.
		/// </summary>
		EMPTY,
		[System.Xml.Serialization.XmlEnumAttribute("request")]
		REQUEST,
		[System.Xml.Serialization.XmlEnumAttribute("business_entity")]
		BUSINESS_ENTITY,
		[System.Xml.Serialization.XmlEnumAttribute("business_entity_component")]
		BUSINESS_ENTITY_COMPONENT,
		[System.Xml.Serialization.XmlEnumAttribute("not_applicable")]
		NOT_APPLICABLE
	}
	/*END-NO-DOC*/
}
