/*
 * Lists one item's inventory across warehouses of the Normal, Service, Project and ConsignmentOwn
 * types, with each warehouse's description and the unit's rounding factor.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class InventoryByItemListItemModel : WarehouseItemInventoryModel
    {
        /// <summary>
        /// An item whose DeliveryType is FromServInv is kept only for warehouses where no
        /// ServiceCar has HasInventoryManagementForBenchStock false. If the Item row is missing,
        /// the &lt;&gt; comparison is NULL, so the NOT EXISTS test decides. The filter on
        /// WarehouseType drops inventory rows whose warehouse is missing.
        /// </summary>
        internal static List<InventoryByItemListItemModel> GetInventoryByItem(IDataConnection dataConnection, string item)
        {
            const string commandString =
                @"SELECT WII.*, WRH.Description AS WarehouseDescription, UNT.RoundingFactor " +
                @"FROM WarehouseItemInventory AS WII " +
                @"LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = WII.WarehouseCode " +
                @"LEFT JOIN Item AS ITM ON ITM.Itemcode = WII.ItemCode " +
                @"LEFT JOIN Unit AS UNT ON UNT.UnitCode = WII.OnHandQuantityUnitCode " +
                @"WHERE WII.ItemCode = ?1 AND (ITM.DeliveryType <> ?2 " +
                @"     OR " +
                @"     NOT EXISTS (SELECT SVC.* FROM ServiceCar AS SVC WHERE SVC.WarehouseCode = WII.WarehouseCode " +
                @"AND NOT SVC.HasInventoryManagementForBenchStock)) " +
                @"AND (WRH.WarehouseType = ?3 OR WRH.WarehouseType = ?4 OR WRH.WarehouseType = ?5 OR WRH.WarehouseType = ?6) " +
                @"ORDER BY WII.WarehouseCode";

            // Array order must follow the placeholders: item ?1, delivery type ?2, and the four
            // warehouse types ?3 to ?6.
            return new List<InventoryByItemListItemModel>(dataConnection.Query<InventoryByItemListItemModel>(commandString,
                new object[]
                {
                    item, 
                    Utils.EnumToLnString(DeliveryType.FromServInv),
                    Utils.EnumToLnString(WarehouseType.Normal),
                    Utils.EnumToLnString(WarehouseType.Service),
                    Utils.EnumToLnString(WarehouseType.Project),
                    Utils.EnumToLnString(WarehouseType.ConsignmentOwn)
                }));
        }
    }
}
