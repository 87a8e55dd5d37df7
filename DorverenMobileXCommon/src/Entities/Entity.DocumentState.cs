/*
 * Records one row of metadata for each document stored on the device. The row holds the business
 * object it belongs to, file names, identifiers, type, size and several dates. Lookups go by
 * FileId. Deleting by FileId removes the row first and then the file on disk, whose path is built
 * from the business object type, unique file name and file id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.Common.Entities
{
    public class DocumentState : Entity
    {
        public DocumentState() { }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get => GetValue<int?>(); set => SetValue(value); }

        [MaxLength(40)]
        public string BusinessObjectType
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(70)]
        public string BusinessObject
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(70)]
        public string BusinessObjectLineReference
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(70)]
        public string BusinessObjectDetailReference
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string Filename
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string UniqueFilename
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string Pid
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string FileId
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string DocumentType
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string MimeType
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public int? FileSize
        {
            get => GetValue<int?>();
            set => SetValue(value);
        }

        public DateTime? CreationDate
        {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }
        public DateTime? LastModificationDate
        {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }
        public DateTime? DocumentDownloadedTime
        {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }
        public DateTime? LastViewedDate
        {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }

        /// <summary>
        /// Stored as a Guid value, unlike the string identifiers FileId and Pid.
        /// </summary>
        public Guid FileUUId
        {
            get => GetValue<Guid>();
            set => SetValue(value);
        }

        public static List<DocumentState> GetAllDocumentStates(IDataConnection connection)
        {
            var sqlCommand = $@"SELECT * FROM {nameof(DocumentState)}";
            return connection.Query<DocumentState>(sqlCommand);
        }

        /// <summary>
        /// Returns the first match, or null when no row has this FileId.
        /// </summary>
        public static DocumentState GetDocumentStateByFileId(IDataConnection connection, string fileId)
        {
            string sqlCommand = $@"SELECT * FROM {nameof(DocumentState)} WHERE FileId = ?";

            return connection.Query<DocumentState>(sqlCommand, fileId).FirstOrDefault();
        }

        /// <summary>
        /// Only the first row with this FileId is handled. The file is deleted only after the row
        /// delete reports at least one record. When no row is found, the result keeps its default
        /// values.
        /// </summary>
        public static DeleteResult DeleteDocumentByFileId(IDataConnection connection, string fileId)
        {
            DeleteResult deleteResult = new DeleteResult();
            string sqlCommand = $@"SELECT * FROM {nameof(DocumentState)} WHERE FileId = ?";

            DocumentState documentState = connection.Query<DocumentState>(sqlCommand, fileId).FirstOrDefault();

            if (documentState != null)
            {
                int processedRecords = connection.Delete<DocumentState>(documentState.Id.Value);

                if (processedRecords > 0)
                {
                    // The path is built from the row's values before they are lost, since the row
                    // itself is already gone at this point.
                    string documentPath = FileSystem.Current.GetDocumentFilePath(
                        documentState.BusinessObjectType, documentState.UniqueFilename, documentState.FileId);

                    FileSystem.Current.DeleteFile(documentPath);

                    deleteResult.Id = documentState.Id.Value;
                    deleteResult.ProcessedRecords = processedRecords;
                    deleteResult.DeleteState = DeleteState.Deleted;
                }
            }

            return deleteResult;
        }

        /// <summary>
        /// Returns Id as it stands after WriteObject.
        /// </summary>
        public int? Write(IDataConnection connection)
        {
            connection.WriteObject(this);
            return this.Id;
        }

        private static int _documentMetaDataLineNumberStep = 10;

        public static int? CleanUp(IDataConnection connection, int? retentionDays)
        {
            return null;
        }

    }
}
