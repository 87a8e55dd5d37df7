using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using Dorveren.MobileX.Common.BusinessRules;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Security;

namespace Dorveren.MobileX.Common.Lib
{
    /// <summary>
    /// Preferences 
    /// </summary>
    public class CommonProfileEnvironmentSettings
    {
        #region Private Members

        private IDataConnection _dataConnection;
        private TimeZoneInfo _userTimeZoneInfo;
        private Dictionary<string, ProfileEnvironmentSetting> _profileEnvironmentSettings = new Dictionary<string, ProfileEnvironmentSetting>();

        #endregion // Private Members

        #region Keys

        /// <summary>
        /// Show Dirty Indicator setting key
        /// </summary>
        public const string SHOW_DIRTY_INDICATOR = "ShowDirtyIndicator";

        /// <summary>
        /// ShowDirtyIndicator default value
        /// </summary>
        public const bool ShowDirtyIndicatorDefaultValue = true;

        /// <summary>
        /// Auto Login setting key
        /// </summary>
        public const string AUTO_LOGIN_KEY = "IsAutoLogin";

        /// <summary>
        /// Auto login in next time key
        /// </summary>
        public const string AUTO_LOGIN_NEXT_TIME_KEY = "IsAutoLoginNextTime";

        /// <summary>
        /// User Signed-In setting key
        /// </summary>
        public const string IS_USER_SIGNED_IN_KEY = "IsUserSignedIn";

        /// <summary>
        /// IsUpdatingLabels setting key
        /// </summary>
        public const string UPDATING_LABELS_KEY = "IsUpdatingLabels";

        /// <summary>
        /// Environment setting key
        /// </summary>
        public const string ENVIRONMENT_KEY = "Environment";

        /// <summary>
        /// Bshell startup command setting key
        /// </summary>
        public const string BSHELL_COMMAND_KEY = "BshellCommand";

        /// <summary>
        /// Web Service URL setting key
        /// </summary>
        public const string BASE_URL_KEY = "BaseUrl";

        /// <summary>
        /// Company setting key
        /// </summary>
        public const string COMPANY_KEY = "Company";

        /// <summary>
        /// BackendCompany setting key
        /// </summary>
        public const string BACKEND_COMPANY_KEY = "BackendCompany";

        /// <summary>
        /// Backend Company Description setting key
        /// </summary>
        public const string BACKEND_COMPANY_DESCRIPTION_KEY = "BackendCompanyDescription";

        /// <summary>
        /// Backend User setting key
        /// </summary>
        public const string BACKEND_USER_ID_KEY = "BackendUserId";

        /// <summary>
        /// Backend User Description setting key
        /// </summary>
        public const string BACKEND_USER_DESCRIPTION_KEY = "BackendUserDescription";

        /// <summary>
        /// User Reference setting key
        /// </summary>
        public const string USER_REFERENCE_KEY = "UserReference";

        /// <summary>
        /// Auto Sync setting key
        /// </summary>
        public const string AUTO_SYNC_KEY = "AutoSync";

        /// <summary>
        /// Downsync Interval (in minutes) setting key
        /// </summary>
        public const string DOWN_SYNC_INTERVAL_KEY = "DownSyncInterval";

        /// <summary>
        /// Last Successful Downsync Time setting key
        /// </summary>
        public const string LAST_DOWN_SYNC_TIME = "LastDownSyncTime";

        /// <summary>
        /// Upsync Interval (in minutes) setting key
        /// </summary>
        public const string UP_SYNC_INTERVAL_KEY = "UpSyncInterval";

        /// <summary>
        /// Last Successful Upsync Time setting key
        /// </summary>
        public const string LAST_UP_SYNC_TIME = "LastUpSyncTime";

        /// <summary>
        /// Synchronize in Background setting key
        /// </summary>
        public const string BACKGROUND_SYNC_KEY = "BackgroundSync";

        /// <summary>
        /// Automatic Upsync After State Change setting key
        /// </summary>
        public const string MUST_AUTO_UPSYNC_AFTER_STATE_CHANGE_KEY = "MustAutoUpSyncAfterStateChange";

        /// <summary>
        /// Automatic Upsync When Ordering Now setting key
        /// </summary>
        public const string MUST_AUTO_UPSYNC_WHEN_ORDERING_NOW_KEY = "MustAutoUpSyncWhenOrderingNow";

        /// <summary>
        /// Upsync GPS Logging setting key
        /// </summary>
        public const string UPSYNC_GPS_INFORMATION_KEY = "UpSyncGPSInformation";

        /// <summary>
        /// Turn On GPS Location Logging setting key
        /// </summary>
        public const string ENABLE_GPS_LOGGING_INTERVAL = "EnableGpsLoggingInterval";

        /// <summary>
        /// GPS Logging Interval (in seconds) setting key
        /// </summary>
        public const string GPS_LOGGING_INTERVAL = "GpsLoggingInterval";

        /// <summary>
        /// Device Id setting key
        /// </summary>
        public const string DEVICE_ID_KEY = "DeviceId";

        /// <summary>
        /// Work Off Line setting key
        /// </summary>
        public const string WORK_OFF_LINE_KEY = "WorkOffLine";

        /// <summary>
        /// Base Font Size setting key
        /// </summary>
        public const string BASE_FONT_SIZE_KEY = "BaseFontSize";

        /// <summary>
        /// Background Color setting key
        /// </summary>
        public const string BACKGROUND_COLOR_KEY = "BackgroundColor";

        /// <summary>
        /// Foreground Color setting key
        /// </summary>
        public const string FOREGROUND_COLOR_KEY = "ForegroundColor";

        /// <summary>
        /// Last window state setting key
        /// </summary>
        public const string WINDOW_STATE_KEY = "WindowState";

        /// <summary>
        /// Last window location setting key
        /// </summary>
        public const string WINDOW_TOP_KEY = "WindowTop";

        /// <summary>
        /// Last window location setting key
        /// </summary>
        public const string WINDOW_LEFT_KEY = "WindowLeft";

        /// <summary>
        /// Last window size setting key
        /// </summary>
        public const string WINDOW_WIDTH_KEY = "WindowWidth";

        /// <summary>
        /// Last window size setting key
        /// </summary>
        public const string WINDOW_HEIGHT_KEY = "WindowHeight";

        /// <summary>
        /// Durations of Retention of Synchronization Logs setting key
        /// </summary>
        public const string SYNC_LOG_RETENTION_DAYS_KEY = "SyncLogRetentionDays";

        /// <summary>
        /// Is initial load setting key
        /// </summary>
        public const string IS_INITIAL_LOAD_KEY = "IsInitialLoad";

        /// <summary>
        /// Must Recreate Tables setting key
        /// </summary>
        public const string MUST_RECREATE_TABLES_KEY = "MustReCreateTables";

        /// <summary>
        /// Download Buffer Size setting key
        /// </summary>
        public const string DOWNLOAD_BUFFER_SIZE_KEY = "DownloadBufferSize";

        /// <summary>
        /// Remove Processed Downsync Data setting key
        /// </summary>
        public const string MUST_REMOVE_PROCESSED_DOWNSYNC_DATA_KEY = "MustRemoveProcessedDownSyncData";

        /// <summary>
        /// Processing Status Reporting Interval setting key
        /// </summary>
        public const string REPORTING_INTERVAL_ASYNC_PROCESS_KEY = "ReportingIntervalAsyncProcess";

        /// <summary>
        /// Identifier Visibility Option setting key
        /// </summary>
        public const string READABLE_IDENTIFIER_KEY = "ReadableIdentifier";

