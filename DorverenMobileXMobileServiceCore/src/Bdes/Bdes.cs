/*
 * Holds the XML-bound settings records for the mobile service: per-user permission flags,
 * per-office and per-site settings, and a named list of app settings. User permissions are not
 * stored in fields; each property reads and writes an entry in one dictionary keyed by its XML
 * element name, so the deserialized permissions can be handed on as a single collection of
 * CompanyPreference objects. Each imported AppSetting is checked by Validate in a fixed order:
 * parse its data type and read-only flag, match the type against the mapped profile setting,
 * convert the text value, then apply the business rule for that setting. The converted value kept
 * from that pass is what UpdateProfileEnvironmentSettingToAppSetting and
 * CreateProfileEnvironmentSettingFromAppSetting copy onto a ProfileEnvironmentSetting.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.BusinessRules;
using Dorveren.MobileX.Common.Lib;
using System.Reflection;
using System.Globalization;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.Bdes
{
    /// <summary>
    /// Every string property forwards to GetProperty and SetProperty with its element name, so a
    /// value set through the XML serializer or in code ends up as a CompanyPreference in
    /// _userAuthorizations. Only properties whose setter has run have an entry; a getter for one
    /// that was never set returns null.
    /// </summary>
    public class UserAuthorizations
    {
        /// <summary>
        /// The literal passed to GetProperty and SetProperty must match the XmlElement name,
        /// because that literal becomes the Key of the CompanyPreference exposed by
        /// GetUserAuthorizations.
        /// </summary>
        [XmlElement("CreateOrder")]
        public string CreateOrder
        {
            get { return GetProperty("CreateOrder"); }
            set { SetProperty("CreateOrder", value); }
        }

        [XmlElement("CreateAssignment")]
        public string CreateAssignment
        {
            get { return GetProperty("CreateAssignment"); }
            set { SetProperty("CreateAssignment", value); }
        }

        [XmlElement("AcceptAssignment")]
        public string AcceptAssignment
        {
            get { return GetProperty("AcceptAssignment"); }
            set { SetProperty("AcceptAssignment", value); }
        }

        /// <summary>
        /// The dictionary key here follows the element name ReportCompleteAssignment, not the
        /// property name ReportCompletedAssignment, so callers of GetUserAuthorizations must look
        /// it up under the element name.
        /// </summary>
        [XmlElement("ReportCompleteAssignment")]
        public string ReportCompletedAssignment
        {
            get { return GetProperty("ReportCompleteAssignment"); }
            set { SetProperty("ReportCompleteAssignment", value); }
        }

        [XmlElement("ReportCompleteOrder")]
        public string ReportCompleteOrder
        {
            get { return GetProperty("ReportCompleteOrder"); }
            set { SetProperty("ReportCompleteOrder", value); }
        }

        [XmlElement("HoursRequired")]
        public string HoursRequired
        {
            get { return GetProperty("HoursRequired"); }
            set { SetProperty("HoursRequired", value); }
        }

        [XmlElement("ProblemCodeRequired")]
        public string ProblemCodeRequired
        {
            get { return GetProperty("ProblemCodeRequired"); }
            set { SetProperty("ProblemCodeRequired", value); }
        }

        [XmlElement("SolutionCodeRequired")]
        public string SolutionCodeRequired
        {
            get { return GetProperty("SolutionCodeRequired"); }
            set { SetProperty("SolutionCodeRequired", value); }
        }

        [XmlElement("CreateMaterialLine")]
        public string CreateMaterialLine
        {
            get { return GetProperty("CreateMaterialLine"); }
            set { SetProperty("CreateMaterialLine", value); }
        }

        [XmlElement("CreateOtherLine")]
        public string CreateOtherLine
        {
            get { return GetProperty("CreateOtherLine"); }
            set { SetProperty("CreateOtherLine", value); }
        }

        [XmlElement("CreateTravelLine")]
        public string CreateTravelLine
        {
            get { return GetProperty("CreateTravelLine"); }
            set { SetProperty("CreateTravelLine", value); }
        }

        [XmlElement("RegisterHours")]
        public string RegisterHours
        {
            get { return GetProperty("RegisterHours"); }
            set { SetProperty("RegisterHours", value); }
        }

        [XmlElement("ChangeCostPrice")]
        public string ChangeCostPrice
        {
            get { return GetProperty("ChangeCostPrice"); }
            set { SetProperty("ChangeCostPrice", value); }
        }

        [XmlElement("UseAllWarehouses")]
        public string UseAllWarehouses
        {
            get { return GetProperty("UseAllWarehouses"); }
            set { SetProperty("UseAllWarehouses", value); }
        }

        [XmlElement("RescheduleVisits")]
        public string RescheduleVisits
        {
            get { return GetProperty("RescheduleVisits"); }
            set { SetProperty("RescheduleVisits", value); }
        }

        [XmlElement("CreateSerials")]
        public string CreateSerials
        {
            get { return GetProperty("CreateSerials"); }
            set { SetProperty("CreateSerials", value); }
        }

        [XmlElement("UpdateInstallationGroups")]
        public string UpdateInstallationGroups
        {
            get { return GetProperty("UpdateInstallationGroups"); }
            set { SetProperty("UpdateInstallationGroups", value); }
        }

        [XmlElement("AppSettingsCode")]
        public string AppSettingsCode
        {
            get { return GetProperty("AppSettingsCode"); }
            set { SetProperty("AppSettingsCode", value); }
        }
        [XmlElement("AllowChangingFinalizedVisit")]
        public string AllowChangingFinalizedVisit
        {
            get { return GetProperty("AllowChangingFinalizedVisit"); }
            set { SetProperty("AllowChangingFinalizedVisit", value); }
        }

        [XmlElement("UpdatePhysicalBreakdown")]
        public string UpdatePhysicalBreakdown
        {
            get { return GetProperty("UpdatePhysicalBreakdown"); }
            set { SetProperty("UpdatePhysicalBreakdown", value); }
        }

        [XmlElement("UpdatePhysicalBreakdownFromServiceOrderMaterial")]
        public string UpdatePhysicalBreakdownFromServiceOrderMaterial
        {
            get { return GetProperty("UpdatePhysicalBreakdownFromServiceOrderMaterial"); }
            set { SetProperty("UpdatePhysicalBreakdownFromServiceOrderMaterial", value); }
        }

        [XmlElement("MaterialSourceFromCarIsAllowed")]
        public string MaterialSourceFromCarIsAllowed
        {
            get { return GetProperty("MaterialSourceFromCarIsAllowed"); }
            set { SetProperty("MaterialSourceFromCarIsAllowed", value); }
        }

        [XmlElement("MaterialSourceFromCustomersInventoryIsAllowed")]
        public string MaterialSourceFromCustomersInventoryIsAllowed
        {
            get { return GetProperty("MaterialSourceFromCustomersInventoryIsAllowed"); }
            set { SetProperty("MaterialSourceFromCustomersInventoryIsAllowed", value); }
        }
        [XmlElement("MaterialSourceOnLocationIsAllowed")]
        public string MaterialSourceOnLocationIsAllowed
        {
            get { return GetProperty("MaterialSourceOnLocationIsAllowed"); }
            set { SetProperty("MaterialSourceOnLocationIsAllowed", value); }
        }

        [XmlElement("MaterialSourceOnOrderToLocationIsAllowed")]
        public string MaterialSourceOnOrderToLocationIsAllowed
        {
            get { return GetProperty("MaterialSourceOnOrderToLocationIsAllowed"); }
            set { SetProperty("MaterialSourceOnOrderToLocationIsAllowed", value); }
        }

        [XmlElement("MaterialSourceOnOrderToServiceCarIsAllowed")]
        public string MaterialSourceOnOrderToServiceCarIsAllowed
        {
            get { return GetProperty("MaterialSourceOnOrderToServiceCarIsAllowed"); }
            set { SetProperty("MaterialSourceOnOrderToServiceCarIsAllowed", value); }
        }

        [XmlElement("MaterialSourceLocalPurchaseIsAllowed")]
        public string MaterialSourceLocalPurchaseIsAllowed
        {
            get { return GetProperty("MaterialSourceLocalPurchaseIsAllowed"); }
            set { SetProperty("MaterialSourceLocalPurchaseIsAllowed", value); }
        }

        [XmlElement("MaterialSourceFromRentalIsAllowed")]
        public string MaterialSourceFromRentalIsAllowed
        {
            get { return GetProperty("MaterialSourceFromRentalIsAllowed"); }
            set { SetProperty("MaterialSourceFromRentalIsAllowed", value); }
        }

        /// <summary>
        /// Here and in the next two properties the property names read MaterialSource while the
        /// element names and dictionary keys read MaterialReturn; the keys in the dictionary are
        /// always the MaterialReturn forms.
        /// </summary>
        [XmlElement("MaterialReturnByCarIsAllowed")]
        public string MaterialSourceByCaryIsAllowed
        {
            get { return GetProperty("MaterialReturnByCarIsAllowed"); }
            set { SetProperty("MaterialReturnByCarIsAllowed", value); }
        }
        [XmlElement("MaterialReturnFromLocationIsAllowed")]
        public string MaterialSourceFromLocationIsAllowed
        {
            get { return GetProperty("MaterialReturnFromLocationIsAllowed"); }
            set { SetProperty("MaterialReturnFromLocationIsAllowed", value); }
        }

        [XmlElement("MaterialReturnToScrapIsAllowed")]
        public string MaterialSourceToScrapIsAllowed
        {
            get { return GetProperty("MaterialReturnToScrapIsAllowed"); }
            set { SetProperty("MaterialReturnToScrapIsAllowed", value); }
        }

        /// <summary>
        /// XmlElement on a list makes the serializer read repeated Warehouse elements directly
        /// under the parent, with no wrapping list element. Unlike the string flags, this list is
        /// not stored in _userAuthorizations.
        /// </summary>
        [XmlElement("Warehouse")]
        public List<AutorizedWarehouse> Warehouses { get; set; }

        /// <summary>
        /// Single store behind all string properties, keyed by element name. It starts empty, so a
        /// permission missing from the XML never gets a key.
        /// </summary>
        private Dictionary<string, CompanyPreference> _userAuthorizations = new Dictionary<string, CompanyPreference>();

        /// <summary>
        /// Returns the live dictionary itself, so entries added or changed by the caller are seen
        /// by the properties and the other way round.
        /// </summary>
        public Dictionary<string, CompanyPreference> GetUserAuthorizations()
        {
            return _userAuthorizations;
        }

        /// <summary>
        /// Missing keys yield null rather than an exception, so an absent permission and an element
        /// set to null both read as null.
        /// </summary>
        private string GetProperty(string propertyName)
        {
            if (!_userAuthorizations.ContainsKey(propertyName))
            {
                return null;
            }

            return _userAuthorizations[propertyName].TextValue;
        }

        /// <summary>
        /// The first set adds a new CompanyPreference whose Key repeats the property name; later
        /// sets change TextValue on that same object, so a reference taken from
        /// GetUserAuthorizations stays current. A null value still creates an entry.
        /// </summary>
        private void SetProperty(string propertyName, string value)
        {
            if (!_userAuthorizations.ContainsKey(propertyName))
            {
                _userAuthorizations.Add(propertyName, new CompanyPreference { Key = propertyName, TextValue = value });
                return;
            }

            _userAuthorizations[propertyName].TextValue = value;
        }
    }

    /// <summary>
    /// One item of the Warehouses list, carrying only the warehouse code from a Warehouse element.
    /// </summary>
    public class AutorizedWarehouse
    {
        [XmlElement("WarehouseCode")]
        public string WarehouseCode { get; set; }
    }

    /// <summary>
    /// Pairs an office code with its settings block; both come from child elements of the same
    /// name.
    /// </summary>
    public class OfficeSetting
    {
        private string _Office;
        [XmlElement("Office")]
        public string Office { get { return _Office; } set { _Office = value; } }

        private OfficeSettings _Settings;
        [XmlElement("Settings")]
        public OfficeSettings Settings { get { return _Settings; } set { _Settings = value; } }
    }

    /// <summary>
    /// Per-office values kept as raw element text; flags such as GenerateTravelLines are strings
    /// here and are not parsed into booleans by this class.
    /// </summary>
    public class OfficeSettings
    {
        private string _DefaultLaborType;
        [XmlElement("DefaultLaborType")]
        public string DefaultLaborType { get { return _DefaultLaborType; } set { _DefaultLaborType = value; } }

        private string _TravelDistanceUnit;
        [XmlElement("TravelDistanceUnit")]
        public string TravelDistanceUnit { get { return _TravelDistanceUnit; } set { _TravelDistanceUnit = value; } }

        private string _TravelTaskCode;
        [XmlElement("TravelTaskCode")]
        public string TravelTaskCode { get { return _TravelTaskCode; } set { _TravelTaskCode = value; } }

        private string _TravelDistanceLines;
        [XmlElement("TravelDistanceLines")]
        public string TravelDistanceLines { get { return _TravelDistanceLines; } set { _TravelDistanceLines = value; } }

        private string _TravelTimeLines;
        [XmlElement("TravelTimeLines")]
        public string TravelTimeLines { get { return _TravelTimeLines; } set { _TravelTimeLines = value; } }

        private string _TravelCalloutLines;
        [XmlElement("TravelCalloutLines")]
        public string TravelCalloutLines { get { return _TravelCalloutLines; } set { _TravelCalloutLines = value; } }

        private string _TravelTotalLines;
        [XmlElement("TravelTotalLines")]
        public string TravelTotalLines { get { return _TravelTotalLines; } set { _TravelTotalLines = value; } }

        private string _GenerateTravelLines;
        [XmlElement("GenerateTravelLines")]
        public string GenerateTravelLines { get { return _GenerateTravelLines; } set { _GenerateTravelLines = value; } }

        private string _LaborLineIsMandatory;
        [XmlElement("LaborLineIsMandatory")]
        public string LaborLineIsMandatory { get { return _LaborLineIsMandatory; } set { _LaborLineIsMandatory = value; } }

        private string _TravelLineIsMandatory;
        [XmlElement("TravelLineIsMandatory")]
        public string TravelLineIsMandatory { get { return _TravelLineIsMandatory; } set { _TravelLineIsMandatory = value; } }

        private string _ServiceTypeManualOrder;
        [XmlElement("ServiceTypeManualOrder")]
        public string ServiceTypeManualOrder { get { return _ServiceTypeManualOrder; } set { _ServiceTypeManualOrder = value; } }

        private string _ShowCostedServiceOrders;
        [XmlElement("ShowCostedServiceOrders")]
        public string ShowCostedServiceOrders { get { return _ShowCostedServiceOrders; } set { _ShowCostedServiceOrders = value; } }

        private string _VisitReportSigningByCustomer;
        [XmlElement("VisitReportSigningByCustomer")]
        public string VisitReportSigningByCustomer { get { return _VisitReportSigningByCustomer; } set { _VisitReportSigningByCustomer = value; } }

        private string _VisitReportSigningByServiceEngineer;
        [XmlElement("VisitReportSigningByServiceEngineer")]
        public string VisitReportSigningByServiceEngineer { get { return _VisitReportSigningByServiceEngineer; } set { _VisitReportSigningByServiceEngineer = value; } }
    }

    /// <summary>
    /// Pairs a site code with its settings block, in the same shape as OfficeSetting.
    /// </summary>
    public class SiteSetting
    {
        private string _Site;
        [XmlElement("Site")]
        public string Site { get { return _Site; } set { _Site = value; } }

        private SiteSettings _Settings;
        [XmlElement("Settings")]
        public SiteSettings Settings { get { return _Settings; } set { _Settings = value; } }
    }

    /// <summary>
    /// Has no members, so a Settings element under a site deserializes to an empty object and any
    /// child elements in it are ignored.
    /// </summary>
    public class SiteSettings
    {

    }

    /// <summary>
    /// Root of an app settings document: name and version come from attributes, and each repeated
    /// AppSetting child element becomes one array item.
    /// </summary>
    public class AppSettings
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Version is read as an int from the attribute text, unlike the string-backed fields
        /// elsewhere in this file.
        /// </summary>
        [XmlAttribute("version")]
        public int Version { get; set; }

        [XmlElement("AppSetting")]
        public AppSetting[] Settings { get; set; }

        /// <summary>
        /// One imported setting. Name selects the profile setting through the static mapping table,
        /// DataType and IsReadonly are parsed from their element text on each read, and Validate or
        /// UpdateProfileEnvironmentSettingToAppSetting fills _profileSettingValue with the
        /// converted value.
        /// </summary>
        [XmlRoot(ElementName = "AppSetting")]
        public class AppSetting
        {
            [XmlElement("Name")]
            public string Name { get; set; }

            [XmlElement("DataType")]
            public string DataTypeString { get; set; }

            /// <summary>
            /// Has no setter, so the serializer skips it; it is derived from DataTypeString.
            /// Parsing ignores case, so "integer" and "Integer" both give Integer. When parsing
            /// fails the out value is the enum default, String, so callers that need to reject bad
            /// text must use Validate.
            /// </summary>
            public AppSettingDataType DataType
            {
                get
                {
                    Enum.TryParse<AppSettingDataType>(this.DataTypeString, true, out AppSettingDataType dataType);
                    return dataType;
                }
            }

            [XmlElement("Value")]
            public string Value { get; set; }

            [XmlElement("IsReadonly")]
            public string IsReadonlyString { get; set; }

            /// <summary>
            /// Has no setter and is derived from IsReadonlyString. bool.TryParse accepts "true" or
            /// "false" in any case; anything else, including null, reads as false.
            /// </summary>
            public bool IsReadonly
            {
                get
                {
                    bool.TryParse(this.IsReadonlyString, out bool isReadonly);
                    return isReadonly;
                }
            }

            /// <summary>
            /// Returns true with message null only when every step passes; on the first failure it
            /// returns false with the import error for this Name followed by the reason. Steps must
            /// run in this order, since the final switch reads _profileSettingValue, which only
            /// ConvertAppSettingValue sets.
            /// </summary>
            public bool Validate(out string message)
            {
                // Rejects data type text that names no member, so later steps never act on the
                // String default that the DataType property would fall back to.
                if (!Enum.TryParse<AppSettingDataType>(this.DataTypeString, true, out AppSettingDataType dataType))
                {
                    message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {CommonAppCore.MessageDictionary["ValidationFieldXHasUnsupportedValueY", "DataType", this.DataTypeString]}";
                    return false;
                }

                // IsReadonly must hold a real boolean for the import to pass, even though the
                // IsReadonly property would quietly read bad text as false.
                if (!bool.TryParse(this.IsReadonlyString, out bool isReadonly))
                {
                    message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {CommonAppCore.MessageDictionary["ValidationFieldXHasUnsupportedValueY", "IsReadonly", this.IsReadonlyString]}";
                    return false;
                }

                // Checked before conversion, so a DateTime setting fails here with the wrong-type
                // message: CheckDataType has no DateTime case and returns false.
                if (!this.CheckDataType())
                {
                    message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {CommonAppCore.MessageDictionary["ValidationFieldShouldBeOfType", this.Name, this.DataType.ToString().ToLower()]}";
                    return false;
                }

                // Fails when the Value text cannot be parsed as the declared type, for example
                // "abc" for an integer; the message names the value, the setting and the type in
                // lower case.
                if (!this.ConvertAppSettingValue())
                {
                    message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {CommonAppCore.MessageDictionary["ValidationFieldCouldNotBeCastToType", this.Value, this.Name, this.DataType.ToString().ToLower()]}";
                    return false;
                }

                // Hands the converted value to the business rule of the mapped profile setting,
                // using the typed field that matches DataType; the rule's own message is kept and
                // prefixed with the import error.
                switch (this.DataType)
                {
                    case AppSettingDataType.String:
                        if (!CommonSettingsBusinessRules.IsValid(this.MappedProfileEnvironmentSettingName, this._profileSettingValue.StringValue, out message))
                        {
                            message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {message}";
                            return false;
                        }
                        break;
                    case AppSettingDataType.Integer:
                        if (!CommonSettingsBusinessRules.IsValid(this.MappedProfileEnvironmentSettingName, this._profileSettingValue.IntegerValue, out message))
                        {
                            message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {message}";
                            return false;
                        }
                        break;
                    case AppSettingDataType.Double:
                        if (!CommonSettingsBusinessRules.IsValid(this.MappedProfileEnvironmentSettingName, this._profileSettingValue.DoubleValue, out message))
                        {
                            message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {message}";
                            return false;
                        }
                        break;
                    case AppSettingDataType.Boolean:
                        if (!CommonSettingsBusinessRules.IsValid(this.MappedProfileEnvironmentSettingName, this._profileSettingValue.BooleanValue, out message))
                        {
                            message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {message}";
                            return false;
                        }
                        break;
                    // Enum values were stored as text by ConvertAppSettingValue, so they are
                    // checked through StringValue just like plain strings.
                    case AppSettingDataType.Enum:
                        if (!CommonSettingsBusinessRules.IsValid(this.MappedProfileEnvironmentSettingName, this._profileSettingValue.StringValue, out message))
                        {
                            message = $"{CommonAppCore.MessageDictionary["ErrorImportingAppSetting", this.Name]} {message}";
                            return false;
                        }
                        break;
                }

                // Clears the out parameter on success, since the rule calls above may have written
                // a message into it.
                message = null;
                return true;
            }

            /// <summary>
            /// The profile and environment codes come from the current AppCore profile settings;
            /// settingName is taken from the caller as given and is not looked up in the mapping
            /// table here.
            /// </summary>
            public ProfileEnvironmentSetting CreateProfileEnvironmentSettingFromAppSetting(string settingName)
            {
                ProfileEnvironmentSetting profileEnvironmentSetting = new ProfileEnvironmentSetting
                {
                    ProfileCode = AppCore.ProfileEnvironmentSettings.ProfileCode,
                    EnvironmentCode = AppCore.ProfileEnvironmentSettings.EnvironmentCode,
                    Setting = settingName,
                };
                // Copies the converted value onto the new object, so its typed value field matches
                // DataType.
                this.UpdateProfileEnvironmentSettingToAppSetting(profileEnvironmentSetting);
                return profileEnvironmentSetting;
            }

            /// <summary>
            /// Despite its name, this writes from the app setting into the given
            /// ProfileEnvironmentSetting. Only the value field for the current DataType is set; all
            /// other fields of the target are left as they were.
            /// </summary>
            public void UpdateProfileEnvironmentSettingToAppSetting(ProfileEnvironmentSetting profileEnvironmentSetting)
            {
                // Converts on demand when Validate has not run, so callers may use this without
                // validating first.
                if (_profileSettingValue == null)
                {
                    this.ConvertAppSettingValue();
                }

                // DateTime has no case, so for that type nothing is copied.
                switch (this.DataType)
                {
                    case AppSettingDataType.String:
                        profileEnvironmentSetting.StringValue = _profileSettingValue.StringValue;
                        break;
                    case AppSettingDataType.Integer:
                        profileEnvironmentSetting.IntegerValue = _profileSettingValue.IntegerValue;
                        break;
                    case AppSettingDataType.Double:
                        profileEnvironmentSetting.DoubleValue = _profileSettingValue.DoubleValue;
                        break;
                    case AppSettingDataType.Boolean:
                        profileEnvironmentSetting.BooleanValue = _profileSettingValue.BooleanValue;
                        break;
                    case AppSettingDataType.Enum:
                        profileEnvironmentSetting.StringValue = _profileSettingValue.StringValue;
                        break;
                }
            }

            /// <summary>
            /// Succeeds only when the CLR type of the mapped profile setting equals the declared
            /// data type exactly, for example Integer needs typeof(int), so a long or a nullable
            /// int would not match.
            /// </summary>
            private bool CheckDataType()
            {
                // The lookup uses the mapped name, so the result depends on Name being present in
                // the mapping table.
                Type profileSettingType = CommonSettingsBusinessRules.GetSettingType(this.MappedProfileEnvironmentSettingName);

                switch (this.DataType)
                {
                    case AppSettingDataType.String:
                        if (profileSettingType == typeof(string))
                        {
                            return true;
                        }
                        break;
                    case AppSettingDataType.Integer:
                        if (profileSettingType == typeof(int))
                        {
                            return true;
                        }
                        break;
                    case AppSettingDataType.Double:
                        if (profileSettingType == typeof(double))
                        {
                            return true;
                        }
                        break;
                    case AppSettingDataType.Boolean:
                        if (profileSettingType == typeof(bool))
                        {
                            return true;
                        }
                        break;
                    case AppSettingDataType.Enum:
                        // Any enum type is accepted; which member names are allowed is not checked
                        // here.
                        if (profileSettingType.GetTypeInfo().IsEnum)
                        {
                            return true;
                        }
                        break;
                }

                // Reached on a type mismatch and for DateTime, which has no case above.
                return false;
            }

            /// <summary>
            /// Parses Value into a fresh ProfileEnvironmentSetting used only as a holder for the
            /// typed value. On failure it returns before the assignment at the end, so a value
            /// stored by an earlier successful call is kept.
            /// </summary>
            private bool ConvertAppSettingValue()
            {
                // Only the field matching DataType is filled; the holder is never saved as a
                // setting itself.
                ProfileEnvironmentSetting profileSetting = new ProfileEnvironmentSetting();
                switch (this.DataType)
                {
                    case AppSettingDataType.String:
                        profileSetting.StringValue = this.Value;
                        break;
                    case AppSettingDataType.Integer:
                        if (int.TryParse(this.Value, out int integerValue))
                        {
                            profileSetting.IntegerValue = integerValue;
                        }
                        else { return false; }
                        break;
                    case AppSettingDataType.Double:
                        // Doubles are parsed with en-US rules and NumberStyles.Float, so "2.5" and
                        // "1e3" parse, while "2,5" and "1,000.5" fail because this style has no
                        // thousands separator and the decimal point must be a dot.
                        CultureInfo culture = new CultureInfo("en-US");
                        if (double.TryParse(this.Value, NumberStyles.Float, culture, out double doubleValue))
                        {
                            profileSetting.DoubleValue = doubleValue;
                        }
                        else { return false; }
                        break;
                    case AppSettingDataType.Boolean:
                        if (bool.TryParse(this.Value, out bool booleanValue))
                        {
                            profileSetting.BooleanValue = booleanValue;
                        }
                        else { return false; }
                        break;
                    // DateTime conversion always reports failure, leaving _profileSettingValue
                    // unchanged.
                    case AppSettingDataType.DateTime:
                        // serialization of datetimes still problematic for app setting
                        return false;
                    case AppSettingDataType.Enum:
                        profileSetting.StringValue = this.Value;
                        break;
                }
                // Stored only after a successful parse; Validate and
                // UpdateProfileEnvironmentSettingToAppSetting read the typed value from here.
                this._profileSettingValue = profileSetting;
                return true;
            }

            /// <summary>
            /// The XmlEnum names match the lower-case text in DataType elements, but DataType is
            /// parsed from that text by member name with case ignored, so those names are what
            /// matter here.
            /// </summary>
            public enum AppSettingDataType
            {
                [XmlEnum("string")]
                String,
                [XmlEnum("integer")]
                Integer,
                [XmlEnum("double")]
                Double,
                [XmlEnum("boolean")]
                Boolean,
                [XmlEnum("datetime")]
                DateTime,
                [XmlEnum("enum")]
                Enum
            }

            /// <summary>
            /// Null until ConvertAppSettingValue succeeds; it then holds the parsed value in the
            /// field that matches DataType.
            /// </summary>
            private ProfileEnvironmentSetting _profileSettingValue;

            /// <summary>
            /// Maps Name to its profile environment setting name, for example "LogLevel" gives
            /// "LoggingLevel" and "AutoSync" comes from "AutomaticallySendReceiveData". Results are
            /// cached per instance.
            /// </summary>
            public string MappedProfileEnvironmentSettingName
            {
                get
                {
                    // A name missing from the table returns null, which leaves the cache empty, so
                    // the table is looked up again on each read.
                    if (this._mappedProfileEnvironmentSettingName == null)
                    {
                        this._mappedProfileEnvironmentSettingName = GetMappedProfileEnvironmentSettingName(this.Name);
                    }
                    return this._mappedProfileEnvironmentSettingName;
                }
            }

            private string _mappedProfileEnvironmentSettingName;

            /// <summary>
            /// Shared by every AppSetting instance and built on the first lookup.
            /// </summary>
            private static Dictionary<String, String> _appSettingMappingDict;

            /// <summary>
            /// Name must not be null here, since Dictionary.ContainsKey throws
            /// ArgumentNullException on a null key.
            /// </summary>
            private static string GetMappedProfileEnvironmentSettingName(string appSettingName)
            {
                if (_appSettingMappingDict == null)
                {
                    InitializeAppSettingMappingDict();
                }
                // The dictionary uses the default comparer, so keys match with exact case:
                // "loglevel" does not find "LogLevel" and maps to null.
                if (_appSettingMappingDict.ContainsKey(appSettingName))
                {
                    return _appSettingMappingDict[appSettingName];
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Keys are setting names as they appear in an app settings document and values are
            /// profile environment setting names; several pairs, such as "BshellCommand", use the
            /// same name on both sides.
            /// </summary>
            private static void InitializeAppSettingMappingDict()
            {
                _appSettingMappingDict = new Dictionary<String, String>()
                {
                        { "RefreshLabelsAtStartUp", "IsUpdatingLabels" },
                        { "AutomaticallySendReceiveData", "AutoSync" },
                        { "AutomaticReceiveIntervalSeconds", "DownSyncInterval" },
                        { "AutomaticSendIntervalSeconds", "UpSyncInterval" },
                        { "AutomaticSendReceiveWhenActivityPausedOrCompleted", "MustAutoUpSyncAfterStateChange" },
                        { "AutomaticSendReceiveWhenOrderingBenchStock", "MustAutoUpSyncWhenOrderingNow" },
                        { "SendGPSInformation", "UpSyncGPSInformation" },
                        { "EnableGpsLoggingInterval", "EnableGpsLoggingInterval" },
                        { "GpsLoggingInterval", "GpsLoggingInterval" },
                        { "NumberOfDaysToKeepSynchronizationLog", "SyncLogRetentionDays" },
                        { "CodeAndDescriptionDisplayFormat", "ReadableIdentifier" },
                        { "CodeAndDescriptionSeparator", "DefaultIdentifierSeparator" },
                        { "AutomaticallyDownloadDocuments", "IsDocumentsAutoDownload" },
                        { "AutomaticDocumentsDownloadRange", "DocumentsDownloadRangeOption" },
                        { "AutomaticDocumentsDownloadDaysFromNow", "DocumentsDaysForward" },
                        { "BshellCommand", "BshellCommand" },
                        { "LogLevel", "LoggingLevel" },
                        { "UseItemSpecificCodeAndDescriptionDisplayFormat", "HasItemSpecificReadableIdentifier" },
                        { "ItemSpecificCodeAndDescriptionDisplayFormat", "ItemSpecificReadableIdentifier" },
                        { "ItemSpecificCodeAndDescriptionSeparator", "ItemSpecificReadableIdentifierSeparator" },
                        { "QuantityChangeStepSize", "QuantityChangeStepSize" },
                        { "DurationChangeStepSize", "DurationChangeStepSize" },
                        { "ScanBarcodeItemCode", "ScanBarcodeItemCode" },
                        { "ScanBarcodeSerialNumber", "ScanBarcodeSerialNumber" },
                        { "ScanBarcodeSearch", "ScanBarcodeSearch" },
                        { "UseUserLanguage", "UseUserLanguage" },
                        { "LanguageUsedByApplication", "ApplicationLanguageCode" },
                        { "SplitVisitOnOverlap", "SplitVisitOnOverlap" },
                        { "SplitVisitOnTime", "SplitVisitOnTime" },
                        { "NumberOfMinutesToSplitVisits", "SplitVisitTime" },
                        { "AllowToAcceptDeclineVisits", "ShowAcceptDeclineButtonsInAgenda" },
                        { "VisitsToDisplay", "VisitsToDisplayType" },
                        { "ShowVisitsBeforeDays", "VisitsDaysBeforeNow" },
                        { "ShowVisitsAfterDays", "VisitsDaysFromNow" },
                        { "InspectionCompletionCheck", "InspectionCompletionCheck" },
                        { "ChangeStatusActivitiesByOneAction", "ChangeStatusActivitiesByOneAction" },
                        { "ConfirmCompletingActivities", "ConfirmCompletingActivities" },
                        { "DefaultAssignmentActualTimes", "DefaultAssignmentActualTimes" },
                        { "StartStopTravel", "StartStopTravel" },
                        { "ConfirmTravelStopData", "ConfirmTravelStopData" },
                        { "ShowCompletedActivityListBeforeReport", "ShowCompletedActivitiesBeforeReport" },
                        { "VisitReportBasedOn", "VisitReportContent" },
                        { "AllowAssignmentsOtherEngineersInVisitReport", "AllowAssignmentsOtherEngineersInVisitReport" },
                        { "ShowHoursBeforeWeeks", "HoursWeeksBefore" },
                        { "ShowHoursAfterWeeks", "HoursWeeksAfter" },
                        { "AutomaticallyDownloadSerialHistory", "MustAutoDownloadSerialHistory" },
                        { "SerialHistoryAutomaticDownloadPeriodValue", "SerialHistoryPeriodValue" },
                        { "SerialHistoryAutomaticDownloadPeriodUnit", "SerialHistoryPeriodUnit" },
                        { "SerialHistoryManualDownloadPeriodValue", "SerialHistoryManualDownloadPeriodValue" },
                        { "SerialHistoryManualDownloadPeriodUnit", "SerialHistoryManualDownloadPeriodUnit" },
                        { "SerialHistoryKeepHistoryPeriodValue", "SerialHistoryCleanupPeriodValue" },
                        { "SerialHistoryKeepHistoryPeriodUnit", "SerialHistoryCleanupPeriodUnit" }
                };

            }
        }
    }
}
