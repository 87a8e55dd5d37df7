/*
 * Wraps a sqlite-net command for ad-hoc SQL and adds static helpers that build statements from
 * entity table names and column names. ExecuteInsertQuery and GetPreparedInsertCommand share a
 * static cache of prepared insert commands keyed by name, so repeated inserts under one name reuse
 * one compiled statement until DisposePreparedInsertQueries disposes and clears them. The schema
 * helpers support a copy-based table migration. RenameToTempTable moves the table to its temp
 * name, and CopyDataFromTempTableToNewTable reads from that temp name into a table under the
 * normal name, which must exist again by then. DropTempTable then removes the temp copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.Common {
    public class DataCommand {

        /// <summary>
        /// The underlying sqlite-net command, created by each constructor on the given connection,
        /// so a DataCommand stays tied to that connection.
        /// </summary>
        private SQLiteCommand _sqlLiteCommand;
        /// <summary>
        /// Static and shared by every connection, keyed by caller-chosen name. An entry keeps the
        /// connection it was prepared on until DisposePreparedInsertQueries clears the cache. The
        /// dictionary is locked while an entry is looked up or added.
        /// </summary>
        private static Dictionary<string, PreparedInsertCommandWrapper> _sqlitePreparedInsertCommands = new Dictionary<string, PreparedInsertCommandWrapper>();

        /// <summary>
        /// Starts with empty text; CommandText must be set before executing, as ExecuteCommand and
        /// GetIndices do.
        /// </summary>
        public DataCommand(IDataConnection dataConnection) {
            _sqlLiteCommand = dataConnection.GetSQLiteConnection().CreateCommand("");
        }

        public DataCommand(IDataConnection dataConnection, string commandText) {
            _sqlLiteCommand = dataConnection.GetSQLiteConnection().CreateCommand(commandText);
        }

        /// <summary>
        /// The parameters go positionally to CreateCommand and fill the '?' placeholders in order,
        /// as UpdateColumn relies on.
        /// </summary>
        public DataCommand(IDataConnection dataConnection, string commandText, object[] parameters) {
            _sqlLiteCommand = dataConnection.GetSQLiteConnection().CreateCommand(commandText, parameters);
        }

        public string CommandText {
            get {
                // Gives an empty string instead of throwing when no underlying command exists.
                return (_sqlLiteCommand != null) ? _sqlLiteCommand.CommandText : "";
            }
            set {
                _sqlLiteCommand.CommandText = value;
            }
        }


        /// <summary>
        /// Returns this command, so binds can be chained.
        /// </summary>
        public DataCommand Bind(string name, object val)
        {
            // A null name binds by position, which GetIndices uses for its single '?'.
            _sqlLiteCommand.Bind(name, val);
            return this;
        }

        /// <summary>
        /// Returns sqlite-net's count of changed rows, or -1 without running anything when there is
        /// no underlying command.
        /// </summary>
        public int ExecuteNonQuery() {
            if (_sqlLiteCommand != null) 
                return _sqlLiteCommand.ExecuteNonQuery();

            return -1;
        }

        /// <summary>
        /// Binds every field in tableFields.List under the name from GetParameterSql, so
        /// commandText must use those named parameters; unlike ExecuteInsertQuery, no field is
        /// skipped or rewritten.
        /// </summary>
        public static int ExecuteNonQuery(IDataConnection connection, string commandText, TableFields tableFields)
        {
            DataCommand dataCommand = new DataCommand(connection, commandText);
            foreach (Field field in tableFields.List) {
                dataCommand.Bind(field.GetParameterSql(), field.Value);
            }

            return dataCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one row through a prepared statement. With insertCommandName set, the first call
        /// builds and caches the statement and later calls reuse it, ignoring tableName and the
        /// fields' column SQL, so one name must always stand for the same table and columns. Values
        /// are gathered in tableFields.List order for the statement's '?' placeholders.
        /// </summary>
        public static int ExecuteInsertQuery(IDataConnection connection, string tableName, TableFields primaryKeys, TableFields tableFields, string insertCommandName = null)
        {
            int issuccessfull = -1;
            string insertSQL = "";
            try {
                PreparedInsertCommandWrapper insertCommand;

                // Lookup and add run under one lock, so two threads arriving with the same new
                // name cannot both add it, which would make Dictionary.Add throw.
                lock (_sqlitePreparedInsertCommands) {
                if (insertCommandName != null && _sqlitePreparedInsertCommands.ContainsKey(insertCommandName)) {
                    insertCommand = _sqlitePreparedInsertCommands[insertCommandName];
                }
                else {
                    // Built only on a cache miss; insertSQL stays empty when a cached command is
                    // reused.
                    insertSQL = "INSERT INTO " + tableName + " (" + tableFields.GetFieldsSql() + ") VALUES (" + tableFields.GetQuestionMarks() + ")";
                    insertCommand = new PreparedInsertCommandWrapper(connection.GetSQLiteConnection(), insertSQL);
                    // Without a name the new statement serves this call only and is not added to
                    // the cache.
                    if (insertCommandName != null)
                        _sqlitePreparedInsertCommands.Add(insertCommandName, insertCommand);
                }
                }

                List<object> values = new List<object>();
                foreach (Field field in tableFields.List)
                {
                    // WriteOnly and CustomHandler fields add nothing to the positional value list.
                    if (field.SyncAction == Field.SyncType.WriteOnly || field.SyncAction == Field.SyncType.CustomHandler)
                        continue;

                    // A field whose value was not loaded is inserted as null.
                    object val = null;
                    if (field.IsValueLoaded)
                    {
                        val = field.Value;
                        // A primary key field takes the value built by
                        // primaryKeys.ComposePrimairyKeyValue instead of its own Value.
                        if (field.KeyFieldType == Field.KeyType.PrimaryKey)
                        {
                            val = primaryKeys.ComposePrimairyKeyValue();
                        }
                        // A parent key takes the value of the primaryKeys entry with the same
                        // XmlName; if none matches, its own Value stays.
                        if (field.KeyFieldType == Field.KeyType.ParentKey)
                        {
                            Field foundValue = primaryKeys.List.FirstOrDefault(x => x.XmlName == field.XmlName);
                            if (foundValue != null)
                                val = foundValue.Value;
                        }
                    }

                    values.Add(val);
                }

                // Locking the wrapper serializes use of one prepared statement, whose argument
                // array is shared between calls.
                lock (insertCommand) {
                    try {
                        issuccessfull = insertCommand.ExecuteNonQuery(values.ToArray());
                    }
                    catch (Exception e) {
                        // The new exception carries the SQL and every value, with nulls joined as
                        // empty text, and keeps the original as its inner exception.
                        Logger.Error(e);
                        string str = "SQLiteException CommandText: " + insertCommand.CommandText + " Values: " + string.Join(",", values.Select(v => (v == null) ? null : v.ToString()).ToArray());
                        Logger.Error(str);
                        throw new Exception(e.Message + " " + str, e);
                    }
                }
            }
            catch (Exception e) {
                // Any failure, including one while building the statement or the values, is logged
                // and rethrown with its stack trace intact.
                Logger.Error(e);
                throw;
            }

            return issuccessfull;
        }

        /// <summary>
        /// Follows the same cache rule as ExecuteInsertQuery: an entry already stored under
        /// insertCommandName wins, and connection and commandText are then ignored.
        /// </summary>
        public static PreparedInsertCommandWrapper GetPreparedInsertCommand(IDataConnection connection, string commandText, string insertCommandName = null) {
            PreparedInsertCommandWrapper insertCommand;

            lock (_sqlitePreparedInsertCommands) {
                if (insertCommandName != null && _sqlitePreparedInsertCommands.ContainsKey(insertCommandName)) {
                    insertCommand = _sqlitePreparedInsertCommands[insertCommandName];
                }
                else {
                    insertCommand = new PreparedInsertCommandWrapper(connection.GetSQLiteConnection(), commandText);
                    if (insertCommandName != null)
                        _sqlitePreparedInsertCommands.Add(insertCommandName, insertCommand);
                }
            }

            return insertCommand;
        }

        /// <summary>
        /// Disposes each cached statement and empties the cache so later calls prepare new ones;
        /// wrappers obtained earlier from the cache are disposed by this.
        /// </summary>
        public static void DisposePreparedInsertQueries()
        {
            if (_sqlitePreparedInsertCommands != null)
            {
                foreach (KeyValuePair<string, PreparedInsertCommandWrapper> kv in _sqlitePreparedInsertCommands)
                {
                    kv.Value.Dispose();
                }

                _sqlitePreparedInsertCommands.Clear();
            }
        }

        public List<T> ExecuteQuery<T>() {
            return _sqlLiteCommand.ExecuteQuery<T>();
        }

        /// <summary>
        /// First step of the migration: the entity's table moves to its temp name, freeing the
        /// normal name.
        /// </summary>
        public static int RenameToTempTable<T>(IDataConnection connection, bool isHistoryTable = false) where T : Entity
        {
            string tableName = connection.GetTableName<T>(isHistoryTable, false);
            string tempTableName = connection.GetTableName<T>(isHistoryTable, true);
            string commandText = "ALTER TABLE " + tableName + " RENAME TO " + tempTableName;
            return ExecuteCommand(connection, commandText);
        }

        public static int DropIndex(IDataConnection connection, string indexName)
        {
            string commandText = "DROP INDEX " + indexName;
            return ExecuteCommand(connection, commandText);
        }

        /// <summary>
        /// Copies only columns present in both tables, each double-quoted. For example, new columns
        /// Id, Name, Age and temp columns Id, Name give INSERT INTO t ( "Id", "Name" ) SELECT "Id",
        /// "Name" FROM temp, leaving Age to SQLite's column default.
        /// </summary>
        public static int CopyDataFromTempTableToNewTable<T>(IDataConnection connection, bool isHistoryTable = false) where T : Entity
        {
            string tableColumns = GetColumnsString<T>(connection, isHistoryTable);
            string tableName = connection.GetTableName<T>(isHistoryTable, false);
            string tempTableName = connection.GetTableName<T>(isHistoryTable, true);
            string commandText = "INSERT INTO " + tableName + " ( " + tableColumns + " )  SELECT " + tableColumns + " FROM " + tempTableName;
            return ExecuteCommand(connection, commandText);
        }

        public static int DropTempTable<T>(IDataConnection connection, bool isHistoryTable = false) where T : Entity
        {
            string tempTableName = connection.GetTableName<T>(isHistoryTable, true);
            string commandText = "DROP TABLE " + tempTableName;
            return ExecuteCommand(connection, commandText);
        }

        /// <summary>
        /// The value is bound as a parameter and the column name is bracket-quoted; with no WHERE
        /// clause every row is updated.
        /// </summary>
        public static int UpdateColumn<T>(IDataConnection connection, string column, string value, bool isHistoryTable = false) where T : Entity {
            string tableName = connection.GetTableName<T>(isHistoryTable, false);
            string commandText = "UPDATE " + tableName + " SET [" + column + "] = ?";
            DataCommand dataCommand = new DataCommand(connection, commandText, new object[] { value });
            return dataCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies otherColumn into column for every row of the table.
        /// </summary>
        public static int UpdateColumnFromOtherColum<T>(IDataConnection connection, string column, string otherColumn, bool isHistoryTable = false) where T : Entity {
            string tableName = connection.GetTableName<T>(isHistoryTable, false);
            string commandText = "UPDATE " + tableName + " SET [" + column + "] = [" + otherColumn + "]";
            return ExecuteCommand(connection, commandText);
        }

        /// <summary>
        /// Adds the column only when it is absent and returns whether the ALTER was issued. Passing
        /// columnNames checks against a list already read instead of querying the schema again;
        /// that list is not updated after an add.
        /// </summary>
        public static bool AddColumn<T>(IDataConnection dataConnection, string column, List<string> columnNames = null, bool isHistoryTable = false) where T : Entity
        {
            bool isAdded = false;
            List<string> dbColumns = columnNames ?? dataConnection.GetColumnNames<T>(isHistoryTable);
            if (!dbColumns.Contains(column))
            {
                AddColumn<T>(dataConnection, column, isHistoryTable);
                isAdded = true;
            }

            return isAdded;
        }

        private static int AddColumn<T>(IDataConnection connection, string columnName, bool isHistoryTable = false) where T : Entity 
        {
            string tableName = connection.GetTableName<T>(isHistoryTable, false);
            // No type is appended, so the column has no declared type unless columnName includes
            // one.
            string commandText = "ALTER TABLE " + tableName + " ADD COLUMN " + columnName;
            return ExecuteCommand(connection, commandText);
        }

        /// <summary>
        /// Reads the names of the indices on the entity's table from sqlite_master, binding the
        /// table name to the single '?' by position.
        /// </summary>
        public static List<string> GetIndices<T>(IDataConnection connection, bool isHistoryTable = false) where T : Entity
        {
            List<string> indices = new List<string>();
            DataCommand dataCommand = new DataCommand(connection);
            dataCommand.CommandText = "SELECT * FROM sqlite_master WHERE type = 'index' AND tbl_name = ?";
            dataCommand.Bind(null, connection.GetTableName<T>(isHistoryTable));
            foreach (SQLiteMaster sqliteMaster in dataCommand.ExecuteQuery<SQLiteMaster>())
            {
                indices.Add(sqliteMaster.name);
            }

            return indices;
        }

        /// <summary>
        /// Builds a comma-separated, double-quoted list from the new table's columns in their
        /// order. By default it keeps those also in the temp table, and with onlyNewColumns those
        /// missing from it.
        /// </summary>
        private static string GetColumnsString<T>(IDataConnection connection, bool isHistoryTable, bool onlyNewColumns = false)where T : Entity
        {
            List<string> tableColumnNames = connection.GetColumnNames<T>(isHistoryTable);
            List<string> tableColumnNamesInTempTable = connection.GetColumnNames<T>(isHistoryTable, true);
            System.Text.StringBuilder columns = new System.Text.StringBuilder();
            bool hasAddedColumns = false;
            foreach (string item in tableColumnNames) {
                if (onlyNewColumns)
                {
                    if (!tableColumnNamesInTempTable.Contains(item))
                    {
                        AddColumn(columns, item);
                        hasAddedColumns = true;
                    }
                }
                else
                {
                    if (tableColumnNamesInTempTable.Contains(item))
                    {
                        AddColumn(columns, item);
                        hasAddedColumns = true;
                    }
                }
            }

            // An empty list skips the trim, since Remove with a start of -2 would throw.
            if (hasAddedColumns)
            {
                // Drops the trailing ", " left by the last AddColumn, turning "Id", "Name",  into
                // "Id", "Name".
                columns.Remove(columns.Length - 2, 2);
            }

            return columns.ToString();
        }

        private static void AddColumn(System.Text.StringBuilder columns, string item)
        {
            columns.Append("\"").Append(item).Append("\"").Append(", ");
        }

        /// <summary>
        /// Runs SQL with no bound parameters and returns the result of the instance
        /// ExecuteNonQuery.
        /// </summary>
        private static int ExecuteCommand(IDataConnection connection, string commandText)
        {
            DataCommand dataCommand = new DataCommand(connection);
            dataCommand.CommandText = commandText;
            return dataCommand.ExecuteNonQuery();
        }
    }
}
