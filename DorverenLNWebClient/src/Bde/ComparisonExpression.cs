/*
 * Represents a single filter comparison, serialized as an operator, attributeName elements and an
 * instanceValue or emptyValue. AttributeName1 and AttributeName2 read and write the first two
 * slots of AttributeNames. The internal constructor leaves creation to the BDEExpression
 * factories.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
    public class ComparisonExpression : BDEExpression{
        internal ComparisonExpression() { }

        [XmlElement("comparisonOperator")]
        public ComparisonOperator Operator { get; set; }

        [XmlElement("attributeName")]
        public List<string> AttributeNames { get; set; }

        [XmlIgnore]
        public string AttributeName1 {
            get {
                if (AttributeNames != null && AttributeNames.Count > 0)
                    return AttributeNames[0];
                return null;
            }

            set {
                InitAttributeNames(1);
                AttributeNames[0] = value;
            }
        }

        [XmlIgnore]
        public string AttributeName2 {
            get {
                if (AttributeNames != null && AttributeNames.Count > 1)
                    return AttributeNames[1];
                return null;
            }

            set {
                InitAttributeNames(2);
                AttributeNames[1] = value;
            }
        }

        /// <summary>
        /// Pads the list with empty strings so the setter's index exists. Setting only
        /// AttributeName2 therefore gives ["", "b"].
        /// </summary>
        private void InitAttributeNames(int minCount){
            if (AttributeNames == null)
                AttributeNames = new List<string>();

            while (AttributeNames.Count < minCount)
                AttributeNames.Add("");
        }

        [XmlElement("instanceValue")]
        public string InstanceValue { get; set; }

        [XmlElement("emptyValue")]
        public EmptyValue EmptyValue { get; set; }
    }
}
