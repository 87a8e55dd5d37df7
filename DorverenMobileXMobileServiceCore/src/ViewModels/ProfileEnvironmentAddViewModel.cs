/*
 * Prepares a connection-settings model for a new environment of a given profile, and on save
 * inserts the environment row, then its credentials and connection settings. The constructor loads
 * the profile and picks the first managed server not yet used by that profile, if there is one. It
 * applies that server through the base class's ManagedServerChanged. SaveNewProfileEnvironment
 * deletes the inserted environment row again when the settings insert fails. It publishes
 * EnvironmentAdded on the event bus only when both inserts succeed, and the callback receives both
 * results at the end.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.BusinessRules;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ProfileEnvironmentAddViewModel : ProfileEnvironmentDetailViewModel
    {
        private ProfileEnvironmentModel _profileEnvironmentModel;

        public ProfileEnvironmentModel ProfileEnvironmentModel
        {
            get => _profileEnvironmentModel;
            private set => _profileEnvironmentModel = value;
        }

        public ProfileEnvironmentAddViewModel(string profileCode)
        {
            IsEnvironmentCodeEditable = true;
            IsBshellCommandVisible = false;

            AppCore.Instance.InitializeProfile(profileCode);

            ProfileEnvironmentConnectionSettingsModel settings = new ProfileEnvironmentConnectionSettingsModel();
            settings.Initialize(profileCode);

            IsSaveAllowed = true;

            EnvironmentLabel = Labels["Description"].LabelText;

            RaisePropertyChanged("ConnectionSettings");

            // ModelInstance must be set before ManagedServerChanged and RefreshDerivedProperties
            // below, since both read it; ProfileCode and EnvironmentCode also read through it.
            ModelInstance = settings;

            string firstUnusedManagedServer = ManagedServerBusinessRules.GetFirstNotUsedManagedServer(CommonAppCore.PreferencesDataConnection, profileCode);
            // A null or empty result, for example when no unused server exists, leaves
            // ManagedServer unset on the fresh model.
            if (!string.IsNullOrEmpty(firstUnusedManagedServer))
            {
                ModelInstance.ManagedServer = firstUnusedManagedServer;
                ManagedServerChanged();
            }

            RefreshDerivedProperties();
        }

        public void SaveNewProfileEnvironment(Action<WriteResult, WriteResult> callBack)
        {
            WriteResult profileEnvironmentCreateResult = new WriteResult();
            WriteResult profileEnvironmentSettingsCreateResult = new WriteResult();

            // Computed before the insert below, otherwise the new row itself would make the
            // profile look as though it already had an environment.
            var isProfileFirstEnvironment = ProfileEnvironment.AnyEnvironmentForProfileExist(DataConnection, ProfileCode) == false;

            ProfileEnvironmentModel = new ProfileEnvironmentModel(ProfileCode, EnvironmentCode);
            profileEnvironmentCreateResult = ProfileEnvironmentModel.Insert(DataConnection, ProfileEnvironmentModel);

            if (profileEnvironmentCreateResult.IsSuccessful)
            {
                // update current environment code for the cases with first environment
                if (isProfileFirstEnvironment)
                {
                    ProfileModel.UpdateCurrentEnvironmentCode(
                        DataConnection,
                        new ProfileModel { ProfileCode = ProfileCode, CurrentEnvironmentCode = EnvironmentCode });
                }

                // The credential save returns no result, so only the settings insert decides
                // whether the environment is kept.
                SaveProfileEnvironmentCredentials();
                profileEnvironmentSettingsCreateResult = SaveProfileEnvironmentSettings();

                if (profileEnvironmentSettingsCreateResult.IsSuccessful) CommonAppCore.EventBus.Publish(new EnvironmentAdded(this, null));
                else
                {
                    // Rolls back the environment row inserted above, so a failed settings insert
                    // does not leave an environment without settings.
                    var profileEnvironment =
                        ProfileEnvironment.GetProfileEnvironment(CommonAppCore.PreferencesDataConnection, ProfileCode, EnvironmentCode);
                    profileEnvironment.Delete(CommonAppCore.PreferencesDataConnection);
                }
            }

            // When the environment insert fails, the second result is the default WriteResult
            // created at the top, not a settings outcome.
            callBack.Invoke(profileEnvironmentCreateResult, profileEnvironmentSettingsCreateResult);
        }

        /// <summary>
        /// Insert variant of the base class's abstract hook, while the edit view model updates the
        /// row instead.
        /// </summary>
        protected override WriteResult SaveProfileEnvironmentSettings()
        {
            return ModelInstance.InsertProfileEnvironmentConnectionSettings(DataConnection);
        }
    }
}
