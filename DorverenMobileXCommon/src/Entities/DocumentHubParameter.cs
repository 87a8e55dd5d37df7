/*
 * Keeps a table, one row per business object type, of whether documents may be downloaded or
 * uploaded through the document hub. UpdateDocumentHubParameters replaces the whole table from a
 * list of DocumentDmsBusinessObjectType. The per-type download and upload lookups then answer for
 * each type, and a type with no row counts as allowed. A static lock serializes the single-type
 * lookup, the replacement and those two flag lookups against each other. The filtered list query
 * runs without the lock.
 */
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
    public class DocumentHubParameter : Entity
    {
        #region public enum DocumentStatus

        public enum DocumentStatus
        {
            Undetermined = 0,
            ToProcess = 1,
            Processed = 2
        }

        #endregion

        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        [MaxLength(40)]
        public String BusinessObjectType
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }
        
        public Boolean CanDownload
        {
            get { return GetValue<Boolean>(); }
            set { SetValue(value); }
        }
        
        public Boolean CanUpload
        {
            get { return GetValue<Boolean>(); }
            set { SetValue(value); }
        }

        public DateTime? RecordDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }


        #region Methods

        /// <summary>
        /// Shared by every instance and thread. A C# lock is re-entrant, so the download and upload
        /// lookups can call GetDocumentHubParameter while already holding it.
        /// </summary>
        static object _lock = new object();

        public static DocumentHubParameter GetDocumentHubParameter(IDataConnection connection, String documentBusinessObjectType)
        {
            lock (_lock)
            {
                // Returns the first matching row, or null when there is none. Duplicate rows for
                // one type are not rejected here.
                String statement = "SELECT * FROM DocumentHubParameter WHERE BusinessObjectType = ?";
                return connection.Query<DocumentHubParameter>(
                    statement,
                    documentBusinessObjectType
                ).FirstOrDefault();
            }
        }

        public static List<DocumentHubParameter> GetDocumentHubParameters(IDataConnection connection, Boolean? canDownload = null, Boolean? canUpload = null)
        {
            String statement = "SELECT * FROM DocumentHubParameter";
            // Builds the WHERE clause only from the flags that are given. For example, canDownload
            // true and canUpload false give "WHERE CanDownload = ? AND CanUpload = ?" with
            // arguments [true, false]. Both null returns every row.
            String where = "";
            List<object> arguments = new List<object>();
            if (canDownload != null)
            {
                where += " WHERE CanDownload = ?";
                arguments.Add(canDownload);
            }
            if (canUpload != null)
            {
                where += ((where.Length > 0) ? " AND" : " WHERE") + " CanUpload = ?";
                arguments.Add(canUpload);
            }
            return connection.Query<DocumentHubParameter>(
                statement + where,
                arguments.ToArray()
            );
        }

        public static void UpdateDocumentHubParameters(IDataConnection connection, List<DocumentDmsBusinessObjectType> parameters)
        {
            lock (_lock)
            {
                // The delete and the inserts run under the lock, so the locked lookups never see a
                // half-replaced table. An empty list leaves the table empty, after which every
                // type reads as allowed.
                DeleteAllDocumentHubParameters(connection);
                foreach (var p in parameters)
                {
                    // Each row is created through the Entity New factory and filled from the
                    // incoming parameter before it is inserted.
                    DocumentHubParameter documentHubParameter = New<Entities.DocumentHubParameter>();
                    documentHubParameter.Fill(p);
                    documentHubParameter.Insert(connection);
                }
            }
        }

        public static Boolean GetDocumentHubDownloadParameter(IDataConnection connection, String documentBusinessObjectType)
        {
            lock (_lock)
            {
                var parameter = GetDocumentHubParameter(connection, documentBusinessObjectType);

                // No row for the type means downloads are allowed, so the result is true.
                return (parameter == null) ? true : parameter.CanDownload;
            }
        }

        public static Boolean GetDocumentHubUploadParameter(IDataConnection connection, String documentBusinessObjectType)
        {
            lock (_lock)
            {
                var parameter = GetDocumentHubParameter(connection, documentBusinessObjectType);

                // As with downloads, a missing row means uploads are allowed.
                return (parameter == null) ? true : parameter.CanUpload;
            }
        }



        private static Boolean DeleteAllDocumentHubParameters(IDataConnection connection)
        {
            Boolean success = true;

            // Removes all rows, with no filter.
            String commandText = "DELETE FROM DocumentHubParameter";

            DataCommand command = new DataCommand(connection, commandText);
            command.ExecuteNonQuery();
            return success;
        }

        private Int32? Insert(IDataConnection connection)
        {
            // Stamps the insert time in UTC before writing. The returned Id is whatever value the
            // write left on the entity.
            this.RecordDate = DateTimeUtils.GetUtcNow();
            connection.WriteObject(this);
            return this.Id;
        }

        #endregion
    }
}
