/*
 * Maps the Item table of the local SQLite store and supplies its lookup queries. The constructor
 * sets two delegates from CodeDescriptionEntityBase. CodeDescriptionQuery lists every item with a
 * count of its serialized items. FilteredCodeDescriptionQuery splits a filter code on PKS and
 * picks one of three queries from its first part. DeliveryType, Ownership and IsRepairable keep
 * their values in the base class's keyed store, so each enum and its string column share one
 * entry. Static helpers read an item by code, search by code suffix and build
 * CodeDescriptionPagedList instances, optionally narrowed by a caller-supplied SQL condition.
 */
using SQLite;
using System;
using Dorveren.MobileX.Common.Lib;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class Item : CodeDescriptionEntityBase
    {
        public const string EntityName = nameof(Item);

        /// <inheritdoc/>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }
        /// <inheritdoc/>
        [Column("ItemCode"), MaxLength(47), Indexed]
        public override string Code { get; set; }
        /// <inheritdoc/>
        [MaxLength(60), Indexed(Name = "Item_Description", Order = 1, Unique = false)]
        public override string Description { get; set; }
        [MaxLength(20)]
        public string ItemType { get; set; }
        [MaxLength(20)]
        public string ItemTypeSpecification { get; set; }

        [MaxLength(3)]
        public string InventoryUnitCode { get; set; }
        public bool IsServiceItem { get; set; }
        public bool IsSerialized { get; set; }
        public bool IsLotControlled { get; set; }
        [MaxLength(6)]
        public string ServiceDepartmentCode { get; set; }

        /// <summary>
        /// This is the persisted string column. It and the ignored DeliveryType enum below both use
        /// the stored key "DeliveryType", so setting either one changes what the other returns.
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

        [MaxLength(6)]
        public string ServiceItemGroup { get; set; }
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
        [MaxLength(22)]
        public string ImageUUId { get; set; }
        [MaxLength(36)]
        public string ImageStandardUUId { get; set; }
        public DateTime? ImageLastModificationDate { get; set; }
        [MaxLength(6)]
        public string WarehouseCode { get; set; }

        /// <summary>
        /// Follows the same pattern as DeliveryTypeString: the Ownership column and the ignored
        /// Ownership enum share the stored key "Ownership".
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
        
        /// <summary>
        /// The flag is nullable, so a row can hold no repairable value at all, which is distinct
        /// from false.
        /// </summary>
        public bool? IsRepairable
        {
            get { return GetValue<bool?>("IsRepairable"); }
            set { SetNewValue<bool?>(value, "IsRepairable"); }
        }
        [MaxLength(3)]
        public string ItemSignalCode { get; set; }
        
        public Item()
        {
            // Lists all items. The LEFT JOIN counts SerializedItem rows per ItemCode and returns
            // that count as Filter2, with ItemType as Filter1. An item with no serialized rows
            // gets a NULL Filter2, and one with three rows gets 3.
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                string query = "SELECT "
                    + "ITM.Id, ITM.ItemCode AS Code, ITM.Description, ITM.DeliveryType, ITM.ItemType AS Filter1, STM.ItemExists AS Filter2 "
                    + "FROM Item AS ITM "
                    + "LEFT JOIN "
                    + "(SELECT ItemCode, count(ItemCode) AS ItemExists "
                    + "FROM SerializedItem GROUP BY ItemCode) AS STM ON ITM.ItemCode = STM.ItemCode"
                    + QueryOrderByPart(readableIdentifierType, "ITM.ItemCode", "ITM.Description");

                return connection.Query<CodeDescriptionEntity>(query);
            };

            FilteredCodeDescriptionQuery = (connection, readableIdentifierType, filterCode) =>
            {
                var filteredQuery = "";
                var filterCodeEnum = "";
                var filterCodeArguments = "";
                if (!string.IsNullOrEmpty(filterCode)) {
                  // filterCode holds a filter name and an optional argument separated by PKS, and
                  // only the first two parts are used. For example, "InstallationItems", PKS,
                  // "G01" gives filterCodeEnum "InstallationItems" and filterCodeArguments "G01".
                  // A null or empty filterCode leaves both empty and falls through to the last
                  // branch.
                  string[] filterCodeArray = filterCode.Split(PKS);
                  if (filterCodeArray.Count()>=1) {
                    filterCodeEnum = filterCodeArray[0];
                  }
                  if (filterCodeArray.Count()>=2) {
                    filterCodeArguments = filterCodeArray[1];
                  }
                }
                // Returns the items named on Installation rows of one installation group, with the
                // group bound to ?1 from the filter argument. Id comes from the Installation row,
                // and Description is NULL where no Item has that code. DISTINCT drops repeated
                // rows, and no ordering is applied.
                if (filterCodeEnum == FILTER_CODE_INSTALLATION_ITEMS)
                {
                    filteredQuery = "SELECT DISTINCT "
                    + "INS.Id, INS.Item AS Code, ITM.Description "
                    + "FROM Installation AS INS "
                    + "LEFT JOIN Item AS ITM ON INS.Item = ITM.ItemCode "
                    + "WHERE InstallationGroupCode = " + "?1";
                    return connection.Query<CodeDescriptionEntity>(filteredQuery, filterCodeArguments);
                }
                else if (filterCodeEnum == FILTER_CODE_IS_SERVICE_ITEM)
                {
                    // Returns service items only, with just Id, code and description and no Filter
                    // columns.
                    filteredQuery = "SELECT "
                    + "ITM.Id, ITM.ItemCode AS Code, ITM.Description "
                    + "FROM Item AS ITM "
                    + "WHERE IsServiceItem" + QueryOrderByPart(readableIdentifierType, "ITM.ItemCode", "ITM.Description");
                    return connection.Query<CodeDescriptionEntity>(filteredQuery);
                }
                else
                {
                    // Any other filter name lands here, including
                    // FILTER_CODE_SERIALIZED_SERVICE_ITEMS, which this class never compares, and
                    // an empty name. It returns the same columns and serialized-item count as
                    // CodeDescriptionQuery, limited to service items.
                    filteredQuery = "SELECT "
                    + "ITM.Id, ITM.ItemCode AS Code, ITM.Description, ITM.DeliveryType, ITM.ItemType AS Filter1, STM.ItemExists AS Filter2 "
                    + "FROM Item AS ITM "
                    + "LEFT JOIN "
                    + "(SELECT ItemCode, count(ItemCode) AS ItemExists "
                    + "FROM SerializedItem GROUP BY ItemCode) AS STM ON ITM.ItemCode = STM.ItemCode "
                    + "WHERE IsServiceItem"
                    + QueryOrderByPart(readableIdentifierType, "ITM.ItemCode", "ITM.Description");

                    return connection.Query<CodeDescriptionEntity>(filteredQuery);
                }

            };
        }

        public const string FILTER_CODE_IS_SERVICE_ITEM = "NoBenchStock",
            FILTER_CODE_SERIALIZED_SERVICE_ITEMS = "SerializedServiceItems",
            FILTER_CODE_INSTALLATION_ITEMS = "InstallationItems";

        /// <summary>
        /// Gets the item from the Item table based on item code
        /// </summary>
        /// <param name="itemCode">Item code</param>
        /// <returns>Entity if found, otherwise null</returns>
        public static Item GetItemByCode(string itemCode)
        {
            // If several rows share the code, the first row the query returns is used.
            string query = "SELECT * FROM Item WHERE Item.ItemCode = ?";
            List<Item> items = CommonAppCore.DataConnection.Query<Item>(query, itemCode);

            if (items.Count == 0)
                return null;
            
            return items[0];
        }
        
        /// <summary>
        /// Search Item table based on item code
        /// </summary>
        /// <param name="itemCode">Item code</param>
        /// <returns>Found entities or empty list of entities</returns>
        public static List<Item> SearchItemCode(IDataConnection connection, string itemCode, Func<string, string> getFilterSql = null)
        {
            // The callback receives the alias "ITM" so its condition can refer to Item columns. A
            // non-null result is wrapped in parentheses and ANDed to the code match.
            string filterSql = getFilterSql != null ? getFilterSql("ITM") : null;
            string commandString = $"SELECT ITM.* FROM Item AS ITM WHERE ITM.ItemCode LIKE @itemCode {(filterSql != null ? $"AND ({filterSql})" : "")}";

            DataCommand command = new DataCommand(connection, commandString);
            // The pattern has a leading wildcard only, so it matches codes that end with itemCode:
            // "123" matches "AB123" but not "1234". A null itemCode becomes "%", which matches
            // every non-null code.
            command.Bind("@itemCode", $"%{itemCode}");
            return command.ExecuteQuery<Item>();
        }
        /// <summary>
        /// Returns a paged list of Item entities
        /// </summary>
        /// <param name="getFilterSql">Function to populate a where clause</param>
        /// <returns>a CodeDescriptionPagedList containing the Item entities</returns>
        public static CodeDescriptionPagedList GetPagedList(Func<string, string> getFilterSql = null)
        {
            // ItemCode serves as the code and Description as the description; a null getFilterSql
            // adds no extra condition.
            return new CodeDescriptionPagedList(CommonAppCore.DataConnection, typeof(Item).Name, "ItemCode", "Description", null, getFilterSql);
        }
        /// <summary>
        /// Returns a paged list of Item entities for a given InstallationGroup
        /// </summary>
        /// <param name="installationGroup">Installation group code</param>
        /// <returns>a CodeDescriptionPagedList containing the Item entities</returns>
        public static CodeDescriptionPagedList GetPagedItemsListOfInstallationGroup(string installationGroup)
        {
            return new CodeDescriptionPagedList(CommonAppCore.DataConnection, typeof(Item).Name, "ItemCode", "Description", null, (alias) =>
            {
                // Keeps items that appear on at least one Installation row of the group. Single
                // quotes are doubled so the value stays one SQL literal; for example, O'K becomes
                // 'O''K'. A null group gives '' and matches only an empty group code.
                return $"EXISTS (SELECT InstallationGroupCode FROM Installation WHERE InstallationGroupCode = '{installationGroup?.Replace("'", "''")}' AND Item = {alias}.ItemCode)";
            });
        }
    }
}
