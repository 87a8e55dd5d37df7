/*
 * Maps lots, with each lot code unique per item, and lists the lots of one item.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class Lot : Entity
    {
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }
        [MaxLength(47), Indexed(Name = "Lot_LogicalKey", Order = 1, Unique = true)]
        public string ItemCode { get; set; }
        [Column("LotCode"), MaxLength(30), Indexed(Name = "Lot_LogicalKey", Order = 2, Unique = true)]
        public string LotCode { get; set; }

        /// <summary>
        /// Only the LotCode column is selected, so each returned Lot has just that property filled
        /// from the row.
        /// </summary>
        public static List<Lot> GetLots(IDataConnection connection, string itemCode)
        {
            string query = "SELECT LotCode FROM Lot "
                         + "WHERE ItemCode = ? ";

            return connection.Query<Lot>(query, itemCode);
        }
    }
}
