/*
 * Reads and holds the travel-time lines of one service activity for the current engineer. Each
 * property is stored through the base GetValue/SetValue calls, and the display-time properties
 * convert to and from the UTC values they wrap. GetTravelTimeItem and GetTravelTimeItems both
 * delegate to ReadTravelTimeItems. That method builds one SQL union, using the optional line
 * number and pk to switch each branch's filter on or off. It then binds its parameters by position
 * and maps the result columns onto these properties by name.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
    using Dorveren.MobileX.Common;
    using Dorveren.MobileX.Common.Lib;
    using Dorveren.MobileX.MobileService.Core.App;
    using Dorveren.MobileX.MobileService.Core.Entities;
    using Dorveren.MobileX.MobileService.Core.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    
    /// <summary>
    /// One row per travel-time line for a service activity: either an unbooked OtherCost travel
    /// line or a booked HoursAccounting travel line, merged by ReadTravelTimeItems.
    /// </summary>
    public class ActivityTravelTimeItemModel : HoursAccountingModel, IInvoiceAmount
    {
        /// <summary>
        /// Overrides the base Id with the same value storage; the travel-time query selects no
        /// column named Id, so ReadTravelTimeItems never fills it from the database.
        /// </summary>
        public override Int32? Id
        {
            get { return GetValue<Int32?>(); }
            set { SetValue<Int32?>(value); }
        }
        /// <summary>
        /// Filled only on rows from the OtherCost branch; rows from the HoursAccounting branch
        /// select NULL here and carry HoursAccountingPk instead, so which of the two is set tells
        /// which branch a row came from.
        /// </summary>
        public String OtherCostPk
        {
            get { return GetValue<String>(); }
            set { SetValue<String>(value); }
        }
        public String HoursAccountingPk
        {
            get { return GetValue<String>(); }
            set { SetValue<String>(value); }
        }
        /// <summary>
        /// On booked rows this comes from the joined time-type OtherCost line, or falls back to
        /// DUMMY_COST_LINE_OR_TRAVEL_LINE (bound as ?5) when the booking's TravelLineNumber matches
        /// no such line.
        /// </summary>
        public Int32 OtherCostLineNumber
        {
            get { return GetValue<Int32>(); }
            set { SetValue<Int32>(value); }
        }
        /// <summary>
        /// Filled by the final ServiceTask join on ServiceTaskCode; the OtherCost branch selects a
        /// NULL ServiceTaskCode, so unbooked rows never get a description here.
        /// </summary>
        public String ServiceTaskDescription
        {
            get { return GetValue<String>(); }
            set { SetValue<String>(value); }
        }
        /// <summary>
        /// Booked rows take this from the matching OtherCost line; when none matches, COALESCE
        /// turns it into 0, i.e. false.
        /// </summary>
        public Boolean IsEstimated
        {
            get { return GetValue<Boolean>(); }
            set { SetValue<Boolean>(value); }
        }
        public DateTime? AssignmentPlannedTravelStartTime
        {
            get { return GetValue<DateTime?>(); }
            // Setting the UTC value also raises a change for the display-time property, so
            // bindings on the local display value refresh.
            set { SetValue<DateTime?>(nameof(AssignmentPlannedTravelStartTime), value, DataPropertyName.AssignmentPlannedTravelStartDisplayTime); }
        }
        public DateTime? AssignmentPlannedTravelStartDisplayTime
        {
            get { return GetDisplayDateTime(DataPropertyName.AssignmentPlannedTravelStartTime); }
            // The display value is local time; writing it stores the converted UTC value in
            // AssignmentPlannedTravelStartTime.
            set { SetUtcDateTime(DataPropertyName.AssignmentPlannedTravelStartTime, value); }
        }
        /// <summary>
        /// Both branches take this from OtherCost.Description, so a booked row with no matching
        /// time-type OtherCost line gets no description.
        /// </summary>
        public String Description
        {
            get { return GetValue<String>(); }
            set { SetValue<String>(value); }
        }
        public DateTime? StartDisplayTime
        {
            get { return GetDisplayDateTime(DataPropertyName.StartTime); }
            // Writes go to the UTC StartTime; StartTime is null for OtherCost rows, so the display
            // value is too.
            set { SetUtcDateTime(DataPropertyName.StartTime, value); }
        }
        /// <summary>
        /// Taken from the OtherCost quantity values on unbooked rows only; booked rows select 0
        /// here, and their booked time arrives in the Duration column from HoursAccounting.Duration
        /// instead.
        /// </summary>
        public Double? EstimatedTravelTimeInHours
        {
            get { return GetValue<Double?>(); }
            set { SetValue(value); }
        }
        public Double? ActualTravelTimeInHours
        {
            get { return GetValue<Double?>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Comes from the engineer's Assignment row (TravelDuration) on unbooked rows; the
        /// HoursAccounting branch selects NULL for it.
        /// </summary>
        public TimeSpan AssignmentTravelDuration
        {
            get { return GetValue<TimeSpan>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Set to 1 on booked rows when a LockIndicator row exists for that HoursAccounting pk
        /// under the ServiceOrder object type (?6); unbooked rows always select 0.
        /// </summary>
        public Boolean HasLock
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Copied from HoursAccounting.Approved on booked rows; the OtherCost branch always selects
        /// 0.
        /// </summary>
        public Boolean IsApprovedHoursAccountingLine
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Booked rows copy HoursAccounting.Processed. On unbooked rows the CASE marks the line
        /// processed when the current engineer handles it and its ActualDuration is not zero.
        /// </summary>
        public Boolean IsProcessedHoursAccountingLine
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Returns the first match or null; the pk and line number narrow the query, so at most one
        /// branch of the union can return rows.
        /// </summary>
        public static ActivityTravelTimeItemModel GetTravelTimeItem(String serviceOrderCode, Int32 activityLineNumber, Int32 otherCostLineNumber, String hoursAccountingPk)
        {
            // Passing both keys makes each branch filter by its own key instead of one branch
            // being switched off. Because the ORDER BY puts IsHoursAccountingLine = 1 first, a
            // booked row wins over an unbooked one whenever both match. An empty result gives
            // null.
            return ReadTravelTimeItems(serviceOrderCode, activityLineNumber, otherCostLineNumber, hoursAccountingPk).FirstOrDefault();
        }
        /// <summary>
        /// Reads every travel-time row of the activity for the current engineer, booked lines
        /// first.
        /// </summary>
        public static List<ActivityTravelTimeItemModel> GetTravelTimeItems(String serviceOrderCode, Int32 activityLineNumber)
        {
            // No optional filters are passed, so both branches run in full. The rows come back
            // with booked lines first, ordered by StartTime. Unbooked lines share the same NULL
            // StartTime and so are ordered by OtherCostLineNumber after the booked ones.
            return ReadTravelTimeItems(serviceOrderCode, activityLineNumber);
        }
      
        /// <summary>
        /// Filtering rules: with neither otherCostLineNumber nor hoursAccountingPk, both union
        /// branches run unfiltered; with only the line number, the HoursAccounting branch is
        /// disabled by 1=0; with only the pk, the OtherCost branch is disabled; with both, each
        /// branch filters by its own key.
        /// </summary>
        public static List<ActivityTravelTimeItemModel> ReadTravelTimeItems(String serviceOrderCode, Int32 activityLineNumber, Int32? otherCostLineNumber=null,String hoursAccountingPk=null)
        {
            // The OtherCost branch skips lines that already have an HoursAccounting travel booking
            // for this engineer (the NOT EXISTS), so a line never appears both unbooked and
            // booked. Lines handled by another engineer appear only when estimated. The Assignment
            // join has no OtherCost condition, so more than one assignment row for the engineer
            // would repeat each line; UNION then drops exact duplicates.
            var sql = @"
                SELECT LCH.*, STK.Description AS ServiceTaskDescription
                FROM (
                    SELECT 
                         OTC.ServiceOrderCode
                        ,OTC.ActivityLineNumber
                        ,OTC.OtherCostLineNumber
                        ,0 AS HoursAccountingLineNumber
                        ,0 AS IsHoursAccountingLine
                        ,NULL AS Year
                        ,NULL AS Period
                        ,OTC.Pk AS OtherCostPk
                        ,NULL AS HoursAccountingPk
                        ,NULL AS CostType
                        ,NULL AS StartTime
                        ,OTC.EstimatedQuantityValue AS EstimatedTravelTimeInHours
                        ,OTC.ActualQuantityValue AS ActualTravelTimeInHours
                        ,OTC.ActualDuration AS Duration
                        ,NULL as ServiceTaskCode
                        ,NULL as LaborTypeCode
                        ,OTC.IsEstimated
                        ,0 AS IsChecked
                        ,NULL AS UpSyncQueueId
                        ,OTC.HandledByCode
                        ,ASS.TravelDuration AS AssignmentTravelDuration
                        ,ASS.PlannedTravelStartTime AS AssignmentPlannedTravelStartTime
                        ,?3 AS ServiceEngineerId
                        ,OTC.TaxAmountValue
                        ,OTC.InvoiceAmountValue
                        ,OTC.InvoiceAmountCurrencyCode
                        ,OTC.InvoiceAmountDisplayFormat
                        ,OTC.CoveredBy 
                        ,OTC.Description AS Description 
                        ,CASE WHEN ((OTC.ActualDuration <> 0 AND OTC.HandledByCode = ?3)
                                    OR EXISTS (
                                               SELECT HRA2.Pk
                                               FROM HoursAccounting AS HRA2
                                               WHERE
                                               HRA2.ServiceOrderCode = ?1
                                               AND HRA2.ActivityLineNumber = ?2
                                               AND HRA2.ServiceEngineerId = ?3
                                               AND HRA2.CostType = ?4
                                               AND HRA2.TravelLineNumber = OTC.OtherCostLineNumber
                                               AND HRA2.Processed
                                              )
                              )
                         THEN 1
                         ELSE 0
                         END AS IsProcessedHoursAccountingLine
                        ,0 AS IsApprovedHoursAccountingLine
                        ,0 AS IsTravelStart
                        ,NULL AS LocalChangeTime
                        ,0 AS HasLock
                        ,SOR.ServiceDepartment AS DepartmentCode
                    FROM
                        OtherCost AS OTC
                        JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ?1
                                                AND ASS.ActivityLineNumber = ?2
                                                AND ASS.ServiceEngineerId = ?3
						LEFT JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = OTC.ServiceOrderCode
                    WHERE OTC.ServiceOrderCode = ?1
                      AND OTC.ActivityLineNumber = ?2
                      " + ((!otherCostLineNumber.HasValue) ? (hoursAccountingPk == null ? "" : @" AND 1=0 ") : @"AND OTC.OtherCostLineNumber = ?7")+ @"
                      AND OTC.OtherCostTravelType = 'time'
                      AND (OTC.HandledByCode = ?3
                       OR ((OTC.HandledByCode IS NULL OR OTC.HandledByCode = '' OR OTC.HandledByCode <> ?3) 
                             AND OTC.IsEstimated
                          )
                       )
                      AND NOT EXISTS (
                          SELECT *
                          FROM HoursAccounting AS HRA
                          WHERE HRA.ServiceOrderCode = ?1
                            AND HRA.ActivityLineNumber = ?2
                            AND HRA.ServiceEngineerId = ?3
                            AND HRA.CostType = ?4
                            AND HRA.TravelLineNumber = OTC.OtherCostLineNumber
                      )                      

                    UNION

                    SELECT 
                         HRA.ServiceOrderCode
                        ,HRA.ActivityLineNumber
                        ,COALESCE(OTC.OtherCostLineNumber, ?5) AS OtherCostLineNumber
                        ,HRA.HoursAccountingLineNumber
                        ,1 AS IsHoursAccountingLine
                        ,Year
                        ,Period
                        ,NULL AS OtherCostPk
                        ,HRA.Pk AS HoursAccountingPk
                        ,CostType 
                        ,HRA.StartTime
                        ,0 AS EstimatedTravelTimeInHours
                        ,0 AS ActualTravelTimeInHours
                        ,HRA.Duration
                        ,HRA.ServiceTaskCode as ServiceTaskCode
                        ,HRA.LaborTypeCode as LaborTypeCode
                        ,COALESCE(OTC.IsEstimated, 0) AS IsEstimated
                        ,HRA.IsChecked
                        ,HRA.UpSyncQueueId
                        ,COALESCE(HRA.ServiceEngineerId, '') AS HandledByCode
                        ,NULL AS AssignmentTravelDuration
                        ,NULL AS AssignmentPlannedTravelStartTime
                        ,?3 AS ServiceEngineerId
                        ,HRA.TaxAmountValue
                        ,HRA.InvoiceAmountValue
                        ,HRA.InvoiceAmountCurrencyCode
                        ,HRA.InvoiceAmountDisplayFormat
                        ,HRA.CoveredBy
                        ,OTC.Description AS Description
                        ,HRA.Processed AS IsProcessedHoursAccountingLine
                        ,HRA.Approved AS IsApprovedHoursAccountingLine
                        ,HRA.IsTravelStart
                        ,HRA.LocalChangeTime AS LocalChangeTime
                        ,CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock
                        ,HRA.DepartmentCode AS DepartmentCode
                    FROM HoursAccounting AS HRA
                    LEFT JOIN OtherCost AS OTC ON OTC.ServiceOrderCode = HRA.ServiceOrderCode
                                                        AND OTC.ActivityLineNumber = HRA.ActivityLineNumber
                                                        AND OTC.OtherCostLineNumber = HRA.TravelLineNumber
                                                        AND OTC.OtherCostTravelType = 'time'
                    LEFT JOIN LockIndicator AS LIR ON ObjectType = ?6
                                                    AND ObjectPk = HRA.ServiceOrderCode
                                                    AND EntityType = 'HoursAccounting'
                                                    AND EntityPk = HRA.Pk
                    WHERE HRA.ServiceOrderCode = ?1
                      AND HRA.ActivityLineNumber = ?2
                      " + (hoursAccountingPk==null? (!otherCostLineNumber.HasValue ?"": @" AND 1=0 ") : @"AND HRA.Pk = ?8")  + @"
                      AND HRA.ServiceEngineerId = ?3
                      AND HRA.CostType = ?4
                ) AS LCH
                LEFT JOIN ServiceTask AS STK ON LCH.ServiceTaskCode = STK.ServiceTaskCode
                ORDER BY IsHoursAccountingLine DESC, StartTime, OtherCostLineNumber, HoursAccountingLineNumber";

            // The engineer id (?3) and the travel cost type (?4) restrict both branches. The NOT
            // EXISTS check and the lock lookup therefore only see this engineer's travel bookings,
            // never other cost types or other engineers.
            var serviceEngineerId = AppCore.CompanyPreferences.ServiceEngineerId;
            // The enum value is turned into its stored string form so it can be compared with the
            // CostType column.
            var costType = Utils.EnumToLnString(HoursAccountingCostType.Trav);
            // Assigned in exactly one of the two branches below, depending on whether any filter
            // placeholder appears in the SQL.
            List<ActivityTravelTimeItemModel> activityTravelTimeItems;
            // Parameters are bound by position; ?7 and ?8 exist only in the filtered SQL, so they
            // are passed only then. A null pk or line number passed here is bound to a placeholder
            // disabled by 1=0.
            if (!otherCostLineNumber.HasValue && hoursAccountingPk == null)
            {
                 // Binds ?1 to the service order, ?2 to the activity line and ?3 to the engineer.
                 // ?4 is the cost type, ?5 the fallback line number for booked rows without an
                 // OtherCost match, and ?6 the ServiceOrder object type used in the LockIndicator
                 // join.
                 activityTravelTimeItems = CommonAppCore.DataConnection.Query<ActivityTravelTimeItemModel>(sql, serviceOrderCode, activityLineNumber, serviceEngineerId, costType, DUMMY_COST_LINE_OR_TRAVEL_LINE, DataPropertyName.ServiceOrder);

            }
            else
            {
                 // Adds ?7 and ?8 after the six shared values. For example,
                 // GetTravelTimeItem(code, 2, 5, pk) binds 5 to ?7, filtering OtherCost lines to
                 // number 5, and binds pk to ?8, filtering bookings to that HoursAccounting row.
                 activityTravelTimeItems = CommonAppCore.DataConnection.Query<ActivityTravelTimeItemModel>(sql, serviceOrderCode, activityLineNumber, serviceEngineerId, costType, DUMMY_COST_LINE_OR_TRAVEL_LINE, DataPropertyName.ServiceOrder, otherCostLineNumber,hoursAccountingPk);
            }

            // The list comes straight from the query and may be empty when the activity has no
            // matching travel lines for this engineer.
            return activityTravelTimeItems;
        }

        /// <summary>
        /// Returns true without checking any property, so callers relying on it never see a row
        /// rejected.
        /// </summary>
        public Boolean IsValid()
        {
            return true;
        }
    }
}
