/*
 * Lists a warehouse's inventory by item and checks whether a warehouse holds any inventory row for
 * an item. The listing first checks the warehouse's service cars, and that result decides whether
 * service-inventory items are left out.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class InventoryByWarehouseListItemModel : WarehouseItemInventoryModel
    {
        internal static List<InventoryByWarehouseListItemModel> GetInventoryByWarehouse(IDataConnection dataConnection, string warehouse)
        {
            const string commandString =
                @"SELECT SVC.*  FROM ServiceCar AS SVC WHERE SVC.WarehouseCode = ?1 AND NOT SVC.HasInventoryManagementForBenchStock LIMIT 1";

            // True when at least one ServiceCar for the warehouse has
            // HasInventoryManagementForBenchStock false. LIMIT 1 caps the count at 1, so the == 1
            // test means "any".
            var hasInvMgt = dataConnection.Query<ServiceCar>(commandString, warehouse).Count == 1;

            // When hasInvMgt is true, the literal 0 makes the OR depend only on DeliveryType <>
            // FromServInv, so those items are dropped. When it is false, the literal 1 keeps every
            // item.
            string commandString2 =
                @"SELECT WII.*, ITM.Description AS ItemDescription, UNT.RoundingFactor FROM WarehouseItemInventory AS WII " +
                @"LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = WII.WarehouseCode " +
                @"LEFT JOIN Item AS ITM ON ITM.ItemCode = WII.ItemCode " +
                @"LEFT JOIN Unit AS UNT ON UNT.UnitCode = WII.OnHandQuantityUnitCode " +
                @"WHERE WII.WarehouseCode = ?1 AND (ITM.DeliveryType <> ?2      OR  " + (hasInvMgt ? "0" : "1") + ") ORDER BY WII.ItemCode";

            return dataConnection.Query<InventoryByWarehouseListItemModel>(commandString2, new object[]{warehouse, Utils.EnumToLnString(DeliveryType.FromServInv)});
        }

        /// <summary>
        /// LIMIT 1 stops at the first match. Any row, even one with zero quantity, counts as
        /// available.
        /// </summary>
        public static bool InventoryAvailableForWarehouseItem(IDataConnection dataConnection, string warehouse, string item)
        {
            const string commandString =
                @"SELECT WII.* FROM WarehouseItemInventory AS WII WHERE WII.WarehouseCode = ?1 AND WII.ItemCode = ?2 LIMIT 1";

            return dataConnection.Query<WarehouseItemInventory>(commandString, warehouse, item).Count != 0;
        }
    }
}
