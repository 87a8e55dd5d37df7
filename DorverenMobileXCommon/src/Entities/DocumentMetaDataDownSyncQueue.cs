using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Represents the table DocumentMetaDataDownSyncQueue
    /// </summary>
    public class DocumentMetaDataDownSyncQueue : Entity
    {
        /// <summary>
        /// The list of possible actions on the document meta data
        /// </summary>
        public enum DocumentAction
        {
            /// <summary>
            /// Undefined
            /// </summary>
            Undetermined,

            /// <summary>
            /// Create/update document meta data
            /// </summary>
            Update,

            /// <summary>
            /// Delete the document meta data
            /// </summary>
            Delete
        }

        /// <summary>
        /// The list of possible statuses for document meta download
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
            Processed
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DocumentMetaDataDownSyncQueue()
        {
            // Defaults make a new entry an Update that is waiting to be processed, as
            // GetToProcessDocumentMetaData expects.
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
        [MaxLength(40), Indexed(Name = "DocumentMetaDataDownSyncQueue_ToProcessKey", Order = 1, Unique = true)]
        public string BusinessObjectType
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DocumentMetaDataDownSyncQueue_ToProcessKey", Order = 2, Unique = true)]
        public string BusinessObject
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DocumentMetaDataDownSyncQueue_ToProcessKey", Order = 3, Unique = true)]
        public string BusinessObjectLineReference
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <inheritdoc />
        [MaxLength(70), Indexed(Name = "DocumentMetaDataDownSyncQueue_ToProcessKey", Order = 4, Unique = true)]
        public string BusinessObjectDetailReference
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
            // Shares the "Action" key with the ignored Action property, so both read and write one
            // stored value.
            get { return GetValue<string>("Action"); }
            set { SetValue("Action", value); }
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
        [Column("Status"), MaxLength(15), Indexed(Name = "DocumentMetaDataDownSyncQueue_ToProcessKey", Order = 5, Unique = true)]
        public string StatusString
        {
            // Status is part of the unique ToProcessKey index, so one business record may hold one
            // ToProcess row and one Processed row at the same time.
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
        /// The server UTC time when this record was written.
        /// </summary>
        public DateTime? RecordDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }
 
        /// <summary>
        /// Get the list of document meta data entries still to process
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <returns>The list of entries to process</returns>
        public static List<DocumentMetaDataDownSyncQueue> GetToProcessDocumentMetaData(IDataConnection connection)
        {
            // string.Format has no arguments and leaves the text unchanged; the status is a bound
            // parameter.
            string sql = string.Format(
                "SELECT * FROM DocumentMetaDataDownSyncQueue " +
                "WHERE Status = ? " +
                "ORDER BY BusinessObjectType, BusinessObject"
                );

            // Entries come back grouped by business object type and business object; the order
            // within a group is not set.
            return connection.Query<DocumentMetaDataDownSyncQueue>(
                sql,
                new object[] { Utils.EnumToLnString(DocumentStatus.ToProcess) }
                );
        }

        /// <summary>
        /// Save just the status to database, any other changes will be lost
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        /// <param name="status">The document status.</param>
        /// <returns>The Id of the inserted/updated record</returns>
        public int? SaveStatus(IDataConnection connection, DocumentStatus status)
        {
            // Write saves the whole object, so other properties changed in memory are saved too.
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
            // RecordDate is taken again on every write, so it shows the latest save.
            RecordDate = DateTimeUtils.GetUtcNow();
            connection.WriteObject(this);

            return Id;
        }
    }
}
