using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using System;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Rule mapping an item or item group to a sold-to and ship-to business partner for a validity
    /// period. Empty ItemGroup, ItemCode or ShipTo values act as wildcards.
    /// </summary>
    public class ItemByBusinessPartner : Entity
    {
        /// <inheritdoc/>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }
        /// <summary>
        /// Item group
        /// </summary>
        [MaxLength(6)]
        public string ItemGroup { get; set; }
        /// <summary>
        /// Item code
        /// </summary>
        [MaxLength(47)]
        public string ItemCode { get; set; }
        /// <summary>
        /// Sold to business partner
        /// </summary>
        [MaxLength(9)]
        public string SoldToBusinessPartnerCode { get; set; }
        /// <summary>
        /// Ship to business partner
        /// </summary>
        [MaxLength(9)]
        public string ShipToBusinessPartnerCode { get; set; }
        /// <summary>
        /// Effective date
        /// </summary>
        public DateTime EffectiveDate { get; set; }
        /// <summary>
        /// Expiry date
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Item by business partner group identifier
        /// </summary>
        [MaxLength(22), Indexed(Name = "ItemByBusinessPartner_LogicalKey", Order = 1, Unique = true)]
        public string ItemByBusinessPartnerGuid { get; set; }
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
        /// <summary>
        /// Material warehouse code
        /// </summary>
        [MaxLength(6)]
        public string MaterialWarehouseCode { get; set; }

        /// <summary>
        /// Get an instance of ItemByBusinessPartner entity by item code, sold to and ship to business partner and search date
        /// </summary>
        /// <param name="itemCode">Item code</param>
        /// <param name="soldToBusinessPartner">Sold to business partner code</param>
        /// <param name="shipToBusinessPartner">Ship to business partner code</param>
        /// <param name="searchDate">Search date</param>
        /// <returns>An instance of ItemByBusinessPartner entity</returns>
        public static ItemByBusinessPartner GetItemByBusinessPartner(string itemCode, string soldToBusinessPartner, string shipToBusinessPartner, DateTime? searchDate)
        {
            ItemByBusinessPartner itemByBusinessPartner = null;

            // No sold-to partner means no lookup, and the result is null.
            if (!string.IsNullOrWhiteSpace(soldToBusinessPartner))
            {
                // The Item join only supplies ServiceItemGroup for matching the group. The date
                // parameter ?4 is reused. A null searchDate skips the effective and expiry checks.
                string query = "SELECT IBP.* "
                    + "FROM ItemByBusinessPartner AS IBP "
                    + "LEFT JOIN Item AS ITM ON ITM.ItemCode = ?1 "
                    + "WHERE IBP.SoldToBusinessPartnerCode = ?2 "
                    + "AND IBP.IsActive "
                    + "AND (?4 IS NULL OR IBP.EffectiveDate <= ?4) "
                    + "AND (IBP.ExpiryDate IS NULL OR ?4 IS NULL OR IBP.ExpiryDate >= ?4)  "
                    + "AND (IBP.ItemGroup = ITM.ServiceItemGroup OR IBP.ItemGroup = '') "
                    + "AND (IBP.ItemCode = ?1 OR IBP.ItemCode = '') "
                    + "AND (IBP.ShipToBusinessPartnerCode = ?3 OR IBP.ShipToBusinessPartnerCode = '') "
                    + "ORDER BY IBP.ItemGroup ASC, IBP.ItemCode DESC, IBP.ShipToBusinessPartnerCode DESC LIMIT 1";

                itemByBusinessPartner = CommonAppCore.DataConnection.Query<ItemByBusinessPartner>(query, itemCode, soldToBusinessPartner, shipToBusinessPartner, searchDate).FirstOrDefault();
            }

            return itemByBusinessPartner;
        }
    }
}
