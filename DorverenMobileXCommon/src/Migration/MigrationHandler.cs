using System.Collections.Generic;
using Dorveren.MobileX.Common.Lib;
using System.Linq;
using System;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Migration
{
    /// <summary>
    /// Runs every configurator's migration inside one transaction, so a thrown step exception
    /// aborts the whole upgrade, including the stored versions and backend feature changes.
    /// </summary>
    public class MigrationHandler
    {
        /// <summary>
        /// Perform the migration to the latest version.
        /// </summary>
        /// <param name="dataConnection">The database to do the migration on</param>
        /// <param name="configurators">The configurators to use</param>
        /// <param name="backendFeatures">The collection of backendfeatures: all supported features of the backend with a boolean indicating if it is enabled or not.</param>
        public static void Migrate(IDataConnection dataConnection, List<IMigrationConfigurator> configurators, Dictionary<string, bool> backendFeatures = null)
        {
            List<string> newBackendFeatures = null;
            List<string> removedBackendFeatures = null;
            if (backendFeatures != null)
            {
                // New and removed features are worked out before the transaction, by comparing
                // against the features already stored.
                newBackendFeatures = BackendFeature.FilterNewBackendFeatures( dataConnection, backendFeatures );
                removedBackendFeatures = BackendFeature.FilterRemovedBackendFeatures( dataConnection, backendFeatures );
            }
                dataConnection.RunInTransaction( () =>
                {
                    // Migrate database to latest version
                    foreach( var configurator in configurators )
                    {
                        // A stored version of 0 means the database was just created; it already
                        // holds the newest schema and data, so no steps run but the latest version
                        // is still written.
                        int databaseVersion = StoredVersion.GetDataBaseVersion( dataConnection, configurator.DatabaseType );
                        if( configurator.GetLatestDatabaseVersion() == databaseVersion && (newBackendFeatures?.Count ?? 0) == 0 )
                        {
                            // Database already on latest version and no new backend features
                            continue;
                        }

                        // Only migrate if never before migrated (→ when migrating, databaseVersion is 0). 
                        // Creation of database is done with migration handler too. There is no need for 
                        // migration when creating the database, because in the database creation all newest
                        // data is already present.
                        if ( ( databaseVersion != 0 ) && 
                             ( ( configurator.GetLatestDatabaseVersion() > databaseVersion ) || 
                               ( dataConnection.TableExists<BackendFeature>() && BackendFeature.GetBackendFeatures(dataConnection).Count() != 0 && (newBackendFeatures?.Count ?? 0) > 0 )
                             )
                           )
                        {
                            // Need to really do a migration, create migrator...
                            Migrator migrator = new Migrator( configurator, dataConnection, newBackendFeatures );

                            // ... and perform the migration steps
                            migrator.Migrate();
                        }

                        // Labels are flagged for refresh whenever new backend features arrive on
                        // an existing database, even if no migration step ran for them.
                        if ( ( databaseVersion != 0 ) && 
                             ( dataConnection.TableExists<BackendFeature>() && BackendFeature.GetBackendFeatures(dataConnection).Count() != 0 && (newBackendFeatures?.Count ?? 0) > 0 )
                            )
                        {
                            // Upon connect to a backend with different features (after migrations have possibly be done),
                            // we need to update the labels.
                            LabelUpdate.SetLabelUpdateNeeded( dataConnection );
                        }

                        // Store the migrated database version of the database. The storgae must be done at the end
                        // because during migration steps, one might need to know the database version at begin of migration
                        if ( configurator.GetLatestDatabaseVersion() > databaseVersion )
                        {
                            // Written only after the steps, because the steps read StoredVersion
                            // as their starting version; never lowered when the stored version is
                            // higher than the latest.
                            StoredVersion.WriteDatabaseVersion( dataConnection, configurator.DatabaseType, configurator.GetLatestDatabaseVersion() );
                        }
                    }
                    // new backend features added after execution of migration on the FixedDatabase and ProfileDatabases
                    if ( newBackendFeatures?.Count > 0 )
                    {
                        // Features are stored after the migration, so Migrator still sees them as
                        // new rather than as already present.
                        BackendFeature.AddBackendFeatures( dataConnection, newBackendFeatures );
                    }
                    // removed backend features removed after execution of migration on the FixedDatabase and ProfileDatabases
                    if ( removedBackendFeatures?.Count > 0 )
                    {
                        BackendFeature.RemoveBackendFeatures( dataConnection, removedBackendFeatures );
                    }
                    // Reloads the active-feature cache from the state updated above.
                    FeatureActive.Instance.Refresh();
                } );
        }
    }
}
