/*
 * Holds the request settings serialized as the ControlArea element: iterator and size limits, an
 * optional filter, an attribute selection, a processing scope and further string options.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
    [XmlType("ControlArea")]
    public class ControlArea{
        /// <summary>
        /// DefaultValue makes XmlSerializer omit a member equal to its default, so zero limits and
        /// a false LocalTime are not written.
        /// </summary>
        [XmlElement("iteratorID"), DefaultValue(0)]
        public int IteratorId { get; set; }

        [XmlElement("iteratorFetchSize"), DefaultValue(0)]
        public int IteratorFetchSize { get; set; }

        [XmlElement("maxNumberOfObjects" ), DefaultValue(0)]
        public int MaxNumberOfObjects { get; set; }

        [XmlAttribute("LocalTime"), DefaultValue(false)]
        public bool LocalTime { get; set; }

        public Filter Filter { get; set; }

        [XmlArray("Selection"), XmlArrayItem("selectionAttribute")]
        public List<string> SelectionAttributes { get; set; }

        [XmlElement("processingScope"), DefaultValue(ProcessingScope.EMPTY)]
        public ProcessingScope ProcessingScope { get; set; }

        [XmlElement("mobileId")]
        public string MobileId { get; set; }

        /// <summary>
        /// The declared default is -1 while a new instance holds 0, so Locn is written unless it is
        /// set to -1.
        /// </summary>
        [XmlElement("mobileLocn"), DefaultValue(-1)]
        public int Locn { get; set; }

        [XmlElement("paging")]
        public string Paging { get; set; }
    }
}
