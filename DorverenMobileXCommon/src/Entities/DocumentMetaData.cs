using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Represents the DocumentMetaData table.
    /// </summary>
    public class DocumentMetaData : Entity, IDocumentBusinessObject, IIdentifier
    {
        /// <summary>
        /// Line number step
        /// </summary>
        private static int _documentMetaDataLineNumberStep = 10;

        /// <summary>WHERE statement used to match all the keys of a document business object.</summary>
        protected const string WHERE_DOCUMENT_BUSINESS_OBJECT_EQUALS_INPUT = " WHERE DMD.BusinessObjectType = ?" +
            "     AND DMD.BusinessObject = ?" +
            "     AND DMD.BusinessObjectLineReference = ?" +
            "     AND DMD.BusinessObjectDetailReference = ?";

        /// <summary>
        /// Constructor
        /// </summary>
        public DocumentMetaData()
        { }

        /// <inheritdoc />
        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            // Id is the auto-increment primary key; Delete below relies on it having a value.
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(40), Indexed(Name = "DMD_LastModification", Order = 1, Unique = true)]
        public string BusinessObjectType
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DMD_LastModification", Order = 2, Unique = true)]
        public string BusinessObject
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DMD_LastModification", Order = 3, Unique = true)]
        public string BusinessObjectLineReference
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DMD_LastModification", Order = 4, Unique = true)]
        public string BusinessObjectDetailReference
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The file pid of the created/updated file
        /// </summary>
        public string Pid
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The id of the created/updated file
        /// </summary>
        [Indexed(Name = "DMD_LastModification", Order = 6, Unique = true)]
        public string FileId
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The file type of the created/updated file
        /// </summary>
        public string DocumentType
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The real filename of the created/updated file from the DMS
        /// </summary>
        public string Filename
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The file mime type of the created/updated file from the DMS
        /// </summary>
        public string MimeType
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The file size of the created/updated file, can be null if action is delete
        /// </summary>
        public int? FileSize
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The CreationDate of the created/updated file from the DMS
        /// </summary>
        public DateTime? CreationDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The LastModificationDate of the created/updated file from the DMS
        /// </summary>
        [Indexed(Name = "DMD_LastModification", Order = 5, Unique = true)]
        public DateTime? LastModificationDate
        {
            // LastModificationDate is the fifth column of the unique DMD_LastModification index,
            // so the same file for the same business record may be kept once per modification
            // date.
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The modification date of the attachment formatted for display purpose.
        /// </summary>
        [Ignore]
        public DateTime? LastModificationDisplayDate
        {
            // This reads and writes the stored LastModificationDate: the getter gives a display
            // time, the setter turns the given time into UTC before storing it.
            get { return GetDisplayDateTime("LastModificationDate"); }
            set { SetUtcDateTime("LastModificationDate", value); }
        }

        /// <summary>
        /// The DMS from which the file was downloaded
        /// </summary>
        public string Dms
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The DocumentUpSyncQueue id from which the file was uploaded
        /// </summary>
        public int? DocumentUpSyncQueueId
        {
            get { return GetValue<int?>(); }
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
        /// Get all document meta data
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="queueEntry">The queue entry holding the business object keys</param>
        /// <returns>list of document meta data</returns>
        public static List<DocumentMetaData> GetAllDocumentMetaData(IDataConnection connection, DocumentMetaDataDownSyncQueue queueEntry)
        {
            // The two reference columns are matched with "=", so a stored NULL never matches; null
            // references are sent as empty strings to match rows saved that way.
            string sql = $"SELECT * FROM {nameof(DocumentMetaData)} WHERE " +
                       $"{nameof(BusinessObjectType)} =? AND " +
                       $"{nameof(BusinessObject)} = ? AND " +
                       $"{nameof(BusinessObjectLineReference)} = ? AND " +
                       $"{nameof(BusinessObjectDetailReference)} = ?";

            // The entry's type and business object are bound as they are; if either is null no
            // rows come back, because "= NULL" is never true in SQL.
            return connection.Query<DocumentMetaData>(sql,
                new object[]
                    {
                        queueEntry.BusinessObjectType,
                        queueEntry.BusinessObject,
                        queueEntry.BusinessObjectLineReference ?? "",
                        queueEntry.BusinessObjectDetailReference ?? ""
                    });
        }      

        /// <summary>
        /// Gets the file Id of a given document upsync queue
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        ///<param name="documentUpSyncQueueId">The document upsync queue id</param>
        /// <returns>the file id</returns>
        public static string GetFileId(IDataConnection connection, int documentUpSyncQueueId)
        {
            // Returns an empty string, not null, when no row or more than one row has this upload
            // queue id.
            string fileId = "";


            string sql = $"SELECT * FROM {nameof(DocumentMetaData)} WHERE " +
                $"{nameof(DocumentUpSyncQueueId)} = ?";

            var names = connection.Query<DocumentMetaData>(sql, documentUpSyncQueueId);
            // An update needs exactly one row; with zero or several matches nothing is returned,
            // because the file cannot be told apart.
            if (names.Count == 1)
            {
                fileId = names.First().FileId;
            }

            return fileId;
        }


        /// <summary>
        /// Updates the unique ident information with the response from the upload response
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="documentUpSyncQueueId">The document upsync queue id</param>
        /// <param name="uniqueIdent">The unique ident</param>
        public static int? UpdateUniqueIdent(IDataConnection connection, int documentUpSyncQueueId, UniqueIdent uniqueIdent)
        {
            // Stays null when there is no single matching row, so callers can tell that nothing
            // was updated.
            int? id = null;

            string sql = $"SELECT * FROM {nameof(DocumentMetaData)} WHERE " +
                $"{nameof(DocumentUpSyncQueueId)} = ?";

            var names = connection.Query<DocumentMetaData>(sql, documentUpSyncQueueId);
            if (names.Count == 1)
            {
                DocumentMetaData metaData = names.First();

                metaData.Pid = uniqueIdent.Pid;
                metaData.FileId = uniqueIdent.FileId;
                metaData.DocumentType = uniqueIdent.DocumentType;
                metaData.Filename = uniqueIdent.FileName;
                metaData.FileSize = uniqueIdent.FileSize;
                metaData.MimeType = uniqueIdent.MimeType;
                // Both dates come as text with zone information and are parsed here; the result of
                // parsing is stored without further checks.
                metaData.CreationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(uniqueIdent.CreationDate);
                metaData.LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(uniqueIdent.LastModificationDate);
                metaData.Dms = uniqueIdent.Dms;
                // Unlike the queue entities, Write here does not stamp RecordDate, so it is set by
                // hand before writing.
                metaData.RecordDate = DateTimeUtils.GetUtcNow();

                // The row keeps its DocumentUpSyncQueueId, so GetFileId will find it again and now
                // returns the new FileId.
                id = metaData.Write(connection);
            }

            return id;
        }

        /// <summary>
        /// Remove the document meta data for a given businesss object
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="businessObjectType">Business Object type</param>
        /// <param name="businessObject">Business Object</param>
        /// <param name="businessObjectLineReference">Business Object Line Reference</param>
        /// <param name="businessObjectDetailReference">Business Object Detail Reference</param>
        public static int RemoveDocumentMetaData(IDataConnection connection, string businessObjectType, string businessObject, string businessObjectLineReference, string businessObjectDetailReference )
        {
            // Only rows with a DMS value are deleted; rows whose Dms is still null are kept by
            // this delete.
            string sql = $"DELETE FROM {nameof(DocumentMetaData)} WHERE " +
                $"[{nameof(BusinessObjectType)}] = @{nameof(businessObjectType)} AND " +
                $"[{nameof(BusinessObject)}] = @{nameof(businessObject)} AND " +
                $"[{nameof(BusinessObjectLineReference)}] = @{nameof(businessObjectLineReference)} AND " +
                $"[{nameof(BusinessObjectDetailReference)}] = @{nameof(businessObjectDetailReference)} AND " +
                $"[{nameof(Dms)}] IS NOT NULL";

            var dataCommand = new DataCommand(connection, sql);
            dataCommand.Bind($"@{nameof(businessObjectType)}", businessObjectType);
            dataCommand.Bind($"@{nameof(businessObject)}", businessObject);
            // Null references are bound as empty strings so they match rows that were stored with
            // empty references.
            dataCommand.Bind($"@{nameof(businessObjectLineReference)}", businessObjectLineReference ?? "");
            dataCommand.Bind($"@{nameof(businessObjectDetailReference)}", businessObjectDetailReference ?? "");
            return dataCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes the record into the database.
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <returns>The Id of the inserted/updated record</returns>
        public int? Write(IDataConnection connection)
        {
            // No RecordDate is set here; callers that need it set it before calling Write.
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
            DeleteResult deleteResult = new DeleteResult();
            // idObject.Id must have a value; a null Id throws before any delete is tried.
            int rowDeleted = connection.Delete<DocumentMetaData>(idObject.Id.Value);
            // When no row is removed the result keeps its defaults, with no Id and no Deleted
            // state.
            if (rowDeleted > 0)
            {
                deleteResult.Id = idObject.Id.Value;
                deleteResult.ProcessedRecords = rowDeleted;
                deleteResult.DeleteState = DeleteState.Deleted;
            }

            return deleteResult;
        }
    }
}
