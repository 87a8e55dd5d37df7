/*
 * Loads the material cost lines of one service order activity and tags each line with a source
 * group. The same query also pulls in the item, unit, serialized item, warehouse, lock and up-sync
 * queue data a list row needs. Both public readers go through ReadMaterialCostItems, which builds
 * one SQL query and runs it on CommonAppCore.DataConnection. The extra properties here receive the
 * aliased columns of that query by name.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityMaterialCostItemModel : MaterialCostModel
    {
        #region Properties

        /// <summary>
        /// Filled from GSL.GroupOrder: 0 used, 1 returned, 2 scrapped, 3 ordered, 4 rented, so
        /// sorting on it keeps the groups in that order.
        /// </summary>
        public int GroupOrder
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        public string ItemDescription
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Description of the SerializedItem row matching both item code and serial number; null
        /// when the line has no serial number or no such row exists.
        /// </summary>
        public string SerializedItemDescription
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string UnitDescription
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Rounding factor of the item's inventory unit, reached through Item.InventoryUnitCode;
        /// null when the item or unit is not found.
        /// </summary>
        public double? RoundingFactor
        {
            get => GetValue<double?>();
            set => SetValue(value);
        }

        /// <summary>
        /// True when a LockIndicator row exists for this material cost under its service order; the
        /// query yields 1 or 0 for it.
        /// </summary>
        public bool HasLock
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public string WarehouseDescription
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Change time of the linked UpSyncQueue entry; null when UpSyncQueueId matches no queue
        /// row.
        /// </summary>
        public DateTime? UpSyncQueueLocalChangeTime
        {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs the same query narrowed to one line number. Returns null when no row matches,
        /// including a line whose Source falls in no group.
        /// </summary>
        public static ActivityMaterialCostItemModel GetMaterialCostItem(string serviceOrderCode, int activityLineNumber, int materialCostLineNumber)
        {
            var returnValue = ReadMaterialCostItems(serviceOrderCode, activityLineNumber, materialCostLineNumber);
            return returnValue.FirstOrDefault();
        }

        /// <summary>
        /// Returns every grouped line of the activity, or an empty list when none match.
        /// </summary>
        public static List<ActivityMaterialCostItemModel> GetMaterialCostItems(string serviceOrderCode, int activityLineNumber)
        {
            return ReadMaterialCostItems(serviceOrderCode, activityLineNumber);
        }

        private static List<ActivityMaterialCostItemModel> ReadMaterialCostItems(string serviceOrderCode, int activityLineNumber, int? materialCostLineNumber = null)
        {
            List<ActivityMaterialCostItemModel> returnValue;
            // Aliases such as ItemDescription, WarehouseDescription and HasLock give the columns
            // the names of this class's properties.
            var columns = "GSL.SourceGroup, GSL.GroupOrder, MCT.Pk, MCT.ServiceOrderCode, MCT.ActivityLineNumber, MCT.MaterialCostLineNumber,"
                + " MCT.DeliveryType, MCT.Source, MCT.CostStatus, MCT.Ownership, MCT.IsChecked, MCT.IssuedQuantityValue, MCT.IsEstimated, MCT.UpSyncQueueId,"
                + " MCT.ActualQuantityDisplayFormat, MCT.ActualQuantityUnitCode, MCT.ActualQuantityValue, MCT.UsedQuantityDisplayFormat, MCT.UsedQuantityUnitCode,"
                + " MCT.UsedQuantityValue, MCT.ToBeDeliveredQuantityDisplayFormat, MCT.ToBeDeliveredQuantityUnitCode, MCT.ToBeDeliveredQuantityValue,"
                + " MCT.ToChangeQuantityUnitCode, MCT.ToChangeQuantityValue, MCT.LocalCumulativeUsedQuantityValue, MCT.EstimatedQuantityValue, MCT.EstimatedQuantityUnitCode,"
                + " MCT.WarehouseCode, MCT.ItemCode AS ItemCode, MCT.SerialNumberCode, MCT.IsChecked, MCT.HandledByCode, MCT.LocalChangeTime, MCT.LotCode, MCT.DeliverOrderedMaterialTo,"
                + " MCT.ReplacementFor, MCT.ParentItem, MCT.ParentSerialNumber, MCT.Position,"
                + " ITM.Description AS ItemDescription, ITM.IsSerialized, ITM.IsLotControlled, ITM.ItemType,"
                + " UNT.RoundingFactor, SIM.Description AS SerializedItemDescription, SIM.LotCode AS SerializedItemLotCode, WRH.Description AS WarehouseDescription,"
                + " USQ.LocalChangeTime AS UpSyncQueueLocalChangeTime, CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock";
            // The GSL subquery labels each MaterialCost row with a group order and group name
            // taken from its Source. Because GSL is inner-joined, a line whose Source is in none
            // of the five lists is left out. Example: Source ReturnByCar gets GroupOrder 1 and the
            // Returned name. The line-number condition and its third placeholder are appended only
            // when a number is given. Rows within one group have no set order, since ORDER BY uses
            // only GroupOrder.
            var sql = "SELECT " + columns + " FROM MaterialCost AS MCT  JOIN (SELECT 0 AS GroupOrder, '{0}' AS SourceGroup, Pk FROM MaterialCost WHERE Source IN ('{5}', '{6}', '{7}', '{8}') "
                    + "UNION SELECT 1 AS GroupOrder, '{1}' AS SourceGroup, Pk FROM MaterialCost WHERE Source IN ('{9}', '{10}') "
                    + "UNION SELECT 2 AS GroupOrder, '{2}' AS SourceGroup, Pk FROM MaterialCost WHERE Source IN ('{11}') "
                    + "UNION SELECT 3 AS GroupOrder, '{3}' AS SourceGroup, Pk FROM MaterialCost WHERE Source IN ('{12}') "
                    + "UNION SELECT 4 AS GroupOrder, '{4}' AS SourceGroup, Pk FROM MaterialCost WHERE Source IN ('{13}') ) AS GSL  ON GSL.Pk = MCT.Pk"
                    + " LEFT JOIN Item AS ITM ON ITM.ItemCode = MCT.ItemCode LEFT JOIN Unit AS UNT ON UNT.UnitCode = ITM.InventoryUnitCode "
                    + "LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = MCT.ItemCode AND SIM.SerialNumber = MCT.SerialNumberCode "
                    + "LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'ServiceOrder' AND LIR.ObjectPk = MCT.ServiceOrderCode AND LIR.EntityType = 'MaterialCost' AND LIR.EntityPk = MCT.Pk"
                    + " LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = MCT.WarehouseCode LEFT JOIN UpSyncQueue AS USQ ON MCT.UpSyncQueueId = USQ.Id"
                    + " WHERE MCT.ServiceOrderCode = ? AND MCT.ActivityLineNumber = ? " + (materialCostLineNumber != null ? "AND MCT.MaterialCostLineNumber = ?" : "") + " ORDER BY GSL.GroupOrder";
            // Fills {0}–{4} with the group names and {5}–{13} with the source values, each in its
            // EnumToLnString form. The SQL text holds no other braces, so Format touches only
            // these slots.
            sql = string.Format(sql,
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSourceGroup.Used),     // {0}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSourceGroup.Returned), // {1}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSourceGroup.Scrapped), // {2}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSourceGroup.Ordered),  // {3}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSourceGroup.Rented),   // {4}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.FromCar),       // {5}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.OnLocation),    // {6}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.LocalPurchase), // {7}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.FromCustInv),   // {8}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.ReturnByCar),   // {9}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.ReturnFromLocation), // {10}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.ToScrap),       // {11}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.OnOrder),       // {12}
                    Dorveren.MobileX.Common.Utils.EnumToLnString(MaterialCostSource.FromRental));   // {13}
            // The argument count must match the placeholders: two without a line number, three
            // with one. Each case therefore calls Query with its own argument list.
            if (materialCostLineNumber == null)
                returnValue = CommonAppCore.DataConnection.Query<ActivityMaterialCostItemModel>(sql, serviceOrderCode, activityLineNumber);
            else
                returnValue = CommonAppCore.DataConnection.Query<ActivityMaterialCostItemModel>(sql, serviceOrderCode, activityLineNumber, materialCostLineNumber);
            return returnValue;
        }

        #endregion
    }
}
