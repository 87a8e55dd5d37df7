using System.Collections.Generic;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using SQLite;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Serial history inspection model, which includes general inspection information of a serialized item.
    /// </summary>
    public class SerialHistoryInspectionModel : SerialHistory_Inspection
    {
        /// <summary>
        /// Lists every inspection of one item/serial pair, newest measurement first.
        /// </summary>
        internal static List<SerialHistoryInspectionModel> GetSerialHistoryInspectionItems(Common.IDataConnection connection, string itemCode, string serialNumberCode)
        {
            // Order rows are joined through the activity, so an inspection with no matching
            // activity has no order columns either.
            string orderJoinClause = " LEFT JOIN SerialHistory_Activity AS HAC ON HAC.ActivityLineNumber = {0}.ActivityLineNumber AND HAC.OrderCode = {0}.OrderCode AND HAC.OrderType = {0}.OrderType" +
                " LEFT JOIN SerialHistory_Order AS HOR ON HOR.OrderCode = HAC.OrderCode AND HOR.OrderType = HAC.OrderType";

            string query = "" +
                "SELECT HIN.*" +
                " ,HAC.Pk AS ActivityPk" +
                " ,HIN.Pk AS SubItemPk" +
                " ,HAC.Description AS ActivityDescription" +
                $" ,'{Common.Utils.EnumToLnString(SerialHistorySubItemType.Inspection)}' AS SerialHistorySubItemType" +
                " ,MTP.Description AS MeasurementTypeDescription" +
                " ,MTP.UnitCode AS MeasurementTypeUnitCode" +
                " ,MTP.Type AS MeasurementValueType" +
                " ,MVL.Description AS MeasurementValueDescription" +
                " ,MPN.Description AS MeasurementPositionDescription" +
                " ,EMP.Name AS EmployeeName" +
                " ,ITM.Description AS ItemDescription" +
                " FROM SerialHistory_Inspection AS HIN" +
                string.Format(orderJoinClause, "HIN") +
                " LEFT JOIN MeasurementType AS MTP ON MTP.MeasurementCode = HIN.MeasurementCode" +
                " LEFT JOIN MeasurementPosition AS MPN ON MPN.PositionCode = HIN.PositionCode" +
                " LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = HIN.HandledByCode" +
                " LEFT JOIN MeasurementValue AS MVL ON MVL.MeasurementCode = HIN.MeasurementCode AND MVL.Value = HIN.MeasuredValueAlphaNumeric" +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = HIN.ItemCode" +
                " WHERE HIN.ItemCode = ?1 AND HIN.SerialNumberCode = ?2" +
                " ORDER BY HIN.MeasuredTime DESC";

            return connection.Query<SerialHistoryInspectionModel>(query, new object[] { itemCode, serialNumberCode });
        }

        public string SubItemPk
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string MeasurementTypeDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string MeasurementPositionDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string MeasurementTypeUnitCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// The column is read as text and exposed as an enum below; both properties share one
        /// stored value under "MeasurementValueType".
        /// </summary>
        [Column("MeasurementValueType")]
        public string MeasurementValueTypeString
        {
            get { return GetValue<string>("MeasurementValueType"); }
            // Change notification also names the string property, so bindings to either property
            // refresh.
            set { SetValue("MeasurementValueType", value, new string[] { "MeasurementValueTypeString" }); }
        }

        /// <summary>
        /// Ignored by SQLite-net, so only the string column is mapped.
        /// </summary>
        [Ignore]
        public MeasuredValueType MeasurementValueType
        {
            get { return GetEnum<MeasuredValueType>(); }
            set { SetEnum("MeasurementValueType", value, new string[] { "MeasurementValueTypeString" }); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string MeasurementValueDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string EmployeeName
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string ActivityDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        //This field would be displayed directly on UI. Should be only used on the SerialHistory MAUI UI.
        public string ItemDescription
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }
    }
}
