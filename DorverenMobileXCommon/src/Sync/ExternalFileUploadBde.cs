/*
 * Models the XML-serialized ExternalFileUpload BDE: an upload-allowed flag string, the filename
 * and, mapped from the Tempfile element, the remote filename.
 */
using System.Xml.Serialization;
using Dorveren.LN.WebClient.Bde;

namespace Dorveren.MobileX.Common.Sync
{
    [XmlType("ExternalFileUpload")]
    public class ExternalFileUploadBde : AbstractBDEModel
    {
        private const string EXTERNAL_FILE_UPLOAD_BDE = "ExternalFileUpload";

        public string IsFileUploadAllowed { get; set; }
        public string Filename { get; set; }
        [XmlElement("Tempfile")]
        public string RemoteFilename { get; set; }
    }
}