        /// <summary>
        /// Default Identifier Separator setting key
        /// </summary>
        public const string DEFAULT_IDENTIFIER_SEPARATOR_KEY = "DefaultIdentifierSeparator";

        /// <summary>
        /// Quantity Change Step Size setting key
        /// </summary>
        public const string QUANTITY_CHANGE_STEP_SIZE = "QuantityChangeStepSize";

        /// <summary>
        /// Duration Change Step Size setting key
        /// </summary>
        public const string DURATION_CHANGE_STEP_SIZE = "DurationChangeStepSize";

        /// <summary>
        /// Scan Barcode Search setting key
        /// </summary>
        public const string SCAN_BARCODE_SEARCH = "ScanBarcodeSearch";

        /// <summary>
        /// IsDocumentsAutoDownload
        /// </summary>
        public const string IS_DOCUMENTS_AUTO_DOWNLOAD_KEY = "IsDocumentsAutoDownload";

        /// <summary>
        /// DocumentsDownloadRangeOption
        /// </summary>
        public const string DOCUMENTS_DOWNLOAD_RANGE_OPTION_KEY = "DocumentsDownloadRangeOption";

        /// <summary>
        /// DocumentsDaysForward
        /// </summary>
        public const string DOCUMENTS_DAYS_FORWARD_KEY = "DocumentsDaysForward";

        /// <summary>
        /// SelectedCameraIndex
        /// </summary>
        public const string SELECTED_CAMERA_INDEX = "SelectedCameraIndex";

        /// <summary>
        /// CameraSettings0
        /// </summary>
        public const string CAMERA_SETTINGS_0 = "CameraSettings0";

        /// <summary>
        /// CameraSettings1
        /// </summary>
        public const string CAMERA_SETTINGS_1 = "CameraSettings1";

        /// <summary>
        /// CameraSettings2
        /// </summary>
        public const string CAMERA_SETTINGS_2 = "CameraSettings2";

        /// <summary>
        /// CameraSettings3
        /// </summary>
        public const string CAMERA_SETTINGS_3 = "CameraSettings3";

        /// <summary>
        /// CameraSettings4
        /// </summary>
        public const string CAMERA_SETTINGS_4 = "CameraSettings4";

        /// <summary>
        /// CameraSettings5
        /// </summary>
        public const string CAMERA_SETTINGS_5 = "CameraSettings5";

        /// <summary>
        /// CameraSettings6
        /// </summary>
        public const string CAMERA_SETTINGS_6 = "CameraSettings6";

        /// <summary>
        /// CameraSettings7
        /// </summary>
        public const string CAMERA_SETTINGS_7 = "CameraSettings7";

        /// <summary>
        /// CameraSettings8
        /// </summary>
        public const string CAMERA_SETTINGS_8 = "CameraSettings8";

        /// <summary>
        /// CameraSettings9
        /// </summary>
        public const string CAMERA_SETTINGS_9 = "CameraSettings9";

        /// <summary>
        /// DocumentHubParametersCheckDate
        /// </summary>
        public const string DOCUMENT_HUB_PARAMETERS_CHECK_DATE_KEY = "DocumentHubParametersCheckDate";

        /// <summary>
        /// Last used key type for a logical keys translation setting key
        /// </summary>
        public const string AUTO_LOGICAL_KEY_TRANSLATION_LAST_USED_KEYTYPE_CODE = "AutoLogicalKeyTranslationLastUsedKeyTypeCode";

        /// <summary>
        /// Application Settings File setting key
        /// </summary>
        public const string APP_SETTINGS_FILE = "AppSettingsFile";

        /// <summary>
        /// No Settings File value key
        /// </summary>
        public const string NO_APP_SETTINGS_FILE = "NoFile";

        /// <summary>
        /// Logging Level setting key
        /// </summary>
        public const string LOGGING_LEVEL_KEY = "LoggingLevel";

        /// <summary>
        /// Authenticate user with the ION API Datalake setting key
        /// </summary>
        public const string IS_AUTHENTICATION_VIA_ION_API_KEY = "IsAuthenticationViaIonApi";

        /// <summary>
        /// OAuth2 Base Url setting key
        /// </summary>
        public const string OAUTH2_BASE_URL_KEY = "OAuth2BaseUrl";

        /// <summary>
        /// Tenant setting key
        /// </summary>
        public const string TENANT_KEY = "Tenant";

        /// <summary>
        /// Client Id setting key
        /// </summary>
        public const string CLIENT_ID_KEY = "ClientId";

        /// <summary>
        /// Client Secret setting key
        /// </summary>
        public const string CLIENT_SECTRET_KEY = "ClientSecret";

        /// <summary>
        /// Redirect Uri setting key
        /// </summary>
        public const string REDIRECT_URI_KEY = "RedirectUri";

        /// <summary>
        /// Refresh Token setting key
        /// </summary>
        public const string REFRESH_TOKEN_KEY = "RefreshToken";

        /// <summary>
        /// ION API Json setting key
        /// </summary>
        public const string ION_API_JSON_KEY = "IonApiJson";

        /// <summary>
        /// Managed Server setting key
        /// </summary>
        public const string MANAGED_SEVER = "ManagedServer";

        #endregion // Keys

        #region Constructor

        /// <summary>
        /// constructor 
        /// </summary>
        public CommonProfileEnvironmentSettings(IDataConnection dataConnection, string profileCode, string environmentCode, bool initialize = false)
        {
            ProfileCode = profileCode;
            EnvironmentCode = environmentCode;

            _dataConnection = dataConnection;

            // Without initialize the cache starts empty. Every getter then returns its fallback
            // (null, false or the stated default) until settings are loaded.
            if (initialize)
            {
                Initialize();
            }
        }

        /// <summary>
        /// ProfileCode
        /// </summary>
        public string ProfileCode { get; set; }

        /// <summary>
        /// EnvironmentCode
        /// </summary>
        public string EnvironmentCode { get; set; }

        /// <summary>
        /// The lock is static, so it is shared by all instances, not only this one.
        /// </summary>
        private static Object _lock = new Object();

        #endregion // Constructor

        #region Settings

        /// <summary>
        /// GetSettings
        /// </summary>
        public Dictionary<string, ProfileEnvironmentSetting> GetSettings()
        {
            // This returns the live cache, not a copy. Changes made through it become part of the
            // next Write().
            return _profileEnvironmentSettings;
        }

        /// <summary>
        /// Settings
        /// </summary>
        protected Dictionary<string, ProfileEnvironmentSetting> Settings
        {
            get { return _profileEnvironmentSettings; }
            set { _profileEnvironmentSettings = value; }
        }

        #endregion // Settings

        #region Public Methods

        private void Initialize()
        {
            // The load must run before SetInitialValues, because the defaults are applied only
            // where no stored value exists.
            InitializeSettings();

            SetInitialValues();
        }

        /// <summary>
        /// SetInitialValues
        /// </summary>
        private void SetInitialValues()
        {
            if (!BaseFontSize.HasValue)
            {
                BaseFontSize = 16;
            }

            if (!SyncLogRetentionDays.HasValue)
            {
                SyncLogRetentionDays = 30;
            }

            // The two intervals are reset as a pair. If either is missing, both become 0, even if
            // the other one had a stored value.
            if (!DownSyncInterval.HasValue || !UpSyncInterval.HasValue)
            {
                // These setters go through CheckSettingValid. If the business rules reject 0,
                // nothing is stored and an error message is published during construction.
                DownSyncInterval = 0;
                UpSyncInterval = 0;
            }

            // Zero and negative values are treated like a missing value. For example, a stored -3
            // becomes 1, provided the validation rules accept 1.
            if (!DocumentsDaysForward.HasValue || DocumentsDaysForward <= 0)
            {
                DocumentsDaysForward = 1;
            }
        }

