/*
 * XML-serialized description of a stored file or document, with element names set by attributes;
 * the file size is held as a nullable int and exchanged through a string element.
 */
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Sync
{
    public class UniqueIdent
    {
        [XmlElementAttribute("pid")]
        public string Pid { get; set; }

        [XmlElementAttribute("fileID")]
        public string FileId { get; set; }

        [XmlElementAttribute("documentType")]
        public string DocumentType { get; set; }

        [XmlElementAttribute("filename")]
        public string FileName { get; set; }

        [XmlIgnore]
        public int? FileSize { get; set; }

        /// <summary>
        /// Empty or missing text gives a null size, and the getter writes an empty string for null.
        /// Text that does not parse as an int becomes 0, because TryParse sets its output to 0 on
        /// failure and its return value is not used.
        /// </summary>
        [XmlElement(ElementName = "filesize")]
        public string FileSizeString
        {
            get { return FileSize.ToString(); }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    FileSize = null;
                    return;
                }

                int filesize;
                int.TryParse(value, out filesize);
                FileSize = filesize;
            }
        }

        [XmlElementAttribute("mimetype")]
        public string MimeType { get; set; }

        [XmlElementAttribute("creationdate")]
        public string CreationDate { get; set; }

        [XmlElementAttribute("modificationdate")]
        public string LastModificationDate { get; set; }

        [XmlElement(ElementName = "dms")]
        public string Dms { get; set; }

    }
}
