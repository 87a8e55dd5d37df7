/*
 * Creates the tables in groups: common lookup tables, sync tables, preference tables, lasting sync
 * tables and the database info table. Each method only calls CreateTable for its own group, so
 * callers choose which groups to set up.
 */
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Entities
{
    public class DatabaseMaintenance
    {
        public static void MaintainCommonTables(IDataConnection connection)
        {
            connection.CreateTable<Label>();
            connection.CreateTable<Language>();
            connection.CreateTable<LastSelectedValue>();
        }

        /// <summary>
        /// Passes mustRecreateTables on for most sync tables. CompanyPreference, DownSyncQueue and
        /// BackendFeature are always created without it, whatever the flag says.
        /// </summary>
        public static void MaintainSyncTables(IDataConnection connection, bool mustRecreateTables = false)
        {
            connection.CreateTable<CompanyPreference>();
            connection.CreateTable<UpSyncQueue>(mustRecreateTables);
            connection.CreateTable<DownSyncQueue>();
            connection.CreateTable<DownSyncObjectQueue>(mustRecreateTables);
            connection.CreateTable<BackendFeature>();
            connection.CreateTable<DownSyncCache>(mustRecreateTables);
            connection.CreateTable<ImageDownSyncQueue>(mustRecreateTables);
            connection.CreateTable<DocumentHubParameter>(mustRecreateTables);
            connection.CreateTable<DocumentMetaDataDownSyncQueue>(mustRecreateTables);
            connection.CreateTable<DocumentMetaData>(mustRecreateTables);
            connection.CreateTable<DocumentDownSyncQueue>(mustRecreateTables);
            connection.CreateTable<DocumentUpSyncQueue>(mustRecreateTables);
            connection.CreateTable<SyncStatus>(mustRecreateTables);
            connection.CreateTable<SyncTransaction>(mustRecreateTables);
            connection.CreateTable<SyncJobStatus>(mustRecreateTables);
            connection.CreateTable<SyncPeriod>(mustRecreateTables);
            connection.CreateTable<LockIndicator>(mustRecreateTables);
            connection.CreateTable<AutoLogicalKeyTranslation>(mustRecreateTables);
            connection.CreateTable<LongDownSync>(mustRecreateTables);
            connection.CreateTable<FeatureDataUpdate>(mustRecreateTables);
            connection.CreateTable<DocumentTemplate>(mustRecreateTables);
        }

        /// <summary>
        /// None of these tables receive a recreate flag.
        /// </summary>
        public static void MaintainPreferencesTables(IDataConnection connection)
        {
            connection.CreateTable<AppSetting>();
            connection.CreateTable<ManagedServer>();
            connection.CreateTable<Profile>();
            connection.CreateTable<ProfileEnvironment>();
            connection.CreateTable<ProfileEnvironmentSetting>();
            connection.CreateTable<ProfileEnvironmentCredential>();
            connection.CreateTable<PreLoginLabel>();
            connection.CreateTable<DocumentParameter>();
        }

        /// <summary>
        /// Kept apart from MaintainSyncTables, so DocumentState is never given the recreate flag
        /// used for the sync tables.
        /// </summary>
        public static void MaintainLastingSyncTables(IDataConnection connection)
        {
            connection.CreateTable<DocumentState>();
        }
        public static void MaintainDatabaseInfoTable(IDataConnection connection)
        {
            connection.CreateTable<DatabaseInfo>();
        }
    }
}