        /// <summary>
        /// Write down changes to preferences
        /// </summary>
        public void Write()
        {
            lock (_lock)
            {
                // The lock is static, so Write() calls from every instance run one at a time. The
                // property setters take no lock. Changing the cache from another thread during
                // this loop can make the enumeration throw.
                foreach (KeyValuePair<string, ProfileEnvironmentSetting> pair in _profileEnvironmentSettings)
                {
                    //if new setting then insert
                    if (pair.Value.ProfileCode == null)
                    {
                        pair.Value.ProfileCode = ProfileCode;
                        pair.Value.EnvironmentCode = EnvironmentCode;

                        pair.Value.Write(_dataConnection);
                    }
                    else if (pair.Value.ProfileCode == ProfileCode &&
                        pair.Value.EnvironmentCode == EnvironmentCode)
                    {
                        //update
                        pair.Value.Write(_dataConnection);
                    }
                    else if (!string.IsNullOrWhiteSpace(ProfileCode) && !string.IsNullOrWhiteSpace(EnvironmentCode))
                    {
                        //see is exist parameter for ProfileCode and EnvironmentCode
                        ProfileEnvironmentSetting setting = ProfileEnvironmentSetting.GetSetting(_dataConnection, ProfileCode, EnvironmentCode, pair.Key);

                        //if exist - then update
                        if (setting != null)
                        {
                            pair.Value.Id = setting.Id;
                            pair.Value.ProfileCode = ProfileCode;
                            pair.Value.EnvironmentCode = EnvironmentCode;

                            pair.Value.Write(_dataConnection);
                        }
                        else
                        {
                            //if not exist - then insert
                            pair.Value.ProfileCode = ProfileCode;
                            pair.Value.EnvironmentCode = EnvironmentCode;

                            pair.Value.Insert(_dataConnection);
                        }
                    }
                }
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// InitializeSettings
        /// </summary>
        private void InitializeSettings()
        {
            // The rows are read before the cache is cleared. If the read throws, the previously
            // loaded values stay in place.
            List<ProfileEnvironmentSetting> preferences = ProfileEnvironmentSetting.GetSettings(_dataConnection, ProfileCode, EnvironmentCode);
            
            _profileEnvironmentSettings.Clear();

            foreach (ProfileEnvironmentSetting preference in preferences)
            {
                // Duplicate keys from the database are tolerated. The first row returned wins and
                // later ones are ignored, instead of Add throwing.
                if (_profileEnvironmentSettings.ContainsKey(preference.Setting))
                    continue;
                _profileEnvironmentSettings.Add(preference.Setting, preference);
            }
        }

        #endregion // Private Methods
        
        #region Public Properties

        /// <summary>
        /// Show Dirty Indicator
        /// </summary>
        public bool ShowDirtyIndicator
        {
            get
            {
                // A missing key and a null stored value both give the default, which is true.
                if (!_profileEnvironmentSettings.ContainsKey(SHOW_DIRTY_INDICATOR))
                {
                    return ShowDirtyIndicatorDefaultValue;
                }

                bool? savedValue = _profileEnvironmentSettings[SHOW_DIRTY_INDICATOR].BooleanValue;

                return savedValue ?? ShowDirtyIndicatorDefaultValue;
            }
            set
            {
                if (!_profileEnvironmentSettings.ContainsKey(SHOW_DIRTY_INDICATOR))
                {
                    _profileEnvironmentSettings.Add(SHOW_DIRTY_INDICATOR, new ProfileEnvironmentSetting
                    {
                        ProfileCode = ProfileCode,
                        EnvironmentCode = EnvironmentCode,
                        Setting = SHOW_DIRTY_INDICATOR,
                        BooleanValue = value
                    });
                }
                else
                {
                    _profileEnvironmentSettings[SHOW_DIRTY_INDICATOR].BooleanValue = value;
                }
            }
        }

        /// <summary>
        /// Auto Login
        /// </summary>
        public bool? IsAutoLogin
        {
            get
            {
                // When sign-in goes through the ION API, auto login is always reported as off. Any
                // stored AUTO_LOGIN_KEY value is ignored, but it is kept.
                if (IsAuthenticationViaIonApi)
                {
                    return false;
                }

                return GetBooleanPreference(AUTO_LOGIN_KEY);
            }
            set
            {
                SetBooleanPreference(AUTO_LOGIN_KEY, value);
            }
        }

        /// <summary>
        /// IsAutoLoginNextTime
        /// </summary>
        public bool? IsAutoLoginNextTime
        {
            get
            {
                return GetBooleanPreference(AUTO_LOGIN_NEXT_TIME_KEY);
            }
            set
            {
                SetBooleanPreference(AUTO_LOGIN_NEXT_TIME_KEY, value);
            }
        }

        /// <summary>
        /// Is User Signed-In
        /// </summary>
        public bool IsUserSignedIn
        {
            get
            {
                // A missing or null value counts as signed in.
                return GetBooleanPreference(IS_USER_SIGNED_IN_KEY, true);
            }
            set
            {
                SetBooleanPreference(IS_USER_SIGNED_IN_KEY, value);
            }
        }

        /// <summary>
        /// Is User updating labels
        /// </summary>
        public bool? IsUpdatingLabels 
        { 
            get
            {
                return GetBooleanPreference(UPDATING_LABELS_KEY);
            }
            set
            {
                SetBooleanPreference(UPDATING_LABELS_KEY, value);
            }
        }

        /// <summary>
        /// Is User updating labels readonly property
        /// </summary>
        public bool? IsUpdatingLabelsReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(UPDATING_LABELS_KEY);
            }
        }

        /// <summary>
        /// Environment
        /// </summary>
        public string Environment
        {
            get
            {
                return GetStringPreference(ENVIRONMENT_KEY);
            }
            set
            {
                SetStringPreference(ENVIRONMENT_KEY, value);
            }
        }

        /// <summary>
        /// Bshell command
        /// </summary>
        public string BshellCommand
        {
            get
            {
                return GetStringPreference(BSHELL_COMMAND_KEY);
            }
            set
            {
                SetStringPreference(BSHELL_COMMAND_KEY, value);
            }
        }

