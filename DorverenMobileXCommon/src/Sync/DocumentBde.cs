/*
 * Builds a request for moving one queued document to or from the LN side and runs it synchronously
 * over the shared web connection. The public entry points copy the business object keys and file
 * name from a down-sync or up-sync queue entry into a new model. They wrap it in a request tagged
 * with the data type name and call the remote method "DownloadFile" or "UploadFile". The generic
 * protected helpers let a derived model type reuse the same flow under its own data type name.
 */
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Lib;
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Sync
{
    [XmlType("MFS_Document")]
    public class DocumentBde : AbstractBDEModel
    {
        private const string DOCUMENT_BDE = "MFS_Document";

        public string BusinessObjectType { get; set; }

        public string BusinessObject { get; set; }

        /// <summary>
        /// Serialized as "BusinessObjectLine", so the XML name differs from the property name; the
        /// other renamed properties below work the same way.
        /// </summary>
        [XmlElement("BusinessObjectLine")]
        public string BusinessObjectLineReference { get; set; }

        [XmlElement("BusinessObjectDetail")]
        public string BusinessObjectDetailReference { get; set; }

        public string Filename { get; set; }

        [XmlElement("fileID")]
        public string FileId { get; set; }

        [XmlElement("uniqueIdent")]
        public UniqueIdent UniqueIdent { get; set; }

        /// <summary>
        /// Carries the remote file name in the "Tempfile" element; only the upload path sets it.
        /// </summary>
        [XmlElement("Tempfile")]
        public string RemoteFilename { get; set; }

        public string LastModificationDate { get; set; }

        public static LnBdeResponseData<DocumentBde> RequestDocumentDownloadData(DocumentDownSyncQueue queueEntry)
        {
            return DoRequestDocumentDownloadData<DocumentBde>(queueEntry, DOCUMENT_BDE);
        }

        public static LnBdeResponseData<DocumentBde> SendDocumentUploadData(DocumentUpSyncQueue queueEntry, string remoteFilename)
        {
            return DoSendDocumentUploadData<DocumentBde>(queueEntry, remoteFilename, DOCUMENT_BDE);
        }

        /// <summary>
        /// Download requests identify the file by FileId as well as the business object keys, and
        /// leave RemoteFilename unset.
        /// </summary>
        protected static LnBdeResponseData<T> DoRequestDocumentDownloadData<T>(DocumentDownSyncQueue queueEntry, string dataType) where T : DocumentBde, new()
        {
            var queryData = new BDERequestData<T>(dataType);
            queryData.BdeModel = new T()
            {
                BusinessObjectType = queueEntry.BusinessObjectType,
                BusinessObject = queueEntry.BusinessObject,
                BusinessObjectLineReference = queueEntry.BusinessObjectLineReference,
                BusinessObjectDetailReference = queueEntry.BusinessObjectDetailReference,
                Filename = queueEntry.Filename,
                FileId = queueEntry.FileId,
            };

            // Blocking on Result makes the caller wait until the remote call finishes, and a
            // failure inside the task surfaces wrapped in an AggregateException.
            return CommonAppCore.LnWebConnection.ExecuteMethodAsync(queryData, "DownloadFile").Result;
        }

        protected static LnBdeResponseData<T> DoSendDocumentUploadData<T>(DocumentUpSyncQueue queueEntry, string remoteFilename, string dataType) where T : DocumentBde, new()
        {
            var queryData = new BDERequestData<T>(dataType);
            queryData.BdeModel = new T()
            {
                BusinessObjectType = queueEntry.BusinessObjectType,
                BusinessObject = queueEntry.BusinessObject,
                BusinessObjectLineReference = queueEntry.BusinessObjectLineReference,
                BusinessObjectDetailReference = queueEntry.BusinessObjectDetailReference,
                Filename = queueEntry.Filename,
                RemoteFilename = remoteFilename,
            };

            return CommonAppCore.LnWebConnection.ExecuteMethodAsync(queryData, "UploadFile").Result;
        }
    }
}
