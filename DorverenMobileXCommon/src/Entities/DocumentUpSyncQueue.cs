using Dorveren.MobileX.Common.Interfaces;
using SQLite;
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Represents the DocumentUpSyncQueue table
    /// </summary>
    public class DocumentUpSyncQueue : Entity
    {
        /// <summary>
        /// The list of possible actions on the file
        /// </summary>
        public enum DocumentAction
        {
            /// <summary>
            /// Undefined
            /// </summary>
            Undetermined,

            /// <summary>
            /// Create/update file
            /// </summary>
            Update,

            /// <summary>
            /// Delete the file
            /// </summary>
            Delete
        }

        /// <summary>
        /// The list of possible statuses for file upload
        /// </summary>
        public enum DocumentStatus
        {
            /// <summary>
            /// Undefined
            /// </summary>
            Undetermined,

            /// <summary>
            /// Wait for end of data file download
            /// </summary>
            Wait,

            /// <summary>
            /// Still need to process it
            /// </summary>
            ToProcess,

            /// <summary>
            /// Processed
            /// </summary>
            Processed,

            /// <summary>
            /// Error
            /// </summary>
            Error
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DocumentUpSyncQueue()
        {
            // New uploads start as ToProcess, not Wait; the Wait status has to be set by the
            // caller.
            Action = DocumentAction.Update;
            Status = DocumentStatus.ToProcess;
        }

        /// <inheritdoc />
        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(40)]
        public string BusinessObjectType
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70)]
        public string BusinessObject
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70)]
        public string BusinessObjectLineReference
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70)]
        public string BusinessObjectDetailReference
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }
     

        /// <summary>
        /// The real filename of the created/updated file on the device. can be null if action is delete
        /// </summary>
        public string Filename
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// File name that will is provided when mobilex uploads the file. Can be null if action is delete
        /// </summary>
        public string LocalUniqueUploadFilename
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// File name that is provided when the SLI received the file. Can be null if action is delete
        /// </summary>
        public string RemoteUploadAreaFilename
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// String representation of the document action
        /// </summary>
        [Column("Action"), MaxLength(15)]
        public string ActionString
        {
            get { return GetValue<string>("Action"); }
            set { SetValue("Action", value); }
        }

        /// <summary>
        /// The part size of the file
        /// </summary>
        public int? FileSize
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The part uploaded of the file, can be null if usupported by SLI or if upload has not started yet
        /// </summary>
        public long? UploadedFileSize
        {
            get { return GetValue<long?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The document action described as an enum
        /// </summary>
        [Ignore]
        public DocumentAction Action
        {
            get { return GetEnum<DocumentAction>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// String representation of the file status
        /// </summary>
        [Column("Status"), MaxLength(15)]
        public string StatusString
        {
            // Unlike the download queue, no unique index covers these columns, so the same file
            // may be queued more than once.
            get { return GetValue<string>("Status"); }
            set { SetValue("Status", value); }
        }

        /// <summary>
        /// The file status described as an enum
        /// </summary>
        [Ignore]
        public DocumentStatus Status
        {
            get { return GetEnum<DocumentStatus>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// The LastModificationDate of the file, can be null if action is delete
        /// </summary>
        public DateTime? LastModificationDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Unique identifier of the file uploaded
        /// </summary>
        public Guid FileUUId
        {
            // A Guid that is never set stays Guid.Empty and is written that way.
            get { return GetValue<Guid>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The content as a file name containing the msxml request, json request, file or base64 serialized file
        /// </summary>
        [MaxLength(2000)]
        public string Data
        {
            // Holds a file name or the content itself, cut off at 2000 characters, so larger
            // content has to be passed by file name.
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Error code in DocumentUpSyncQueue
        /// </summary>
        [MaxLength(20)]
        public string ErrorCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Error text in DocumentUpSyncQueue
        /// </summary>
        [MaxLength(200)]
        public string ErrorText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Error details in DocumentUpSyncQueue
        /// </summary>
        [MaxLength(10000)]
        public string ErrorDetails
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Raw output of WebClientException
        /// </summary>
        [MaxLength(10000)]
        public string ErrorXml
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The server UTC time when this record was written.
        /// </summary>
        public DateTime? RecordDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Get the list of records to process
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <returns>The list of records to process</returns>
        public static List<DocumentUpSyncQueue> GetToProcessDocuments(IDataConnection connection)
        {
            // Rows in Error are returned with those in ToProcess, so failed uploads are tried
            // again on each pass; Wait rows are left out.
            string sql = string.Format(
                "SELECT * FROM DocumentUpSyncQueue " +
                "WHERE Status = ? OR Status = ? " +
                "ORDER BY BusinessObjectType, BusinessObject"
                );

            return connection.Query<DocumentUpSyncQueue>(
                sql,
                new object[] { 
                    Utils.EnumToLnString(DocumentStatus.ToProcess), 
                    Utils.EnumToLnString(DocumentStatus.Error) 
                });
        }

        /// <summary>
        /// Save the message number given by the SLI upload
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="status">The document status to save with remoteUploadAreaFileName</param>
        /// <param name="remoteUploadAreaFileName">The name of the file from the SLI upload manager</param>
        /// <returns>The Id of the inserted/updated record</returns>
        public int? SetDocumentUploadedInfo(IDataConnection connection, DocumentStatus status, string remoteUploadAreaFileName)
        {
            // The file name is set before SaveStatus, since that single Write stores both.
            RemoteUploadAreaFilename = remoteUploadAreaFileName;
            return SaveStatus(connection, status);
        }

        /// <summary>
        /// Save just the status to database, any other changes will be lost
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="status">The document status.</param>
        /// <returns>The Id of the inserted/updated record</returns>
        public int? SaveStatus(IDataConnection connection, DocumentStatus status)
        {
            // Write stores the whole object, so earlier changes made in memory are saved as well.
            Status = status;
            return Write(connection);
        }

        /// <summary>
        /// Writes the record into the database.
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <returns>The Id of the inserted/updated record</returns>
        public int? Write(IDataConnection connection)
        {
            RecordDate = DateTimeUtils.GetUtcNow();
            connection.WriteObject(this);

            return Id;
        }

        /// <summary>
        /// Delete the row associated with the provided primary key
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="idObject">The object containing the primary key used to delte it</param>
        /// <returns>The id of the deleted object</returns>
        public static DeleteResult Delete(IDataConnection connection, IIdentifier idObject)
        {
            // idObject.Id must have a value; a null Id throws here.
            return Delete(connection, idObject.Id.Value);
        }

        /// <summary>
        /// Delete the row associated with the provided primary key
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="id">The id of the row to delete</param>
        /// <returns>The id of the deleted object</returns>
        public static DeleteResult Delete(IDataConnection connection, int id)
        {
            DeleteResult deleteResult = new DeleteResult();
            int rowDeleted = connection.Delete<DocumentUpSyncQueue>(id);
            // Unlike DocumentMetaData.Delete, ProcessedRecords is not set here; on zero rows the
            // result keeps its defaults.
            if (rowDeleted > 0)
            {
                deleteResult.Id = id;
                deleteResult.DeleteState = DeleteState.Deleted;
            }            

            return deleteResult;
        }
    }
}
