/*
 * The class is XML-serialized as MFS_Document_v2. It routes document download requests and upload
 * sends through DocumentBde's generic helpers, passing itself as the type argument and the same
 * name as the identifier.
 */
namespace Dorveren.MobileX.Common.Sync
{
    using Dorveren.MobileX.Common.Entities;
    using Dorveren.MobileX.Common.LnConnection;
    using System.Xml.Serialization;
    
    
    [XmlType("MFS_Document_v2")]
    public class DocumentBdeV2 : DocumentBde
    {

        /// <summary>
        /// Matches the XmlType name and is passed to both requests this class makes.
        /// </summary>
        private const string DOCUMENT_BDE_V2 = "MFS_Document_v2";

        public static LnBdeResponseData<DocumentBdeV2> RequestDocumentDownloadData(DocumentDownSyncQueue queueEntry)
        {
            return DocumentBde.DoRequestDocumentDownloadData<DocumentBdeV2>(queueEntry, DOCUMENT_BDE_V2);
        }

        public static LnBdeResponseData<DocumentBdeV2> SendDocumentUploadData(DocumentUpSyncQueue queueEntry, string remoteFilename)
        {
            return DocumentBde.DoSendDocumentUploadData<DocumentBdeV2>(queueEntry, remoteFilename, DOCUMENT_BDE_V2);
        }
    }
}
