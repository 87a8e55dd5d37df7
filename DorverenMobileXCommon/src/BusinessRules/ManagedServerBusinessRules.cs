/*
 * Keeps profile environments in step with the administrator-provided list of managed servers
 * stored in the preferences database. An environment links to a server by name through its
 * ManagedServer setting, and its IonApiJson setting is compared with that server's Server text.
 * CheckEnvironmentServers repairs, unlinks or deletes environments and returns what it touched.
 * MessageEnvironmentServers then turns those lists into a single error-type message on the event
 * bus. The remaining helpers match servers to environments, pick an unused server and build picker
 * entries.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.Common.BusinessRules
{
    public class ManagedServerBusinessRules
    {
        /// <summary>
        /// Exact, case-sensitive string comparison of the environment's IonApiJson setting with the
        /// server's Server value.
        /// </summary>
        public static bool MatchesManagedServer(IDataConnection dataConnection, ManagedServer managedServer, string profileCode, string environmentCode)
        {
            ProfileEnvironmentSetting connectionSetting = ProfileEnvironmentSetting.GetSetting(dataConnection, profileCode, environmentCode, "IonApiJson");
            if (connectionSetting.StringValue == managedServer.Server)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first server, in list order, whose Server text equals the environment's
        /// IonApiJson setting, or null when none does.
        /// </summary>
        public static ManagedServer FindMatchingManagedServer(IDataConnection dataConnection,
            List<ManagedServer> managedServers, string profileCode, string environmentCode)
        {
            ProfileEnvironmentSetting connectionSetting = ProfileEnvironmentSetting.GetSetting(dataConnection, profileCode, environmentCode, "IonApiJson");

            foreach (var server in managedServers)
            {
                if (connectionSetting.StringValue == server.Server)
                {
                    return server;
                }
            }

            return null;
        }


        /// <summary>
        /// Reads servers and environments from the preferences connection. A server counts as used
        /// when any environment of this profile names it in its ManagedServer setting. The first
        /// unused server in list order is returned, or null when every server is used or the list
        /// is empty. Environments of other profiles are not looked at.
        /// </summary>
        public static string GetFirstNotUsedManagedServer(IDataConnection dataConnection, string profileCode)
        {
            List<ManagedServer> managedServers = ManagedServer.GetManagedServers(CommonAppCore.PreferencesDataConnection);
            List<ProfileEnvironment> profileEnvironments = ProfileEnvironment.GetProfileEnvironments(CommonAppCore.PreferencesDataConnection, profileCode);

            foreach (var managedServer in managedServers)
            {
                var used = false;
                foreach (var profileEnvironment in profileEnvironments)
                {
                    var existingManagedServer = ProfileEnvironmentSetting.GetSetting(CommonAppCore.PreferencesDataConnection,
                        profileEnvironment.ProfileCode, profileEnvironment.EnvironmentCode, "ManagedServer");

                    if (existingManagedServer != null && existingManagedServer.StringValue == managedServer.Name)
                    {
                        used = true;
                    }
                }

                if (!used)
                    return managedServer.Name;
            }

            return null;
        }

        public static List<CodeDescriptionEntity> GetCodeDescriptionEntities(IDataConnection preferenceDataConnection, bool includeEmpty = false)
        {
            List<CodeDescriptionEntity> codeDescriptionEntities = new List<CodeDescriptionEntity>();
            List<ManagedServer> managedServers = ManagedServer.GetManagedServers(preferenceDataConnection);

            foreach (ManagedServer managedServer in managedServers)
            {
                // One entry per managed server, with the server name as code and the description
                // taken from its connection JSON.
                codeDescriptionEntities.Add(new CodeDescriptionEntity() { Code = managedServer.Name, Description = ConnectionJsonUtils.GetConnectionDescription(managedServer.Server) });
            }

            // The empty None entry is added last, and only when there is at least one server to
            // choose from.
            if (codeDescriptionEntities.Count > 0 && includeEmpty)
            {
                codeDescriptionEntities.Add(new CodeDescriptionEntity() { Code = string.Empty, Description = CommonAppCore.LabelDictionary["None"].LabelText });
            }

            // Display text is composed from code and description for every entry, including the
            // None entry.
            ReadableIndentifierComposer composer = new ReadableIndentifierComposer(nameof(ManagedServer), ReadableIdentifierType.CodeAndDescription);

            foreach (var entity in codeDescriptionEntities)
            {
                entity.DisplayText = composer.Compose(entity.Code, entity.Description);
            }

            return codeDescriptionEntities;
        }

        /// <summary>
        /// Walks every environment of every profile. If an environment has a ManagedServer setting
        /// and the named server's JSON differs from the environment, the JSON is reapplied and the
        /// environment marked changed. If the JSON cannot be applied or the named server no longer
        /// exists, the environment is deleted when custom servers are not allowed, or otherwise
        /// unlinked by clearing the setting. Without the setting, the environment is deleted only
        /// when custom servers are not allowed. Example: with an empty server list and custom
        /// servers not allowed, every environment ends up deleted.
        /// </summary>
        public static void CheckEnvironmentServers(out List<ProfileEnvironment> changedEnvironments, out List<ProfileEnvironment> deletedEnvironments)
        {
            changedEnvironments = new List<ProfileEnvironment>();
            deletedEnvironments = new List<ProfileEnvironment>();

            List<ManagedServer> managedServers = ManagedServer.GetManagedServers(CommonAppCore.PreferencesDataConnection);
            // With no managed servers and custom servers allowed there is nothing to enforce, so
            // both lists come back empty.
            if (managedServers.Count == 0 && CommonAppCore.AppSettings.AllowCustomServerList)
                return;

            List<Entities.Profile> profiles = Entities.Profile.GetProfiles(CommonAppCore.PreferencesDataConnection);
            foreach (var profile in profiles)
            {
                List<ProfileEnvironment> profileEnvironments = ProfileEnvironment.GetProfileEnvironments(CommonAppCore.PreferencesDataConnection, profile.ProfileCode);
                foreach (var profileEnvironment in profileEnvironments)
                {
                    var managedServerSetting = ProfileEnvironmentSetting.GetSetting(CommonAppCore.PreferencesDataConnection,
                        profileEnvironment.ProfileCode, profileEnvironment.EnvironmentCode, "ManagedServer");

                    if (managedServerSetting != null)
                    {
                        bool action = false;
                        var managedServer = managedServers.Where(x => x.Name == managedServerSetting.StringValue).FirstOrDefault();

                        if (managedServer != null)
                        {
                            if (!MatchesManagedServer(CommonAppCore.PreferencesDataConnection, managedServer, profileEnvironment.ProfileCode,
                                profileEnvironment.EnvironmentCode))
                            {
                                ProfileEnvironmentConnectionSettingsModel profileEnvironmentConnectionSettingsModel =
                                    ProfileEnvironmentConnectionSettingsModel.ReadProfileEnvironmentConnectionSettings(CommonAppCore.PreferencesDataConnection,
                                    profileEnvironment.ProfileCode, profileEnvironment.EnvironmentCode);

                                // Reapplies the server's JSON to the environment's connection
                                // settings; only on success are they written back.
                                if (ConnectionJsonUtils.ProcessPropertiesJsonString(profileEnvironmentConnectionSettingsModel, managedServer.Server))
                                {
                                    profileEnvironmentConnectionSettingsModel.UpdateProfileEnvironmentConnectionSettings(CommonAppCore.PreferencesDataConnection, false);
                                    changedEnvironments.Add(profileEnvironment);
                                }
                                else
                                {
                                    action = true;
                                }
                            }
                        }
                        else
                        {
                            action = true;
                        }

                        if (action)
                        {
                            if (!CommonAppCore.AppSettings.AllowCustomServerList)
                            {
                                ProfileEnvironmentModel.DeleteProfileEnvironment(CommonAppCore.PreferencesDataConnection,
                                    profileEnvironment.ProfileCode, profileEnvironment.EnvironmentCode);
                                deletedEnvironments.Add(profileEnvironment);
                            }
                            else if (managedServerSetting.StringValue != null)
                            {
                                managedServerSetting.StringValue = null;
                                managedServerSetting.Write(CommonAppCore.PreferencesDataConnection);
                                changedEnvironments.Add(profileEnvironment);
                            }
                        }
                    }
                    else
                    {
                        if (!CommonAppCore.AppSettings.AllowCustomServerList)
                        {
                            ProfileEnvironmentModel.DeleteProfileEnvironment(CommonAppCore.PreferencesDataConnection,
                                        profileEnvironment.ProfileCode, profileEnvironment.EnvironmentCode);
                            deletedEnvironments.Add(profileEnvironment);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when both lists are empty. Otherwise it lists changed environments first,
        /// then deleted ones, one line each, under the header text and a blank line.
        /// </summary>
        public static void MessageEnvironmentServers(List<ProfileEnvironment> changedEnvironments, List<ProfileEnvironment> deletedEnvironments)
        {
            if (changedEnvironments.Count == 0 && deletedEnvironments.Count == 0)
                return;

            string details = "";
            foreach (var changedEnvironment in changedEnvironments)
            {
                details += $"{CommonAppCore.MessageDictionary["EnvironmentOfProfileChanged", changedEnvironment.EnvironmentCode, changedEnvironment.ProfileCode]}" + System.Environment.NewLine;
            }
            foreach (var deletedEnvironment in deletedEnvironments)
            {
                details += $"{CommonAppCore.MessageDictionary["EnvironmentOfProfileDeleted", deletedEnvironment.EnvironmentCode, deletedEnvironment.ProfileCode]}" + System.Environment.NewLine;
            }

            string message = $"{CommonAppCore.MessageDictionary["AdministratorChangedEnvironments"]}" + System.Environment.NewLine + System.Environment.NewLine + details;

            // Published as an error-type message with a fresh object as sender and only the
            // message text set.
            CommonAppCore.EventBus.Publish(new ShowMessage(new object(), message, null, null, null, null, ShowMessage.Type.Error, null));
        }
    }
}
