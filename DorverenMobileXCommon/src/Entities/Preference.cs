/*
 * Stores user preferences, each row identified by Username and Key. Each row has the same nullable
 * text, integer, double, boolean and date value columns as the other setting tables, plus a
 * RecordDate. Properties go through the Entity base helpers, and the class has no query or write
 * methods of its own.
 */
using SQLite;
using System;

namespace Dorveren.MobileX.Common.Entities
{
    public class Preference : Entity
    {
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        public String Username
        {
            get { return (GetValue<String>()); }
            set { SetValue(value); }
        }
        public String Key
        {
            get { return (GetValue<String>()); }
            set { SetValue(value); }
        }
        public String TextValue
        {
            get { return (GetValue<String>()); }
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
        /// RecordDate is the one property whose setter uses SetNewValue rather than SetValue.
        /// </summary>
        public DateTime? RecordDate
        {
            get { return (GetValue<DateTime?>()); }
            set { SetNewValue(value); }
        }
    }
}
