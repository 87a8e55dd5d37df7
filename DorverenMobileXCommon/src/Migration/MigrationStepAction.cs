using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Sync;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Migration
{
    /// <summary>
    /// Building blocks used by migration step methods; each one logs what it changes.
    /// </summary>
    public class MigrationStepAction
    {
        /// <summary>
        /// Use this method if the table changed because columns were changed or added. This method recreates the table.
        /// </summary>
        /// <typeparam name="T">The type of the table that must be recreated</typeparam>
        /// <param name="dataConnection">The database connection to use</param>
        public static void RecreateTable<T>(IDataConnection dataConnection) where T: Entity, new()
        {
            Logger.MigrationAction( "RecreateTable", dataConnection.GetTableName<T>( false, false ) );

            // Recreate the table, containing the new columns
            DropIndices<T>( dataConnection );
            // Indices are dropped first, because they keep their names through the rename and
            // would clash when CreateTable builds the new ones.
            DataCommand.RenameToTempTable<T>( dataConnection, false );
            // Data is copied from the temporary table into the newly created schema and the
            // temporary table is then dropped; the exact column mapping depends on
            // CopyDataFromTempTableToNewTable.
            dataConnection.CreateTable<T>( true );
            DataCommand.CopyDataFromTempTableToNewTable<T>( dataConnection, false );
            DataCommand.DropTempTable<T>( dataConnection, false );
        }

        /// <summary>
        /// Same as RecreateTable, but for the history table: the table is created from H, which
        /// derives from T.
        /// </summary>
        public static void RecreateHistoryTable<T, H>(IDataConnection dataConnection) where T : Entity, new() where H : T, new()
        {
            Logger.MigrationAction( "RecreateHistoryTable", dataConnection.GetTableName<T>( false, false ) );

            // Recreate the table, containing the new columns
            DropIndices<T>( dataConnection, true );
            DataCommand.RenameToTempTable<T>( dataConnection, true );
            dataConnection.CreateTable<H>( true );
            DataCommand.CopyDataFromTempTableToNewTable<T>( dataConnection, true );
            DataCommand.DropTempTable<T>( dataConnection, true );
        }

        /// <summary>
        /// If an existing column needs an update to a certain value, you can use this method
        /// </summary>
        /// <typeparam name="T">The type of the table in which a column must be updated</typeparam>
        /// <param name="dataConnection">The database connection to use</param>
        /// <param name="column">The column that must be updated</param>
        /// <param name="value">The new value to set for the column</param>
        /// <param name="isHistoryTable">(Optional) Indicates if updating the history table (true) or not (false = default)</param>
        public static void UpdateColumn<T>(IDataConnection dataConnection, string column, string value, bool isHistoryTable = false) where T: Entity
        {
            Logger.MigrationAction( "Update column " + column + " to value " + value, dataConnection.GetTableName<T>( isHistoryTable, false ) );

            DataCommand.UpdateColumn<T>( dataConnection, column, value, isHistoryTable );
        }

        /// <summary>
        /// If an existing column needs an update using the values of another existing column, you can use this method
        /// </summary>
        /// <typeparam name="T">The type of the table in which a column must be updated</typeparam>
        /// <param name="dataConnection">The database connection to use</param>
        /// <param name="column">The column that must be updated</param>
        /// <param name="otherColumn">If an existing column needs an update using the values of another existing column.</param>
        /// <param name="isHistoryTable">(Optional) Indicates if updating the history table (true) or not (false = default)</param>
        public static void UpdateColumnFromOtherColumn<T>(IDataConnection dataConnection, string column, string otherColumn, bool isHistoryTable = false) where T : Entity
        {
            Logger.MigrationAction( "Update column " + column + " to value of column " + otherColumn, dataConnection.GetTableName<T>( isHistoryTable, false ) );

            DataCommand.UpdateColumnFromOtherColum<T>( dataConnection, column, otherColumn, isHistoryTable );
        }

        /// <summary>
        /// Use this method if the table changed because only columns were added.
        /// The columns will be added for sure if the DDL matches the backend, but will also be added
        /// in other cases. If the column already exists, it will not be added. If there are no new columns,
        /// a message is returned.
        /// Note that this method will therefore not change any existing column definitions!
        /// </summary>
        /// <typeparam name="T">The type of the table that must changed.</typeparam>
        /// <param name="dataConnection">The database connection to use</param>
        /// <param name="isHistoryTable">True if the history-entity of a table is changed.</param>
        /// <param name="columns">The columns that must be added</param>
        /// <returns>Result of this migration step.</returns>
        public static MigrationStepResult AddNewColumns<T>(IDataConnection dataConnection, bool isHistoryTable, params string[] columns)
            where T : Entity, new()
        {
            // An existing column is skipped without error; the information line only reports that
            // nothing was added.
            bool columnsAdded = false;
            string information = null;

            // First get the column names for this table
            List<string> columnNames = dataConnection.GetColumnNames<T>( isHistoryTable: isHistoryTable );

            // Next add each column that does not exist yet
            foreach( string column in columns )
            {
                // Each column is checked against the names read once before the loop, so a
                // duplicate name in columns is not caught by that list.
                if ( AddColumn<T>( dataConnection, column, columnNames, isHistoryTable ) )
                {
                    columnsAdded = true;
                }
            }

            if (!columnsAdded)
            {
                information = "No new columns added. The column(s) are already available.";
            }
            return new MigrationStepResult
            {
                Information = information
            };
        }

        /// <summary>
        /// Adds the object of the given type to the downsync queue.
        /// </summary>
        /// <typeparam name="T">Specifies the type of object that must be added to the DownSyncQueue table to do a download</typeparam>
        /// <param name="dataConnection">The connection to the database to add the object to the DownSyncQueue</param>
        /// <param name="feature">The feature that depends on the object</param>
        public static MigrationStepResult AddDownSyncObject<T>(IDataConnection dataConnection, string feature = null) where T : Entity
        {
            return AddDownSyncObject( dataConnection, typeof( T ).Name, feature );
        }

        /// <summary>
        /// Use this method to add an object name to the downsync queue artificially so that download
        /// of needed data for the fix for a specific defect or change is done. If the object added is part of
        /// a downsync job, the root object of this object will be added to ensure a proper download.
        /// </summary>
        /// <param name="dataConnection">The connection to the database to add the object to the DownSyncQueue</param>
        /// <param name="tableName">Specifies the type of object that must be added to the DownSyncQueue table to do a download</param>
        /// <param name="feature">The feature that depends on the object</param>
        /// <returns>Result of this migration step.</returns>
        public static MigrationStepResult AddDownSyncObject(IDataConnection dataConnection, string tableName, string feature = null)
        {
            MigrationStepResult migrationStepResult;

            migrationStepResult = new MigrationStepResult();

            XmlParseJobTemplate syncJobTemplate = null;

            // When the object belongs to a job, the returned template may be the root object's
            // template, so the log reports which table was actually queued.
            if ( DownSyncQueue.AddDownSyncObject( dataConnection, tableName, ref syncJobTemplate ) )
            {
                if ( syncJobTemplate.TableName == tableName )
                {
                    Logger.MigrationAction( "Added object " + tableName, dataConnection.GetTableName<DownSyncQueue>( false, false ) );
                }
                else
                {
                    Logger.MigrationAction( "Added root object " + syncJobTemplate.TableName + " of object " + tableName,
                                                            dataConnection.GetTableName<DownSyncQueue>( false, false ) );
                }
            }
            else // Could not add to the downsync queue
            {
                // Failure with a null template means no job knows this table; otherwise the object
                // or its root is already queued. Neither case sets IsSuccess to false.
                if ( syncJobTemplate == null )
                {
                    migrationStepResult.Information = "Did not add object " + tableName + ". There is no SyncJobTemplate for it.";
                }
                else if ( syncJobTemplate.TableName == tableName )
                {
                    migrationStepResult.Information = "Did not add object " + tableName + ". It already exists in " + dataConnection.GetTableName<DownSyncQueue>( false, false );
                }
                else
                {
                    migrationStepResult.Information = "Did not add object " + tableName + ". Root object " + syncJobTemplate.TableName + " of object " + tableName + " already exists in " + dataConnection.GetTableName<DownSyncQueue>( false, false );
                }

                Logger.MigrationAction( migrationStepResult.Information, dataConnection.GetTableName<DownSyncQueue>( false, false ) );
            }

            // The feature link is recorded even when the object was already queued, as long as a
            // template was found.
            if ( ( syncJobTemplate != null ) && ( !string.IsNullOrEmpty( feature ) ) )
            {
                // Also add this change to the FeatureDataUpdate table
                FeatureDataUpdate.Insert( dataConnection, feature, syncJobTemplate.TableName );
                Logger.MigrationAction( "Added record feature " + feature + " object " + syncJobTemplate.TableName, dataConnection.GetTableName<FeatureDataUpdate>( false, false ) );
            }

            return migrationStepResult;
        }

        /// <summary>
        /// Delete a table
        /// </summary>
        /// <typeparam name="T">The type of the table that must be deleted</typeparam>
        /// <param name="dataConnection">The database connection to use</param>
        public static void DeleteTable<T>(IDataConnection dataConnection) where T: Entity
        {
            dataConnection.DropTable<T>();
        }

        private static bool AddColumn<T>(IDataConnection dataConnection, string column, List<string> columnNames, bool isHistory = false ) where T : Entity
        {
            bool columnAdded = DataCommand.AddColumn<T>( dataConnection, column, columnNames, isHistory );
            if ( columnAdded )
            {
                Logger.MigrationAction( "Added column " + column + "\n", dataConnection.GetTableName<T>( isHistory, false ) );
            }
            return columnAdded;
        }

        /// <summary>
        /// Drop all indices of the entity (except native SQLite indices)
        /// </summary>
        /// <typeparam name="T">The type of the table whose indices must be dropped</typeparam>
        /// <param name="dataConnection">The database connection to use</param>
        /// <param name="isHistoryTable">True if the indices of the history table must be dropped</param>
        private static void DropIndices<T>(IDataConnection dataConnection, bool isHistoryTable = false) where T : Entity, new()
        {
            foreach ( string index in DataCommand.GetIndices<T>( dataConnection, isHistoryTable ) )
            {
                // SQLite-generated autoindexes back constraints and cannot be dropped directly, so
                // they are skipped.
                if ( !index.StartsWith( "sqlite_autoindex" ) )
                {
                    DataCommand.DropIndex( dataConnection, index );
                }
            }
        }
    }
}
