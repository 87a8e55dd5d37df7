/*
 * Runs the migration steps of one database type against one connection. The constructor records
 * the stored database version, the backend features already recorded and the latest version, then
 * keeps only those configurator steps whose schema part, data part or both apply. Migrate runs the
 * kept steps in list order, for each first the schema delegate and then the data update, which
 * queues tables for download. The first exception or unsuccessful result stops the run with an
 * exception naming the step and the version range; this class does not write the new version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Migration
{
    public class Migrator
    {
        public Migrator(IMigrationConfigurator configurator, IDataConnection connection, List<string> newBackendFeatures = null)
        {
            _migrationConfigurator = configurator;

            // Store in connection for later access
            DataConnection = connection;

            // These values must be set before the loop below, because the checks in
            // AddMigrationStep read them.
            InitialDatabaseVersion = StoredVersion.GetDataBaseVersion( DataConnection, configurator.DatabaseType );

            // Without the BackendFeature table InitialBackendFeatures stays null, and only steps
            // with no backend feature or a newly supported one pass the data check.
            if (connection.TableExists<BackendFeature>() )
            {
                InitialBackendFeatures = Entities.BackendFeature.GetBackendFeatures( DataConnection );
            }

            NewDatabaseVersion = configurator.GetLatestDatabaseVersion();
            NewBackendFeatures = newBackendFeatures;

            // Create migration step list for database version for specific database type
            foreach( var migrationStep in configurator.MigrationStepsProvider() )
            {
                AddMigrationStep( migrationStep );
            }
        }

        public void Migrate()
        {
            ExecuteMigrationSteps();
        }

        /// <summary>
        /// Public, so steps can also be added after construction; a step is kept when either part
        /// applies, and false means it was dropped.
        /// </summary>
        public bool AddMigrationStep(MigrationStep migrationStep)
        {
            bool addStep = false;

            if (IsDatabaseMigrationNeeded( migrationStep ) || IsDataMigrationNeeded( migrationStep ) )
            {
                _migrationSteps.Add( migrationStep );
                addStep = true;
            }
            return addStep;
        }

        private void ExecuteMigrationSteps()
        {
            foreach (MigrationStep migrationStep in _migrationSteps)
            {
                // Both checks are made again here because a step may have been kept for only one
                // of its two parts.
                if (IsDatabaseMigrationNeeded( migrationStep ))
                {
                    LogStartOfDatabaseMigrationStep( migrationStep );

                    MigrationStepResult result;
                    try
                    {
                        // Execute the actual database migration step
                        result = migrationStep.DatabaseMigration(DataConnection);
                    }
                    catch( Exception ex)
                    {
                        Logger.MigrationError( "MIGRATION EXCEPTION: " + MigrationInfoStringDatabaseMigrationStep(migrationStep) + ". " + MigrationInfoString() );
                        // The original exception is kept as the inner exception while the message
                        // adds the step and version range; the remaining steps are not run.
                        throw new Exception( "Migration exception at " + MigrationInfoStringDatabaseMigrationStep(migrationStep) + ". " + MigrationInfoString(), ex );
                    }

                    if (result.IsSuccess)
                    {
                        LogEndOfDatabaseMigrationStep( migrationStep, result );
                    }
                    else
                    {
                        LogDatabaseMigrationFailure( migrationStep );
                        // An unsuccessful result becomes an exception carrying all information
                        // lines the result collected.
                        throw new Exception( "Migration error: info " + result.Information + " at " + MigrationInfoStringDatabaseMigrationStep(migrationStep) + ". " + MigrationInfoString() );
                    }
                }

                // Runs after the schema part of the same step, also when that part was skipped.
                if( IsDataMigrationNeeded( migrationStep ) )
                {
                    LogStartOfDataMigrationStep( migrationStep );

                    MigrationStepResult dataMigrationResult;

                    try
                    {
                        // Execute the actual data update steps to do a download
                        dataMigrationResult = DataMigration(DataConnection, migrationStep);
                    }
                    catch( Exception ex )
                    {
                        Logger.MigrationError( "MIGRATION EXCEPTION: " + MigrationInfoStringDataMigrationStep(migrationStep) + ". " + MigrationInfoString() );
                        throw new Exception( "Migration exception at " + MigrationInfoStringDataMigrationStep(migrationStep) + ". " + MigrationInfoString(), ex );
                    }

                    if (dataMigrationResult.IsSuccess)
                    {
                        LogEndOfDataMigrationStep( migrationStep, dataMigrationResult );
                    }
                    else
                    {
                        LogDataMigrationFailure( migrationStep );
                        throw new Exception( "Migration error: info " + dataMigrationResult.Information + " at " + MigrationInfoStringDataMigrationStep(migrationStep) + ". " + MigrationInfoString() );
                    }
                }        
            }
        }

        /// <summary>
        /// The schema part runs when the step's version lies above the stored version and at most
        /// at the latest one. Example: stored 3 and latest 5 run steps for 4 and 5, but not those
        /// for 3 or 6.
        /// </summary>
        private bool IsDatabaseMigrationNeeded(MigrationStep migrationStep)
        {
            bool migrationNeeded = false;

            if ( migrationStep.DatabaseMigration != null )
            {
                // Migration method + version is unknown for current client database version and is not already executed
                if ( 
                    ( migrationStep.DatabaseVersion > InitialDatabaseVersion ) && 
                    ( migrationStep.DatabaseVersion <= NewDatabaseVersion ) )
                {
                    // This migration method takes care of migration
                    migrationNeeded = true;
                }
            }

            return migrationNeeded;
        }

        /// <summary>
        /// The data part applies when the step has tables to queue, is not above the latest
        /// version, and is either newer than the stored version or names a newly supported backend
        /// feature; a named backend feature must also be recorded already or newly supported.
        /// Example: stored 5, latest 5 and new features containing "X" run a version 2 step for "X"
        /// but skip a version 2 step for "Y".
        /// </summary>
        private bool IsDataMigrationNeeded( MigrationStep migrationStep )
        {
            bool migrationNeeded = false;

            // There must be objects to migrate
            if ( migrationStep.DataUpdateObjects != null && migrationStep.DataUpdateObjects.Count > 0 )
            {
                // Migration method + version is unknown for current client database version and is not already executed
                if ( ( migrationStep.DatabaseVersion > InitialDatabaseVersion ) || 
                     ( 
                         (NewBackendFeatures != null) && (migrationStep.BackendFeature != null) &&
                         ( NewBackendFeatures.Contains( migrationStep.BackendFeature ) ) 
                      )
                    )
                {
                    // The migration step is before (or equal) the new DB version
                    if ( migrationStep.DatabaseVersion <= NewDatabaseVersion )
                    {
                        // There are no constraints for backendfeatures, or the backend feature is supported
                        if ( (migrationStep.BackendFeature == null) || ((InitialBackendFeatures != null) && (InitialBackendFeatures.Contains( migrationStep.BackendFeature ))) || (NewBackendFeatures != null && NewBackendFeatures.Contains( migrationStep.BackendFeature )) )
                        {
                            migrationNeeded = true;
                        }
                    }
                }
            }

            return migrationNeeded;
        }

        /// <summary>
        /// Queues each table name of the step for download under the step's feature and merges the
        /// results, so the outcome fails if any table's result failed and carries every information
        /// line.
        /// </summary>
        private MigrationStepResult DataMigration(IDataConnection dataConnection, MigrationStep migrationStep)
        {
            MigrationStepResult migrationStepResult = new MigrationStepResult();

            if (migrationStep.DataUpdateObjects != null && migrationStep.DataUpdateObjects.Count > 0)
            {
                foreach ( string tableName in migrationStep.DataUpdateObjects )
                {
                    migrationStepResult.Update(MigrationStepAction.AddDownSyncObject(dataConnection, tableName, migrationStep.Feature));
                }
            }

            return migrationStepResult;
            }

        private void LogStartOfDatabaseMigrationStep(MigrationStep migrationStep)
        {
            Logger.MigrationMessage( "START:" + MigrationInfoStringDatabaseMigrationStep(migrationStep) + ". " + MigrationInfoString() );
        }

        private void LogEndOfDatabaseMigrationStep(MigrationStep migrationStep, MigrationStepResult migrationStepResult)
        {
            Logger.MigrationMessage( "Migration step executed." );
        }

        private void LogDatabaseMigrationFailure(MigrationStep migrationStep)
        {
            Logger.MigrationError( "MIGRATION FAILURE: " + MigrationInfoStringDatabaseMigrationStep(migrationStep) + ". " + MigrationInfoString() + Environment.NewLine );
        }

        private void LogStartOfDataMigrationStep(MigrationStep migrationStep)
        {
            Logger.MigrationMessage( "START:" + MigrationInfoStringDataMigrationStep(migrationStep) + ". " + MigrationInfoString() );
        }

        private void LogEndOfDataMigrationStep(MigrationStep migrationStep, MigrationStepResult migrationStepResult)
        {
            Logger.MigrationMessage( "Migration step executed." );
        }

        private void LogDataMigrationFailure(MigrationStep migrationStep)
        {
            Logger.MigrationError( "MIGRATION FAILURE: " + MigrationInfoStringDataMigrationStep(migrationStep) + ". " + MigrationInfoString() + Environment.NewLine );
        }

        private string MigrationInfoStringDatabaseMigrationStep( MigrationStep migrationStep )
        {
            // GetMethodInfo gives the delegate's target method so the log names it; with no
            // delegate the name part is empty.
            return "Step for feature '" + migrationStep.Feature + "', database migration method " + migrationStep.DatabaseMigration?.GetMethodInfo().Name;
        }

        private string MigrationInfoStringDataMigrationStep( MigrationStep migrationStep )
        {
            return "Step for feature '" + migrationStep.Feature + "', data update.";
        }

        /// <summary>
        /// Example: stored 3 and latest 5 with new features "A" and "B" give "Migration from", the
        /// database type, " database version 3 to database version 5. to newly supported backend
        /// features A, B. "; with neither condition only "Migration " remains.
        /// </summary>
        private string MigrationInfoString()
        {
            string newVersionInfo = "Migration ";

            if ( InitialDatabaseVersion < NewDatabaseVersion )
            {
                newVersionInfo += "from " + _migrationConfigurator.DatabaseType.ToString() + " database version " + InitialDatabaseVersion.ToString() + " to database version " + NewDatabaseVersion.ToString() + ". ";
            }

            if ( NewBackendFeatures != null && NewBackendFeatures.Count > 0 )
            {
                newVersionInfo += "to newly supported backend features " + String.Join(", ", NewBackendFeatures.ToArray() ) + ". ";
            }

            return newVersionInfo;
        }

        public int InitialDatabaseVersion { get; }
        /// <summary>
        /// Null when the BackendFeature table did not exist at construction.
        /// </summary>
        public List<string> InitialBackendFeatures { get; }
        public int NewDatabaseVersion { get; }
        public List<string> NewBackendFeatures { get; }
        public IDataConnection DataConnection { get; }

        /// <summary>
        /// Filled by AddMigrationStep and run in insertion order, which follows the order the
        /// configurator's provider yields the steps.
        /// </summary>
        private readonly List<MigrationStep> _migrationSteps = new List<MigrationStep>();
        private IMigrationConfigurator _migrationConfigurator;
    }
}
