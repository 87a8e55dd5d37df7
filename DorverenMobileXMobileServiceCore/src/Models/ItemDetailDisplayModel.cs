/*
 * Reads one item, together with the descriptions of its inventory unit, service department and
 * warehouse, in a single query. Each joined description is mapped onto the property of the same
 * name. The item row comes back even when a code has no matching unit, department or warehouse,
 * and that description is then null.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// An item as the item detail screen shows it: the item with the descriptions of its
    /// inventory unit, service department and warehouse.
    /// </summary>
    public class ItemDetailDisplayModel : Item
    {
        public string UnitDescription
        {
            get { return GetValue<string>(nameof(UnitDescription)); }
            set { SetValue(nameof(UnitDescription), value); }
        }

        /// <summary>
        /// Joined on ITM.ServiceDepartmentCode, the item's service department.
        /// </summary>
        public string DepartmentDescription
        {
            get { return GetValue<string>(nameof(DepartmentDescription)); }
            set { SetValue(nameof(DepartmentDescription), value); }
        }

        public string WarehouseDescription
        {
            get { return GetValue<string>(nameof(WarehouseDescription)); }
            set { SetValue(nameof(WarehouseDescription), value); }
        }

        /// <summary>
        /// Returns null when no item has this code.
        /// </summary>
        public static ItemDetailDisplayModel Read(IDataConnection connection, string itemCode)
        {
            // Each LEFT JOIN keeps the item row when its code finds no match, and each aliased
            // column name matches the property it fills.
            var query =
                "SELECT ITM.*" +
                ", UNT.Description AS UnitDescription" +
                ", DEP.Description AS DepartmentDescription" +
                ", WRH.Description AS WarehouseDescription" +
                " FROM Item AS ITM" +
                " LEFT JOIN Unit AS UNT ON UNT.UnitCode = ITM.InventoryUnitCode" +
                " LEFT JOIN Department AS DEP ON DEP.DepartmentCode = ITM.ServiceDepartmentCode" +
                " LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = ITM.WarehouseCode" +
                " WHERE ITM.ItemCode = ?1";

            return connection.Query<ItemDetailDisplayModel>(query, itemCode).FirstOrDefault();
        }
    }
}
