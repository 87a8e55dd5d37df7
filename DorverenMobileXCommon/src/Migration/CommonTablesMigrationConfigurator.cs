/*
 * Lists the migration steps for the database type held in DatabaseType and reports the latest
 * version number for it. MigrationStepsProvider builds a new list on every call, so each step
 * takes whatever DatabaseType holds at that moment. The property defaults to Common, and any
 * change must be made before the list is requested. The steps are numbered 1 and 5 through 18.
 * Four of them (5, 7, 11 and 13) reuse CommonTablesMigrationSteps.UpdateLabels, and some pass null
 * where the others pass a step method.
 */
using Dorveren.MobileX.Common.Entities;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Migration
{
    public class CommonTablesMigrationConfigurator : IMigrationConfigurator
    {
        public List<MigrationStep> MigrationStepsProvider()
        {
            // Each entry gives the database type, an optional name, its version number, an
            // optional second string, an optional CommonTablesMigrationSteps method and an
            // optional list of entity type names. The entries are listed in ascending version
            // order.
            return new List<MigrationStep>{
            new MigrationStep(DatabaseType, "MultiSite", 1, null, CommonTablesMigrationSteps.AddSiteAndOfficeToCompanyPreference, null),

            new MigrationStep(DatabaseType, "UpdateLabels", 5, null, CommonTablesMigrationSteps.UpdateLabels, null),

            new MigrationStep(DatabaseType, "SalesRepresentative", 6, "SalesRepresentative", CommonTablesMigrationSteps.AddTelephoneToEmployee, new List<string>() {typeof(Employee).Name} ),

            new MigrationStep(DatabaseType, "UpdateLabels", 7, null, CommonTablesMigrationSteps.UpdateLabels, null),

            new MigrationStep(DatabaseType, null, 8, null, CommonTablesMigrationSteps.ReviseEntityIndexes, null),

            new MigrationStep(DatabaseType, null, 9, null, CommonTablesMigrationSteps.DownSyncCacheIndex, null),

            new MigrationStep(DatabaseType, "BarcodeScanning", 10, "BarcodeScanning", null, null),

            new MigrationStep(DatabaseType, "UpdateLabels", 11, null, CommonTablesMigrationSteps.UpdateLabels, null),

            new MigrationStep(DatabaseType, null, 12, null, CommonTablesMigrationSteps.SetOldPrimaryKeySeparator, null),

            new MigrationStep(DatabaseType, null, 13, null, CommonTablesMigrationSteps.UpdateLabels, null),

            new MigrationStep(DatabaseType, null, 14, "CustomizedHtmlVisitReports", null, new List<string>() {typeof(DocumentTemplate).Name}),

            new MigrationStep(DatabaseType, "UnexpectedErrorTryAgain", 15, "UnexpectedErrorTryAgain", null, null),

            new MigrationStep(DatabaseType, "BarcodeScanningSearch", 16, "BarcodeScanningSearch", null, null),

            new MigrationStep(DatabaseType, "ConfigurablePlusMinusStepSize", 17, "ConfigurablePlusMinusStepSize", null, null),

            new MigrationStep(DatabaseType, "GpsLoggingByUser", 18, "GpsLoggingByUser", null, null),
        };
        }

        public int GetLatestDatabaseVersion()
        {
            // The number returned here is kept by hand and does not change when steps are added to
            // the list above.
            return 19;
        }

        public DatabaseType DatabaseType { get; set; } = DatabaseType.Common;
    }
}
