using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Marks which items are allowed at a site. The unique key (Site, ItemCode) means at most one
    /// row matches.
    /// </summary>
    public class ItemBySite : Entity
    {
        /// <inheritdoc/>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// Item code
        /// </summary>
        [MaxLength(47), Indexed(Name = "ItemBySite_LogicalKey", Order = 2, Unique = true)]
        public string ItemCode { get; set; }
        /// <summary>
        /// Site identifier
        /// </summary>
        [MaxLength(9), Indexed(Name = "ItemBySite_LogicalKey", Order = 1, Unique = true)]
        public string Site { get; set; }

        /// <summary>
        /// Exists function to check if we have an ItemBySite for the specified item code and site
        /// </summary>
        /// <param name="itemCode">Item code</param>
        /// <param name="site">Site code</param>
        /// <returns>True if we have it, false if not</returns>
        public static bool Exists(string itemCode, string site)
        {
            string query = "SELECT * "
                + "FROM ItemBySite AS IBS "
                + "WHERE IBS.ItemCode = ?1 AND IBS.Site = ?2";

            // Full rows are loaded only to be counted.
            if (CommonAppCore.DataConnection.Query<ItemBySite>(query, itemCode, site).Count != 0)
            {
                return true;
            }

            return false;
        }
    }
}
