/*
 * Holds company-level preferences in the CompanyPreference table. Each row is a Key that can be
 * scoped to a Site or an Office, and it has the same nullable typed value columns as the
 * application settings. PreferenceKey bundles Key, Site and Office into a CompanyPreferenceKey.
 * The GetCompanyPreference overload that takes such a key picks one of three SQL filters,
 * depending on which scope is filled. The other static and instance methods read, write, insert
 * and delete rows through an IDataConnection.
 */
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System.Collections.Generic;
using System;

namespace Dorveren.MobileX.Common.Entities
{
    public class CompanyPreference : Entity
    {
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        public String Key
        {
            get { return (GetValue<String>()); }
            set { SetValue(value); }
        }
        public String Site
        {
            get { return (GetValue<String>()); }
            set { SetValue(value); }
        }
        public String Office
        {
            get { return (GetValue<String>()); }
            set { SetValue(value); }
        }
        public String TextValue
        {
            get { return (GetValue<String>());}
            set { SetValue(value); }
        }
        public Int32? IntegerValue
        {
            get { return (GetValue<Int32?>()); }
            set { SetValue(value); }
        }
        public Double? DoubleValue
        {
            get { return (GetValue<Double?>()); }
            set { SetValue(value); }
        }
        public Boolean? BooleanValue
        {
            get { return (GetValue<Boolean?>()); }
            set { SetValue(value); }
        }

        public DateTime? DateTimeValue
        {
            get { return (GetValue<DateTime?>()); }
            set { SetValue(value); }
        }

        public CompanyPreferenceKey PreferenceKey
        {
            // A new CompanyPreferenceKey is built on every get from the current Key, Site and
            // Office values.
            get { return new CompanyPreferenceKey(this.Key, this.Site, this.Office); }
        }

        #region read/writeobject

        public static List<CompanyPreference> ReadPreferences(IDataConnection connection)
        {
            String statement = "SELECT CPR.* FROM CompanyPreference AS CPR";
            return connection.Query<CompanyPreference>(statement);
        }

        /// <summary>
        /// There can only be one value stored for any key, so return a record if found or null
        /// of the key is not found.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static CompanyPreference GetCompanyPreference(IDataConnection connection, String key)
        {
            // Matches only the company-wide row for the key. Site and Office must both be NULL, so
            // site- or office-scoped rows with the same key are never returned here.
            String statement = "SELECT CPR.* FROM CompanyPreference AS CPR WHERE CPR.Key = ?1 AND CPR.Site IS NULL AND CPR.Office IS NULL";
            List<CompanyPreference> results = connection.Query<CompanyPreference>(statement, key);
            return (results.Count > 0 ? results[0] : null);
        }

        public static CompanyPreference GetCompanyPreference(IDataConnection connection, CompanyPreferenceKey preferenceKey)
        {
            List<CompanyPreference> results = null;
            // Null and empty strings both count as unset scope. A key whose Site and Office are
            // both empty is therefore looked up as company-wide, with Site IS NULL and Office IS
            // NULL.
            if (String.IsNullOrEmpty(preferenceKey.Site) && String.IsNullOrEmpty(preferenceKey.Office))
            {
                String statement = "SELECT CPR.* FROM CompanyPreference AS CPR WHERE CPR.Key = ?1 AND CPR.Site IS NULL AND CPR.Office IS NULL";
                results = connection.Query<CompanyPreference>(statement, preferenceKey.Key);
            }
            else if (!String.IsNullOrEmpty(preferenceKey.Site))
            {
                // Site takes precedence over Office. When both are filled this branch runs and
                // still requires Office IS NULL. For example, Key K with Site S1 and Office O1
                // looks up the row K, S1 with no office.
                String statement = "SELECT CPR.* FROM CompanyPreference AS CPR WHERE CPR.Key = ?1 AND CPR.Site = ?2 AND CPR.Office IS NULL";
                results = connection.Query<CompanyPreference>(statement, preferenceKey.Key, preferenceKey.Site);
            }
            else if (!String.IsNullOrEmpty(preferenceKey.Office))
            {
                // Reached only when Site is empty and Office is filled.
                String statement = "SELECT CPR.* FROM CompanyPreference AS CPR WHERE CPR.Key = ?1 AND CPR.Site IS NULL AND CPR.Office = ?2";
                results = connection.Query<CompanyPreference>(statement, preferenceKey.Key, preferenceKey.Office);
            }
            // One of the three branches always runs, because failing the first test means Site or
            // Office is filled, so results is always set by this point. When several rows match,
            // the first row wins.
            return (results.Count > 0 ? results[0] : null);
        }

        /// <summary>
        /// Loads a single row by primary key through the connection's Read.
        /// </summary>
        public static CompanyPreference Read(IDataConnection connection, int id)
        {
            return connection.Read<CompanyPreference>(id);
        }

        public void Write(IDataConnection connection)
        {
            connection.WriteObject(this);
        }

        public void Insert(IDataConnection connection)
        {
            connection.Insert(this);
        }

        public void Delete(IDataConnection connection)
        {
            connection.DeleteObject(this);
        }
        #endregion
    }
}
