/*
 * Presents one flat set of connection settings over three objects: the profile, its credential
 * model and the common environment settings. Most properties read from and write straight through
 * to those objects, so every change is seen by anyone else holding them. Only EnteredPassword is
 * kept in this instance. HasAllSettingsToConnect checks whether a connection can be attempted, and
 * IsLoginAutomatically adds the sign-in state, the stored credentials and the global ForcePasscode
 * preference on top of that check. GetMissingSettings turns the gaps into display labels from
 * CommonAppCore.LabelDictionary, choosing its checks by authentication mode and by whether the
 * preferences connection holds managed servers.
 */
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.Common.LnConnection
{
    /// <summary>
    /// A settings object to easily read the many connection settings, and store them both in memory, and in the profile clients and databases
    /// </summary>
    public class LnWebConnectionSettings
    {
        /// <summary>
        /// These fields hold the caller's objects, not copies made here. The property setters
        /// change those objects directly.
        /// </summary>
        ProfileModel _profile;
        ProfileEnvironmentCredentialModel _profileEnvironmentCredentialModel;
        CommonProfileEnvironmentSettings _commonProfileEnvironmentSettings;
        /// <summary>
        /// Holds the password typed for this attempt. Nothing here stores it in the credential
        /// model.
        /// </summary>
        string _EnteredPassword;

        //Constructors
        public LnWebConnectionSettings(ProfileModel profile) // This is used when there are no environments on this profile.
        {
            // With this constructor the credential and environment-settings fields stay null. Only
            // ProfileCode can then be read without a null dereference, and the check methods all
            // read those fields.
            _profile = profile;
        }

        public LnWebConnectionSettings(ProfileModel profile, ProfileEnvironmentCredentialModel profileEnvironmentCredentialModel, CommonProfileEnvironmentSettings commonProfileSettings)
        {
            _profile = profile;
            _profileEnvironmentCredentialModel = profileEnvironmentCredentialModel;
            _commonProfileEnvironmentSettings = commonProfileSettings;
        }

        //Settings Fields
        public string ProfileCode { get { return _profile.ProfileCode; } }
        public string EnvironmentCode { get { return _profileEnvironmentCredentialModel.EnvironmentCode; } set { _commonProfileEnvironmentSettings.EnvironmentCode = value; } }
        public string BaseUrl { get { return _commonProfileEnvironmentSettings.BaseUrl; } set { _commonProfileEnvironmentSettings.BaseUrl = value; } }
        public string Username { get { return _profileEnvironmentCredentialModel.Username; } set { _profileEnvironmentCredentialModel.Username = value; } }
        public string EnteredPassword { get { return _EnteredPassword; } set { _EnteredPassword = value; } }
        /// <summary>
        /// There is no setter, so the stored password can only come from the credential model
        /// passed in.
        /// </summary>
        public string Password { get { return _profileEnvironmentCredentialModel.Password; } }
        public string Environment { get { return _commonProfileEnvironmentSettings.Environment; } set { _commonProfileEnvironmentSettings.Environment = value; } }
        public string BshellCommand { get { return _commonProfileEnvironmentSettings.BshellCommand; } set { _commonProfileEnvironmentSettings.BshellCommand = value; } }
        public int Company { get { return _commonProfileEnvironmentSettings.Company; } set { _commonProfileEnvironmentSettings.Company = value; } }
        /// <summary>
        /// A null IsAutoLogin or IsAutoLoginNextTime reads as false.
        /// </summary>
        public bool IsAutoLogin { get { return _commonProfileEnvironmentSettings.IsAutoLogin.GetValueOrDefault(); } set { _commonProfileEnvironmentSettings.IsAutoLogin = value; } }
        public bool IsAutoLoginNextTime { get { return _commonProfileEnvironmentSettings.IsAutoLoginNextTime.GetValueOrDefault(); } set { _commonProfileEnvironmentSettings.IsAutoLoginNextTime = value; } }
        public bool IsUserSignedIn { get { return _commonProfileEnvironmentSettings.IsUserSignedIn; } set { _commonProfileEnvironmentSettings.IsUserSignedIn = value; } }
        /// <summary>
        /// Turning IonApi authentication on also sets IsAutoLoginNextTime to false. Turning it off
        /// leaves that flag as it is.
        /// </summary>
        public bool IsAuthenticationViaIonApi { get { return _commonProfileEnvironmentSettings.IsAuthenticationViaIonApi; } set { _commonProfileEnvironmentSettings.IsAuthenticationViaIonApi = value; if (value) { IsAutoLoginNextTime = false; } } }
        public string OAuth2BaseUrl { get { return _commonProfileEnvironmentSettings.OAuth2BaseUrl; } set { _commonProfileEnvironmentSettings.OAuth2BaseUrl = value; } }
        public string Tenant { get { return _commonProfileEnvironmentSettings.Tenant; } set { _commonProfileEnvironmentSettings.Tenant = value; } }
        public string ClientId { get { return _commonProfileEnvironmentSettings.ClientId; } set { _commonProfileEnvironmentSettings.ClientId = value; } }
        public string ClientSecret { get { return _commonProfileEnvironmentSettings.ClientSecret; } set { _commonProfileEnvironmentSettings.ClientSecret = value; } }
        public string RedirectUri { get { return _commonProfileEnvironmentSettings.RedirectUri; } set { _commonProfileEnvironmentSettings.RedirectUri = value; } }
        public string IonApiJson { get { return _commonProfileEnvironmentSettings.IonApiJson; } set { _commonProfileEnvironmentSettings.IonApiJson = value; } }

        /// <summary>
        /// Determines whether there should be automatic login
        /// </summary>
        /// <returns></returns>
        public bool IsLoginAutomatically()
        {
            // this is a fix for not having the user click "continue" when logging in with an empty password, but forcing passcode is on
            bool result = false;
            // Requires an empty typed password so that only the stored one is used. Example:
            // IsAutoLogin and IsUserSignedIn are true, EnteredPassword is blank, Username is "u",
            // the stored Password is "p", the settings are complete and ForcePasscode is false, so
            // the result is true. Typing any non-blank password, or ForcePasscode being true,
            // makes it false. HasAllSettingsToConnect then passes its password test through the
            // stored Password.
            if (IsAutoLogin && IsUserSignedIn &&
                string.IsNullOrWhiteSpace(EnteredPassword) &&
                !string.IsNullOrWhiteSpace(Username) &&
                !string.IsNullOrWhiteSpace(Password) &&
                HasAllSettingsToConnect() &&
                !Dorveren.MobileX.Common.Lib.CommonAppCore.AppSettings.ForcePasscode)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Determines whether all the necessary settings are filled out to attempt connection
        /// </summary>
        /// <returns></returns>
        public bool HasAllSettingsToConnect()
        {
            bool result = false;
            // Version 6 WebUIServerURL been replace by IonApiJson
            if (IsAuthenticationViaIonApi)
            {
                // The IonApi route needs only the JSON text and a company number above zero.
                // BaseUrl, Environment, Username and both passwords are not checked.
                if (!string.IsNullOrWhiteSpace(IonApiJson) &&
                    Company > 0)
                {
                    result = true;
                }
            }
            else
            {
                // Either the typed or the stored password satisfies this test. A Company of zero
                // or below fails it.
                if (!string.IsNullOrWhiteSpace(BaseUrl) &&
                    !string.IsNullOrWhiteSpace(Environment) &&
                    Company > 0 &&
                    !string.IsNullOrWhiteSpace(Username) &&
                    (!string.IsNullOrWhiteSpace(EnteredPassword) || !string.IsNullOrWhiteSpace(Password)))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the missing settings.
        /// </summary>
        /// <returns></returns>
        public List<string> GetMissingSettings()
        {
            // Labels are added in the order of the checks, and an empty list means nothing was
            // found missing. Every label except the IonApi file entry is looked up in
            // CommonAppCore.LabelDictionary each time this runs.
            var result = new List<string>();
            if (IsAuthenticationViaIonApi)
            {
                if (string.IsNullOrWhiteSpace(IonApiJson))
                {
                    // This entry is fixed text, not a label from the dictionary.
                    result.Add("IonApi file");
                }
                // BaseUrl is listed here even though HasAllSettingsToConnect does not need it for
                // IonApi.
                if (string.IsNullOrWhiteSpace(BaseUrl))
                {
                    result.Add(CommonAppCore.LabelDictionary["WebUIServerURL"].LabelText);
                }
                if (Company <= 0)
                {
                    result.Add(CommonAppCore.LabelDictionary["Company"].LabelText);
                }
            }
            else
            {
                // Reads the managed server list from the preferences connection on every call.
                // With none stored, all five direct-connection fields are checked.
                if (ManagedServer.GetManagedServers(CommonAppCore.PreferencesDataConnection).Count == 0)
                {
                    if (string.IsNullOrWhiteSpace(Username))
                    {
                        result.Add(CommonAppCore.LabelDictionary["Username"].LabelText);
                    }
                    // Only the typed password is checked here, so a stored Password does not keep
                    // "Password" off the list.
                    if (string.IsNullOrWhiteSpace(EnteredPassword))
                    {
                        result.Add(CommonAppCore.LabelDictionary["Password"].LabelText);
                    }
                    if (string.IsNullOrWhiteSpace(BaseUrl))
                    {
                        result.Add(CommonAppCore.LabelDictionary["WebUIServerURL"].LabelText);
                    }
                    if (string.IsNullOrWhiteSpace(Environment))
                    {
                        result.Add(CommonAppCore.LabelDictionary["Environment"].LabelText);
                    }
                    if (Company <= 0)
                    {
                        result.Add(CommonAppCore.LabelDictionary["Company"].LabelText);
                    }
                }
                else if (string.IsNullOrWhiteSpace(_commonProfileEnvironmentSettings.ManagedServer))
                {
                    // Managed servers exist but none is chosen in these settings, so the
                    // ManagedServer label comes first, followed by the same five checks as with no
                    // managed servers.
                    result.Add(CommonAppCore.LabelDictionary["ManagedServer"].LabelText);
                    if (string.IsNullOrWhiteSpace(Username))
                    {
                        result.Add(CommonAppCore.LabelDictionary["Username"].LabelText);
                    }
                    if (string.IsNullOrWhiteSpace(EnteredPassword))
                    {
                        result.Add(CommonAppCore.LabelDictionary["Password"].LabelText);
                    }
                    if (string.IsNullOrWhiteSpace(BaseUrl))
                    {
                        result.Add(CommonAppCore.LabelDictionary["WebUIServerURL"].LabelText);
                    }
                    if (string.IsNullOrWhiteSpace(Environment))
                    {
                        result.Add(CommonAppCore.LabelDictionary["Environment"].LabelText);
                    }
                    if (Company <= 0)
                    {
                        result.Add(CommonAppCore.LabelDictionary["Company"].LabelText);
                    }
                }
                else
                {
                    // A managed server is chosen, so only Username, the typed password and Company
                    // are checked. BaseUrl and Environment are not.
                    if (string.IsNullOrWhiteSpace(Username))
                    {
                        result.Add(CommonAppCore.LabelDictionary["Username"].LabelText);
                    }
                    if (string.IsNullOrWhiteSpace(EnteredPassword))
                    {
                        result.Add(CommonAppCore.LabelDictionary["Password"].LabelText);
                    }
                    if (Company <= 0)
                    {
                        result.Add(CommonAppCore.LabelDictionary["Company"].LabelText);
                    }
                }
            }

            return result;
        }
    }
}
