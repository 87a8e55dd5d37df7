using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Model for the serial history menu of a serialized item.
    /// </summary>
    public class SerialHistoryMenuModel : SerializedItem
    {
        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string ItemDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string WarehouseDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string DepartmentDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// Returns null when no serialized item has this item code and serial number.
        /// </summary>
        internal static SerialHistoryMenuModel GetSerialHistoryMenuModel(string itemCode, string serialNumberCode)
        {
            var query = 
                "SELECT SIM.* " +
                ",ITM.Description AS ItemDescription" +
                ",WRH.Description AS WarehouseDescription" +
                ",DEP.Description AS DepartmentDescription" +
                " FROM SerializedItem AS SIM" +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = SIM.ItemCode" +
                " LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = SIM.ActualLocationCode" +
                " LEFT JOIN Department AS DEP ON DEP.DepartmentCode = SIM.ActualLocationCode" +
                " WHERE SIM.ItemCode = ?1 AND SIM.SerialNumber = ?2";

            return CommonAppCore.DataConnection.Query<SerialHistoryMenuModel>(query, new object[] { itemCode, serialNumberCode}).FirstOrDefault();
        }
    }
}
