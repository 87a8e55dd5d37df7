/*
 * Stores application settings in the AppSetting table as rows keyed by Key, with separate nullable
 * columns for text, integer, double, boolean and date values, so each setting fills whichever
 * column suits it. Properties go through the Entity base GetValue and SetValue helpers. The static
 * readers run SQL through an IDataConnection, and the instance methods write, insert or delete the
 * current row through the same connection.
 */
using SQLite;
using System.Collections.Generic;
using System;

namespace Dorveren.MobileX.Common.Entities
{
    public class AppSetting : Entity
    {
        /// <summary>
        /// The nullable key is auto-incremented by SQLite, so a new setting can be written without
        /// an Id and the database assigns one.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        public String Key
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

        /// <summary>
        /// RecordDate is the one property here whose setter uses SetNewValue rather than SetValue.
        /// </summary>
        public DateTime? RecordDate
        {
            get { return (GetValue<DateTime?>()); }
            set { SetNewValue(value); }
        }
        #region read/writeobject

        /// <summary>
        /// Returns every AppSetting row with no filter.
        /// </summary>
        public static List<AppSetting> ReadPreferences(IDataConnection connection)
        {
            String statement = "SELECT AST.* FROM AppSetting AS AST";
            return connection.Query<AppSetting>(statement);
        }
        /// <summary>
        /// There can only be one value stored for any key, so return a record if found or null
        /// of the key is not found.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>

        public static AppSetting GetCompanyPreference(IDataConnection connection, String key)
        {
            // ?1 is bound to key. When several rows share the key, results[0] is taken, and no
            // ORDER BY decides which row that is.
            String statement = "SELECT AST.* FROM AppSetting AS AST WHERE AST.Key = ?1";
            List<AppSetting> results = connection.Query<AppSetting>(statement, key);
            return (results.Count > 0 ? results[0] : null);
        }

        /// <summary>
        /// Reads from the CompanyPreference table, not AppSetting.
        /// </summary>
        public static CompanyPreference Read(IDataConnection connection, int id)
        {
            return connection.Read<CompanyPreference>(id);
        }

        /// <summary>
        /// Write, Insert and Delete all hand this entity to the connection. Write uses WriteObject,
        /// while Insert calls the connection's Insert directly.
        /// </summary>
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
