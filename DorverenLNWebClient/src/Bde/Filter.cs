/*
 * Wraps one root expression, whose element name follows its runtime type.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
	[XmlType("Filter")]
	public class Filter	{
		[XmlElement("ComparisonExpression", typeof(ComparisonExpression))]
		[XmlElement("LogicalExpression",  typeof(LogicalExpression))]
		public BDEExpression Expression { get; set; }
	}
}
