/*
 * Loads one inspection by its GUID together with the descriptions of its item, measurement type
 * and measurement position, in a single query that returns the first match or null.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Extends the Inspection entity, so the INS.* columns cover the inherited fields, while the
    /// three description properties come from the joined tables.
    /// </summary>
    public class ActivityDocumentOverlayMenuModel: Inspection
    {
        public string ItemDescription
        {
            get { return GetValue<string>("ItemDescription"); }
            // These setters call SetNewValue with the value first, unlike the SetValue(name,
            // value) calls of the other models.
            set { SetNewValue(value, "ItemDescription"); }
        }

        public string MeasurementTypeDescription
        {
            get { return GetValue<string>("MeasurementTypeDescription"); }
            set { SetNewValue(value, "MeasurementTypeDescription"); }
        }

        public string MeasurementPositionDescription
        {
            get { return GetValue<string>("MeasurementPositionDescription"); }
            set { SetNewValue(value, "MeasurementPositionDescription"); }
        }

        internal static ActivityDocumentOverlayMenuModel GetActivityDocumentOverlayMenuModel(string inspectionGuid)
        {
            // The LEFT JOINs keep the inspection even when its item, measurement type or position
            // has no matching row; that description is then null. The ?1 placeholder binds
            // inspectionGuid.
            string query                     =  @"SELECT INS.*,ITM.Description AS ItemDescription,MTP.Description AS MeasurementTypeDescription,MPN.Description AS MeasurementPositionDescription
                                                  FROM Inspection           INS
                                                  LEFT JOIN   Item                  AS ITM    ON ITM.ItemCode           = INS.ItemCode
                                                  LEFT JOIN   MeasurementType       AS MTP    ON MTP.MeasurementCode    = INS.MeasurementCode                                                    
                                                  LEFT JOIN   MeasurementPosition   AS MPN    ON MPN.PositionCode       = INS.PositionCode                    
                                                  WHERE INS.InspectionGuid = ?1";

            // FirstOrDefault returns null when no inspection has this GUID.
            return CommonAppCore.DataConnection.Query<ActivityDocumentOverlayMenuModel>(query, inspectionGuid).FirstOrDefault();
        }
    }
}
