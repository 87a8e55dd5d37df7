/*
 * Loads physical breakdown rows for display, either straight from the PhysicalBreakdown table or,
 * in a service order context, from MaterialCost lines that no breakdown row reflects yet. Public
 * static getters hand their keys to private Read methods. These build SQL with numbered
 * placeholders (?1, ?2, ...) and run it through CommonAppCore.DataConnection.Query, so the
 * argument order must match the placeholder numbers. AddendServiceOrderContextMaterialCostChanges
 * is an instance step that reads this row's key fields, so it runs only after a row has been
 * loaded. OnlyNonPickedMaterialCostLinesSql supplies a quantity filter shared by both MaterialCost
 * queries.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Each property keeps its value by name through the base model's GetValue/SetValue. The SQL
    /// column aliases below (ItemDescription, SerializedItemDescription, RoundingFactor, HasLock,
    /// IsMaterialCostBased) use the same names as these properties.
    /// </summary>
    public class PhysicalBreakdownListItemModel : PhysicalBreakdownModel, IPhysicalBreakdownKey
    {
        // join field, from Item
        public string ItemDescription
        {
            get { return GetValue<string>("ItemDescription"); }
            set { SetNewValue(value, "ItemDescription"); }
        }

        // join field, from SerializedItem
        public string SerializedItemDescription
        {
            get { return GetValue<string>("SerializedItemDescription"); }
            set { SetNewValue(value, "SerializedItemDescription"); }
        }

        // join field, from Unit
        public double? RoundingFactor
        {
            // Comes from a LEFT JOIN on Unit, so a quantity unit code with no Unit row yields a
            // null factor.
            get { return GetValue<double?>("RoundingFactor"); }
            set { SetValue<double?>("RoundingFactor", value); }
        }

        // Used to display additional material cost
        public List<MaterialCostPhysicalBreakdownChange> MaterialCostChanges
        {
            // Only AddendServiceOrderContextMaterialCostChanges assigns this in this class; it
            // replaces the whole list rather than appending to it.
            get { return GetValue<List<MaterialCostPhysicalBreakdownChange>>("MaterialCostChanges"); }
            set { SetValue<List<MaterialCostPhysicalBreakdownChange>>("MaterialCostChanges", value); }
        }

        public bool IsMaterialCostBased
        {
            // Only the service-order-context query selects this column (as the constant 1); the
            // plain PhysicalBreakdown queries leave it unset.
            get { return GetValue<bool>("IsMaterialCostBased"); }
            set { SetValue<bool>("IsMaterialCostBased", value); }
        }

        public static PhysicalBreakdownListItemModel GetPhysicalBreakdownItem(string parentItemCode, string parentSerialNumber, int position)
        {
            // Passing a position adds the "PBR.Position = ?3" filter; FirstOrDefault gives null
            // when nothing matches, including when parentSerialNumber is null and no query runs.
            var physicalBreakdownItems = ReadPhysicalBreakdownItems(parentItemCode, parentSerialNumber, position);
            return Enumerable.FirstOrDefault(physicalBreakdownItems);
        }

        public static List<PhysicalBreakdownListItemModel> GetPhysicalBreakdownItems(string parentItemCode, string parentSerialNumber)
        {
            // Returns every non-removed child of the parent, ordered by item and serial; the list
            // is empty when parentSerialNumber is null.
            return ReadPhysicalBreakdownItems(parentItemCode, parentSerialNumber);
        }

        /// <summary>
        /// Unlike the overload above, this looks up the breakdown row by the child's own item and
        /// serial, not by its parent.
        /// </summary>
        public static PhysicalBreakdownListItemModel GetPhysicalBreakdownItem(string itemCode, string serialNumber)
        {
            return ReadPhysicalBreakdownItemViaSerial(itemCode, serialNumber);
        }

        private static List<PhysicalBreakdownListItemModel> ReadPhysicalBreakdownItems(string parentItemCode, string parentSerialNumber, int? position = null)
        {
            List<PhysicalBreakdownListItemModel> result;

            // "WHERE 1 = 1" lets each optional filter start with AND, whether or not an earlier
            // one was added. A null Status counts as not removed. HasLock is 1 when any
            // LockIndicator row exists for this breakdown Pk.
            string sql = "SELECT " +
            " PBR.Pk, PBR.ParentItem, PBR.ParentSerialNumber, PBR.Position, PBR.Item, PBR.SerialNumber, " +
            " PBR.QuantityValue, PBR.QuantityUnitCode, PBR.QuantityDisplayFormat, PBR.Lot, " +
            " ITM.Description AS ItemDescription, SIM.Description AS SerializedItemDescription, " +
            " UNT.RoundingFactor,  CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock " +
            " FROM PhysicalBreakdown AS PBR LEFT JOIN Item AS ITM ON ITM.ItemCode = PBR.Item " +
            " LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = PBR.Item AND SIM.SerialNumber = PBR.SerialNumber " +
            " LEFT JOIN Unit AS UNT ON UNT.UnitCode = PBR.QuantityUnitCode " +
            " LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'PhysicalBreakdown' AND LIR.ObjectPk = PBR.Pk " +
            " WHERE 1 = 1 " +
            (parentSerialNumber != null ? "AND PBR.ParentItem = ?1 AND PBR.ParentSerialNumber = ?2" : "") + " " +
            (!position.HasValue ? "" : "AND PBR.Position = ?3") + " " + "AND (PBR.Status IS NULL OR PBR.Status <> '" + Utils.EnumToLnString(InstallationStatus.Removed) + "') " +
            "ORDER BY PBR.Item, PBR.SerialNumber";

            // The argument count must match the placeholders that were added. With parent
            // ("P1","S1") and position 3, the arguments are P1, S1, 3. Without a parent serial the
            // SQL has no placeholders, so no query runs and the list is empty even if a position
            // was given.
            if (parentSerialNumber != null && !position.HasValue)
            {
                result = CommonAppCore.DataConnection.Query<PhysicalBreakdownListItemModel>(sql, parentItemCode, parentSerialNumber);
            }
            else if (parentSerialNumber != null && position.HasValue)
            {
                result = CommonAppCore.DataConnection.Query<PhysicalBreakdownListItemModel>(sql, parentItemCode, parentSerialNumber, position);
            }
            else
            {
                result = new List<PhysicalBreakdownListItemModel>();
            }

            return result;
        }

        private static PhysicalBreakdownListItemModel ReadPhysicalBreakdownItemViaSerial(string itemCode, string serialNumber)
        {
            // Stays null when serialNumber is null, because the query is skipped.
            PhysicalBreakdownListItemModel items = null;

            // Starts from SerializedItem, so a serial with no breakdown row still returns one row
            // with null PBR columns; Item and SerialNumber come from SIM for that reason. The
            // removed-status test is in the join condition rather than WHERE, so a removed
            // breakdown row turns into nulls instead of dropping the serialized item.
            string sql =
                " SELECT PBR.Pk, PBR.ParentItem, PBR.ParentSerialNumber, PBR.Position, SIM.ItemCode AS Item, SIM.SerialNumber, " +
                " PBR.QuantityValue, PBR.QuantityUnitCode, PBR.QuantityDisplayFormat," +
                " PBR.Lot, ITM.Description AS ItemDescription, SIM.Description AS SerializedItemDescription," +
                " UNT.RoundingFactor,  CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock " +
                " FROM SerializedItem AS SIM LEFT JOIN Item AS ITM ON ITM.ItemCode = SIM.ItemCode " +
                " LEFT JOIN PhysicalBreakdown AS PBR ON SIM.ItemCode = PBR.Item AND SIM.SerialNumber = PBR.SerialNumber " +
                " AND (PBR.Status IS NULL OR PBR.Status <> '" + Utils.EnumToLnString(InstallationStatus.Removed) + "') " +
                " LEFT JOIN Unit AS UNT ON UNT.UnitCode = PBR.QuantityUnitCode " +
                " LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'PhysicalBreakdown' AND LIR.ObjectPk = PBR.Pk " +
                " WHERE 1 = 1 " +
                (serialNumber == null ? "" : "AND SIM.ItemCode = ?1 AND SIM.SerialNumber = ?2") + " " +
                " ORDER BY PBR.Item, PBR.SerialNumber";

            if (serialNumber != null)
            {
                // A null itemCode is bound as "", so the match is against an empty item code
                // rather than a NULL comparison that can never be true. If several breakdown rows
                // join, only the first in PBR.Item, PBR.SerialNumber order is kept.
                items = Enumerable.FirstOrDefault(CommonAppCore.DataConnection.Query<PhysicalBreakdownListItemModel>(sql, itemCode ?? "", serialNumber));
            }

            return items;
        }


        /// <summary>
        /// Reads ParentItem, ParentSerialNumber, Position, Item, SerialNumber and Lot from this
        /// instance, so these must already be filled, for example by one of the getters above.
        /// </summary>
        public void AddendServiceOrderContextMaterialCostChanges(IServiceOrderKey serviceOrderActivity)
        {
            // Matches three kinds of lines on the order and parent. (a) Positive-position lines at
            // this row's position. (b) Position-0 lines that have a serial, come from one of four
            // issue sources and match this item and serial; COALESCE treats null and "" as equal.
            // (c) Position-0 lines without a serial, only when this row's position is 0, matched
            // by item and lot. Example: Position 0, Item "A", Lot "L1", no serial selects
            // serial-less position-0 lines for A/L1. DISTINCT removes duplicates that the
            // PhysicalBreakdown LEFT JOIN can create.
            string materialCostSql = "SELECT DISTINCT MCT.*, ITM.Description AS ItemDescription, SIM.Description AS SerializedItemDescription," +
                " CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock FROM MaterialCost AS MCT " +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = MCT.ItemCode LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = MCT.ItemCode AND SIM.SerialNumber = MCT.SerialNumberCode " +
                " LEFT JOIN PhysicalBreakdown AS PBR ON PBR.Item = MCT.ItemCode AND PBR.SerialNumber = MCT.SerialNumberCode " +
                " LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'ServiceOrder' AND LIR.EntityType = 'MaterialCost' AND LIR.EntityPk = MCT.Pk " +
                " WHERE MCT.ServiceOrderCode = ?1 AND MCT.ParentItem = ?2 AND MCT.ParentSerialNumber = ?3 " +
                " AND ( " +
                "       (MCT.Position > 0 AND MCT.Position = ?4) 	" +
                "       OR (MCT.Position = 0 AND COALESCE(MCT.SerialNumberCode, '') <> '' AND ( " +
                "       MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCar) + "' OR  " +
                "       MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.OnLocation) + "' OR  " +
                "       MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.LocalPurchase) + "' OR  " +
                "       MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCustInv) + "') " +
                " AND COALESCE(MCT.ItemCode,'') = COALESCE(?5,'') AND COALESCE(MCT.SerialNumberCode,'') = COALESCE(?6,'')) " +
                "       OR (MCT.Position = 0 AND 0 = ?4 AND COALESCE(MCT.SerialNumberCode, '') == '' AND ( " +
                "       MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCar) + "' OR  " +
                "       MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.OnLocation) + "' OR  " +
                "       MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.LocalPurchase) + "' OR  " +
                "       MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCustInv) + "') " +
                " AND COALESCE(MCT.ItemCode,'') = COALESCE(?5,'') AND COALESCE(MCT.LotCode,'') = COALESCE(?7,''))) " +
                " AND " + OnlyNonPickedMaterialCostLinesSql("MCT");

            // Arguments fill ?1 to ?7 in order; ?4, the position, is used twice in the SQL.
            MaterialCostChanges = CommonAppCore.DataConnection.Query<MaterialCostPhysicalBreakdownChange>(materialCostSql, serviceOrderActivity.ServiceOrderCode, this.ParentItem, this.ParentSerialNumber, this.Position, this.Item, this.SerialNumber, this.Lot);
        }

        public static PhysicalBreakdownListItemModel GetServiceOrderContextPhysicalBreakdownItem(IServiceOrderKey serviceOrderActivity, string parentItemCode, string parentSerialNumber, int position)
        {
            // FirstOrDefault returns null when there is no activity or no match.
            var physicalBreakdownItems = ReadServiceOrderContextPhysicalBreakdownItems(serviceOrderActivity, parentItemCode, parentSerialNumber, position);
            return Enumerable.FirstOrDefault(physicalBreakdownItems);
        }

        public static List<PhysicalBreakdownListItemModel> GetServiceOrderContextPhysicalBreakdownItems(IServiceOrderKey serviceOrderActivity, string parentItemCode, string parentSerialNumber)
        {
            return ReadServiceOrderContextPhysicalBreakdownItems(serviceOrderActivity, parentItemCode, parentSerialNumber);
        }

        /// <summary>
        /// Builds pseudo breakdown rows from the service order's MaterialCost lines and maps their
        /// columns onto breakdown names (ItemCode AS Item, ActualQuantityValue AS QuantityValue,
        /// and so on). Status is the constant Installed and IsMaterialCostBased is 1.
        /// </summary>
        private static List<PhysicalBreakdownListItemModel> ReadServiceOrderContextPhysicalBreakdownItems(IServiceOrderKey serviceOrderActivity, string parentItemCode, string parentSerialNumber, int? position = null)
        {
            // Without an activity there is no service order code for ?1, so an empty list is
            // returned without querying.
            if (serviceOrderActivity == null)
            {
                return new List<PhysicalBreakdownListItemModel>();
            }

            List<PhysicalBreakdownListItemModel> result;

            // Keeps issue lines (ReplacementFor = 0) that have no Installed or ToBeInstalled
            // breakdown row for the same parent, item and serial. A positive line position must
            // match the breakdown position; a position-0 line with a serial matches at any
            // position. It also keeps return lines that have no Installed or ToBeRemoved breakdown
            // row at that position. A return line is also dropped when an issue line replacing it
            // (ReplacementFor = its MaterialCostLineNumber) already has such a row. The Unit join
            // uses the estimated unit code, while the quantity comes from the actual one.
            string sql = "SELECT  MCT.ParentItem, MCT.ParentSerialNumber, MCT.Position," +
            " MCT.ItemCode AS Item, MCT.SerialNumberCode AS SerialNumber, MCT.LotCode AS Lot, SIM.Description AS Description, MCT.ActualQuantityValue AS QuantityValue, MCT.ActualQuantityUnitCode AS QuantityUnitCode, MCT.ActualQuantityDisplayFormat AS QuantityDisplayFormat," +
            " MCT.LotCode, '" + Utils.EnumToLnString(InstallationStatus.Installed) + "' AS Status, ITM.Description AS ItemDescription, ITM.ImageStandardUUId AS ItemImageStandardUUId, SIM.Description AS SerializedItemDescription, SIM.ImageStandardUUId AS ItemSerialImageStandardUUId," +
            " UNT.RoundingFactor,  CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock, 1 AS IsMaterialCostBased" +
            " FROM MaterialCost AS MCT LEFT JOIN Item AS ITM ON ITM.ItemCode = MCT.ItemCode" +
            " LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = MCT.ItemCode AND SIM.SerialNumber = MCT.SerialNumberCode " +
            " LEFT JOIN Unit AS UNT ON UNT.UnitCode = MCT.EstimatedQuantityUnitCode" +
            " LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'MaterialCost' AND LIR.ObjectPk = MCT.Pk" +
            " WHERE MCT.ServiceOrderCode = ?1 " +
            (parentSerialNumber != null ? "AND MCT.ParentItem = ?2 AND MCT.ParentSerialNumber = ?3" : "") + " " +
            (!position.HasValue ? "" : "AND MCT.Position = ?4") + " " +
            "AND (MCT.Source == '" + Utils.EnumToLnString(MaterialCostSource.FromCar) + "' OR " +
            " MCT.Source == '" + Utils.EnumToLnString(MaterialCostSource.OnLocation) + "' OR " +
            " MCT.Source == '" + Utils.EnumToLnString(MaterialCostSource.LocalPurchase) + "' OR " +
            " MCT.Source == '" + Utils.EnumToLnString(MaterialCostSource.FromCustInv) + "' OR " +
            " MCT.Source == '" + Utils.EnumToLnString(MaterialCostSource.ReturnByCar) + "' OR " +
            " MCT.Source == '" + Utils.EnumToLnString(MaterialCostSource.ReturnFromLocation) + "' OR " +
            " MCT.Source == '" + Utils.EnumToLnString(MaterialCostSource.ToScrap) +
            "') AND " + OnlyNonPickedMaterialCostLinesSql("MCT") + " AND " +

            "( (MCT.ReplacementFor = 0 AND " +
            "(MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCar) + "' OR  " +
            "MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.OnLocation) + "' OR  " +
            "MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.LocalPurchase) + "' OR  " +
            "MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCustInv) + "')" +
            "AND NOT EXISTS (SELECT * FROM PhysicalBreakdown AS PBR WHERE PBR.ParentItem = MCT.ParentItem AND PBR.ParentSerialNumber = MCT.ParentSerialNumber AND ((MCT.Position > 0 AND PBR.Position = MCT.Position) OR (MCT.Position = 0 AND COALESCE(MCT.SerialNumberCode, '') <> '')) AND PBR.Item = MCT.ItemCode AND PBR.SerialNumber = MCT.SerialNumberCode AND " +
            " (PBR.Status = '" + Utils.EnumToLnString(InstallationStatus.Installed) + "' OR PBR.Status = '" + Utils.EnumToLnString(InstallationStatus.ToBeInstalled) + "')" +
            ")" + // end subselect
            ") OR (" +
            "(MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.ReturnByCar) + "' OR  " +
            "MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.ReturnFromLocation) + "' OR  " +
            "MCT.Source = '" + Utils.EnumToLnString(MaterialCostSource.ToScrap) + "') " +
            "AND NOT EXISTS (SELECT * FROM PhysicalBreakdown AS PBR WHERE PBR.ParentItem = MCT.ParentItem AND PBR.ParentSerialNumber = MCT.ParentSerialNumber AND PBR.Position = MCT.Position AND PBR.Item = MCT.ItemCode AND PBR.SerialNumber = MCT.SerialNumberCode AND " +
            " (PBR.Status = '" + Utils.EnumToLnString(InstallationStatus.Installed) + "' OR PBR.Status = '" + Utils.EnumToLnString(InstallationStatus.ToBeRemoved) + "')" +
            ")" + // end subselect

            " AND NOT EXISTS (" + // Pick returns that had installation on material cost should also not be seen here since they already have a Physical Breakdown
            "SELECT * FROM MaterialCost AS MCTR  " +
            "LEFT JOIN PhysicalBreakdown AS PBR ON PBR.ParentItem = MCT.ParentItem AND PBR.ParentSerialNumber = MCT.ParentSerialNumber AND PBR.Position = MCT.Position " +
            "WHERE " +
            "MCTR.ParentItem = MCT.ParentItem AND MCTR.ParentSerialNumber = MCT.ParentSerialNumber AND MCTR.Position = MCT.Position AND MCTR.ReplacementFor = MCT.MaterialCostLineNumber AND " +
            "(MCTR.Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCar) + "' OR  " +
            " MCTR.Source = '" + Utils.EnumToLnString(MaterialCostSource.OnLocation) + "' OR  " +
            "MCTR.Source = '" + Utils.EnumToLnString(MaterialCostSource.LocalPurchase) + "' OR  " +
            "MCTR.Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCustInv) + "')" +
            "AND PBR.Item = MCTR.ItemCode AND PBR.SerialNumber = MCTR.SerialNumberCode AND " +
            " (PBR.Status = '" + Utils.EnumToLnString(InstallationStatus.Installed) + "' OR " +
            "PBR.Status = '" + Utils.EnumToLnString(InstallationStatus.ToBeInstalled) + "')" +
            ")" + // end NOT EXISTS
            ")" + // end subselect
            ") ORDER BY MCT.ItemCode, MCT.SerialNumberCode";

            // Same binding scheme as the plain read, with the service order code taking ?1: order,
            // parent item, parent serial, then the position if one is given. A null parent serial
            // gives an empty list.
            if (parentSerialNumber != null && !position.HasValue)
            {
                result = CommonAppCore.DataConnection.Query<PhysicalBreakdownListItemModel>(sql, serviceOrderActivity.ServiceOrderCode, parentItemCode, parentSerialNumber);
            }
            else if (parentSerialNumber != null && position.HasValue)
            {
                result = CommonAppCore.DataConnection.Query<PhysicalBreakdownListItemModel>(sql, serviceOrderActivity.ServiceOrderCode, parentItemCode, parentSerialNumber, position);
            }
            else
            {
                result = new List<PhysicalBreakdownListItemModel>();
            }

            return result;
        }

        /// <summary>
        /// Builds a boolean SQL fragment that is true when the line still has quantity to handle.
        /// The sum adds actual, local cumulative used and to-change quantities, plus the
        /// to-be-delivered quantity for FromCar, ReturnByCar, ReturnFromLocation and ToScrap lines
        /// only; nulls count as 0. Example: all quantities null except ToBeDelivered 5 gives 5 &gt;
        /// 0 for a FromCar line, but 0 for an OnLocation line, which is then excluded. tableAlias
        /// is inserted verbatim, so it must be the alias used in the calling query.
        /// </summary>
        private static string OnlyNonPickedMaterialCostLinesSql(string tableAlias)
        {
            return "((COALESCE(" + tableAlias + ".ActualQuantityValue, 0) + " +
                " (CASE WHEN (" + tableAlias + ".Source = '" + Utils.EnumToLnString(MaterialCostSource.FromCar) + "' OR " +
                " " + tableAlias + ".Source = '" + Utils.EnumToLnString(MaterialCostSource.ReturnByCar) + "' OR " +
                " " + tableAlias + ".Source = '" + Utils.EnumToLnString(MaterialCostSource.ReturnFromLocation) + "' OR " +
                " " + tableAlias + ".Source = '" + Utils.EnumToLnString(MaterialCostSource.ToScrap) + "') " +
                " THEN COALESCE(" + tableAlias + ".ToBeDeliveredQuantityValue, 0) " +
                " ELSE 0 END) + " +
                " COALESCE(" + tableAlias + ".LocalCumulativeUsedQuantityValue, 0) + COALESCE(" + tableAlias + ".ToChangeQuantityValue, 0)) > 0)";
        }

        /// <summary>
        /// A MaterialCost row plus join columns from AddendServiceOrderContextMaterialCostChanges.
        /// There, HasLock reflects a LockIndicator row of object type ServiceOrder for this
        /// MaterialCost Pk.
        /// </summary>
        public class MaterialCostPhysicalBreakdownChange : MaterialCostModel
        {
            // join field, from Item
            public string ItemDescription
            {
                get { return GetValue<string>("ItemDescription"); }
                set { SetNewValue(value, "ItemDescription"); }
            }

            // join field, from SerializedItem
            public string SerializedItemDescription
            {
                get { return GetValue<string>("SerializedItemDescription"); }
                set { SetNewValue(value, "SerializedItemDescription"); }
            }

            // join field, has lock
            public bool HasLock
            {
                get { return GetValue<bool>("HasLock"); }
                set { SetValue<bool>("HasLock", value); }
            }
        }
    }
}
