/*
 * Loads an existing environment's connection settings and credentials in two queued jobs, and lets
 * the user save once both have finished. The credentials job reads ProfileCode and EnvironmentCode
 * through the ModelInstance that the settings job assigns, so it depends on that job having run.
 * Each finish step sets its own loaded flag and calls SetIsSaveAllowed, which enables saving only
 * when both flags are true. After a save, the values of the profile's current environment are
 * copied into the app-wide settings. MustAppRestartBeForced and CanAskForAppRestart then tell the
 * screen whether to restart.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Security;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ProfileEnvironmentEditViewModel : ProfileEnvironmentDetailViewModel
    {
        private bool _areSettingsLoaded;
        private bool _areCredentialsLoaded;
        private bool _isSaved;
        /// <summary>
        /// Guards the check-then-set in SetIsSaveAllowed, so the two finish callbacks cannot
        /// interleave it.
        /// </summary>
        private readonly object _isSaveAllowedLock = new object();

        public ProfileEnvironmentEditViewModel(string profileCode, string environmentCode)
        {
            // Saving stays disabled until both load jobs finish, and UpdateProfileEnvironment
            // ignores calls until then.
            IsSaveAllowed = false;
            IsBshellCommandVisible = true;
            EnvironmentLabel = Labels["Environment"].LabelText;

            CommonAppCore.JobQueue.AddJob("GetProfileEnvironmentSettings",
                (JobResult<ProfileEnvironmentSettings> s) => { return BeginGetProfileEnvironmentSettings(s, profileCode, environmentCode); },
                FinishGetProfileEnvironmentSettings, "ProfileEnvironmentSetting", JobQueue.GENERAL_FLAG);

            // Also lists the settings job's tag, because the Begin step reads the codes from the
            // ModelInstance that the settings job assigns.
            CommonAppCore.JobQueue.AddJob("GetProfileEnvironmentCredentials",
                (JobResult<ProfileEnvironmentCredential> s) => { return BeginGetProfileEnvironmentCredentials(s); },
                FinishGetProfileEnvironmentCredentials, "ProfileEnvironmentCredential", "ProfileEnvironmentSetting", JobQueue.GENERAL_FLAG);
        }

        private JobResult<ProfileEnvironmentSettings> BeginGetProfileEnvironmentSettings(JobResult<ProfileEnvironmentSettings> jobResult, string profileCode, string environmentCode)
        {
            var profileEnvironment = ProfileEnvironmentConnectionSettingsModel.ReadProfileEnvironmentConnectionSettings(
                DataConnection, profileCode, environmentCode);

            // Replacing the model here makes ProfileCode and EnvironmentCode resolvable for the
            // credentials job.
            ModelInstance = profileEnvironment;

            return jobResult;
        }

        private void FinishGetProfileEnvironmentSettings(JobResult<ProfileEnvironmentSettings> jobResult)
        {
            _areSettingsLoaded = true;
            SetIsSaveAllowed();
            RefreshDerivedProperties();
        }

        private JobResult<ProfileEnvironmentCredential> BeginGetProfileEnvironmentCredentials(JobResult<ProfileEnvironmentCredential> jobResult)
        {
            var credential = ProfileEnvironmentCredential.GetCredential(
                    DataConnection, ProfileCode, EnvironmentCode
                );

            // Assigning Username directly bypasses UsernameString, so the loaded Password is not
            // cleared.
            Username = credential.Username;
            Password = credential.Password;

            return jobResult;
        }

        private void FinishGetProfileEnvironmentCredentials(JobResult<ProfileEnvironmentCredential> jobResult)
        {
            _areCredentialsLoaded = true;
            SetIsSaveAllowed();
        }

        private void SetIsSaveAllowed()
        {
            lock (_isSaveAllowedLock)
            {
                if (_areCredentialsLoaded && _areSettingsLoaded)
                {
                    IsSaveAllowed = true;
                }
            }
        }

        public void UpdateProfileEnvironment(bool passwordChanged, Action<WriteResult, WriteResult> callBack)
        {
            // Calls made before both loads finish do nothing and do not invoke the callback.
            if (IsSaveAllowed)
            {
                SaveProfileEnvironmentCredentials(passwordChanged);
                WriteResult settingsResult = SaveProfileEnvironmentSettings();

                if (CommonAppCore.Profile.CurrentEnvironmentCode == EnvironmentCode && passwordChanged)
                {
                    // Only the live connection settings of the profile's active environment
                    // receive the new password.
                    CommonAppCore.LnWebConnectionSettings.EnteredPassword = EnteredPassword;
                }
                // Set even when the settings write failed, and both restart checks read it.
                _isSaved = true;
                // The first result is a new default WriteResult, since the credential save returns
                // nothing.
                callBack?.Invoke(new WriteResult(), settingsResult);
            }
        }

        public bool MustAppRestartBeForced()
        {
            bool appRestartShouldBeForced = false;
            // True only after a save of the profile's current environment, once post-login setup
            // has run. Example: saving a non-current environment returns false here, but
            // CanAskForAppRestart can still return true.
            if (_isSaved &&
                string.IsNullOrWhiteSpace(EnvironmentCode) == false &&
                EnvironmentCode == Profile.GetCurrentEnvironmentCode
                   (CommonAppCore.PreferencesDataConnection, ProfileCode) &&
                AppCore.Instance.HasAfterLoginInitialized)
            {
                appRestartShouldBeForced = true;
            }

            return appRestartShouldBeForced;
        }

        public bool CanAskForAppRestart()
        {
            bool appRestartShouldBeAsked = false;
            // Looser than MustAppRestartBeForced: a save of any environment qualifies.
            if (_isSaved && AppCore.Instance.HasAfterLoginInitialized)
            {
                appRestartShouldBeAsked = true;
            }

            return appRestartShouldBeAsked;

        }

        protected override WriteResult SaveProfileEnvironmentSettings()
        {
            WriteResult writeResult = ModelInstance.UpdateProfileEnvironmentConnectionSettings(DataConnection);
            // On failure the app-wide settings are left unchanged.
            if (writeResult.IsSuccessful == false)
            {
                return writeResult;
            }

            // Mirrors the saved values into the in-memory settings only for the profile's current
            // environment, so the running session uses the edited values.
            if (EnvironmentCode == Profile.GetCurrentEnvironmentCode(CommonAppCore.PreferencesDataConnection, ProfileCode))
            {
                AppCore.ProfileEnvironmentSettings.EnvironmentCode = EnvironmentCode;

                AppCore.ProfileEnvironmentSettings.BaseUrl = ModelInstance.BaseUrl;
                AppCore.ProfileEnvironmentSettings.Environment = ModelInstance.Environment;
                AppCore.ProfileEnvironmentSettings.BshellCommand = ModelInstance.BshellCommand;
                AppCore.ProfileEnvironmentSettings.Company = ModelInstance.Company;

                AppCore.ProfileEnvironmentSettings.IsAuthenticationViaIonApi = ModelInstance.IsAuthenticationViaIonApi;
                AppCore.ProfileEnvironmentSettings.IonApiJson = ModelInstance.IonApiJson;
                AppCore.ProfileEnvironmentSettings.OAuth2BaseUrl = ModelInstance.OAuth2BaseUrl;
                AppCore.ProfileEnvironmentSettings.Tenant = ModelInstance.Tenant;
                AppCore.ProfileEnvironmentSettings.ClientId = ModelInstance.ClientId;
                // The model holds the client secret encrypted for its profile code, while the
                // in-memory copy is kept decrypted.
                AppCore.ProfileEnvironmentSettings.ClientSecret = ProfileEnvironmentSettingsEncryptor.Decrypt(ModelInstance.ProfileCode, ModelInstance.ClientSecret);
                AppCore.ProfileEnvironmentSettings.RedirectUri = ModelInstance.RedirectUri;

            }
            return writeResult;
        }
    }
}
