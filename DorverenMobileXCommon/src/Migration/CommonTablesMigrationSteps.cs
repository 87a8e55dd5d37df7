/*
 * Holds the static step methods that CommonTablesMigrationConfigurator hands to its MigrationStep
 * entries for the common database. Each method takes the open IDataConnection, applies its change
 * through LabelUpdate, Label, Entity or MigrationStepAction, and returns a new, empty
 * MigrationStepResult. Most steps rebuild entity tables through MigrationStepAction.RecreateTable.
 * ReviseEntityIndexes chains three document tables and the Note tables into one step.
 */
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Migration
{
    public class CommonTablesMigrationSteps
    {
        public static MigrationStepResult DummyStep(IDataConnection dataConnection, MigrationStep migrationStep)
        {
            return new MigrationStepResult();
        }

        /// <summary>
        /// Only flags that a label update is needed; the labels themselves are not touched inside
        /// this step.
        /// </summary>
        public static MigrationStepResult UpdateLabels(IDataConnection dataConnection)
        {
            LabelUpdate.SetLabelUpdateNeeded(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Removes every Label record. Unlike UpdateLabels, which only sets a flag, this acts on
        /// the data directly.
        /// </summary>
        public static MigrationStepResult RemoveAllLabels(IDataConnection dataConnection)
        {
            Label.DeleteAllRecords(dataConnection);
            return new MigrationStepResult();
        }

        public static MigrationStepResult AddSiteAndOfficeToCompanyPreference(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<CompanyPreference>(dataConnection);

            return new MigrationStepResult();
        }

        public static MigrationStepResult AddTelephoneToEmployee(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Employee>(dataConnection);

            return new MigrationStepResult();
        }

        /// <summary>
        /// Rebuilds the three document tables in sequence and then the Note table together with its
        /// history table. All of this runs as one migration version.
        /// </summary>
        public static MigrationStepResult ReviseEntityIndexes(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<DocumentMetaData>(dataConnection);
            MigrationStepAction.RecreateTable<DocumentDownSyncQueue>(dataConnection);
            MigrationStepAction.RecreateTable<DocumentMetaDataDownSyncQueue>(dataConnection);

            MigrateNote(dataConnection);

            return new MigrationStepResult();
        }

        public static MigrationStepResult DownSyncCacheIndex(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<DownSyncCache>(dataConnection);

            return new MigrationStepResult();
        }

        public static MigrationStepResult SetOldPrimaryKeySeparator(IDataConnection dataConnection)
        {
            // Sets ':' as the separator that Entity uses for primary keys. The configurator runs
            // this at version 12.
            Entity.SetPrimaryKeySeparator(dataConnection, ':');

            return new MigrationStepResult();
        }

        /// <summary>
        /// The Note table is recreated first, then its Note.History table.
        /// </summary>
        private static void MigrateNote(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Note>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<Note, Note.History>(dataConnection);
        }
    }
}
