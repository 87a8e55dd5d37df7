/*
 * Loads one serial history inspection by its Pk. Description columns come from the related
 * activity, item, measurement type, position, measured value and employee tables. The class
 * inherits the inspection model, so the aliased columns fill that model's description properties.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Serial history inspection detail model, which includes the descriptions of a single inspection.
    /// </summary>
    public class SerialHistoryInspectionDetailModel : SerialHistoryInspectionModel
    {
        
        internal static SerialHistoryInspectionDetailModel GetSerialHistoryInspection(Common.IDataConnection dataConnection, string Pk)
        {
            // The {0} placeholder takes the inspection table's alias. The activity join then
            // matches on that row's ActivityLineNumber, OrderCode and OrderType.
            string activityJoinClause = " LEFT JOIN SerialHistory_Activity AS HAC ON HAC.ActivityLineNumber = {0}.ActivityLineNumber AND HAC.OrderCode = {0}.OrderCode AND HAC.OrderType = {0}.OrderType";

            // Every lookup is a LEFT JOIN, so an inspection is still returned when a referenced
            // row is missing, with that description null. The measured value description appears
            // only when the alphanumeric measured value equals a MeasurementValue entry for the
            // same measurement code.
            string query = "" +
                "SELECT SHI.* " +
                ",HAC.Description AS ActivityDescription" +
                ",ITM.Description AS ItemDescription" +
                ",MTP.Description AS MeasurementTypeDescription" +
                ",MTP.UnitCode AS MeasurementTypeUnitCode" +
                ",MTP.Type AS MeasurementValueType" +
                ",MVL.Description AS MeasurementValueDescription" +
                ",MPN.Description AS MeasurementPositionDescription" +
                ",EMP.Name AS EmployeeName" +
                " FROM SerialHistory_Inspection AS SHI" +
                string.Format(activityJoinClause, "SHI") +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = SHI.ItemCode" +
                " LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = SHI.HandledByCode" +
                " LEFT JOIN MeasurementType AS MTP ON MTP.MeasurementCode = SHI.MeasurementCode" +
                " LEFT JOIN MeasurementPosition AS MPN ON MPN.PositionCode = SHI.PositionCode" +
                " LEFT JOIN MeasurementValue AS MVL ON MVL.MeasurementCode = SHI.MeasurementCode AND MVL.Value = SHI.MeasuredValueAlphaNumeric" +
                " WHERE SHI.pk = ?1";
            
            return dataConnection.Query<SerialHistoryInspectionDetailModel>(query, new object[] { Pk }).FirstOrDefault();
        }

        public SerialHistoryInspectionDetailModel()
        {
        }
    }
}
