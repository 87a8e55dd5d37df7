/*
 * Maps the ItemSignal table, whose Code values are unique, and keeps the UseInService enum in the
 * same stored key as its string column. A static lookup reads one row by code through a given
 * connection.
 */
using Dorveren.MobileX.Common;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class ItemSignal : Entity
    {
        /// <inheritdoc/>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        [MaxLength(3), Indexed(Name = "ItemSignal_LogicalKey", Order = 1, Unique = true)]
        public string Code { get; set; }
        [MaxLength(30)]
        public string Description { get; set; }
        [MaxLength(10), Column("UseInService")]
        public string UseInServiceString
        {
            get { return GetValue<string>("UseInService"); }
            set { SetValue("UseInService", value); }
        }
        [Ignore]
        public UseInService UseInService
        {
            get { return GetEnum<UseInService>("UseInService"); }
            set { SetEnum("UseInService", value, true); }
        }

        public ItemSignal()
        {

        }

        /// <summary>
        /// itemCode is compared with the Code column. The method returns null when no row matches,
        /// otherwise the first row.
        /// </summary>
        public static ItemSignal GetItemSignalByCode(IDataConnection dataConnection, string itemCode)
        {
            string query = "SELECT * FROM ItemSignal WHERE Code = ?";
            var itemSignal = dataConnection.Query<ItemSignal>(query, itemCode);

            if (itemSignal.Count == 0)
                return null;

            return itemSignal[0];
        }
    }
}
