/*
 * Holds the connection settings of one profile environment as typed values in the model's value
 * store, and maps them to and from separate ProfileEnvironmentSetting rows keyed by profile code,
 * environment code and setting name. InsertProfileEnvironmentConnectionSettings creates one row
 * per key. UpdateProfileEnvironmentConnectionSettings fetches each of those rows and writes the
 * new value into it. ReadProfileEnvironmentConnectionSettings rebuilds a model from whatever rows
 * exist. ClientSecret is encrypted with ProfileCode when assigned and is kept, stored and read
 * back in that encrypted form, so ProfileCode has to be assigned first. Both write methods can run
 * Validate first, and Validate checks only ManagedServer.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Security;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Models
{
    /// <summary>
    /// Flattens one profile environment's connection settings, which are stored as one
    /// ProfileEnvironmentSetting row per key, into typed properties.
    /// </summary>
    public class ProfileEnvironmentConnectionSettingsModel : Model
    {
        /// <summary>
        /// Marks the model as new, which makes Validate check ManagedServer regardless of whether
        /// it is dirty.
        /// </summary>
        public void Initialize(String profileCode)
        {
            this.ProfileCode = profileCode;
            // Initialize is the only place shown that sets EntityState to New. A model built by
            // ReadProfileEnvironmentConnectionSettings does not pass through here, so Validate
            // checks ManagedServer on such a model only after it becomes dirty.
            this.EntityState = EntityState.New;
        }

        public String ProfileCode
        {
            get
            {
                return GetValue<String>(nameof(this.ProfileCode));
            }
            set
            {
                // SetNewValue takes the value first and the key second, the reverse of
                // SetValue(name, value). The key is the property name, which is also the name
                // GetValue and IsDirty use to find the value.
                SetNewValue(value, nameof(this.ProfileCode));
            }
        }
        public String EnvironmentCode
        {
            get
            {
                return GetValue<String>(nameof(this.EnvironmentCode));
            }
            set
            {
                SetNewValue(value, nameof(this.EnvironmentCode));
            }
        }

        public String BaseUrl
        {
            get
            {
                return GetValue<String>(nameof(this.BaseUrl));
            }
            set
            {
                SetNewValue(value, nameof(this.BaseUrl));
            }
        }
        public String Environment
        {
            get
            {
                return GetValue<String>(nameof(this.Environment));
            }
            set
            {
                SetNewValue(value, nameof(this.Environment));
            }
        }
        public String BshellCommand
        {
            get
            {
                return GetValue<String>(nameof(this.BshellCommand));
            }
            set
            {
                SetNewValue(value, nameof(this.BshellCommand));
            }
        }
        public int Company
        {
            get
            {
                // A missing Company row is read back as 0, so 0 here can mean either no row or a
                // row with no integer value.
                return GetValue<int>(nameof(this.Company));
            }
            set
            {
                SetNewValue(value, nameof(this.Company));
            }
        }
        public bool IsAuthenticationViaIonApi
        {
            get
            {
                // Written to and read from the BooleanValue column of its setting row, not
                // StringValue.
                return GetValue<Boolean>(nameof(this.IsAuthenticationViaIonApi));
            }
            set
            {
                SetNewValue(value, nameof(this.IsAuthenticationViaIonApi));
            }
        }
        public String OAuth2BaseUrl
        {
            get
            {
                return GetValue<String>(nameof(this.OAuth2BaseUrl));
            }
            set
            {
                SetNewValue(value, nameof(this.OAuth2BaseUrl));
            }
        }

        public String IonApiJson
        {
            get
            {
                return GetValue<String>(nameof(this.IonApiJson));
            }
            set
            {
                SetNewValue(value, nameof(this.IonApiJson));
            }
        }

        public String Tenant
        {
            get
            {
                return GetValue<String>(nameof(this.Tenant));
            }
            set
            {
                SetNewValue(value, nameof(this.Tenant));
            }
        }

        public String ClientId
        {
            get
            {
                return GetValue<String>(nameof(this.ClientId));
            }
            set
            {
                SetNewValue(value, nameof(this.ClientId));
            }
        }

        /// <summary>
        /// The getter returns the stored encrypted form. The setter encrypts with ProfileCode, so
        /// ProfileCode must be set before ClientSecret.
        /// </summary>
        public String ClientSecret
        {
            get
            {
                return GetValue<String>(nameof(this.ClientSecret));
            }
            set
            {
                // Any value assigned here is encrypted, including a value that is already
                // ciphertext. For that reason the read method stores the loaded secret through
                // SetNewValue and bypasses this setter, so the secret is not encrypted twice.
                var encryptedValue = ProfileEnvironmentSettingsEncryptor.Encrypt(this.ProfileCode, value);
                // The getter returns exactly this encrypted string. Insert and Update therefore
                // pass the ciphertext to the setting row unchanged.
                SetNewValue(encryptedValue, nameof(this.ClientSecret));
            }
        }

        public String RedirectUri
        {
            get
            {
                return GetValue<String>(nameof(this.RedirectUri));
            }
            set
            {
                SetNewValue(value, nameof(this.RedirectUri));
            }
        }

        public String ManagedServer
        {
            get
            {
                return GetValue<String>(nameof(this.ManagedServer));
            }
            set
            {
                SetNewValue(value, nameof(this.ManagedServer));
            }
        }

        /// <summary>
        /// Inserts one row per setting key. Every key listed here must also be read by
        /// ReadProfileEnvironmentConnectionSettings and updated by
        /// UpdateProfileEnvironmentConnectionSettings.
        /// </summary>
        public WriteResult InsertProfileEnvironmentConnectionSettings(IDataConnection dataConnection, bool validate = false)
        {
            // After validation the result is never reassigned, so the caller gets either the
            // NotValid validation result or this default WriteResult. The outcomes of the
            // individual Insert calls are not collected into it.
            WriteResult result = new WriteResult();
            // Validation is skipped unless requested. When it fails, the invalid result is
            // returned before any write.
            if (validate == true)
            {
                // Validate clears earlier errors on this model and then checks ManagedServer
                // against the AppSettings.AllowCustomServerList flag.
                result = Validate(dataConnection, this);
                if (result.WriteState == WriteState.NotValid)
                {
                    return result;
                }
            }

            // All rows go in one transaction, so a failed insert leaves no partial set of
            // settings.
            dataConnection.RunInTransaction(() =>
            {
                // The setting-name strings are matched exactly by the read method's case-sensitive
                // dictionary. A key spelled "baseUrl" here would be inserted but then read back as
                // missing, which gives null.
                var baseUrlSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "BaseUrl", this.BaseUrl);

                baseUrlSetting.Insert(dataConnection);

                var environmentSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "Environment", this.Environment);

                environmentSetting.Insert(dataConnection);

                var bshellCommandSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "BshellCommand", this.BshellCommand);

                bshellCommandSetting.Insert(dataConnection);

                // Stored as an integer setting. The update reads it back through IntegerValue.
                var companySetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "Company", this.Company);

                companySetting.Insert(dataConnection);

                // Stored as a boolean setting. The update reads it back through BooleanValue.
                var isAuthenticationViaIonApiSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "IsAuthenticationViaIonApi", IsAuthenticationViaIonApi);

                isAuthenticationViaIonApiSetting.Insert(dataConnection);

                var ionApiJsonSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "IonApiJson", this.IonApiJson);

                ionApiJsonSetting.Insert(dataConnection);

                var oauth2BaseUrlSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "OAuth2BaseUrl", this.OAuth2BaseUrl);

                oauth2BaseUrlSetting.Insert(dataConnection);

                var tenantSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "Tenant", this.Tenant);

                tenantSetting.Insert(dataConnection);

                var clientIdSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "ClientId", this.ClientId);

                clientIdSetting.Insert(dataConnection);

                // Passes the already encrypted value held by the model.
                var clientSecretSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "ClientSecret", this.ClientSecret);

                clientSecretSetting.Insert(dataConnection);

                var redirectUriSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "RedirectUri", this.RedirectUri);

                redirectUriSetting.Insert(dataConnection);

                var managedServerSetting = new ProfileEnvironmentSetting(this.ProfileCode, this.EnvironmentCode,
                    "ManagedServer", this.ManagedServer);

                managedServerSetting.Insert(dataConnection);
            });

            return result;

        }

        /// <summary>
        /// Expects every setting row to exist already, as written by
        /// InsertProfileEnvironmentConnectionSettings.
        /// </summary>
        public WriteResult UpdateProfileEnvironmentConnectionSettings(IDataConnection dataConnection, bool validate = false)
        {
            // As with insert, this result carries only the validation outcome. The Write results
            // of the twelve rows are not checked here.
            WriteResult result = new WriteResult();
            if (validate == true)
            {
                result = Validate(dataConnection, this);
                if (result.WriteState == WriteState.NotValid)
                {
                    return result;
                }
            }

            // A single transaction keeps the twelve setting rows consistent with each other.
            dataConnection.RunInTransaction(() =>
            {
                // Each block follows the same steps. It fetches the existing row for this profile,
                // environment and key, replaces only the value column that matches the key's type,
                // and writes the row back.
                var baseUrlSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "BaseUrl");

                baseUrlSetting.StringValue = this.BaseUrl;
                baseUrlSetting.Write(dataConnection);

                var environmentSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "Environment");

                environmentSetting.StringValue = this.Environment;
                environmentSetting.Write(dataConnection);

                var bshellCommandSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "BshellCommand");

                bshellCommandSetting.StringValue = this.BshellCommand;
                bshellCommandSetting.Write(dataConnection);

                var companySetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "Company");

                // Company goes into IntegerValue. This matches the integer constructor used on
                // insert and the IntegerValue read in ReadProfileEnvironmentConnectionSettings.
                companySetting.IntegerValue = this.Company;
                companySetting.Write(dataConnection);


                var isAuthenticationViaIonApi = ProfileEnvironmentSetting.GetSetting(dataConnection, 
                    this.ProfileCode, this.EnvironmentCode, "IsAuthenticationViaIonApi");

                // IsAuthenticationViaIonApi goes into BooleanValue, in line with how insert stores
                // it and how read loads it back.
                isAuthenticationViaIonApi.BooleanValue = this.IsAuthenticationViaIonApi;
                isAuthenticationViaIonApi.Write(dataConnection);

                var ionApiJsonSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "IonApiJson");

                ionApiJsonSetting.StringValue = this.IonApiJson;
                ionApiJsonSetting.Write(dataConnection);

                var oauth2BaseUrlSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "OAuth2BaseUrl");
                oauth2BaseUrlSetting.StringValue = this.OAuth2BaseUrl;
                oauth2BaseUrlSetting.Write(dataConnection);

                var tenantSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "Tenant");
                tenantSetting.StringValue = this.Tenant;
                tenantSetting.Write(dataConnection);

                var clientIdSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "ClientId");
                clientIdSetting.StringValue = this.ClientId;
                clientIdSetting.Write(dataConnection);

                var clientSecretSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "ClientSecret");
                // The property already holds ciphertext, so the row gets the same encrypted form
                // that insert stored and that read returns.
                clientSecretSetting.StringValue = this.ClientSecret;
                clientSecretSetting.Write(dataConnection);

                var redirectUriSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "RedirectUri");
                redirectUriSetting.StringValue = this.RedirectUri;
                redirectUriSetting.Write(dataConnection);

                var managedServerSetting = ProfileEnvironmentSetting.GetSetting(dataConnection,
                    this.ProfileCode, this.EnvironmentCode, "ManagedServer");
                managedServerSetting.StringValue = this.ManagedServer;
                managedServerSetting.Write(dataConnection);

            });

            return result;
        }


        /// <summary>
        /// A missing key yields null, 0 or false. A key that is present but has a null value yields
        /// "", 0 or false.
        /// </summary>
        public static ProfileEnvironmentConnectionSettingsModel ReadProfileEnvironmentConnectionSettings(IDataConnection dataConnection, String profileCode, String environmentCode)
        {

            // Returns every row for this profile and environment. If there are none, each property
            // below ends up at its missing-key default: null for the text settings, 0 for Company
            // and false for IsAuthenticationViaIonApi.
            var readProfileEnvironmentSettings = ProfileEnvironmentSetting.GetSettings(dataConnection, profileCode, environmentCode);

            // Dictionary uses the default ordinal, case-sensitive string comparer, so a row's
            // Setting must match the key literals below exactly.
            Dictionary<String, ProfileEnvironmentSetting> profileEnvironmentSettings = new Dictionary<string, ProfileEnvironmentSetting>();

            // If a key appears more than once, the first row returned wins.
            foreach (var profileEnvironmentSetting in readProfileEnvironmentSettings)
            {
                if (!profileEnvironmentSettings.ContainsKey(profileEnvironmentSetting.Setting))
                {
                    profileEnvironmentSettings.Add(profileEnvironmentSetting.Setting, profileEnvironmentSetting);
                }
            }

            // Created with the constructor and not through Initialize, so EntityState is left as
            // the constructor sets it and is not marked New.
            var retProfileEnvironmentConnectionSettingModel = new ProfileEnvironmentConnectionSettingsModel();
            // ProfileCode is assigned first. ClientSecret is read back in its stored encrypted
            // form.
            retProfileEnvironmentConnectionSettingModel.ProfileCode = profileCode;
            retProfileEnvironmentConnectionSettingModel.EnvironmentCode = environmentCode;

            // Every property is first set to its missing-key default and then overwritten only if
            // a row exists. This way each property is assigned even when no row exists.
            retProfileEnvironmentConnectionSettingModel.BaseUrl = null;
            if (profileEnvironmentSettings.ContainsKey("BaseUrl"))
            {
                retProfileEnvironmentConnectionSettingModel.BaseUrl = profileEnvironmentSettings["BaseUrl"].StringValue ?? "";
            }

            retProfileEnvironmentConnectionSettingModel.Environment = null;
            if (profileEnvironmentSettings.ContainsKey("Environment"))
            {
                retProfileEnvironmentConnectionSettingModel.Environment = profileEnvironmentSettings["Environment"].StringValue ?? "";
            }

            retProfileEnvironmentConnectionSettingModel.BshellCommand = null;
            if (profileEnvironmentSettings.ContainsKey("BshellCommand"))
            {
                retProfileEnvironmentConnectionSettingModel.BshellCommand = profileEnvironmentSettings["BshellCommand"].StringValue ?? "";
            }

            retProfileEnvironmentConnectionSettingModel.Company = 0;
            if (profileEnvironmentSettings.ContainsKey("Company"))
            {
                // Worked case: a Company row holding IntegerValue 42 gives 42, while a Company row
                // whose IntegerValue is null gives 0, the same as no row at all.
                retProfileEnvironmentConnectionSettingModel.Company = profileEnvironmentSettings["Company"].IntegerValue ?? 0;
            }

            retProfileEnvironmentConnectionSettingModel.IsAuthenticationViaIonApi = false;
            if (profileEnvironmentSettings.ContainsKey("IsAuthenticationViaIonApi"))
            {
                // A row whose BooleanValue is null reads as false, just as a missing row does.
                retProfileEnvironmentConnectionSettingModel.IsAuthenticationViaIonApi = profileEnvironmentSettings["IsAuthenticationViaIonApi"].BooleanValue ?? false;
            }

            retProfileEnvironmentConnectionSettingModel.IonApiJson = null;
            if (profileEnvironmentSettings.ContainsKey("IonApiJson"))
            {
                retProfileEnvironmentConnectionSettingModel.IonApiJson = profileEnvironmentSettings["IonApiJson"].StringValue ?? "";
            }


            retProfileEnvironmentConnectionSettingModel.OAuth2BaseUrl = null;
            if (profileEnvironmentSettings.ContainsKey("OAuth2BaseUrl"))
            {
                retProfileEnvironmentConnectionSettingModel.OAuth2BaseUrl = profileEnvironmentSettings["OAuth2BaseUrl"].StringValue ?? "";
            }

            retProfileEnvironmentConnectionSettingModel.Tenant = null;
            if (profileEnvironmentSettings.ContainsKey("Tenant"))
            {
                retProfileEnvironmentConnectionSettingModel.Tenant = profileEnvironmentSettings["Tenant"].StringValue ?? "";
            }

            retProfileEnvironmentConnectionSettingModel.ClientId = null;
            if (profileEnvironmentSettings.ContainsKey("ClientId"))
            {
                retProfileEnvironmentConnectionSettingModel.ClientId = profileEnvironmentSettings["ClientId"].StringValue ?? "";
            }

            // The cast gives the null literal the String type, so SetNewValue is called with a
            // String value like the other text settings. This path skips the ClientSecret setter
            // and so skips encryption.
            retProfileEnvironmentConnectionSettingModel.SetNewValue((String)null, nameof(retProfileEnvironmentConnectionSettingModel.ClientSecret));
            if (profileEnvironmentSettings.ContainsKey("ClientSecret"))
            {
                // The stored ciphertext is placed into the model as it is. If this model is later
                // passed to Update, the same encrypted string is written back to the row.
                retProfileEnvironmentConnectionSettingModel.SetNewValue(profileEnvironmentSettings["ClientSecret"].StringValue ?? "", nameof(retProfileEnvironmentConnectionSettingModel.ClientSecret));
            }

            retProfileEnvironmentConnectionSettingModel.RedirectUri = null;
            if (profileEnvironmentSettings.ContainsKey("RedirectUri"))
            {
                retProfileEnvironmentConnectionSettingModel.RedirectUri = profileEnvironmentSettings["RedirectUri"].StringValue ?? "";
            }

            retProfileEnvironmentConnectionSettingModel.ManagedServer = null;
            if (profileEnvironmentSettings.ContainsKey("ManagedServer"))
            {
                retProfileEnvironmentConnectionSettingModel.ManagedServer = profileEnvironmentSettings["ManagedServer"].StringValue ?? "";
            }

            return retProfileEnvironmentConnectionSettingModel;

        }

        /// <summary>
        /// Returns NotValid when errors were added. Otherwise it returns the default write state.
        /// </summary>
        private static WriteResult Validate(IDataConnection connection, ProfileEnvironmentConnectionSettingsModel validatableModel)
        {
            // A freshly created WriteResult keeps its default write state unless errors are found
            // below.
            WriteResult result = new WriteResult();


            validatableModel.ClearErrors("");


            // ManagedServer is checked only for new models or when it has changed.
            if (validatableModel.EntityState == EntityState.New ||
                    validatableModel.IsDirty(nameof(validatableModel.ManagedServer)))
            {
                // A managed server is required only when the app does not allow a custom server
                // list.
                if ((CommonAppCore.AppSettings.AllowCustomServerList == false)
                    && (String.IsNullOrEmpty(validatableModel.ManagedServer)))
                {
                    // The error is stored under the ManagedServer property name, with the message
                    // key and the localized label for ManagedServer. Example: with
                    // AllowCustomServerList false and ManagedServer "", this adds one error and
                    // the method returns NotValid. With AllowCustomServerList true, an empty
                    // ManagedServer adds nothing.
                    validatableModel.AddError(nameof(validatableModel.ManagedServer),
                        "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["ManagedServer"].LabelText);
                }

            }


            // HasErrors is checked after the ManagedServer check, so any error added in this run
            // makes the result NotValid. Otherwise the result keeps its default state and the
            // caller goes on to write.
            result.WriteState = validatableModel.HasErrors ? WriteState.NotValid : result.WriteState;
            return result;
        }


    }
}
