/*
 * Remembers a last chosen value per Key in the LastSelectedValue table, with one nullable column
 * for each value type. Every setter goes through SetNewValue. The class reads all rows at once and
 * writes single rows through an IDataConnection.
 */
using SQLite;
using System.Collections.Generic;
using System;

namespace Dorveren.MobileX.Common.Entities
{
    public class LastSelectedValue : Entity
    {
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        public String Key
        {
            get { return (GetValue<String>()); }
            set { SetNewValue(value); }
        }
        public String StringValue
        {
            get { return (GetValue<String>()); }
            set { SetNewValue(value); }
        }
        public Int32? IntegerValue
        {
            get { return (GetValue<Int32?>()); }
            set { SetNewValue(value); }
        }
        public Double? DoubleValue
        {
            get { return (GetValue<Double?>()); }
            set { SetNewValue(value); }
        }
        public Boolean? BooleanValue
        {
            get { return (GetValue<Boolean?>()); }
            set { SetNewValue(value); }
        }

        public DateTime? DateTimeValue
        {
            get { return (GetValue<DateTime?>()); }
            set { SetNewValue(value); }
        }

        #region read/writeobject

        /// <summary>
        /// Loads every row; no filter by Key is applied.
        /// </summary>
        public static List<LastSelectedValue> ReadLastSelectedValues(IDataConnection connection)
        {
            String statement = "SELECT LSV.* FROM LastSelectedValue AS LSV";
            return connection.Query<LastSelectedValue>(statement);
        }

        /// <summary>
        /// Writes this entity through the connection's WriteObject, with no lookup by Key first.
        /// </summary>
        public void Write(IDataConnection connection)
        {
            connection.WriteObject(this);
        }
        #endregion
    }
}
