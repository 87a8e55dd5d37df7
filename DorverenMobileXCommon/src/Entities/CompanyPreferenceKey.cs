namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Identifies a company preference: its key, and the site or office it applies to (both null
    /// for a company-wide value). Two keys with the same key, site and office are equal, so a key
    /// built anew finds the entry in a dictionary.
    /// </summary>
    public class CompanyPreferenceKey
    {
        public CompanyPreferenceKey(string key, string site = null, string office = null)
        {
            Key = key;
            Site = site;
            Office = office;
        }

        public string Key { get; private set; }
        public string Site { get; private set; }
        public string Office { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as CompanyPreferenceKey;
            return other != null && other.Key == Key && other.Site == Site && other.Office == Office;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Key?.GetHashCode() ?? 0;
                hash = (hash * 397) ^ (Site?.GetHashCode() ?? 0);
                return (hash * 397) ^ (Office?.GetHashCode() ?? 0);
            }
        }
    }

    public class CompanyPreferenceSiteKey : CompanyPreferenceKey
    {
        public CompanyPreferenceSiteKey(string key, string site) : base(key, site, null)
        {
        }
    }

    public class CompanyPreferenceOfficeKey : CompanyPreferenceKey
    {
        public CompanyPreferenceOfficeKey(string key, string office) : base(key, null, office)
        {
        }
    }
}
