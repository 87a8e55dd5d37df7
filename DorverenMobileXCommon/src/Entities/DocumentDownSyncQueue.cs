using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Represents the DocumentDownSyncQueue table
    /// </summary>
    public class DocumentDownSyncQueue : Entity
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
        /// The list of possible statuses for file download
        /// </summary>
        public enum DocumentStatus
        {
            /// <summary>
            /// Undefined
            /// </summary>
            Undetermined,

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
        public DocumentDownSyncQueue()
        {
            // New entries default to Update and ToProcess, so a freshly built entry that is
            // written is picked up by GetToProcessDocuments without any further field being set.
            Action = DocumentAction.Update;
            Status = DocumentStatus.ToProcess;
        }

        /// <inheritdoc />
        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            // Values are kept through the Entity base; the property name is used as the key, so
            // renaming a property also renames the stored column.
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(40), Indexed(Name = "DocumentDownSyncQueue_ToProcessKey", Order = 1, Unique = true)]
        public string BusinessObjectType
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DocumentDownSyncQueue_ToProcessKey", Order = 2, Unique = true)]
        public string BusinessObject
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DocumentDownSyncQueue_ToProcessKey", Order = 3, Unique = true)]
        public string BusinessObjectLineReference
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DocumentDownSyncQueue_ToProcessKey", Order = 4, Unique = true)]
        public string BusinessObjectDetailReference
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The file pid of the created/updated file, can be null if action is delete
        /// </summary>
        public string Pid
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The id of the created/updated file or of a file to delete, can mainly never be null
        /// </summary>
        [Indexed(Name = "DocumentDownSyncQueue_ToProcessKey", Order = 6, Unique = true)]
        public string FileId
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The file type of the created/updated file, can be null if action is delete
        /// </summary>
        public string DocumentType
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The real filename of the created/updated file from the DMS, can be null if action is delete
        /// </summary>
        public string Filename
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// File name that is provided when the SLI received the file. Can be null if action is delete
        /// </summary>
        public string DownloadAreaFilename
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// String representation of the file action
        /// </summary>
        [Column("Action"), MaxLength(15)]
        public string ActionString
        {
            // The key "Action" is shared with the ignored Action enum property, so this string and
            // the enum always read and write the same stored value.
            get { return GetValue<string>("Action"); }
            set { SetValue("Action", value); }
        }

        /// <summary>
        /// The part size of the file, can be null if action is delete
        /// </summary>
        public int? FileSize
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The part downloaded of the file, can be null if usupported by SLI or if download has not started yet
        /// </summary>
        public long? DownloadedFileSize
        {
            get { return GetValue<long?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The file action described as an enum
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
        [Column("Status"), MaxLength(15), Indexed(Name = "DocumentDownSyncQueue_ToProcessKey", Order = 5, Unique = true)]
        public string StatusString
        {
            // Status is the fifth column of the unique ToProcessKey index, so one file for one
            // business record can hold a separate row for each status.
            get { return GetValue<string>("Status"); }
            set { SetValue("Status", value); }
        }

        /// <summary>
        /// The file status described as an enum
        /// </summary>
        [Ignore]
        public DocumentStatus Status
        {
            // Reads and writes the same "Status" value as StatusString; the text form is what is
            // stored and what the queries compare against.
            get { return GetEnum<DocumentStatus>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// The LastModificationDate of the created/updated file from the DMS, can be null if action is delete
        /// </summary>
        public DateTime? LastModificationDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Error code in CSI
        /// </summary>
        [MaxLength(20)]
        public string ErrorCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Error text in DocumentDownSyncQueue
        /// </summary>
        [MaxLength(200)]
        public string ErrorText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Error details in DocumentDownSyncQueue
        /// </summary>
        [MaxLength(10000)]
        public string ErrorDetails
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Raw output received on error
        /// </summary>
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
        /// To be computed with the value in document type template after query is sent, true if filename should include BO keys
        /// </summary>
        [Ignore]
        public bool UsePrimaryKeyInFilename
        {
            // Marked Ignore, so this flag is never stored; it is only set by GetToProcessDocuments
            // and is false on a record loaded any other way.
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Get the list of documents still to process
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="documentTypeTemplates">The list of document type templates to use to know which doc types use BO keys in filename</param>
        /// <returns>The list of documents to process</returns>
        public static List<DocumentDownSyncQueue> GetToProcessDocuments(IDataConnection connection, List<DocumentTypeTemplate> documentTypeTemplates)
        {
            // string.Format has no arguments here and returns the text unchanged; the status is
            // bound as a parameter.
            string sql = string.Format(
                "SELECT * FROM DocumentDownSyncQueue " +
                "WHERE Status = ? " +
                "ORDER BY BusinessObjectType, BusinessObject"
                );

            // The status is compared as the text from Utils.EnumToLnString, which must match how
            // SetEnum stores it, or no rows are returned.
            List<DocumentDownSyncQueue> documents = connection.Query<DocumentDownSyncQueue>(
                sql,
                new object[] { Utils.EnumToLnString(DocumentStatus.ToProcess) }
                );

            foreach (DocumentDownSyncQueue item in documents)
            {
                // The template is matched on the business object type, not on the entry's
                // DocumentType; with several matching templates only the first one counts.
                DocumentTypeTemplate documentTypeTemplate = documentTypeTemplates.FirstOrDefault(x => x.DocumentType == item.BusinessObjectType);
                // With no matching template, UsePrimaryKeyInFilename keeps its default of false.
                if (documentTypeTemplate != null)
                {
                    item.UsePrimaryKeyInFilename = documentTypeTemplate.UsePrimaryKeyInFilename;
                }
            }

            return documents;
        }

        /// <summary>
        /// Save just the status to database, any other changes will be lost
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="status">The document status.</param>
        /// <returns>The Id of the inserted/updated record</returns>
        public int? SaveStatus(IDataConnection connection, DocumentStatus status)
        {
            // Write stores the whole object, so any other property changed in memory is written as
            // well, not only the status.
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
            // RecordDate is set on every write, so it always shows the time of the latest save; it
            // comes from DateTimeUtils.GetUtcNow on this device.
            RecordDate = DateTimeUtils.GetUtcNow();
            connection.WriteObject(this);

            // For a new record the Id is read after WriteObject, which is expected to fill in the
            // auto-increment key.
            return Id;
        }
    }
}
