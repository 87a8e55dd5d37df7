/*
 * Lists the migration steps for the preferences database and reports its latest version. Every
 * step is built from the current DatabaseType, which defaults to Preferences, and calls a method
 * of PreferenceTablesMigrationSteps. The versions run 1 and 5 through 17.
 * PreLoginLabelCorrectLabels is repeated at 5, 6, 10 and 13 to 16, so each of those versions
 * applies it again. Only version 1 carries a name; every other entry passes null for both strings
 * and for the type-name list.
 */
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Migration
{
    public class PreferenceTablesMigrationConfigurator : IMigrationConfigurator
    {
        public List<MigrationStep> MigrationStepsProvider()
        {
            // A new list is built on each call, in ascending version order. The entries only
            // reference the step methods here; none of them is invoked while the list is built.
            return new List<MigrationStep>{
            new MigrationStep(DatabaseType, "ProfilePasswordProtected", 1, null, PreferenceTablesMigrationSteps.AddIsPasswordProtectedToProfileTable, null),
                                             
            new MigrationStep(DatabaseType, null, 5, null, PreferenceTablesMigrationSteps.PreLoginLabelCorrectLabels, null),

            new MigrationStep(DatabaseType, null, 6, null, PreferenceTablesMigrationSteps.PreLoginLabelCorrectLabels, null),

            new MigrationStep(DatabaseType, null, 7, null, PreferenceTablesMigrationSteps.SetDefaultReadableIdentifierToCodeAndDescription, null),

            new MigrationStep(DatabaseType, null, 8, null, PreferenceTablesMigrationSteps.AddIsReadOnlyToProfileEnvironmentSettingTable, null),

            new MigrationStep(DatabaseType, null, 9, null, PreferenceTablesMigrationSteps.SetAppSettingsFileToNoFile, null),

            new MigrationStep(DatabaseType, null, 10, null, PreferenceTablesMigrationSteps.PreLoginLabelCorrectLabels, null),

            new MigrationStep(DatabaseType, null, 11, null, PreferenceTablesMigrationSteps.EnhancedSplitVisitSettings, null),

            new MigrationStep(DatabaseType, null, 12, null, PreferenceTablesMigrationSteps.AddConsecutiveFailedPasswordFieldToProfile, null),

            new MigrationStep(DatabaseType, null, 13, null, PreferenceTablesMigrationSteps.PreLoginLabelCorrectLabels, null),

            new MigrationStep(DatabaseType, null, 14, null, PreferenceTablesMigrationSteps.PreLoginLabelCorrectLabels, null),

            new MigrationStep(DatabaseType, null, 15, null, PreferenceTablesMigrationSteps.PreLoginLabelCorrectLabels, null),

            new MigrationStep(DatabaseType, null, 16, null, PreferenceTablesMigrationSteps.PreLoginLabelCorrectLabels, null),

            new MigrationStep(DatabaseType, null, 17, null, PreferenceTablesMigrationSteps.BackGroundSync, null),

        };
        }

        public int GetLatestDatabaseVersion()
        {
            // This value equals the highest version in the list above, 17, and has to be raised by
            // hand when a step is appended.
            return 17;
        }

        public DatabaseType DatabaseType { get; set; } = DatabaseType.Preferences;
    }
}
