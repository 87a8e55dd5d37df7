/*
 * Collects a response's Message elements into one list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
    [XmlType("InformationArea")]
    public class InformationArea {
        [XmlElement("Message")]
        public List<Message> Messages { get; set; }
        
    }
}
