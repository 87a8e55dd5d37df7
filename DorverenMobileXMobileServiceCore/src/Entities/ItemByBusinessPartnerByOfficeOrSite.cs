using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Office- or site-level override of an ItemByBusinessPartner rule, linked through
    /// ItemByBusinessPartnerGuid.
    /// </summary>
    public class ItemByBusinessPartnerByOfficeOrSite : Entity
    {
        /// <inheritdoc/>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }
        /// <summary>
        /// Item by business partner group identifier
        /// </summary>
        [MaxLength(22), Indexed(Name = "ItemByBusinessPartner_LogicalKey", Order = 1, Unique = true)]
        public string ItemByBusinessPartnerGuid { get; set; }
        /// <summary>
        /// Office identifier
        /// </summary>
        [MaxLength(6)]
        public string Office { get; set; }
        /// <summary>
        /// Site identifier
        /// </summary>
        [MaxLength(9)]
        public string Site { get; set; }
        /// <summary>
        /// Is line item active?
        /// </summary>
        public bool IsActive { get; set; }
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
        /// Material warehouse code
        /// </summary>
        [MaxLength(6)]
        public string MaterialWarehouseCode { get; set; }

        /// <summary>
        /// Get an instance of ItemByBusinessPartnerByOfficeOrSite entity by item code, sold to and ship to business partner and search date
        /// </summary>
        /// <param name="itemCode">Item code</param>
        /// <param name="soldToBusinessPartner">Sold to business partner code</param>
        /// <param name="shipToBusinessPartner">Ship to business partner code</param>
        /// <param name="office">Office code</param>
        /// <param name="searchDate">Search date</param>
        /// <returns>An instance of ItemByBusinessPartnerByOfficeOrSite entity</returns>
        public static ItemByBusinessPartnerByOfficeOrSite GetItemByBusinessPartnerAndOffice(string itemCode, string soldToBusinessPartner, string shipToBusinessPartner, string office, DateTime? searchDate)
        {
            ItemByBusinessPartnerByOfficeOrSite itemBySite = null;

            // Returns null unless multi-site is active and both the sold-to partner and the office
            // are given.
            if (CommonAppCore.CommonCompanyPreferences.IsMultiSiteActive() && !string.IsNullOrWhiteSpace(soldToBusinessPartner) && !string.IsNullOrWhiteSpace(office))
            {
                // Parameter positions are fixed by GetQuery: ?1 item, ?2 sold-to, ?3 ship-to, ?4
                // office or site, ?5 date. The argument order must match.
                string query = GetQuery(office, null);

                itemBySite = CommonAppCore.DataConnection.Query<ItemByBusinessPartnerByOfficeOrSite>(query, itemCode, soldToBusinessPartner, shipToBusinessPartner, office, searchDate).FirstOrDefault();
            }

            return itemBySite;
        }
        /// <summary>
        /// Get an instance of ItemByBusinessPartnerByOfficeOrSite entity by item code, sold to and ship to business partner and search date
        /// </summary>
        /// <param name="itemCode">Item code</param>
        /// <param name="soldToBusinessPartner">Sold to business partner code</param>
        /// <param name="shipToBusinessPartner">Ship to business partner code</param>
        /// <param name="site">Site code</param>
        /// <param name="searchDate">Search date</param>
        /// <returns>An instance of ItemByBusinessPartnerByOfficeOrSite entity</returns>
        public static ItemByBusinessPartnerByOfficeOrSite GetItemByBusinessPartnerAndSite(string itemCode, string soldToBusinessPartner, string shipToBusinessPartner, string site, DateTime? searchDate)
        {
            ItemByBusinessPartnerByOfficeOrSite itemBySite = null;

            if (CommonAppCore.CommonCompanyPreferences.IsMultiSiteActive() && !string.IsNullOrWhiteSpace(soldToBusinessPartner) && !string.IsNullOrWhiteSpace(site))
            {
                string query = GetQuery(null, site);

                itemBySite = CommonAppCore.DataConnection.Query<ItemByBusinessPartnerByOfficeOrSite>(query, itemCode, soldToBusinessPartner, shipToBusinessPartner, site, searchDate).FirstOrDefault();
            }

            return itemBySite;
        }
        /// <summary>
        /// Exactly one of office or site should be given. When office is blank, the site filter is
        /// used.
        /// </summary>
        private static string GetQuery(string office, string site)
        {
            var condition = !string.IsNullOrWhiteSpace(office) ? " WHERE BOS.Office = ?4" : " WHERE BOS.Site = ?4";

            // The date and wildcard rules and the ordering match
            // ItemByBusinessPartner.GetItemByBusinessPartner. Only the active flag checked here is
            // the one on BOS.
            return "SELECT BOS.* "
                    + $"FROM ItemByBusinessPartnerByOfficeOrSite AS BOS JOIN ItemByBusinessPartner AS IBP ON BOS.ItemByBusinessPartnerGuid = IBP.ItemByBusinessPartnerGuid LEFT JOIN Item AS ITM ON ITM.ItemCode = ?1{condition} "
                    + "AND BOS.IsActive "
                    + "AND IBP.SoldToBusinessPartnerCode = ?2 "
                    + "AND (?5 IS NULL OR IBP.EffectiveDate <= ?5) "
                    + "AND (IBP.ExpiryDate IS NULL OR ?5 IS NULL OR IBP.ExpiryDate >= ?5)  "
                    + "AND (IBP.ItemGroup = ITM.ServiceItemGroup OR IBP.ItemGroup = '') "
                    + "AND (IBP.ItemCode = ?1 OR IBP.ItemCode = '') "
                    + "AND (IBP.ShipToBusinessPartnerCode = ?3 OR IBP.ShipToBusinessPartnerCode = '') "
                    + "ORDER BY IBP.ItemGroup ASC, IBP.ItemCode DESC, IBP.ShipToBusinessPartnerCode DESC LIMIT 1";
        }
    }
}
