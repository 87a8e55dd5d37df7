/*
 * Fetches the engineer's parameter data from a remote service with a show request and mirrors it
 * into local storage as company preferences, warehouse authorizations and profile environment
 * settings. RequestParameters builds the request from the service engineer id and blocks on the
 * call. On a successful response that has a data area it hands off to SaveParameters, which makes
 * all its writes inside one RunInTransaction call. Each response section either overwrites the
 * matching stored preferences or, when it is absent, removes them, and app settings are merged
 * into the profile settings by their readonly flags. Afterwards the company preferences are
 * refreshed, and on success a cache entry and non-car warehouse records are cleared.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.LN.WebClient.Bde;
using System.Collections.Generic;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Bdes
{
    /// <summary>
    /// The XML type name is the same string as PARAMETERS_BDE, so the model element and the request
    /// name agree.
    /// </summary>
    [XmlType("MFS_Parameters")]
    public class ParameterBde : AbstractBDEModel
    {
        /// <summary>
        /// Request name passed to BDERequestData when the show request is built.
        /// </summary>
        private const string PARAMETERS_BDE = "MFS_Parameters";
        /// <summary>
        /// Logger category for every error reported while importing app settings.
        /// </summary>
        private const string APP_SETTING_IMPORT = "AppSettingImport";

        /// <summary>
        /// The only property RequestParameters fills on the outgoing model; it identifies whose
        /// parameters are requested.
        /// </summary>
        public string EmployeeCode { get; set; }

        public string UserTemplate { get; set; }

        [XmlElement("Parameters")]
        public Parameters Parameters { get; set; }

        [XmlElement("UserSettings")]
        public UserSettings UserSettings { get; set; }

        [XmlElement("UserAuthorizations")]
        public UserAuthorizations UserAuthorizations { get; set; }

        /// <summary>
        /// XmlElement on a list makes XmlSerializer read each repeated SiteSetting element into the
        /// list, with no wrapping element.
        /// </summary>
        [XmlElement("SiteSetting")]
        public List<SiteSetting> SiteSettings { get; set; }

        [XmlElement("OfficeSetting")]
        public List<OfficeSetting> OfficeSettings { get; set; }

        [XmlElement("AppSettings")]
        public AppSettings AppSettings { get; set; }

        /// <summary>
        /// Blocks the calling thread until the remote call finishes. The response is returned
        /// whether or not it succeeded, so callers must check IsSuccess themselves.
        /// </summary>
        public static LnBdeResponseData<ParameterBde> RequestParameters()
        {
            BDERequestData<ParameterBde> bdeRequest = new BDERequestData<ParameterBde>(PARAMETERS_BDE);

            ParameterBde bdeModel = new ParameterBde();
            // A missing engineer id is sent as an empty string instead of null.
            bdeModel.EmployeeCode = AppCore.ProfileEnvironmentSettings.SettingsServiceEngineerId ?? "";

            bdeRequest.BdeModel = bdeModel;

            // Result waits on the task synchronously; a fault in the task surfaces here wrapped in
            // an AggregateException.
            LnBdeResponseData<ParameterBde> bdeResponse = CommonAppCore.LnWebConnection.ExecuteShowAsync(bdeRequest).Result;

            // A successful response with no data area saves nothing, so stored data stays as it
            // was, yet the clean-up below still runs.
            if (bdeResponse.IsSuccess && bdeResponse.QueryResponse.DataArea != null)
            {
                SaveParameters(bdeResponse);
            }

            // Runs after any save and whether or not the call succeeded, so in-memory company
            // preferences are reloaded from what is now stored.
            CommonAppCore.CommonCompanyPreferences.Refresh(CommonAppCore.DataConnection);

            if (bdeResponse.IsSuccess)
            {
                // Releases the cached "Parameter" code descriptions so they are read again with
                // the new data.
                AppCore.ReleaseCodeDescriptionCache(new List<string>() { "Parameter" });
                // These three deletions run after SaveParameters has returned, outside its
                // transaction.
                WarehouseItem.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection);
                ServiceInventoryOrder.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection);
                OrderedMaterialServiceCar.DeleteNonCarWarehouseRecords(CommonAppCore.DataConnection);
            }
            return bdeResponse;
        }

        /// <summary>
        /// Sections are handled in a fixed order: parameters, user settings, user authorizations,
        /// warehouses, office settings, site settings, then app settings. The app settings step
        /// also persists profile settings and may change the logging level.
        /// </summary>
        private static void SaveParameters(LnBdeResponseData<ParameterBde> parameterResponse)
        {
            IDataConnection connection = CommonAppCore.DataConnection;

            connection.RunInTransaction(() =>
            {
                Parameters parameters = parameterResponse.QueryResponse.BdeModel.Parameters;
                if (parameters != null)
                {
                    // GetParameters returns the dictionary that the property setters filled while
                    // the response was deserialized, so only elements present in the XML are
                    // written.
                    WriteCompanyPreferences(connection, parameters.GetParameters());
                }
                else
                {
                    // With no Parameters element, every key listed in
                    // CompanyPreferenceHelper.CompanyParameters is removed from storage.
                    DeleteCompanyPreferences(connection, CompanyPreferenceHelper.CompanyParameters);
                }

                UserSettings userSettings = parameterResponse.QueryResponse.BdeModel.UserSettings;
                if (userSettings != null)
                {
                    // Entries are looked up and written by their plain string key, with no office
                    // part.
                    WriteCompanyPreferences(connection, userSettings.GetUserSettings());
                }
                else
                {
                    // With no UserSettings element, every key in
                    // CompanyPreferenceHelper.UserSettings is removed.
                    DeleteCompanyPreferences(connection, CompanyPreferenceHelper.UserSettings);
                }

                UserAuthorizations userAuthorization = parameterResponse.QueryResponse.BdeModel.UserAuthorizations;
                if (userAuthorization != null)
                {
                    WriteCompanyPreferences(connection, userAuthorization.GetUserAuthorizations());
                }
                else
                {
                    // With no UserAuthorizations element, every key in
                    // CompanyPreferenceHelper.UserAuthorizations is removed.
                    DeleteCompanyPreferences(connection, CompanyPreferenceHelper.UserAuthorizations);
                }

                // Starts as an empty list, so a missing authorization block or warehouse list
                // still reaches WriteWarehouseAuthorization, which then passes an empty list to
                // RefreshTableContent.
                List<AutorizedWarehouse> autorizedWarehouses = new List<AutorizedWarehouse>();
                if (parameterResponse.QueryResponse.BdeModel.UserAuthorizations != null && parameterResponse.QueryResponse.BdeModel.UserAuthorizations.Warehouses != null)
                {
                    autorizedWarehouses = parameterResponse.QueryResponse.BdeModel.UserAuthorizations.Warehouses;
                }

                WriteWarehouseAuthorization(connection, autorizedWarehouses);

                List<OfficeSetting> officeSettings = parameterResponse.QueryResponse.BdeModel.OfficeSettings;
                // A null list and an empty list both take the delete path.
                if (officeSettings != null && officeSettings.Count > 0)
                {
                    WriteOfficeSettings(connection, officeSettings);
                }
                else
                {
                    // The list passed here is null or empty; DeleteOfficeSettings reads the stored
                    // preferences instead of using it.
                    DeleteOfficeSettings(connection, officeSettings);
                }

                List<SiteSetting> siteSettings = parameterResponse.QueryResponse.BdeModel.SiteSettings;
                if (siteSettings != null && siteSettings.Count > 0)
                {
                    WriteSiteSettings(connection, siteSettings);
                }
                else
                {
                    DeleteSiteSettings(connection, siteSettings);
                }

                AppSettings appSettings = parameterResponse.QueryResponse.BdeModel.AppSettings;
                // The code comes from the authorization block; the null-conditional yields null
                // when that block is absent.
                HandleAppSettings(connection, appSettings, userAuthorization?.AppSettingsCode);
                return;
            });
        }

        /// <summary>
        /// String-keyed overload, used for parameters, user settings and user authorizations, where
        /// keys carry no office.
        /// </summary>
        private static void WriteCompanyPreferences(IDataConnection connection, Dictionary<string, CompanyPreference> preferences)
        {
            foreach (KeyValuePair<string, CompanyPreference> item in preferences)
            {
                CompanyPreference oldItem = CompanyPreference.GetCompanyPreference(connection, item.Key);
                WriteCompanyPreference(connection, oldItem, item.Value);
            }
        }

        /// <summary>
        /// CompanyPreferenceKey overload, used for office settings, where the key also holds the
        /// office.
        /// </summary>
        private static void WriteCompanyPreferences(IDataConnection connection, Dictionary<CompanyPreferenceKey, CompanyPreference> preferences)
        {
            foreach (KeyValuePair<CompanyPreferenceKey, CompanyPreference> item in preferences)
            {
                CompanyPreference oldItem = CompanyPreference.GetCompanyPreference(connection, item.Key);
                WriteCompanyPreference(connection, oldItem, item.Value);
            }
        }

        /// <summary>
        /// An existing row is updated in place by copying all five value fields onto it, so its
        /// stored identity is kept; with no existing row, the new preference object is written as
        /// it is.
        /// </summary>
        private static void WriteCompanyPreference(IDataConnection connection, CompanyPreference oldPreference, CompanyPreference newPreference)
        {
            if (oldPreference != null)
            {
                oldPreference.TextValue = newPreference.TextValue;
                oldPreference.IntegerValue = newPreference.IntegerValue;
                oldPreference.DoubleValue = newPreference.DoubleValue;
                oldPreference.BooleanValue = newPreference.BooleanValue;
                oldPreference.DateTimeValue = newPreference.DateTimeValue;
                oldPreference.Write(connection);
            }
            else
            {
                newPreference.Write(CommonAppCore.DataConnection);
            }
        }

        /// <summary>
        /// Keys with no stored row are skipped, so deleting an absent key is a no-op.
        /// </summary>
        private static void DeleteCompanyPreferences(IDataConnection connection, List<string> parameters)
        {
            foreach (string parameter in parameters)
            {
                CompanyPreference oldParameter = CompanyPreference.GetCompanyPreference(connection, parameter);
                if (oldParameter != null)
                {
                    oldParameter.Delete(connection);
                }
            }
        }

        /// <summary>
        /// Only the dictionary keys are used; each is looked up in storage and deleted if a row
        /// exists.
        /// </summary>
        private static void DeleteCompanyPreferences(IDataConnection connection, Dictionary<CompanyPreferenceKey, CompanyPreference> preferences)
        {
            foreach (KeyValuePair<CompanyPreferenceKey, CompanyPreference> item in preferences)
            {
                CompanyPreference oldItem = CompanyPreference.GetCompanyPreference(connection, item.Key);
                if (oldItem != null)
                {
                    oldItem.Delete(connection);
                }
            }
        }

        /// <summary>
        /// Each incoming entry becomes a WarehouseAuthorization carrying only its warehouse code,
        /// and the complete list is handed to RefreshTableContent in one call.
        /// </summary>
        private static void WriteWarehouseAuthorization(IDataConnection connection, List<AutorizedWarehouse> warehouseAuthorizations)
        {
            List<WarehouseAuthorization> authorizedWarehouses = new List<WarehouseAuthorization>();
            foreach (AutorizedWarehouse warehouseAuthorization in warehouseAuthorizations)
            {
                authorizedWarehouses.Add(new WarehouseAuthorization { WarehouseCode = warehouseAuthorization.WarehouseCode });
            }
            WarehouseAuthorization.RefreshTableContent(authorizedWarehouses);
        }

        private static void WriteOfficeSettings(IDataConnection dataConnection, List<OfficeSetting> settings)
        {
            Dictionary<CompanyPreferenceKey, CompanyPreference> preferences = GetOfficeCompanyPreferences(settings);
            WriteCompanyPreferences(dataConnection, preferences);
        }

        private static void WriteSiteSettings(IDataConnection dataConnection, List<SiteSetting> settings)
        {
            Dictionary<CompanyPreferenceKey, CompanyPreference> preferences = GetSiteCompanyPreferences(settings);
            WriteCompanyPreferences(dataConnection, preferences);
        }

        /// <summary>
        /// The ERP sent no office settings, so every stored office setting is removed; the given
        /// list holds no keys.
        /// </summary>
        private static void DeleteOfficeSettings(IDataConnection dataConnection, List<OfficeSetting> settings)
        {
            // Selects every stored preference with a non-null Office. ToDictionary throws an
            // ArgumentException if two such rows share a PreferenceKey.
            Dictionary<CompanyPreferenceKey, CompanyPreference> preferences = CompanyPreference.ReadPreferences(dataConnection).Where(x => x.Office != null).ToDictionary(x => x.PreferenceKey);
            DeleteCompanyPreferences(dataConnection, preferences);
        }

        private static void DeleteSiteSettings(IDataConnection dataConnection, List<SiteSetting> settings)
        {
            // Keys are built from the same list through GetSiteCompanyPreferences and then
            // deleted.
            Dictionary<CompanyPreferenceKey, CompanyPreference> preferences = GetSiteCompanyPreferences(settings);
            DeleteCompanyPreferences(dataConnection, preferences);
        }

        /// <summary>
        /// AppSettingsFile holds the sync state: null or empty means no import has been recorded
        /// yet, "NoFile" means the last sync had no app settings, and any other value is the
        /// imported settings code or "file". Imported readonly settings overwrite local values and
        /// lock them. Non-readonly ones only set values on the first import and otherwise leave the
        /// user's values alone.
        /// </summary>
        private static void HandleAppSettings(IDataConnection dataConnection, AppSettings appSettings, string appSettingsCode)
        {
            // Keyed by setting name. Entries are edited and added below, and
            // ProfileEnvironmentSettings.Write is called at the end of the import path.
            Dictionary<string, ProfileEnvironmentSetting> settings = AppCore.ProfileEnvironmentSettings.GetSettings();

            // No settings arrived. This branch returns early, so neither Write nor SetLoggingLevel
            // runs on it.
            if (appSettings == null || appSettings.Settings == null || appSettings.Settings.Count() == 0)
            {
                // Skipped when the state is already "NoFile", so flags are cleared only on the
                // first empty sync after an import.
                if (AppCore.ProfileEnvironmentSettings.AppSettingsFile != "NoFile")
                {
                    //Modify existing settings values
                    if (!string.IsNullOrEmpty(AppCore.ProfileEnvironmentSettings.AppSettingsFile))
                    {
                        foreach (var item in settings)
                        {
                            if (item.Value.IsReadonly == true)
                            {
                                // The flag becomes null, the same value the import path uses for a
                                // setting that drops out of the imported set.
                                item.Value.IsReadonly = null;
                            }
                        }
                    }

                    AppCore.ProfileEnvironmentSettings.AppSettingsFile = "NoFile";
                }
                return;
            }
            else
            {
                string fileName = appSettings.Name;
                string version = appSettings.Version.ToString();

                // True only when no import state is recorded. Then every valid imported setting is
                // applied even if it is not readonly, which seeds the initial values.
                bool createNewSettings = false;
                if (string.IsNullOrEmpty(AppCore.ProfileEnvironmentSettings.AppSettingsFile))
                {
                    createNewSettings = true;
                }

                // Recording the code, or "file" when there is none, leaves the state non-empty, so
                // later imports no longer seed non-readonly values.
                AppCore.ProfileEnvironmentSettings.AppSettingsFile = string.IsNullOrEmpty(appSettingsCode) ? "file" : appSettingsCode;

                // Prepares the validations that setting.Validate uses in the loop below.
                SettingsBusinessRules.InitSettingValidations();

                foreach (AppSettings.AppSetting setting in appSettings.Settings)
                {
                    // Imported names with no mapped profile setting are logged with a localized
                    // message and skipped.
                    if (setting.MappedProfileEnvironmentSettingName == null)
                    {
                        Logger.Error(APP_SETTING_IMPORT, CommonAppCore.MessageDictionary["ImportedAppSettingDoesNotExist", setting.Name]);
                        continue;
                    }
                    else
                    {
                        string message;
                        // A setting that fails validation is logged with the returned message and
                        // skipped, leaving the local setting untouched.
                        if (!setting.Validate(out message))
                        {
                            Logger.Error(APP_SETTING_IMPORT, message);
                            continue;
                        }
                    }

                    // Example with an existing local setting: if the import marks it readonly, its
                    // value is overwritten and its flag set true. If the import marks it not
                    // readonly on a later sync, its value is kept, and a local flag of true
                    // becomes false so it can be edited again.
                    if (settings.ContainsKey(setting.MappedProfileEnvironmentSettingName))
                    {
                        ProfileEnvironmentSetting oldSetting = settings[setting.MappedProfileEnvironmentSettingName];
                        if (setting.IsReadonly || createNewSettings)
                        {
                            setting.UpdateProfileEnvironmentSettingToAppSetting(oldSetting);
                            oldSetting.IsReadonly = setting.IsReadonly;
                        }
                        else
                        {
                            if (!setting.IsReadonly && oldSetting.IsReadonly == true)
                            {
                                oldSetting.IsReadonly = false;
                            }
                        }
                    }
                    else if (setting.IsReadonly || createNewSettings)
                    {
                        ProfileEnvironmentSetting newSetting = setting.CreateProfileEnvironmentSettingFromAppSetting(setting.MappedProfileEnvironmentSettingName);
                        settings.Add(setting.MappedProfileEnvironmentSettingName, newSetting);
                        newSetting.IsReadonly = setting.IsReadonly;
                    }
                }

                // Second pass: a locally readonly setting not named by any mapped imported setting
                // loses its lock. Example: local A is readonly and the import holds only B, so
                // A.IsReadonly becomes null.
                foreach (var item in settings)
                {
                    var value = item.Value;
                    if (value.IsReadonly == true)
                    {
                        bool existsInAppSettings = false;

                        foreach (AppSettings.AppSetting setting in appSettings.Settings)
                        {
                            // Unmapped imported entries are skipped, so a null name never counts
                            // as a match.
                            if (setting.MappedProfileEnvironmentSettingName != null)
                            {
                                if (value.Setting == setting.MappedProfileEnvironmentSettingName)
                                {
                                    existsInAppSettings = true;
                                }
                            }
                        }

                        if (!existsInAppSettings)
                        {
                            value.IsReadonly = null;
                        }
                    }
                }
            }

            // Only reached from the import branch, because the empty branch has already returned.
            AppCore.ProfileEnvironmentSettings.Write();

            // Runs after Write, so the logging level it reads reflects the imported values.
            SetLoggingLevel();
        }

        /// <summary>
        /// If the LoggingLevel setting is readonly, the logging level that is passed from the AppSettingsFile must be used to overwrite the current loggingLevel
        /// </summary>
        private static void SetLoggingLevel()
        {
            // The logger is changed only when the setting is readonly and its level differs from
            // the current one.
            if (AppCore.ProfileEnvironmentSettings.IsLoggingLevelReadonly)
            {
                LoggingLevel loggingLevel = AppCore.ProfileEnvironmentSettings.LoggingLevel;
                if(loggingLevel != Logger.LoggingLevel)
                {
                    Logger.LoggingLevel = loggingLevel;
                }
            }
        }

        /// <summary>
        /// Offices whose Settings is null are skipped. Each of the remaining offices contributes up
        /// to fourteen entries keyed by name and office. Two OfficeSetting entries for the same
        /// office with the same non-blank field make Dictionary.Add throw an ArgumentException.
        /// </summary>
        private static Dictionary<CompanyPreferenceKey, CompanyPreference> GetOfficeCompanyPreferences(List<OfficeSetting> settings)
        {
            Dictionary<CompanyPreferenceKey, CompanyPreference> companyPreferences = new Dictionary<CompanyPreferenceKey, CompanyPreference>();

            foreach (OfficeSetting officeSetting in settings.Where(x => x.Settings != null))
            {
                AddOfficeSettingStringValue(companyPreferences, "DefaultLaborType", officeSetting.Office, officeSetting.Settings.DefaultLaborType);
                AddOfficeSettingStringValue(companyPreferences, "TravelDistanceUnit", officeSetting.Office, officeSetting.Settings.TravelDistanceUnit);
                AddOfficeSettingStringValue(companyPreferences, "TravelTaskCode", officeSetting.Office, officeSetting.Settings.TravelTaskCode);
                AddOfficeSettingStringValue(companyPreferences, "TravelDistanceLines", officeSetting.Office, officeSetting.Settings.TravelDistanceLines);
                AddOfficeSettingStringValue(companyPreferences, "TravelTimeLines", officeSetting.Office, officeSetting.Settings.TravelTimeLines);
                AddOfficeSettingStringValue(companyPreferences, "TravelCalloutLines", officeSetting.Office, officeSetting.Settings.TravelCalloutLines);
                AddOfficeSettingStringValue(companyPreferences, "TravelTotalLines", officeSetting.Office, officeSetting.Settings.TravelTotalLines);
                AddOfficeSettingStringValue(companyPreferences, "GenerateTravelLines", officeSetting.Office, officeSetting.Settings.GenerateTravelLines);
                AddOfficeSettingStringValue(companyPreferences, "LaborLineIsMandatory", officeSetting.Office, officeSetting.Settings.LaborLineIsMandatory);
                AddOfficeSettingStringValue(companyPreferences, "TravelLineIsMandatory", officeSetting.Office, officeSetting.Settings.TravelLineIsMandatory);
                AddOfficeSettingStringValue(companyPreferences, "ServiceTypeManualOrder", officeSetting.Office, officeSetting.Settings.ServiceTypeManualOrder);
                AddOfficeSettingStringValue(companyPreferences, "ShowCostedServiceOrders", officeSetting.Office, officeSetting.Settings.ShowCostedServiceOrders);
                AddOfficeSettingStringValue(companyPreferences, "VisitReportSigningByCustomer", officeSetting.Office, officeSetting.Settings.VisitReportSigningByCustomer);
                AddOfficeSettingStringValue(companyPreferences, "VisitReportSigningByServiceEngineer", officeSetting.Office, officeSetting.Settings.VisitReportSigningByServiceEngineer);
            }

            return companyPreferences;
        }

        private static Dictionary<CompanyPreferenceKey, CompanyPreference> GetSiteCompanyPreferences(List<SiteSetting> settings)
        {
            Dictionary<CompanyPreferenceKey, CompanyPreference> companyPreferences = new Dictionary<CompanyPreferenceKey, CompanyPreference>();

            foreach (SiteSetting siteSetting in settings)
            {
            }

            return companyPreferences;
        }

        /// <summary>
        /// Blank or whitespace values add nothing, so that field is not written for the office. The
        /// key is built with null as its second part and the office as its third.
        /// </summary>
        private static void AddOfficeSettingStringValue(Dictionary<CompanyPreferenceKey, CompanyPreference> settings, string key, string office, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                CompanyPreferenceKey cKey = new CompanyPreferenceKey(key, null, office);
                CompanyPreference cValue = new CompanyPreference { Key = key, Office = office, TextValue = value };
                settings.Add(cKey, cValue);
            }
        }
    }

    /// <summary>
    /// Each XML-bound property is backed by a CompanyPreference in _parameters, keyed by its XML
    /// element name. XmlSerializer calls the setters during deserialization, which fills the
    /// dictionary that SaveParameters later writes.
    /// </summary>
    public class Parameters
    {
        /// <summary>
        /// Holds only keys whose setter has run, so an element missing from the XML is neither
        /// written nor deleted individually.
        /// </summary>
        private Dictionary<string, CompanyPreference> _parameters = new Dictionary<string, CompanyPreference>();

        [XmlElement("DefaultLaborType")]
        public string DefaultLaborType
        {
            get { return GetProperty("DefaultLaborType"); }
            set { SetProperty("DefaultLaborType", value); }
        }

        [XmlElement("TravelDistanceUnit")]
        public string TravelDistanceUnit
        {
            get { return GetProperty("TravelDistanceUnit"); }
            set { SetProperty("TravelDistanceUnit", value); }
        }

        [XmlElement("TravelTaskCode")]
        public string TravelTaskCode
        {
            get { return GetProperty("TravelTaskCode"); }
            set { SetProperty("TravelTaskCode", value); }
        }

        [XmlElement("TravelDistanceLines")]
        public string TravelDistanceLines
        {
            get { return GetProperty("TravelDistanceLines"); }
            set { SetProperty("TravelDistanceLines", value); }
        }

        [XmlElement("TravelTimeLines")]
        public string TravelTimeLines
        {
            get { return GetProperty("TravelTimeLines"); }
            set { SetProperty("TravelTimeLines", value); }
        }

        [XmlElement("TravelCalloutLines")]
        public string TravelCalloutLines
        {
            get { return GetProperty("TravelCalloutLines"); }
            set { SetProperty("TravelCalloutLines", value); }
        }

        [XmlElement("TravelTotalLines")]
        public string TravelTotalLines
        {
            get { return GetProperty("TravelTotalLines"); }
            set { SetProperty("TravelTotalLines", value); }
        }

        [XmlElement("GenerateTravelLines")]
        public string GenerateTravelLines
        {
            get { return GetProperty("GenerateTravelLines"); }
            set { SetProperty("GenerateTravelLines", value); }
        }

        [XmlElement("UseInspections")]
        public string UseInspections
        {
            get { return GetProperty("UseInspections"); }
            set { SetProperty("UseInspections", value); }
        }

        [XmlElement("LotControlInUse")]
        public string LotControlInUse
        {
            get { return GetProperty("LotControlInUse"); }
            set { SetProperty("LotControlInUse", value); }
        }

        [XmlElement("UseDiagnostics")]
        public string UseDiagnostics
        {
            get { return GetProperty("UseDiagnostics"); }
            set { SetProperty("UseDiagnostics", value); }
        }

        [XmlElement("DmsImplemented")]
        public string DmsImplemented
        {
            get { return GetProperty("DmsImplemented"); }
            set { SetProperty("DmsImplemented", value); }
        }

        [XmlElement("ExternalOwnershipImplemented")]
        public string ExternalOwnershipImplemented
        {
            get { return GetProperty("ExternalOwnershipImplemented"); }
            set { SetProperty("ExternalOwnershipImplemented", value); }
        }

        [XmlElement("TravelLineIsMandatory")]
        public string TravelLineIsMandatory
        {
            get { return GetProperty("TravelLineIsMandatory"); }
            set { SetProperty("TravelLineIsMandatory", value); }
        }

        [XmlElement("LaborLineIsMandatory")]
        public string LaborLineIsMandatory
        {
            get { return GetProperty("LaborLineIsMandatory"); }
            set { SetProperty("LaborLineIsMandatory", value); }
        }

        [XmlElement("MeasuredValueDisplayFormat")]
        public string MeasuredValueDisplayFormat
        {
            get { return GetProperty("MeasuredValueDisplayFormat"); }
            set { SetProperty("MeasuredValueDisplayFormat", value); }
        }

        [XmlElement("ServiceTypeManualOrder")]
        public string ServiceTypeManualOrder
        {
            get { return GetProperty("ServiceTypeManualOrder"); }
            set { SetProperty("ServiceTypeManualOrder", value); }
        }

        [XmlElement("ShowCostedServiceOrders")]
        public string ShowCostedServiceOrders
        {
            get { return GetProperty("ShowCostedServiceOrders"); }
            set { SetProperty("ShowCostedServiceOrders", value); }
        }

        [XmlElement("VisitReportSigningByCustomer")]
        public string VisitReportSigningByCustomer
        {
            get { return GetProperty("VisitReportSigningByCustomer"); }
            set { SetProperty("VisitReportSigningByCustomer", value); }
        }

        /// <summary>
        /// The property name differs from its key; the stored key is the element name
        /// "VisitReportSigningByServiceEngineer".
        /// </summary>
        [XmlElement("VisitReportSigningByServiceEngineer")]
        public string VisitReportSigningByEngineer
        {
            get { return GetProperty("VisitReportSigningByServiceEngineer"); }
            set { SetProperty("VisitReportSigningByServiceEngineer", value); }
        }

        /// <summary>
        /// Returns the backing dictionary itself rather than a copy.
        /// </summary>
        public Dictionary<string, CompanyPreference> GetParameters()
        {
            return _parameters;
        }

        /// <summary>
        /// Returns null both for a key never set and for a key set to null.
        /// </summary>
        private string GetProperty(string propertyName)
        {
            if (!_parameters.ContainsKey(propertyName))
            {
                return null;
            }
            else
            {
                return _parameters[propertyName].TextValue;
            }
        }

        /// <summary>
        /// The first set creates a preference holding only Key and TextValue; later sets change
        /// TextValue on that same object.
        /// </summary>
        private void SetProperty(string propertyName, string value)
        {
            if (!_parameters.ContainsKey(propertyName))
            {
                _parameters.Add(propertyName, new CompanyPreference { Key = propertyName, TextValue = value });
            }
            else
            {
                _parameters[propertyName].TextValue = value;
            }
        }
    }

    /// <summary>
    /// Uses the same pattern as Parameters, but its values are stored in _userSettings, which
    /// GetUserSettings returns to SaveParameters.
    /// </summary>
    public class UserSettings
    {
        private Dictionary<string, CompanyPreference> _parameters = new Dictionary<string, CompanyPreference>();

        /// <summary>
        /// Backing store for ServiceDepartment, keyed by XML element name.
        /// </summary>
        private Dictionary<string, CompanyPreference> _userSettings = new Dictionary<string, CompanyPreference>();

        [XmlElement("ServiceDepartment")]
        public string ServiceDepartment
        {
            get { return GetProperty("ServiceDepartment"); }
            set { SetProperty("ServiceDepartment", value); }
        }

        /// <summary>
        /// Returns the backing dictionary itself, which WriteCompanyPreferences iterates by string
        /// key.
        /// </summary>
        public Dictionary<string, CompanyPreference> GetUserSettings()
        {
            return _userSettings;
        }

        private string GetProperty(string propertyName)
        {
            if (!_userSettings.ContainsKey(propertyName))
            {
                return null;
            }
            else
            {
                return _userSettings[propertyName].TextValue;
            }
        }

        /// <summary>
        /// The first set adds a preference with Key and TextValue only; repeated sets update its
        /// TextValue.
        /// </summary>
        private void SetProperty(string propertyName, string value)
        {
            if (!_userSettings.ContainsKey(propertyName))
            {
                _userSettings.Add(propertyName, new CompanyPreference { Key = propertyName, TextValue = value });
            }
            else
            {
                _userSettings[propertyName].TextValue = value;
            }
        }
    }
}
