/*
 * Holds item data kept for a single office or site: delivery type, ownership, service and sales
 * prices, and a warehouse code. Rows are keyed by a unique index over Office, Site and ItemCode.
 * Both lookups return null unless IsMultiSiteActive is on and the office or site argument is not
 * blank. Otherwise they read from CommonAppCore.DataConnection the first row matching the item
 * code and that office or site. DeliveryType and Ownership each share one stored key with their
 * string column.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class ItemByOfficeOrSite : Entity
    {
        /// <inheritdoc/>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }
        /// <summary>
        /// Item code
        /// </summary>
        [MaxLength(47), Indexed(Name = "ItemByOfficeOrSite_LogicalKey", Order = 3, Unique = true)]
        public string ItemCode { get; set; }
        /// <summary>
        /// Office identifier
        /// </summary>
        [MaxLength(6), Indexed(Name = "ItemByOfficeOrSite_LogicalKey", Order = 1, Unique = true)]
        public string Office { get; set; }
        /// <summary>
        /// Site identifier
        /// </summary>
        [MaxLength(9), Indexed(Name = "ItemByOfficeOrSite_LogicalKey", Order = 2, Unique = true)]
        public string Site { get; set; }
        /// <summary>
        /// This is the persisted string column. The ignored DeliveryType enum below reads and
        /// writes the same "DeliveryType" key.
        /// </summary>
        [MaxLength(20), Column("DeliveryType")]
        public string DeliveryTypeString
        {
            get { return GetValue<string>("DeliveryType"); }
            set { SetValue("DeliveryType", value); }
        }
        [Ignore]
        public DeliveryType DeliveryType
        {
            get { return GetEnum<DeliveryType>("DeliveryType"); }
            set { SetEnum("DeliveryType", value, "DeliveryTypeString"); }
        }
        /// <summary>
        /// The Ownership column and the ignored Ownership enum share the stored key "Ownership".
        /// </summary>
        [MaxLength(15), Column("Ownership")]
        public string OwnershipString
        {
            get { return GetValue<string>("Ownership"); }
            set { SetValue("Ownership", value); }
        }
        [Ignore]
        public ItemOwnership Ownership
        {
            get { return GetEnum<ItemOwnership>("Ownership"); }
            set { SetEnum("Ownership", value); }
        }
        public double ServicePriceValue { get; set; }
        [MaxLength(3)]
        public string ServicePriceCurrencyCode { get; set; }
        [MaxLength(20)]
        public string ServicePriceDisplayFormat { get; set; }
        [MaxLength(3)]
        public string ServicePriceUnitCode { get; set; }
        public double SalesPriceValue { get; set; }
        [MaxLength(3)]
        public string SalesPriceCurrencyCode { get; set; }
        [MaxLength(20)]
        public string SalesPriceDisplayFormat { get; set; }
        [MaxLength(3)]
        public string SalesPriceUnitCode { get; set; }
        [MaxLength(6)]
        public string WarehouseCode { get; set; }

        /// <summary>
        /// Get an instance of ItemByOfficeOrSite entity by item code and office
        /// </summary>
        /// <param name="itemCode">Item code</param>
        /// <param name="office">Office code</param>
        /// <returns>An instance of ItemByOfficeOrSite entity</returns>
        public static ItemByOfficeOrSite GetItemByOffice(string itemCode, string office)
        {
            ItemByOfficeOrSite itemByOffice = null;

            // When multi-site is off or the office is blank, no query runs and null is returned.
            if (CommonAppCore.CommonCompanyPreferences.IsMultiSiteActive() && !string.IsNullOrWhiteSpace(office))
            {
                string query = "SELECT * "
                    + "FROM ItemByOfficeOrSite AS IOS "
                    + "WHERE IOS.ItemCode = ?1 AND IOS.Office = ?2";

                // Only ItemCode and Office are matched, while the unique index also includes Site,
                // so several rows can match. FirstOrDefault takes the first row returned, or null
                // when none match.
                itemByOffice = CommonAppCore.DataConnection.Query<ItemByOfficeOrSite>(query, itemCode, office).FirstOrDefault();
            }

            return itemByOffice;
        }

        /// <summary>
        /// Get an instance of ItemByOfficeOrSite entity by item code and site
        /// </summary>
        /// <param name="itemCode">Item code</param>
        /// <param name="site">Site code</param>
        /// <returns>An instance of ItemByOfficeOrSite entity</returns>
        public static ItemByOfficeOrSite GetItemBySite(string itemCode, string site)
        {
            ItemByOfficeOrSite itemBySite = null;

            // Uses the same gate and single-row pick as GetItemByOffice, matching on Site instead
            // of Office.
            if (CommonAppCore.CommonCompanyPreferences.IsMultiSiteActive() && !string.IsNullOrWhiteSpace(site))
            {
                string query = "SELECT * "
                    + "FROM ItemByOfficeOrSite AS IOS "
                    + "WHERE IOS.ItemCode = ?1 AND IOS.Site = ?2";

                itemBySite = CommonAppCore.DataConnection.Query<ItemByOfficeOrSite>(query, itemCode, site).FirstOrDefault();
            }

            return itemBySite;
        }
    }
}
