/*
 * Holds the shared state behind the add and edit screens for one profile environment: a
 * connection-settings model, username and password fields, and flags that decide which parts of
 * the form can be used. Subclasses supply SaveProfileEnvironmentSettings and call
 * SaveProfileEnvironmentCredentials. ProfileCode and EnvironmentCode read and write through
 * ModelInstance, so it must be set before they are used. Whenever the managed server or imported
 * JSON changes the model, RefreshDerivedProperties raises change notifications for the computed
 * flags, since they have no backing values of their own.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.BusinessRules;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public abstract class ProfileEnvironmentDetailViewModel : DetailViewModel
    {
        private bool _IsSaveAllowed;
        private string _EnvironmentLabel;
        private bool _IsBshellCommandVisible;

        /// <summary>
        /// Implemented by the add and edit subclasses to insert or update the settings row; it
        /// returns the write result so callers can react to failure.
        /// </summary>
        protected abstract WriteResult SaveProfileEnvironmentSettings();

        /// <summary>
        /// The field initializer runs before the constructor, so every subclass writes through the
        /// preferences connection captured at construction.
        /// </summary>
        protected IDataConnection DataConnection = CommonAppCore.PreferencesDataConnection;

        public ProfileEnvironmentDetailViewModel()
        {
            //update computed properties that we do not bind to a model
            RaisePropertyChanged("ConnectionSettings");

            // Loads the selectable managed servers once; the flag passed in is the same app
            // setting that IsCustomServerAllowed reads.
            ManagedServers = ManagedServerBusinessRules.GetCodeDescriptionEntities(CommonAppCore.PreferencesDataConnection, CommonAppCore.AppSettings.AllowCustomServerList);
        }

        public List<CodeDescriptionEntity> ManagedServers
        {
            get => GetValue<List<CodeDescriptionEntity>>();
            set => SetValue(value);
        }

        public ProfileEnvironmentConnectionSettingsModel ModelInstance
        {
            get => GetValue<ProfileEnvironmentConnectionSettingsModel>();

            set => SetNewValue(value);
        }

        public string ProfileCode
        {
            get => ModelInstance.ProfileCode;
            set => ModelInstance.ProfileCode = value;
        }

        public string EnvironmentCode
        {
            get => ModelInstance.EnvironmentCode;
            set => ModelInstance.EnvironmentCode = value;
        }

        public bool IsEnvironmentCodeEditable
        {
            get => GetValue<bool>();
            set => SetNewValue(value);
        }

        public string UsernameString
        {
            get => Username;
            // Trims the input and keeps null as null, and only a changed username clears Password.
            // Example: setting " bob " while Username is "bob" changes nothing, not even the
            // password.
            set
            {
                string s = null;
                if (value != null)
                {
                    s = value.Trim();
                }
                if (s != Username)
                {
                    // clear password and set username
                    Password = null;
                    Username = s;
                }
            }
        }

        public string Username
        {
            get => GetValue<string>();
            set
            {
                SetNewValue(value);
                // Keeps bindings on UsernameString in step, since that property only forwards this
                // one.
                RaisePropertyChanged("UsernameString");
            }
        }

        public string EnteredPassword
        {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        public string Password
        {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        public bool IsSaveAllowed
        {
            get => _IsSaveAllowed;
            set
            {
                _IsSaveAllowed = value;
                RaisePropertyChanged();
            }
        }

        public string EnvironmentLabel
        {
            get => _EnvironmentLabel;
            set => _EnvironmentLabel = value;
        }

        public bool IsBshellCommandVisible
        {
            get => _IsBshellCommandVisible;
            set
            {
                _IsBshellCommandVisible = value;
                RaisePropertyChanged();
            }
        }

        public bool IsBshellCommandReadonly
        {
            // A missing value in the shared environment settings is read as false.
            get => AppCore.ProfileEnvironmentSettings.IsBshellCommandReadonly.GetValueOrDefault();
        }

        public bool IsCustomServerAllowed
        {
            get => CommonAppCore.AppSettings.AllowCustomServerList;
        }

        /// <summary>
        /// Importing needs a loaded model, no managed server chosen, and custom servers enabled in
        /// app settings.
        /// </summary>
        public bool IsCustomConnectionSettingsImportAllowed
        {
            get
            {
                if (ModelInstance == null) return false;

                return (
                    IsManagedServerSet == false &&
                    IsCustomServerAllowed);
            }
        }

        /// <summary>
        /// Same rule as the import flag, plus the model must not authenticate through ION API.
        /// </summary>
        public bool AreCustomConnectionSettingsAllowed
        {
            get
            {
                if (ModelInstance == null) return false;

                return (
                    ModelInstance.IsAuthenticationViaIonApi == false &&
                    IsManagedServerSet == false &&
                    IsCustomServerAllowed);
            }
        }

        public bool IsConnectionSettingsStringAllowed
        {
            get => false;
        }

        public bool IsManagedServerVisible
        {
            // Visible when more than one server is listed, or whenever custom servers are off.
            // Example: one listed server with custom servers allowed hides it.
            get => ((ManagedServers != null && ManagedServers.Count > 1) || IsCustomServerAllowed == false);
        }

        public bool IsManagedServerSet
        {
            get
            {
                // A null model and an empty server name both count as not set.
                if (string.IsNullOrEmpty(ModelInstance?.ManagedServer))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        
        public void ManagedServerChanged()
        {
            if (ModelInstance == null) return;

            // Looks up the chosen server by name. An unknown or empty name resets the model to no
            // server, with an empty environment, base URL and ION API JSON. Otherwise the server's
            // stored properties JSON is applied onto the model.
            ManagedServer managedServer = ManagedServer.GetManagedServer(DataConnection, ModelInstance.ManagedServer);

            if (managedServer == null)
            {
                // Clearing the name makes IsManagedServerSet false, which enables custom settings
                // again when the app allows them.
                ModelInstance.ManagedServer = null;

                ModelInstance.IsAuthenticationViaIonApi = false;
                ModelInstance.Environment = "";
                ModelInstance.BaseUrl = "";
                ModelInstance.IonApiJson = "";
            }
            else
            {
                ModelInstance.ManagedServer = managedServer.Name;

                ConnectionJsonUtils.ProcessPropertiesJsonString(ModelInstance, managedServer.Server);
            }

            // The derived flags depend on ManagedServer and IsAuthenticationViaIonApi, and both
            // may have just changed.
            RefreshDerivedProperties();
        }

        protected virtual void SaveProfileEnvironmentCredentials(bool passwordChanged = true)
        {
            // Credentials are stored only when the model does not authenticate through ION API.
            if (ModelInstance.IsAuthenticationViaIonApi == false)
            {
                ProfileEnvironmentCredentialModel profileEnvironmentCredentials = new ProfileEnvironmentCredentialModel
                {
                    ProfileCode = this.ProfileCode,
                    EnvironmentCode = this.EnvironmentCode,
                    Username = this.Username
                };

                // With passwordChanged false, EnteredPassword is left unset on the record that is
                // passed to Save.
                if (passwordChanged)
                {
                    profileEnvironmentCredentials.EnteredPassword = this.EnteredPassword;
                }

                profileEnvironmentCredentials.Save(DataConnection);
            }
        }

        public void HandlePropertiesJsonString(string jsonText, System.Action<bool> jsonCallback)
        {
            // Reports through the callback whether the JSON was applied; the derived flags are
            // refreshed in both cases.
            if (ConnectionJsonUtils.ProcessPropertiesJsonString(ModelInstance, jsonText))
            {
                jsonCallback?.Invoke(true);
            }
            else
            {
                jsonCallback?.Invoke(false);
            }

            RefreshDerivedProperties();
        }

        /// <summary>
        /// Only raises notifications and computes nothing, so it can be called after any change
        /// that touches the model.
        /// </summary>
        public void RefreshDerivedProperties()
        {
            RaisePropertyChanged("IsManagedServerVisible");
            RaisePropertyChanged("IsManagedServerSet");

            RaisePropertyChanged("AreCustomConnectionSettingsAllowed");
            RaisePropertyChanged("IsCustomConnectionSettingsImportAllowed");
            RaisePropertyChanged("IsConnectionSettingsStringAllowed");
        }
    }
}
