/*
 * Stores named settings as rows with one key and separate nullable columns for text, integer,
 * double, boolean and date values. Reads go by key or by id, and writes, inserts and deletes hand
 * the row straight to the connection.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.Common.Entities
{
    public class DatabaseInfo : Entity
    {

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        public string Key
        {
            get => GetValue<string>();
            set => SetValue<string>(value);
        }
        public string TextValue
        {
            get => GetValue<string>();
            set => SetValue<string>(value);
        }

        public int? IntegerValue
        {
            get => GetValue<int?>();
            set => SetValue<int?>(value);
        }

        public double? DoubleValue
        {
            get => GetValue<double?>();
            set => SetValue<double?>(value);
        }

        public bool? BooleanValue
        {
            get => GetValue<bool?>();
            set => SetValue<bool?>(value);
        }

        public DateTime? DateTimeValue
        {
            get => GetValue<DateTime?>();
            set => SetValue<DateTime?>(value);
        }


        /// <summary>
        /// Returns null when the table does not exist yet, so it can be called before the table is
        /// created. If several rows share a key, the first one returned by the query is used.
        /// </summary>
        public static DatabaseInfo Read(IDataConnection connection, string key)
        {
            List<DatabaseInfo> databaseInfoCollection = new List<DatabaseInfo>();

            if (connection.TableExists<DatabaseInfo>())
            {
                databaseInfoCollection = connection.Query<DatabaseInfo>("SELECT DBI.* FROM DatabaseInfo AS DBI WHERE DBI.Key = ?", key);
            }

            if (databaseInfoCollection.Count <= 0) return null;

            return databaseInfoCollection[0];
        }

        /// <summary>
        /// Unlike the key lookup, this does not check that the table exists first.
        /// </summary>
        public static DatabaseInfo Read(IDataConnection connection, int id)
        {
            return connection.Read<DatabaseInfo>(id);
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

    }
}
