/*
 * Lists the items of one warehouse that are delivered from service inventory, with any pending
 * service inventory order for each item. The query starts from WarehouseItem and left-joins Item,
 * Unit and ServiceInventoryOrder, so an item with no order row still appears, with default order
 * values. GetSingleBenchStock and GetBenchStock both go through ReadBenchStock, which adds an item
 * filter only when an item code is passed.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class BenchStockListItemModel : ServiceInventoryOrderModel
    {
        public string SelectedWarehouseCode
        {
            get => GetValue<string>(nameof(SelectedWarehouseCode));
            set => SetValue(nameof(SelectedWarehouseCode), value);
        }

        public string WarehouseItemItemCode
        {
            get => GetValue<string>(nameof(WarehouseItemItemCode));
            set => SetValue(nameof(WarehouseItemItemCode), value);
        }

        public string InventoryUnitCode
        {
            get => GetValue<string>(nameof(InventoryUnitCode));
            set => SetValue(nameof(InventoryUnitCode), value);
        }

        public double? RoundingFactor
        {
            get => GetValue<double?>(nameof(RoundingFactor));
            set => SetValue(nameof(RoundingFactor), value);
        }

        /// <summary>
        /// Returns null when the item is not listed for the warehouse or fails the delivery-type or
        /// item-type filters.
        /// </summary>
        internal static BenchStockListItemModel GetSingleBenchStock(IDataConnection connection, string warehouseCode, string itemCode)
        {
            return ReadBenchStock(connection, warehouseCode, itemCode).FirstOrDefault();
        }

        internal static List<BenchStockListItemModel> GetBenchStock(IDataConnection connection, string warehouseCode)
        {
            return ReadBenchStock(connection, warehouseCode);
        }

        internal static List<BenchStockListItemModel> ReadBenchStock(IDataConnection connection, string warehouseCode, string itemCode = null)
        {
            // string.Format fills {0} with the Synced state and {1} with the FromServInv delivery
            // type. ?1 is used twice, in the SELECT and the WHERE, but both take the single
            // warehouseCode argument. Without an order row, State reads as Synced,
            // ToOrderQuantityValue as 0 and HasLock as 0. HasLock is 1 only when the order row has
            // a LocalChangeTime.
            var commandString = string.Format(
                @"SELECT WIM.ItemCode AS WarehouseItemItemCode, " +
                @"?1 AS SelectedWarehouseCode, " +
                @"ITM.Description AS ItemDescription, " +
                @"ITM.InventoryUnitCode, " +
                @"UNT.RoundingFactor, " +
                @"COALESCE(SIO.ToOrderQuantityValue, 0) AS ToOrderQuantityValue, " +
                @"SIO.*, " +
                @"CASE WHEN SIO.WarehouseCode IS NULL THEN '{0}' ELSE SIO.State END AS State, " +
                @"CASE WHEN SIO.LocalChangeTime IS NULL THEN 0 ELSE 1 END AS HasLock " +
                @"FROM WarehouseItem AS WIM " +
                @"LEFT JOIN Item AS ITM ON ITM.ItemCode = WIM.ItemCode " +
                @"LEFT JOIN Unit AS UNT ON UNT.UnitCode = ITM.InventoryUnitCode " +
                @"LEFT JOIN ServiceInventoryOrder AS SIO ON SIO.WarehouseCode = WIM.WarehouseCode AND SIO.ItemCode = WIM.ItemCode " +
                 @"WHERE WIM.WarehouseCode = ?1 " +
                $"{(itemCode == null ? "" : "AND WIM.ItemCode = ?2")} " +
                @"AND ITM.DeliveryType = '{1}' " +
                @"AND (ITM.ItemType = 'manufacture' OR ITM.ItemType = 'purchase' OR ITM.ItemType = 'product')",
                Utils.EnumToLnString(UpdatableEntityState.Synced),
                Utils.EnumToLnString(DeliveryType.FromServInv));

            // The number of arguments must match the placeholders: the ?2 clause is present only
            // when itemCode is non-null, so only that case passes itemCode.
            if (itemCode == null)
            {
                return connection.Query<BenchStockListItemModel>(commandString, warehouseCode);
            }

            return connection.Query<BenchStockListItemModel>(commandString, warehouseCode, itemCode);
        }
    }

}
