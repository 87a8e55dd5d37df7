/*
 * Holds one migration step: a schema delegate and the table names to download again, tagged with
 * the database type, feature, version and optional backend feature that Migrator checks to decide
 * whether either part runs.
 */
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Migration
{
    public class MigrationStep
    {
        /// <summary>
        /// Empty constructor needed for invocation via reflection !!!
        /// </summary>
        private MigrationStep()
        {
        }

        public MigrationStep( DatabaseType databaseType, string feature, int databaseVersion, string backendFeature, DatabaseMigrationDelegate databaseMigration, List<string> dataUpdateObjects )
        {
            DataBaseType = databaseType;
            Feature = feature;
            DatabaseVersion = databaseVersion;
            BackendFeature = backendFeature;
            DatabaseMigration = databaseMigration;
            DataUpdateObjects = dataUpdateObjects;
        }

        public DatabaseType DataBaseType { get; set; }
        public string Feature { get; set; }
        public int DatabaseVersion { get; set; }
        public string BackendFeature { get; set; }
        /// <summary>
        /// A null delegate means the step has no schema part; null or empty DataUpdateObjects means
        /// it has no data part.
        /// </summary>
        public DatabaseMigrationDelegate DatabaseMigration { get; set; }
        public List<string> DataUpdateObjects { get; set; }
    }
}