        /// <summary>
        /// IsBshellCommandReadonly
        /// </summary>
        public bool? IsBshellCommandReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(BSHELL_COMMAND_KEY);
            }
        }

        /// <summary>
        /// Base URL
        /// </summary>
        public string BaseUrl
        {
            get
            {
                return GetStringPreference(BASE_URL_KEY);
            }
            set
            {
                SetStringPreference(BASE_URL_KEY, value);
            }
        }

        /// <summary>
        /// Company
        /// </summary>
        public int Company
        {
            get
            {
                // A missing or null company reads as 0.
                return GetIntegerPreference(COMPANY_KEY) ?? 0;
            }
            set
            {
                SetIntegerPreference(COMPANY_KEY, value);
            }
        }

        /// <summary>
        /// Backend Company
        /// </summary>
        public int? BackendCompany
        {
            get
            {
                return GetIntegerPreference(BACKEND_COMPANY_KEY);
            }
            set
            {
                SetIntegerPreference(BACKEND_COMPANY_KEY, value);
            }
        }

        /// <summary>
        /// Backend Company Description
        /// </summary>
        public string BackendCompanyDescription
        {
            get
            {
                return GetStringPreference(BACKEND_COMPANY_DESCRIPTION_KEY);
            }
            set
            {
                SetStringPreference(BACKEND_COMPANY_DESCRIPTION_KEY, value);
            }
        }

        /// <summary>
        /// Backend User
        /// </summary>
        public string BackendUserId
        {
            get
            {
                return GetStringPreference(BACKEND_USER_ID_KEY);
            }
            set
            {
                SetStringPreference(BACKEND_USER_ID_KEY, value);
            }
        }

        /// <summary>
        /// Backend User Description
        /// </summary>
        public string BackendUserDescription
        {
            get
            {
                return GetStringPreference(BACKEND_USER_DESCRIPTION_KEY);
            }
            set
            {
                SetStringPreference(BACKEND_USER_DESCRIPTION_KEY, value);
            }
        }

        /// <summary>
        /// User Reference
        /// </summary>
        public virtual string UserReference
        {
            get
            {
                return GetStringPreference(USER_REFERENCE_KEY);
            }
            set
            {
                SetStringPreference(USER_REFERENCE_KEY, value);
            }
        }

        /// <summary>
        /// Auto Sync
        /// </summary>
        public AutoSyncType AutoSync
        {
            get
            {
                // A missing or unparseable value reads as ManualSync.
                return Utils.ParseLnEnum<AutoSyncType>(GetStringPreference(AUTO_SYNC_KEY), AutoSyncType.ManualSync);
            }
            set
            {
                SetStringPreference(AUTO_SYNC_KEY, Utils.EnumToLnString<AutoSyncType>(value));
            }
        }

        /// <summary>
        /// Is Auto Sync readonly
        /// </summary>
        public bool? IsAutoSyncReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(AUTO_SYNC_KEY);
            }
        }

        /// <summary>
        /// Downsync Interval (in minutes)
        /// </summary>
        public int? DownSyncInterval
        {
            get
            {
                return GetIntegerPreference(DOWN_SYNC_INTERVAL_KEY);
            }
            set
            {
                // A value the business rules reject is not stored. The previous value stays, and
                // the user sees an error message.
                if (CheckSettingValid(DOWN_SYNC_INTERVAL_KEY, value))
                {
                    SetIntegerPreference(DOWN_SYNC_INTERVAL_KEY, value);
                }
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="DownSyncInterval"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="DownSyncInterval"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool? IsDownSyncIntervalReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(DOWN_SYNC_INTERVAL_KEY);
            }
        }

        /// <summary>
        /// Last Downsync Time
        /// </summary>
        public DateTime? LastDownSyncTime
        {
            get
            {
                return GetDateTimePreference(LAST_DOWN_SYNC_TIME);
            }
            set
            {
                // The time is saved straight away instead of waiting for Write(). Without that, a
                // completed sync would not be recorded if the app stopped before the next save.
                SetDateTimePreference(LAST_DOWN_SYNC_TIME, value);
                SaveSettingImmediately(LAST_DOWN_SYNC_TIME);
            }
        }

        /// <summary>
        /// Upsync Interval (in minutes)
        /// </summary>
        public int? UpSyncInterval
        {
            get
            {
                return GetIntegerPreference(UP_SYNC_INTERVAL_KEY);
            }
            set
            {
                if (CheckSettingValid(UP_SYNC_INTERVAL_KEY, value))
                {
                    SetIntegerPreference(UP_SYNC_INTERVAL_KEY, value);
                }
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="UpSyncInterval"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="UpSyncInterval"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool? IsUpSyncIntervalReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(UP_SYNC_INTERVAL_KEY);
            }
        }

        /// <summary>
        /// Last Upsync Time
        /// </summary>
        public DateTime? LastUpSyncTime
        {
            get
            {
                return GetDateTimePreference(LAST_UP_SYNC_TIME);
            }
            set
            {
                // This is saved at once for the same reason as LastDownSyncTime.
                SetDateTimePreference(LAST_UP_SYNC_TIME, value);
                SaveSettingImmediately(LAST_UP_SYNC_TIME);
            }
        }

        /// <summary>
        /// Synchronize in background
        /// </summary>
        public bool BackgroundSync
        {
            get
            {
                return true;
            }
            set
            {
                // The value is stored only after validation. The getter above does not read the
                // stored value.
                if (CheckSettingValid(BACKGROUND_SYNC_KEY, value))
                {
                    SetBooleanPreference(BACKGROUND_SYNC_KEY, value);
                }
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="BackgroundSync"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="BackgroundSync"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool? IsBackgroundSyncReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(BACKGROUND_SYNC_KEY);
            }
        }

        /// <summary>
        /// Automatically Upsync After State Change
        /// </summary>
        public bool? MustAutoUpSyncAfterStateChange
        {
            get
            {
                return GetBooleanPreference(MUST_AUTO_UPSYNC_AFTER_STATE_CHANGE_KEY);
            }
            set
            {
                SetBooleanPreference(MUST_AUTO_UPSYNC_AFTER_STATE_CHANGE_KEY, value);
            }
        }

        /// <summary>
        /// IsMustAutoUpSyncAfterStateChangeReadonly
        /// </summary>
        public bool? IsMustAutoUpSyncAfterStateChangeReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(MUST_AUTO_UPSYNC_AFTER_STATE_CHANGE_KEY);
            }
        }

        /// <summary>
        /// Auto Upsync When Ordering Now
        /// </summary>
        public bool MustAutoUpSyncWhenOrderingNow
        {
            get
            {
                // When nothing is stored, auto upsync on ordering now is on.
                return GetBooleanPreference(MUST_AUTO_UPSYNC_WHEN_ORDERING_NOW_KEY, true);
            }
            set
            {
                SetBooleanPreference(MUST_AUTO_UPSYNC_WHEN_ORDERING_NOW_KEY, value);
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="MustAutoUpSyncWhenOrderingNow"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="MustAutoUpSyncWhenOrderingNow"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool? IsMustAutoUpSyncWhenOrderingNowReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(MUST_AUTO_UPSYNC_WHEN_ORDERING_NOW_KEY);
            }
        }

        /// <summary>
        /// Upsync GPS Information
        /// </summary>
        public bool? UpSyncGPSInformation
        {
            get
            {
                return GetBooleanPreference(UPSYNC_GPS_INFORMATION_KEY);
            }
            set
            {
                SetBooleanPreference(UPSYNC_GPS_INFORMATION_KEY, value);
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="UpSyncGPSInformation"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="UpSyncGPSInformation"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool? IsUpSyncGPSInformationReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(UPSYNC_GPS_INFORMATION_KEY);
            }
        }
        
        /// <summary>
        /// Turn On GPS Location Logging
        /// </summary>
        public bool EnableGpsLoggingInterval
        {
            get
            {
                return GetBooleanPreference(ENABLE_GPS_LOGGING_INTERVAL);
            }
            set
            {
                if (CheckSettingValid(ENABLE_GPS_LOGGING_INTERVAL, value))
                {
                    SetBooleanPreference(ENABLE_GPS_LOGGING_INTERVAL, value);
                }
            }
        }

        /// <summary>
        /// IsEnableGpsLoggingIntervalReadonly
        /// </summary>
        public bool? IsEnableGpsLoggingIntervalReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(ENABLE_GPS_LOGGING_INTERVAL);
            }
        }

        /// <summary>
        /// GPS Logging Interval (in seconds)
        /// </summary>
        public double? GpsLoggingInterval
        {
            get
            {
                return GetDoublePreference(GPS_LOGGING_INTERVAL);
            }
            set
            {
                if (CheckSettingValid(GPS_LOGGING_INTERVAL, value))
                {
                    SetDoublePreference(GPS_LOGGING_INTERVAL, value);
                }
            }
        }

        /// <summary>
        /// IsGpsLoggingIntervalReadonly
        /// </summary>
        public bool? IsGpsLoggingIntervalReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(GPS_LOGGING_INTERVAL);
            }
        }

        /// <summary>
        /// Device Id
        /// </summary>
        public string DeviceId
        {
            get
            {
                return GetStringPreference(DEVICE_ID_KEY);
            }
            set
            {
                SetStringPreference(DEVICE_ID_KEY, value);
            }
        }

        /// <summary>
        /// Work Off Line
        /// </summary>
        public bool? WorkOffLine 
        { 
            get
            {
                return GetBooleanPreference(WORK_OFF_LINE_KEY);
            }
            set
            {
                SetBooleanPreference(WORK_OFF_LINE_KEY, value);
            }
        }

        /// <summary>
        /// Base Font Size
        /// </summary>
        public double? BaseFontSize
        {
            get
            {
                return GetDoublePreference(BASE_FONT_SIZE_KEY);
            }
            set
            {
                SetDoublePreference(BASE_FONT_SIZE_KEY, value);
            }
        }

        /// <summary>
        /// Background Color
        /// </summary>
        public string BackgroundColor
        {
            get
            {
                return GetStringPreference(BACKGROUND_COLOR_KEY);
            }
            set
            {
                SetStringPreference(BACKGROUND_COLOR_KEY, value);
            }
        }
        
        /// <summary>
        /// Foreground Color
        /// </summary>
        public string ForegroundColor
        {
            get
            {
                return GetStringPreference(FOREGROUND_COLOR_KEY);
            }
            set
            {
                SetStringPreference(FOREGROUND_COLOR_KEY, value);
            }
        }

        /// <summary>
        /// Last window state
        /// </summary>
        public string WindowState
        {
            get
            {
                return GetStringPreference(WINDOW_STATE_KEY);
            }
            set
            {
                SetStringPreference(WINDOW_STATE_KEY, value);
            }
        }

        /// <summary>
        /// Last window location
        /// </summary>
        public int? WindowTop
        {
            get
            {
                return GetIntegerPreference(WINDOW_TOP_KEY);
            }
            set
            {
                SetIntegerPreference(WINDOW_TOP_KEY, value);
            }
        }

        /// <summary>
        /// Last window location
        /// </summary>
        public int? WindowLeft
        {
            get
            {
                return GetIntegerPreference(WINDOW_LEFT_KEY);
            }
            set
            {
                SetIntegerPreference(WINDOW_LEFT_KEY, value);
            }
        }

        /// <summary>
        /// Last window size
        /// </summary>
        public int? WindowWidth
        {
            get
            {
                return GetIntegerPreference(WINDOW_WIDTH_KEY);
            }
            set
            {
                SetIntegerPreference(WINDOW_WIDTH_KEY, value);
            }
        }

        /// <summary>
        /// Last window size
        /// </summary>
        public int? WindowHeight
        {
            get
            {
                return GetIntegerPreference(WINDOW_HEIGHT_KEY);
            }
            set
            {
                SetIntegerPreference(WINDOW_HEIGHT_KEY, value);
            }
        }

        /// <summary>
        /// Durations of Retention of Synchronization Logs
        /// </summary>
        public int? SyncLogRetentionDays
        {
            get
            {
                return GetIntegerPreference(SYNC_LOG_RETENTION_DAYS_KEY);
            }
            set
            {
                if (CheckSettingValid(SYNC_LOG_RETENTION_DAYS_KEY, value))
                {
                    SetIntegerPreference(SYNC_LOG_RETENTION_DAYS_KEY, value);
                }
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="SyncLogRetentionDays"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="SyncLogRetentionDays"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool? IsSyncLogRetentionDaysReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(SYNC_LOG_RETENTION_DAYS_KEY);
            }
        }

        /// <summary>
        /// Is Initial Load
        /// </summary>
        public bool? IsInitialLoad
        {
            get
            {
                return GetBooleanPreference(IS_INITIAL_LOAD_KEY);
            }
            set
            {
                SetBooleanPreference(IS_INITIAL_LOAD_KEY, value);
            }
        }

        /// <summary>
        /// Must Recreate Tables
        /// </summary>
        public bool? MustReCreateTables
        {
            get
            {
                return GetBooleanPreference(MUST_RECREATE_TABLES_KEY);
            }
            set
            {
                SetBooleanPreference(MUST_RECREATE_TABLES_KEY, value);
            }
        }

        /// <summary>
        /// UI Download Buffer Size
        /// </summary>
        public double? DownloadBufferSize
        {
            get
            {
                return GetDoublePreference(DOWNLOAD_BUFFER_SIZE_KEY);
            }
            set
            {
                SetDoublePreference(DOWNLOAD_BUFFER_SIZE_KEY, value);
            }
        }

        /// <summary>
        /// Remove Processed Downsync Data
        /// </summary>
        public bool? MustRemoveProcessedDownSyncData
        {
            get
            {
                return GetBooleanPreference(MUST_REMOVE_PROCESSED_DOWNSYNC_DATA_KEY);
            }
            set
            {
                SetBooleanPreference(MUST_REMOVE_PROCESSED_DOWNSYNC_DATA_KEY, value);
            }
        }

        /// <summary>
        /// Processing Status Reporting Interval
        /// </summary>
        public double? ReportingIntervalAsyncProcess
        {
            get
            {
                return GetDoublePreference(REPORTING_INTERVAL_ASYNC_PROCESS_KEY);
            }
            set
            {
                SetDoublePreference(REPORTING_INTERVAL_ASYNC_PROCESS_KEY, value);
            }
        }

        /// <summary>
        /// Identifier Visibility Option (How keys are displayed in MobileX.)
        /// </summary>
        public ReadableIdentifierType ReadableIdentifier
        {
            get
            {
                ReadableIdentifierType type = Utils.ParseLnEnum<ReadableIdentifierType>(GetStringPreference(READABLE_IDENTIFIER_KEY), ReadableIdentifierType.Undefined);

                // Both a missing value and an unparseable one show as CodeAndDescription. The
                // stored string itself is not changed.
                if (type == ReadableIdentifierType.Undefined)
                {
                    type = ReadableIdentifierType.CodeAndDescription;
                }

                return type;
            }
            set
            {
                SetStringPreference(READABLE_IDENTIFIER_KEY, Utils.EnumToLnString(value));
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="ReadableIdentifier"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="ReadableIdentifier"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool? IsReadableIdentifierReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(READABLE_IDENTIFIER_KEY);
            }
        }

        /// <summary>
        /// Default Identifier Separator
        /// </summary>
        public string DefaultIdentifierSeparator
        {
            get
            {
                string separator = GetStringPreference(DEFAULT_IDENTIFIER_SEPARATOR_KEY);
                // The "-" fallback applies only when no separator is stored and ReadableIdentifier
                // has never been stored or does not parse. Once ReadableIdentifier holds a valid
                // value, an empty separator is returned as stored.
                if (string.IsNullOrEmpty(separator) && Utils.ParseLnEnum<ReadableIdentifierType>(GetStringPreference(READABLE_IDENTIFIER_KEY), ReadableIdentifierType.Undefined) == ReadableIdentifierType.Undefined)
                {
                    separator = "-";
                }

                return separator;
            }
            set
            {
                // An empty string is stored as null, so the getter treats "" and null the same
                // way.
                if (string.IsNullOrEmpty(value))
                {
                    SetStringPreference(DEFAULT_IDENTIFIER_SEPARATOR_KEY, null);
                }
                else
                {
                    SetStringPreference(DEFAULT_IDENTIFIER_SEPARATOR_KEY, value);
                }

                // Setting a separator also stores the current ReadableIdentifier when none is
                // stored yet. The getter turns Undefined into CodeAndDescription, so that is the
                // value written. After that, the "-" fallback above no longer applies.
                if (Utils.ParseLnEnum<ReadableIdentifierType>(GetStringPreference(READABLE_IDENTIFIER_KEY), ReadableIdentifierType.Undefined) == ReadableIdentifierType.Undefined)
                {
                    SetStringPreference(READABLE_IDENTIFIER_KEY, Utils.EnumToLnString<ReadableIdentifierType>(ReadableIdentifier));
                }
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="DefaultIdentifierSeparator"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="DefaultIdentifierSeparator"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool? IsDefaultIdentifierSeparatorReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(DEFAULT_IDENTIFIER_SEPARATOR_KEY);
            }
        }

        /// <summary>
        /// Quantity Change Step Size
        /// </summary>
        public double? QuantityChangeStepSize
        {
            get
            {
                return GetDoublePreference(QUANTITY_CHANGE_STEP_SIZE);
            }
            set
            {
                if (CheckSettingValid(QUANTITY_CHANGE_STEP_SIZE, value))
                {
                    SetDoublePreference(QUANTITY_CHANGE_STEP_SIZE, value);
                }
            }
        }

        /// <summary>
        /// IsQuantityChangeStepSizeReadonly
        /// </summary>
        public bool? IsQuantityChangeStepSizeReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(QUANTITY_CHANGE_STEP_SIZE);
            }
        }

        /// <summary>
        /// Duration Change Step Size
        /// </summary>
        public double? DurationChangeStepSize
        {
            get
            {
                return GetDoublePreference(DURATION_CHANGE_STEP_SIZE);
            }
            set
            {
                if (CheckSettingValid(DURATION_CHANGE_STEP_SIZE, value))
                {
                    SetDoublePreference(DURATION_CHANGE_STEP_SIZE, value);
                }
            }
        }

        /// <summary>
        /// IsDurationChangeStepSizeReadonly
        /// </summary>
        public bool? IsDurationChangeStepSizeReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(DURATION_CHANGE_STEP_SIZE);
            }
        }

        /// <summary>
        /// Scan Barcode Search
        /// </summary>
        public bool ScanBarcodeSearch
        {
            get
            {
                return GetBooleanPreference(SCAN_BARCODE_SEARCH);
            }
            set
            {
                SetBooleanPreference(SCAN_BARCODE_SEARCH, value);
            }
        }

        /// <summary>
        /// IsScanBarcodeSearchReadonly
        /// </summary>
        public bool? IsScanBarcodeSearchReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(SCAN_BARCODE_SEARCH);
            }
        }

        /// <summary>
        /// IsDocumentsAutoDownload
        /// </summary>
        public bool? IsDocumentsAutoDownload
        {
            get
            {
                return GetBooleanPreference(IS_DOCUMENTS_AUTO_DOWNLOAD_KEY);
            }
            set
            {
                SetBooleanPreference(IS_DOCUMENTS_AUTO_DOWNLOAD_KEY, value);
            }
        }

        /// <summary>
        /// IsDocumentsAutoDownloadReadonly
        /// </summary>
        public bool? IsDocumentsAutoDownloadReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(IS_DOCUMENTS_AUTO_DOWNLOAD_KEY);
            }
        }

        /// <summary>
        /// DocumentsDownloadRangeOption
        /// </summary>
        public DocumentsDownloadRangeOption DocumentsDownloadRangeOption
        {
            get
            {
                DocumentsDownloadRangeOption value = DocumentsDownloadRangeOption.ForAllOrders;

                string stringValue = GetStringPreference(DOCUMENTS_DOWNLOAD_RANGE_OPTION_KEY);
                // Only a completely missing value falls back to ForAllOrders. A stored string that
                // does not parse gives Undefined, so callers can receive Undefined.
                if (stringValue != null)
                {
                    value = Utils.ParseLnEnum<DocumentsDownloadRangeOption>(stringValue, DocumentsDownloadRangeOption.Undefined);
                }

                return value;
            }
            set
            {
                SetStringPreference(DOCUMENTS_DOWNLOAD_RANGE_OPTION_KEY, Utils.EnumToLnString<DocumentsDownloadRangeOption>(value));
            }
        }

        /// <summary>
        /// IsDocumentsDownloadRangeOptionReadonly
        /// </summary>
        public bool? IsDocumentsDownloadRangeOptionReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(DOCUMENTS_DOWNLOAD_RANGE_OPTION_KEY);
            }
        }

        /// <summary>
        /// DocumentsDaysForward
        /// </summary>
        public int? DocumentsDaysForward
        {
            get
            {
                return GetIntegerPreference(DOCUMENTS_DAYS_FORWARD_KEY);
            }
            set
            {
                if (CheckSettingValid(DOCUMENTS_DAYS_FORWARD_KEY, value))
                {
                    SetIntegerPreference(DOCUMENTS_DAYS_FORWARD_KEY, value);
                }
            }
        }

        /// <summary>
        /// IsDocumentsDaysForwardReadonly
        /// </summary>
        public bool? IsDocumentsDaysForwardReadonly
        {
            get
            {
                return GetIsPreferenceReadonly(DOCUMENTS_DAYS_FORWARD_KEY);
            }
        }

        /// <summary>
        /// SelectedCameraIndex
        /// </summary>
        public int? SelectedCameraIndex
        {
            get
            {
                return GetIntegerPreference(SELECTED_CAMERA_INDEX);
            }
            set
            {
                SetIntegerPreference(SELECTED_CAMERA_INDEX, value);
            }
        }

        /// <summary>
        /// CameraSettings0
        /// </summary>
        public string CameraSettings0
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_0);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_0, value);
            }
        }

        /// <summary>
        /// CameraSettings1
        /// </summary>
        public string CameraSettings1
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_1);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_1, value);
            }
        }

        /// <summary>
        /// CameraSettings2
        /// </summary>
        public string CameraSettings2
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_2);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_2, value);
            }
        }

        /// <summary>
        /// CameraSettings3
        /// </summary>
        public string CameraSettings3
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_3);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_3, value);
            }
        }

        /// <summary>
        /// CameraSettings4
        /// </summary>
        public string CameraSettings4
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_4);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_4, value);
            }
        }

        /// <summary>
        /// CameraSettings5
        /// </summary>
        public string CameraSettings5
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_5);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_5, value);
            }
        }

        /// <summary>
        /// CameraSettings6
        /// </summary>
        public string CameraSettings6
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_6);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_6, value);
            }
        }

        /// <summary>
        /// CameraSettings7
        /// </summary>
        public string CameraSettings7
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_7);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_7, value);
            }
        }

        /// <summary>
        /// CameraSettings8
        /// </summary>
        public string CameraSettings8
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_8);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_8, value);
            }
        }

        /// <summary>
        /// CameraSettings9
        /// </summary>
        public string CameraSettings9
        {
            get
            {
                return GetStringPreference(CAMERA_SETTINGS_9);
            }
            set
            {
                SetStringPreference(CAMERA_SETTINGS_9, value);
            }
        }

        /// <summary>
        /// DocumentHubParametersCheckDate
        /// </summary>
        public DateTime? DocumentHubParametersCheckDate
        {
            get
            {
                return GetDateTimePreference(DOCUMENT_HUB_PARAMETERS_CHECK_DATE_KEY);
            }
            set
            {
                SetDateTimePreference(DOCUMENT_HUB_PARAMETERS_CHECK_DATE_KEY, value);
            }
        }

        /// <summary>
        /// AutoLogicalKeyTranslationLastUsedKeyTypeCode
        /// </summary>
        public string AutoLogicalKeyTranslationLastUsedKeyTypeCode
        {
            get
            {
                return GetStringPreference(AUTO_LOGICAL_KEY_TRANSLATION_LAST_USED_KEYTYPE_CODE);
            }
            set
            {
                SetStringPreference(AUTO_LOGICAL_KEY_TRANSLATION_LAST_USED_KEYTYPE_CODE, value);
                // This is saved at once, so the last used key type survives even without a later
                // Write().
                SaveSettingImmediately(AUTO_LOGICAL_KEY_TRANSLATION_LAST_USED_KEYTYPE_CODE);
            }
        }

        /// <summary>
        /// Application Settings File - returns where the settings are really stored
        /// </summary>
        public string AppSettingsFile
        {
            get
            {
                return GetStringPreference(APP_SETTINGS_FILE);
            }
            set
            {
                SetStringPreference(APP_SETTINGS_FILE, value);
            }
        }

        /// <summary>
        /// Logging Level
        /// </summary>
        public LoggingLevel LoggingLevel
        {
            get
            {
                // A missing or unparseable level reads as Error.
                return Utils.ParseLnEnum<LoggingLevel>(GetStringPreference(LOGGING_LEVEL_KEY), LoggingLevel.Error);
            }
            set
            {
                SetStringPreference(LOGGING_LEVEL_KEY, Utils.EnumToLnString<LoggingLevel>(value));

                // The new level also takes effect in the running Logger right away, before Write()
                // saves it.
                Logger.LoggingLevel = value;
            }
        }

        /// <summary>
        /// Determines whether the value of the <see cref="LoggingLevel"/> setting is read only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the value of the <see cref="LoggingLevel"/> setting is read only; otherwise, <c>false</c>.
        /// </value>
        public bool IsLoggingLevelReadonly
        {
            get
            {
                // Unlike the other readonly flags, null is turned into false here, so this
                // property is a plain bool.
                return GetIsPreferenceReadonly(LOGGING_LEVEL_KEY) ?? false;
            }
        }

        /// <summary>
        /// Authenticate user with the ION API Datalake
        /// </summary>
        public bool IsAuthenticationViaIonApi
        {
            get
            {
                return GetBooleanPreference(IS_AUTHENTICATION_VIA_ION_API_KEY);
            }
            set
            {
                SetBooleanPreference(IS_AUTHENTICATION_VIA_ION_API_KEY, value);
            }
        }

        /// <summary>
        /// OAuth2BaseUrl
        /// </summary>
        public string OAuth2BaseUrl
        {
            get
            {
                return GetStringPreference(OAUTH2_BASE_URL_KEY);
            }
            set
            {
                // The OAuth setters store nothing unless IsAuthenticationViaIonApi is already
                // true. Set that flag first, or these assignments are silently dropped.
                if (IsAuthenticationViaIonApi)
                {
                    SetStringPreference(OAUTH2_BASE_URL_KEY, value);
                }
            }
        }

        /// <summary>
        /// Tenant
        /// </summary>
        public string Tenant
        {
            get
            {
                return GetStringPreference(TENANT_KEY);
            }
            set
            {
                if (IsAuthenticationViaIonApi)
                {
                    SetStringPreference(TENANT_KEY, value);
                }
            }
        }

        /// <summary>
        /// ClientId
        /// </summary>
        public string ClientId
        {
            get
            {
                return GetStringPreference(CLIENT_ID_KEY);
            }
            set
            {
                if (IsAuthenticationViaIonApi)
                {
                    SetStringPreference(CLIENT_ID_KEY, value);
                }
            }
        }

        /// <summary>
        /// ClientSecret
        /// </summary>
        public string ClientSecret
        {
            get
            {
                // The secret is decrypted with ProfileCode as input. If ProfileCode changes after
                // the value was stored, decryption runs with a different code than encryption did.
                return ProfileEnvironmentSettingsEncryptor.Decrypt(ProfileCode, GetStringPreference(CLIENT_SECTRET_KEY));
            }
            set
            {
                if (IsAuthenticationViaIonApi)
                {
                    // Only the encrypted form is kept in the cache and the database. The getter
                    // decrypts it on every read.
                    SetStringPreference(CLIENT_SECTRET_KEY, ProfileEnvironmentSettingsEncryptor.Encrypt(ProfileCode, value));
                }
            }
        }

        /// <summary>
        /// RedirectUri
        /// </summary>
        public string RedirectUri
        {
            get
            {
                return GetStringPreference(REDIRECT_URI_KEY);
            }
            set
            {
                if (IsAuthenticationViaIonApi)
                {
                    SetStringPreference(REDIRECT_URI_KEY, value);
                }
            }
        }

        /// <summary>
        /// RefreshToken
        /// </summary>
        internal string RefreshToken
        {
            get
            {
                return ProfileEnvironmentSettingsEncryptor.Decrypt(ProfileCode, GetStringPreference(REFRESH_TOKEN_KEY));
            }
            set
            {
                if (IsAuthenticationViaIonApi)
                {
                    // The token is encrypted with ProfileCode, the same way as ClientSecret. It is
                    // dropped when ION API authentication is off.
                    SetStringPreference(REFRESH_TOKEN_KEY, ProfileEnvironmentSettingsEncryptor.Encrypt(ProfileCode, value));
                }
            }
        }

        /// <summary>
        /// IonApiJson
        /// </summary>
        public string IonApiJson
        {
            get
            {
                return GetStringPreference(ION_API_JSON_KEY);
            }
            set
            {
                SetStringPreference(ION_API_JSON_KEY, value);
            }
        }

        /// <summary>
        /// ManagedServer
        /// </summary>
        public string ManagedServer
        {
            get
            {
                return GetStringPreference(MANAGED_SEVER);
            }
            set
            {
                SetStringPreference(MANAGED_SEVER, value);
            }
        }


        /// <summary>
        /// Effective download buffer size for the given total count
        /// </summary>
        /// <param name="totalCount">
        ///     Do not optimize buffer size in case total count is not available
        /// </param>
        public int GetEffectiveDownloadBufferSize(int totalCount)
        {
            // When no buffer size is stored, 250 is used as the base value.
            return ValueConversions.CalculateEffectiveValue(DownloadBufferSize ?? 250d, totalCount);
        }

        /// <summary>
        /// Effective status reporting interval for the given total count
        /// </summary>
        /// <param name="totalCount">
        ///     Do not optimize buffer size in case total count is not available
        /// </param>
        public int GetEffectiveReportingIntervalAsyncProcess(int totalCount)
        {
            // When no reporting interval is stored, 0.01 is used as the base value.
            return ValueConversions.CalculateEffectiveValue(ReportingIntervalAsyncProcess ?? 0.01f, totalCount);
        }

        #endregion // Public Properties

        #region Public Methods


        /// <summary>
        /// GetProfileEnvironmentSetting
        /// </summary>
        public ProfileEnvironmentSetting GetProfileEnvironmentSetting(string setting)
        {
            // A missing key gets a new entry with no ProfileCode. That entry is added to the cache
            // and returned, so the caller can fill it in. Write() later stamps it with the current
            // profile and environment.
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                ProfileEnvironmentSetting newPreference = new ProfileEnvironmentSetting
                {
                    Setting = setting
                };

                SetProfileEnvironmentSetting(setting, newPreference);

                return newPreference;
            }

            return _profileEnvironmentSettings[setting];
        }

        /// <summary>
        /// GetProfileEnvironmentSetting
        /// </summary>
        public ProfileEnvironmentSetting GetProfileEnvironmentSetting(string group, string setting)
        {
            // Grouped settings are stored under the flat key "group:setting". For example, group
            // "Grid" and setting "Width" give the key "Grid:Width".
            return GetProfileEnvironmentSetting(group + ":" + setting);
        }

        /// <summary>
        /// SetProfileEnvironmentSetting
        /// </summary>
        public void SetProfileEnvironmentSetting(string setting, ProfileEnvironmentSetting value)
        {
            // The whole entry object is replaced, including its ProfileCode and EnvironmentCode.
            // Write() later decides between insert and update based on those codes.
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                _profileEnvironmentSettings.Add(setting, value);
            }
            else
            {
                _profileEnvironmentSettings[setting] = value;
            }
        }

        /// <summary>
        /// SetPreference
        /// </summary>
        public void SetPreference(string group, string setting, ProfileEnvironmentSetting value)
        {
            // This uses the same "group:setting" key form as the grouped
            // GetProfileEnvironmentSetting.
            SetProfileEnvironmentSetting(group + ":" + setting, value);
        }

        /// <summary>
        /// GetStringPreference
        /// </summary>
        protected string GetStringPreference(string setting)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                return null;
            }

            return _profileEnvironmentSettings[setting].StringValue;
        }

        /// <summary>
        /// SetStringPreference
        /// </summary>
        protected void SetStringPreference(string setting, string value)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                // A new entry is stamped with the current owner right away, so Write() takes the
                // update path for it.
                _profileEnvironmentSettings.Add(setting, new ProfileEnvironmentSetting()
                {
                    ProfileCode = ProfileCode,
                    EnvironmentCode = EnvironmentCode,
                    Setting = setting,
                    StringValue = value
                });
            }
            else
            {
                _profileEnvironmentSettings[setting].StringValue = value;
            }
        }

        /// <summary>
        /// GetIntegerPreference
        /// </summary>
        protected int? GetIntegerPreference(string setting)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                return null;
            }

            return _profileEnvironmentSettings[setting].IntegerValue;
        }

        /// <summary>
        /// SetIntegerPreference
        /// </summary>
        protected void SetIntegerPreference(string setting, int? value)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                _profileEnvironmentSettings.Add(setting, new ProfileEnvironmentSetting()
                {
                    ProfileCode = ProfileCode,
                    EnvironmentCode = EnvironmentCode,
                    Setting = setting,
                    IntegerValue = value
                });
            }
            else
            {
                _profileEnvironmentSettings[setting].IntegerValue = value;
            }
        }

        /// <summary>
        /// GetDoublePreference
        /// </summary>
        protected double? GetDoublePreference(string setting)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                return null;
            }

            return _profileEnvironmentSettings[setting].DoubleValue;
        }

        /// <summary>
        /// SetDoublePreference
        /// </summary>
        protected void SetDoublePreference(string setting, double? value)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                _profileEnvironmentSettings.Add(setting, new ProfileEnvironmentSetting()
                {
                    ProfileCode = ProfileCode,
                    EnvironmentCode = EnvironmentCode,
                    Setting = setting,
                    DoubleValue = value
                });
            }
            else
            {
                _profileEnvironmentSettings[setting].DoubleValue = value;
            }
        }

        /// <summary>
        /// GetBooleanPreference
        /// </summary>
        protected bool GetBooleanPreference(string setting, bool defaultValue = false)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                // A missing key and a null value both end in defaultValue. Callers cannot tell
                // whether a setting was never stored or was stored as null.
                return defaultValue;
            }

            bool result;

            // BooleanValue is nullable, so a null gives "" from ToString(). That fails to parse
            // and falls back to defaultValue. A stored true gives "True", which parses to true.
            if (Boolean.TryParse(_profileEnvironmentSettings[setting].BooleanValue.ToString(), out result))
            {
                return result;
            }

            return defaultValue;
        }

        /// <summary>
        /// SetBooleanPreference
        /// </summary>
        protected void SetBooleanPreference(string setting, bool? value)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                _profileEnvironmentSettings.Add(setting, new ProfileEnvironmentSetting()
                {
                    ProfileCode = ProfileCode,
                    EnvironmentCode = EnvironmentCode,
                    Setting = setting,
                    BooleanValue = value
                });
            }
            else
            {
                _profileEnvironmentSettings[setting].BooleanValue = value;
            }
        }

        /// <summary>
        /// GetDateTimePreference
        /// </summary>
        protected DateTime? GetDateTimePreference(string setting)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                return null;
            }

            return _profileEnvironmentSettings[setting].DateTimeValue;
        }

        /// <summary>
        /// SetDateTimePreference
        /// </summary>
        protected void SetDateTimePreference(string setting, DateTime? value)
        {
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                _profileEnvironmentSettings.Add(setting, new ProfileEnvironmentSetting()
                {
                    ProfileCode = ProfileCode,
                    EnvironmentCode = EnvironmentCode,
                    Setting = setting,
                    DateTimeValue = value
                });
            }
            else
            {
                _profileEnvironmentSettings[setting].DateTimeValue = value;
            }
        }

        /// <summary>
        /// GetIsPreferenceReadonly
        /// </summary>
        protected bool? GetIsPreferenceReadonly(string setting)
        {
            // A missing key counts as editable (false). A present entry can still return null from
            // IsReadonly, which callers must handle.
            if (!_profileEnvironmentSettings.ContainsKey(setting))
            {
                return false;
            }

            return _profileEnvironmentSettings[setting].IsReadonly;
        }

        #endregion // Public Methods

        /// <summary>
        /// User time zone
        /// </summary>
        public TimeZoneInfo UserTimeZoneInfo
        {
            get { return _userTimeZoneInfo; }
        }

        /// <summary>
        /// Some settings should be saved immediately.  Here's the generic way to do that.
        /// </summary>
        /// <param name="setting">setting key</param>
        private void SaveSettingImmediately(string setting)
        {
            // The indexer throws KeyNotFoundException when the key has no entry. Callers set the
            // value just before this, so the entry always exists by the time this runs.
            ProfileEnvironmentSetting preference = _profileEnvironmentSettings[setting];

            if (preference == null)
            {
                return;
            }

            // This writes through CommonAppCore.PreferencesDataConnection, not the connection
            // given to the constructor. When that connection is null, the value stays in the cache
            // only, and the next Write() saves it.
            if (CommonAppCore.PreferencesDataConnection == null)
            {
                return;
            }

            // Only this one entry is written. Other pending changes in the cache wait for Write().
            preference.Write(CommonAppCore.PreferencesDataConnection);
        }

        /// <summary>
        /// This checks a value against CommonSettingsBusinessRules before a setter stores it. When
        /// the value is invalid, it publishes an error ShowMessage on the event bus with the rule's
        /// message and returns false. Callers then skip the store.
        /// </summary>
        public bool CheckSettingValid(string settingKey, object value)
        {
            string message;

            bool valid = CommonSettingsBusinessRules.IsValid(settingKey, value, out message);

            if (!valid)
            {
                CommonAppCore.EventBus.Publish<ShowMessage>(new ShowMessage(this, message, null, null, null, null, ShowMessage.Type.Error, null));
            }

            return valid;
        }
    }
}
