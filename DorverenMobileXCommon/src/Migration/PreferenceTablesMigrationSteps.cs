/*
 * Holds migration steps for the profile preference tables. Each method takes the connection,
 * changes the Profile or ProfileEnvironmentSetting table, and returns a new MigrationStepResult,
 * which starts successful with no information, so a failure reaches Migrator only as an exception.
 * Most steps read rows with DataCommand.ExecuteQuery and then write one setting row per
 * ProfileEnvironment or per matching setting, binding the profile and environment codes as
 * parameters.
 */
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Migration
{
    /// <summary>
    /// These are the migration steps that are required to migrate the preference tables.
    /// </summary>
    public class PreferenceTablesMigrationSteps
    {
        /// <summary>
        /// Hands the whole correction to PreLoginLabels.CorrectPreLoginLabels.
        /// </summary>
        public static MigrationStepResult PreLoginLabelCorrectLabels(IDataConnection dataConnection)
        {
            PreLoginLabels.CorrectPreLoginLabels( dataConnection );
            return new MigrationStepResult();
        }
        // If only entity changes causing no actions in DB or downsync
        public static MigrationStepResult AddIsPasswordProtectedToProfileTable(IDataConnection dataConnection)
        {
            // Recreate profile table, containing the IsPasswordProtected field.
            MigrationStepAction.RecreateTable<Profile>( dataConnection );
            return new MigrationStepResult();
        }
        /// <summary>
        /// Only environments without a ReadableIdentifier row are selected, so running it again
        /// inserts nothing for environments already handled.
        /// </summary>
        public static MigrationStepResult SetDefaultReadableIdentifierToCodeAndDescription(IDataConnection dataConnection)
        {
            string query = @"SELECT * FROM ProfileEnvironment AS PRE WHERE NOT EXISTS (SELECT 1 FROM ProfileEnvironmentSetting AS PES WHERE PES.ProfileCode = PRE.ProfileCode AND PES.EnvironmentCode = PRE.EnvironmentCode AND PES.Setting = 'ReadableIdentifier')";
            DataCommand command = new DataCommand( dataConnection, query );
            foreach( var preferenceEnvironment in command.ExecuteQuery<ProfileEnvironment>() )
            {
                query = @"INSERT INTO ProfileEnvironmentSetting (ProfileCode, EnvironmentCode, Setting, StringValue) VALUES (@profile, @environment, 'ReadableIdentifier', 'description.default.to.code')";
                DataCommand insertcommand = new DataCommand( dataConnection, query );
                insertcommand.Bind( "@profile", preferenceEnvironment.ProfileCode );
                insertcommand.Bind( "@environment", preferenceEnvironment.EnvironmentCode );
                insertcommand.ExecuteNonQuery();
            }
            return new MigrationStepResult();
        }
        /// <summary>
        /// RecreateTable copies the existing rows into the new table, so the update below works on
        /// those copied rows. Each DownSyncInterval is then multiplied by 60; running the step a
        /// second time would scale the values again.
        /// </summary>
        public static MigrationStepResult AddIsReadOnlyToProfileEnvironmentSettingTable(IDataConnection dataConnection)
        {
            // Recreate profile environment setting table, containing the IsReadOnly field.
            MigrationStepAction.RecreateTable<ProfileEnvironmentSetting>( dataConnection );
            string query = @"SELECT * FROM ProfileEnvironmentSetting AS PES WHERE PES.Setting = 'DownSyncInterval'";
            DataCommand command = new DataCommand( dataConnection, query );
            foreach( var preferenceEnvironmentSetting in command.ExecuteQuery<ProfileEnvironmentSetting>() )
            {
                // A stored 5 becomes 300, and a null value becomes 0.
                int? intervalSettings = ( preferenceEnvironmentSetting.IntegerValue ?? 0 ) * 60;
                string updateQuery = "UPDATE ProfileEnvironmentSetting SET IntegerValue = @intervalSettings WHERE ProfileCode = @profile AND EnvironmentCode = @environment AND Setting = 'DownSyncInterval'";
                DataCommand updateCommand = new DataCommand( dataConnection, updateQuery );
                updateCommand.Bind( "@intervalSettings", intervalSettings );
                updateCommand.Bind( "@profile", preferenceEnvironmentSetting.ProfileCode );
                updateCommand.Bind( "@environment", preferenceEnvironmentSetting.EnvironmentCode );
                updateCommand.ExecuteNonQuery();
            }
            return new MigrationStepResult();
        }
        /// <summary>
        /// Inserts AppSettingsFile with the value NoFile for every ProfileEnvironment row, without
        /// checking whether such a setting row already exists.
        /// </summary>
        public static MigrationStepResult SetAppSettingsFileToNoFile(IDataConnection dataConnection)
        {
            string query = @"SELECT * FROM ProfileEnvironment AS PRE";
            DataCommand command = new DataCommand( dataConnection, query );
            foreach (var preferenceEnvironment in command.ExecuteQuery<ProfileEnvironment>())
            {
                query = @"INSERT INTO ProfileEnvironmentSetting (ProfileCode, EnvironmentCode, Setting, StringValue) VALUES (@profile, @environment, 'AppSettingsFile', 'NoFile')";
                DataCommand insertcommand = new DataCommand(dataConnection, query);
                insertcommand.Bind("@profile", preferenceEnvironment.ProfileCode);
                insertcommand.Bind("@environment", preferenceEnvironment.EnvironmentCode);
                insertcommand.ExecuteNonQuery();
            }
            return new MigrationStepResult();
        }
        /// <summary>
        /// For every environment SplitVisitOnOverlap is inserted as true, while SplitVisitOnTime is
        /// inserted as false only when a SplitVisitTime row exists with DoubleValue 0.0. A missing
        /// SplitVisitTime row or any other value writes no SplitVisitOnTime row.
        /// </summary>
        public static MigrationStepResult EnhancedSplitVisitSettings(IDataConnection dataConnection)
        {
            string query;
            query = @"SELECT * FROM ProfileEnvironment AS PRE";
            DataCommand command = new DataCommand(dataConnection, query);
            foreach (var preferenceEnvironment in command.ExecuteQuery<ProfileEnvironment>())
            {
                // set SplitVisitOnOverlap to true
                query = @"INSERT INTO ProfileEnvironmentSetting (ProfileCode, EnvironmentCode, Setting, BooleanValue) VALUES (@profile, @environment, 'SplitVisitOnOverlap', 1)";
                DataCommand insertCommand = new DataCommand(dataConnection, query);
                insertCommand.Bind("@profile", preferenceEnvironment.ProfileCode);
                insertCommand.Bind("@environment", preferenceEnvironment.EnvironmentCode);
                insertCommand.ExecuteNonQuery();

                // set SplitVisitOnTime to false if and only if the old SplitVisitTime is 0
                query = @"SELECT * FROM ProfileEnvironmentSetting AS PRE WHERE ProfileCode = @profile AND EnvironmentCode = @environment AND Setting = 'SplitVisitTime'";
                DataCommand getSplitVisitTimeCommand = new DataCommand(dataConnection, query);
                getSplitVisitTimeCommand.Bind("@profile", preferenceEnvironment.ProfileCode);
                getSplitVisitTimeCommand.Bind("@environment", preferenceEnvironment.EnvironmentCode);
                // Only the first matching SplitVisitTime row is looked at.
                ProfileEnvironmentSetting profileEnvironmentSetting = getSplitVisitTimeCommand.ExecuteQuery<ProfileEnvironmentSetting>().FirstOrDefault();
                if ((profileEnvironmentSetting != null) && (profileEnvironmentSetting.DoubleValue == 0.0))
                {
                    query = @"INSERT INTO ProfileEnvironmentSetting (ProfileCode, EnvironmentCode, Setting, BooleanValue) VALUES (@profile, @environment, 'SplitVisitOnTime', 0)";
                    DataCommand insertCommand2 = new DataCommand(dataConnection, query);
                    insertCommand2.Bind("@profile", preferenceEnvironment.ProfileCode);
                    insertCommand2.Bind("@environment", preferenceEnvironment.EnvironmentCode);
                    insertCommand2.ExecuteNonQuery();
                }
            }
            return new MigrationStepResult();
        }
        public static MigrationStepResult AddConsecutiveFailedPasswordFieldToProfile(IDataConnection dataConnection)
        {
            // Recreate profile table, containing the ConsecutiveFailedPasswordAttempts field.
            MigrationStepAction.RecreateTable<Profile>( dataConnection );
            return new MigrationStepResult();
        }
        /// <summary>
        /// Selects every setting row whose AutoSync value is the Ln string of
        /// AutoSyncType.AutoSync; for each such profile and environment, UpSyncInterval ends up as
        /// 60 whether or not it existed.
        /// </summary>
        public static MigrationStepResult BackGroundSync(IDataConnection dataConnection)
        {
            // Both values put into the SQL text come from code, not from stored rows.
            string query = string.Format(@"SELECT * FROM ProfileEnvironmentSetting AS PRE WHERE Setting = '{0}' AND StringValue = '{1}'",
                        "AutoSync", Utils.EnumToLnString(AutoSyncType.AutoSync));
            DataCommand selectCommand = new DataCommand(dataConnection, query);
            foreach (var preferenceRow in selectCommand.ExecuteQuery<ProfileEnvironmentSetting>())
            {
                query = @"SELECT * FROM ProfileEnvironmentSetting AS PRE WHERE ProfileCode = @profile AND EnvironmentCode = @environment AND Setting = 'UpSyncInterval'";
                DataCommand dataCommand = new DataCommand(dataConnection, query);
                dataCommand.Bind("@profile", preferenceRow.ProfileCode);
                dataCommand.Bind("@environment", preferenceRow.EnvironmentCode);
                var row = dataCommand.ExecuteQuery<ProfileEnvironmentSetting>().FirstOrDefault();
                // When no UpSyncInterval row exists for the pair one is inserted; otherwise every
                // UpSyncInterval row of the pair is updated to 60.
                if (row == null)
                {
                    query = @"INSERT INTO ProfileEnvironmentSetting (ProfileCode, EnvironmentCode, Setting, IntegerValue) VALUES (@profile, @environment, 'UpSyncInterval', 60)";
                }
                else
                {
                    query = @"UPDATE ProfileEnvironmentSetting SET IntegerValue = 60 WHERE ProfileCode = @profile AND EnvironmentCode = @environment AND Setting = 'UpSyncInterval'";
                }
                DataCommand updateCommand = new DataCommand(dataConnection, query);
                updateCommand.Bind("@profile", preferenceRow.ProfileCode);
                updateCommand.Bind("@environment", preferenceRow.EnvironmentCode);
                updateCommand.ExecuteNonQuery();
           }
            return new MigrationStepResult();
        }
    }
}
