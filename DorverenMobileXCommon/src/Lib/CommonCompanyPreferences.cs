/*
 * Keeps an in-memory cache of company preference records, loaded from an IDataConnection and
 * written back to it, and exposes typed getters and setters over that cache. Construction loads
 * the cache only when initialize is true; otherwise it stays empty until Refresh runs, and every
 * getter returns null, or false for booleans. Setters change only the cache, so changes reach
 * storage only when Write is called. Lookups build a new key object each time, so a hit depends on
 * how the key types compare for equality. Office- and site-scoped text lookups fall back to the
 * company-wide entry for the same key.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Lib
{
    public class CommonCompanyPreferences
    {
        /// <summary>
        /// Holds one CompanyPreference per key; plain, office and site entries share this
        /// dictionary and differ only by the key object used to store them.
        /// </summary>
        protected Dictionary<CompanyPreferenceKey, CompanyPreference> _companyPreferences =
            new Dictionary<CompanyPreferenceKey, CompanyPreference>();

        /// <summary>
        /// Preference names used by the properties below; each one is wrapped in a
        /// CompanyPreferenceKey before lookup.
        /// </summary>
        public const string DEVICE_REGISTRATION_ID_KEY = "DeviceRegistrationId";
        public const string USER_REFERENCE_KEY = "UserReference";
        public const string DMS_IMPLEMENTED_KEY = "DmsImplemented";
        public const string ITEM_BY_BUSINESS_PARTNER_IMPLEMENTED_KEY = "ItemsByBusinessPartnerImplemented";
        public const string MULTI_SITE_ACTIVE_KEY = "MultiSiteActive";

        /// <summary>
        /// With initialize left false no read happens, so the connection is not used here.
        /// </summary>
        public CommonCompanyPreferences(IDataConnection connection, bool initialize = false)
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

        /// <summary>
        /// Reloads everything from storage, replacing cached values, including unsaved changes made
        /// through the setters.
        /// </summary>
        public void Refresh(IDataConnection connection)
        {
            Initialize(connection);
        }

        /// <summary>
        /// Each cached entry writes itself, including entries that setters created and that storage
        /// did not hold before.
        /// </summary>
        public void Write(IDataConnection connection)
        {
            foreach (var entry in _companyPreferences)
            {
                entry.Value.Write(connection);
            }
        }

        private void InitializePreferences(IDataConnection connection)
        {
            var preferences = CompanyPreference.ReadPreferences(connection);

            // The clear comes after the read, so an exception thrown while reading leaves the old
            // cache in place.
            _companyPreferences.Clear();

            foreach (var preference in preferences)
            {
                // When the read returns duplicate keys, the first one wins and later ones are
                // skipped instead of making Add throw.
                if (!_companyPreferences.ContainsKey(preference.PreferenceKey))
                {
                    _companyPreferences.Add(preference.PreferenceKey, preference);
                }
            }
        }

        /// <summary>
        /// Returns null when no such preference is cached; assigning creates the entry if needed.
        /// </summary>
        public string DeviceRegistrationId
        {
            get { return GetTextPreference(DEVICE_REGISTRATION_ID_KEY); }
            set { SetTextPreference(DEVICE_REGISTRATION_ID_KEY, value); }
        }

        public virtual string UserReference
        {
            get { return GetTextPreference(USER_REFERENCE_KEY); }
            set { SetTextPreference(USER_REFERENCE_KEY, value); }
        }

        public string DmsImplemented
        {
            get { return GetTextPreference(DMS_IMPLEMENTED_KEY); }
            set { SetTextPreference(DMS_IMPLEMENTED_KEY, value); }
        }

        /// <summary>
        /// True only for the text "yes" in any casing, such as "YES"; null, "true" or "1" all give
        /// false.
        /// </summary>
        public bool IsDmsImplemented
        {
            get
            {
                bool toReturn = false;
                if (String.Equals(DmsImplemented, "yes", StringComparison.OrdinalIgnoreCase))
                {
                    toReturn = true;
                }
                return toReturn;
            }
        }

        public string ItemsByBusinessPartnerImplemented
        {
            get { return GetTextPreference(ITEM_BY_BUSINESS_PARTNER_IMPLEMENTED_KEY); }
            set { SetTextPreference(ITEM_BY_BUSINESS_PARTNER_IMPLEMENTED_KEY, value); }
        }

        /// <summary>
        /// Uses the same "yes" rule as IsDmsImplemented.
        /// </summary>
        public bool IsItemsByBusinessPartnerImplemented
        {
            get
            {
                bool toReturn = false;
                if (String.Equals(ItemsByBusinessPartnerImplemented, "yes", StringComparison.OrdinalIgnoreCase))
                {
                    toReturn = true;
                }
                return toReturn;
            }
        }

        public string MultiSiteActive
        {
            get { return GetTextPreference(MULTI_SITE_ACTIVE_KEY); }
            set { SetTextPreference(MULTI_SITE_ACTIVE_KEY, value); }
        }

        /// <summary>
        /// A non-null argument replaces the stored value, so IsMultiSiteActive("Yes") is true
        /// whatever is cached; an empty string is not null and gives false without reading
        /// MultiSiteActive.
        /// </summary>
        public bool IsMultiSiteActive(string multiSiteActiveValue = null)
        {
            bool toReturn = false;
            if (multiSiteActiveValue == null)
            {
                multiSiteActiveValue = MultiSiteActive;
            }

            if (String.Equals(multiSiteActiveValue, "yes", StringComparison.OrdinalIgnoreCase))
            {
                toReturn = true;
            }
            return toReturn;
        }

        /// <summary>
        /// Returns null both when the key is absent and when the entry has no text value.
        /// </summary>
        protected string GetTextPreference(string key)
        {
            var prefKey = new CompanyPreferenceKey(key);
            if (!_companyPreferences.ContainsKey(prefKey))
            {
                return null;
            }

            return _companyPreferences[prefKey].TextValue;
        }

        /// <summary>
        /// Updates the existing entry in place, or adds a company-wide entry with only Key and
        /// TextValue set.
        /// </summary>
        protected void SetTextPreference(string key, string value)
        {
            var prefKey = new CompanyPreferenceKey(key);
            if (!_companyPreferences.ContainsKey(prefKey))
            {
                var addPref = new CompanyPreference()
                {
                    Key = key,
                    TextValue = value
                };
                _companyPreferences.Add(prefKey, addPref);
            }
            else
            {
                _companyPreferences[prefKey].TextValue = value;
            }
        }

        /// <summary>
        /// Like the text getter: null for an absent key, otherwise the entry's IntegerValue, which
        /// may itself be null.
        /// </summary>
        protected int? GetIntegerPreference(string key)
        {
            var prefKey = new CompanyPreferenceKey(key);
            if (!_companyPreferences.ContainsKey(prefKey))
            {
                return null;
            }

            return _companyPreferences[prefKey].IntegerValue;
        }

        /// <summary>
        /// A new entry gets only Key and IntegerValue; other value fields on an existing entry are
        /// left as they are.
        /// </summary>
        protected void SetIntegerPreference(string key, int? value)
        {
            var prefKey = new CompanyPreferenceKey(key);
            if (!_companyPreferences.ContainsKey(prefKey))
            {
                var addPref = new CompanyPreference()
                {
                    Key = key,
                    IntegerValue = value
                };
                _companyPreferences.Add(prefKey, addPref);
            }
            else
            {
                _companyPreferences[prefKey].IntegerValue = value;
            }
        }

        /// <summary>
        /// Returns null for an absent key, otherwise the cached DoubleValue.
        /// </summary>
        protected double? GetDoublePreference(string key)
        {
            var prefKey = new CompanyPreferenceKey(key);
            if (!_companyPreferences.ContainsKey(prefKey))
            {
                return null;
            }

            return _companyPreferences[prefKey].DoubleValue;
        }

        /// <summary>
        /// Adds a new entry with Key and DoubleValue, or overwrites DoubleValue on the existing
        /// one.
        /// </summary>
        protected void SetDoublePreference(string key, double? value)
        {
            var prefKey = new CompanyPreferenceKey(key);
            if (!_companyPreferences.ContainsKey(prefKey))
            {
                var addPref = new CompanyPreference()
                {
                    Key = key,
                    DoubleValue = value
                };
                _companyPreferences.Add(prefKey, addPref);
            }
            else
            {
                _companyPreferences[prefKey].DoubleValue = value;
            }
        }

        /// <summary>
        /// An absent key yields false here, while the other getters yield null; a present entry can
        /// still return null.
        /// </summary>
        protected bool? GetBooleanPreference(string key)
        {
            var prefKey = new CompanyPreferenceKey(key);
            if (!_companyPreferences.ContainsKey(prefKey))
            {
                return false;
            }

            return _companyPreferences[prefKey].BooleanValue;
        }

        /// <summary>
        /// Adds a new entry with Key and BooleanValue, or overwrites BooleanValue on the existing
        /// one.
        /// </summary>
        protected void SetBooleanPreference(string key, bool? value)
        {
            var prefKey = new CompanyPreferenceKey(key);
            if (!_companyPreferences.ContainsKey(prefKey))
            {
                var addPref = new CompanyPreference()
                {
                    Key = key,
                    BooleanValue = value
                };

                _companyPreferences.Add(prefKey, addPref);
            }
            else
            {
                _companyPreferences[prefKey].BooleanValue = value;
            }
        }

        /// <summary>
        /// Tries the entry for this key and office first, then the company-wide entry for the key,
        /// then null. For key "K" and office "A", a ("K","A") entry wins; without it the plain "K"
        /// entry is used. A null office still builds an office key.
        /// </summary>
        protected string GetTextPreferenceForOffice(string key, string office = null)
        {
            string toReturn = null;
            var prefKeyForOffice = new CompanyPreferenceOfficeKey(key, office);
            var prefKey = new CompanyPreferenceKey(key);

            if (_companyPreferences.ContainsKey(prefKeyForOffice))
            {
                toReturn = _companyPreferences[prefKeyForOffice].TextValue;
            }
            else if (_companyPreferences.ContainsKey(prefKey))
            {
                toReturn = _companyPreferences[prefKey].TextValue;
            }
            return toReturn;
        }

        /// <summary>
        /// Writes only the office-scoped entry; the company-wide entry for the same key is never
        /// changed, so other offices keep falling back to it.
        /// </summary>
        protected void SetTextPreferenceForOffice(string key, string office, string value)
        {
            var prefKeyForOffice = new CompanyPreferenceOfficeKey(key, office);
            if (!_companyPreferences.ContainsKey(prefKeyForOffice))
            {
                var addPref = new CompanyPreference()
                {
                    Key = key,
                    Office = office,
                    TextValue = value
                };
                _companyPreferences.Add(prefKeyForOffice, addPref);
            }
            else
            {
                _companyPreferences[prefKeyForOffice].TextValue = value;
            }
        }

        /// <summary>
        /// Same lookup order as the office version: the site entry, then the company-wide entry,
        /// then null.
        /// </summary>
        protected string GetTextPreferenceForSite(string key, string site = null)
        {
            string toReturn = null;
            var prefKeyForSite = new CompanyPreferenceSiteKey(key, site);
            var prefKey = new CompanyPreferenceKey(key);

            if (_companyPreferences.ContainsKey(prefKeyForSite))
            {
                toReturn = _companyPreferences[prefKeyForSite].TextValue;
            }
            else if (_companyPreferences.ContainsKey(prefKey))
            {
                toReturn = _companyPreferences[prefKey].TextValue;
            }
            return toReturn;
        }

        /// <summary>
        /// Creates or updates only the site-scoped entry, setting Key, Site and TextValue on a new
        /// one.
        /// </summary>
        protected void SetTextPreferenceForSite(string key, string site, string value)
        {
            var prefKeyForSite = new CompanyPreferenceSiteKey(key, site);
            if (!_companyPreferences.ContainsKey(prefKeyForSite))
            {
                var addPref = new CompanyPreference()
                {
                    Key = key,
                    Site = site,
                    TextValue = value
                };
                _companyPreferences.Add(prefKeyForSite, addPref);
            }
            else
            {
                _companyPreferences[prefKeyForSite].TextValue = value;
            }
        }
    }
}
