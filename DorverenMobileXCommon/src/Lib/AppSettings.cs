/*
 * Keeps an in-memory map of preference records, keyed by string, that is filled from a data
 * connection and written back to one. Loading happens when the constructor is called with
 * initialize true, or on Refresh. Either way, every record from AppSetting.ReadPreferences
 * replaces the whole map. The typed getters and setters work only on that map, so changes persist
 * only when Write is called, and a Refresh before Write drops them. The public boolean properties
 * are thin wrappers that pass a key constant and a default to these helpers.
 */
using Dorveren.MobileX.Common.Entities;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Lib
{
    public class AppSettings
    {

        /// <summary>
        /// These strings are the dictionary keys the records are stored under, so renaming one
        /// stops any stored value under the old key from being found.
        /// </summary>
        public const string ALLOW_CUSTOM_SERVER_LIST = "AllowCustomServerList";
        public const string FORCE_ANALYTICS = "ForceAnalytics";
        public const string FORCE_PASSCODE = "ForcePasscode";

        /// <summary>
        /// One record per key. The typed helpers read and change its TextValue, IntegerValue,
        /// DoubleValue or BooleanValue in place, so one record can carry values of several types.
        /// </summary>
        protected Dictionary<string, AppSetting> _appSettings = new Dictionary<string, AppSetting>();

        /// <summary>
        /// With initialize false the map starts empty. Every getter then returns null or its
        /// default until Refresh is called.
        /// </summary>
        public AppSettings(IDataConnection connection, bool initialize = false)
        {
            if (initialize)
            {
                Initialize(connection);
            }
        }

        private void Initialize(IDataConnection connection)
        {
            InitializePreferences(connection);
        }

        public void Refresh(IDataConnection connection)
        {
            Initialize(connection);
        }

        /// <summary>
        /// Calls Write on every record in the map, including records added by setters and never
        /// loaded, so one call stores both new and changed values.
        /// </summary>
        public void Write(IDataConnection connection)
        {
            foreach (KeyValuePair<string, AppSetting> setting in _appSettings)
            {
                setting.Value.Write(connection);
            }
        }

        private void InitializePreferences(IDataConnection connection)
        {
            List<AppSetting> appSettings = AppSetting.ReadPreferences(connection);
            // Clearing first makes a reload replace the map rather than merge into it, which
            // discards any unsaved changes.
            _appSettings.Clear();
            foreach (AppSetting setting in appSettings)
            {
                // If the read returns the same key twice, the first record is kept and later ones
                // are ignored, which avoids the exception Dictionary.Add throws on a duplicate
                // key.
                if (!_appSettings.ContainsKey(setting.Key))
                {
                    _appSettings.Add(setting.Key, setting);
                }
            }
        }

        public bool AllowCustomServerList
        {
            get
            {
                // This is the only preference here that defaults to true, so a missing record, or
                // one whose BooleanValue is null, allows a custom server list.
                return GetBooleanPreference(ALLOW_CUSTOM_SERVER_LIST, true);
            }
            set
            {
                SetBooleanPreference(ALLOW_CUSTOM_SERVER_LIST, value);
            }
        }

        public bool ForceAnalytics
        {
            get
            {
                return GetBooleanPreference(FORCE_ANALYTICS, false);
            }
            set
            {
                SetBooleanPreference(FORCE_ANALYTICS, value);
            }
        }

        public bool ForcePasscode
        {
            get
            {
                return GetBooleanPreference(FORCE_PASSCODE, false);
            }
            set
            {
                SetBooleanPreference(FORCE_PASSCODE, value);
            }
        }

        protected string GetTextPreference(string key)
        {
            if (!_appSettings.ContainsKey(key))
            {
                return null;
            }
            return _appSettings[key].TextValue;
        }

        /// <summary>
        /// Each setter creates a record holding only the given key and value when the key is
        /// absent, and otherwise changes only the one typed field on the existing record.
        /// </summary>
        protected void SetTextPreference(string key, string value)
        {
            if (!_appSettings.ContainsKey(key))
            {
                _appSettings.Add(key, new AppSetting() { Key = key, TextValue = value });
            }
            else
            {
                _appSettings[key].TextValue = value;
            }
        }

        /// <summary>
        /// A missing key and a record whose IntegerValue is null both give null, so callers cannot
        /// tell the two apart.
        /// </summary>
        protected int? GetIntegerPreference(string key)
        {
            if (!_appSettings.ContainsKey(key))
            {
                return null;
            }
            return _appSettings[key].IntegerValue;
        }

        protected void SetIntegerPreference(string key, int? value)
        {
            if (!_appSettings.ContainsKey(key))
            {
                _appSettings.Add(key, new AppSetting() { Key = key, IntegerValue = value });
            }
            else
            {
                _appSettings[key].IntegerValue = value;
            }
        }

        protected double? GetDoublePreference(string key)
        {
            if (!_appSettings.ContainsKey(key))
            {
                return null;
            }
            return _appSettings[key].DoubleValue;
        }

        protected void SetDoublePreference(string key, double? value)
        {
            if (!_appSettings.ContainsKey(key))
            {
                _appSettings.Add(key, new AppSetting() { Key = key, DoubleValue = value });
            }
            else
            {
                _appSettings[key].DoubleValue = value;
            }
        }

        protected bool GetBooleanPreference(string key, bool defaultValue = false)
        {
            if (!_appSettings.ContainsKey(key))
            {
                return defaultValue;
            }
            bool? temp = _appSettings[key].BooleanValue;
            // Null stored values fall back to defaultValue just as missing keys do. For example,
            // with no FORCE_PASSCODE record ForcePasscode reads false, and a record holding true
            // reads true.
            return temp == null ? defaultValue : (bool)temp;
        }

        protected void SetBooleanPreference(string key, bool? value)
        {
            if (!_appSettings.ContainsKey(key))
            {
                _appSettings.Add(key, new AppSetting() { Key = key, BooleanValue = value });
            }
            else
            {
                _appSettings[key].BooleanValue = value;
            }
        }
    }
}
