/*
 * Holds one business object type from the document settings with its upload and download switches,
 * which are serialized as UploadEnabled and DownloadEnabled.
 */
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Sync
{
    public class DocumentDmsBusinessObjectType : Model
    {
        public string BusinessObjectType
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [XmlElement("UploadEnabled")]
        public bool CanUpload
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        [XmlElement("DownloadEnabled")]
        public bool CanDownload
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }
    }
}
