/*
 * Builds the labor task list of one service order activity for the current service engineer, and
 * computes where a new booking should start. ReadTaskItems runs one UNION query with two halves.
 * Planned labor cost lines that the engineer has not yet booked become rows with
 * IsHoursAccountingLine 0. The engineer's labor hours accounting lines become rows with
 * IsHoursAccountingLine 1. Each row is joined to its service task description. An optional labor
 * line number or hours accounting Pk narrows either half, GetTaskItem takes the first match, and
 * durations are rounded to quarter hours after loading. GetNewDefaultStartTime places a new
 * booking after the latest end among the engineer's unprocessed lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Logging;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityTaskItemModel : HoursAccountingModel
    {
        /// <summary>
        /// The query fills LaborCostPk only on planned labor rows and HoursAccountingPk only on
        /// hours accounting rows, leaving the other one NULL.
        /// </summary>
        public string LaborCostPk { get { return GetValue<string>(); } set { SetValue(value); } }
        public string HoursAccountingPk { get { return GetValue<string>(); } set { SetValue(value); } }
        public int SortLineNumber { get { return GetValue<int>(); } set { SetValue(value); } }
        public string ServiceTaskDescription { get { return GetValue<string>(); } set { SetValue(value); } }
        public string LaborTypeDescription { get { return GetValue<string>(); } set { SetValue(value); } }
        public int? MinHoursAccountingLineNumber { get { return GetValue<int?>(); } set { SetValue(value); } }
        public TimeSpan ActualDuration { get { return GetValue<TimeSpan>(); } set { SetValue(value); } }
        public int CountOfHoursAccountingLines { get { return GetValue<int>(); } set { SetValue(value); } }
        public bool IsEstimated { get { return GetValue<bool>(); } set { SetValue(value); } }
        public bool HasLock { get { return GetValue<bool>(); } set { SetValue(value); } }
        public DateTime? AssignmentPlannedStartTime { get { return GetValue<DateTime?>(); } set { SetValue(value); } }
        public DateTime? DefaultStartTime { get { return GetValue<DateTime?>(); } set { SetValue(value); } }
        public bool IsHoursAccountingLine { get { return GetValue<bool>(); } set { SetValue(value); } }
        public string LaborText { get { return GetValue<string>(); } set { SetValue(value); } }

        /// <summary>
        /// When both a labor line number and an hours accounting Pk are passed, both halves can
        /// match. Because hours accounting rows sort first, the booked line is returned ahead of
        /// the planned one. The result is null when nothing matches.
        /// </summary>
        public static ActivityTaskItemModel GetTaskItem(string serviceOrderCode, int activityLineNumber, int? laborLineNumber, string hoursAccountingPk)
        {
            List<ActivityTaskItemModel> listOfSync = ReadTaskItems(serviceOrderCode, activityLineNumber, laborLineNumber, hoursAccountingPk);

            return listOfSync.FirstOrDefault();
        }

        public static List<ActivityTaskItemModel> GetTaskItems(string serviceOrderCode, int activityLineNumber)
        {
            return ReadTaskItems(serviceOrderCode, activityLineNumber);
        }

        /// <summary>
        /// Placeholders: ?1 order, ?2 activity, ?3 current engineer id, ?4 Labo cost type string,
        /// ?5 "ServiceOrder" for the lock join, ?6 laborLineNumber, ?7 hoursAccountingPk. With
        /// neither key, the whole activity is read. With only a labor line, the hours half gets
        /// "AND 1=0" and only that planned line can return. With only a Pk, the labor half is
        /// disabled and only that hours line can return. With both keys, each half is narrowed by
        /// its own key.
        /// </summary>
        public static List<ActivityTaskItemModel> ReadTaskItems(string serviceOrderCode, int activityLineNumber, int? laborLineNumber = null, string hoursAccountingPk = null)
        {
            List<ActivityTaskItemModel> listOfTaskItems;
            string query = $@"SELECT LCH.*, STK.Description AS ServiceTaskDescription 
FROM ( 
    SELECT LRC.ServiceOrderCode, LRC.ActivityLineNumber 
        , LRC.LaborLineNumber, 0 AS HoursAccountingLineNumber 
        , LRC.Pk AS LaborCostPk, NULL AS HoursAccountingPk 
        , LRC.ServiceTaskCode, LRC.LaborTypeCode 
        , LRC.EstimatedDuration, LRC.ActualDuration, 0 AS Duration 
        , LRC.IsEstimated, 0 AS IsChecked, NULL AS UpSyncQueueId, LRC.HandledByCode 
        , ?3 AS ServiceEngineerId 
        , LRC.LaborText AS LaborText 
        , 0 AS HasLock 
        , NULL AS Year, NULL AS Period, NULL AS StartTime 
        , 0 AS IsHoursAccountingLine 
        , 0 AS Approved 
        , CASE WHEN ((LRC.ActualDuration <> 0 AND LRC.HandledByCode = ?3) OR EXISTS 
            ( SELECT HRA2.Pk 
                FROM HoursAccounting AS HRA2
                WHERE HRA2.ServiceOrderCode = ?1
                AND HRA2.ActivityLineNumber = ?2
                AND HRA2.ServiceEngineerId = ?3
                AND HRA2.CostType = ?4
                AND HRA2.LaborLineNumber = LRC.LaborLineNumber
                AND HRA2.ServiceTaskCode = LRC.ServiceTaskCode
                AND HRA2.Processed
            )) THEN 1 ELSE 0 END AS Processed
        , NULL AS LocalChangeTime 
    FROM LaborCost AS LRC 
    WHERE LRC.ServiceOrderCode = ?1     
    AND LRC.ActivityLineNumber = ?2     
    { (laborLineNumber == null ? (hoursAccountingPk != null ? "AND 1=0" : "") : "AND LRC.LaborLineNumber = ?6" ) }
    AND LRC.ServiceTaskCode IS NOT NULL 
    AND LRC.ServiceTaskCode <> '' 
    AND (LRC.HandledByCode = ?3 OR ((LRC.HandledByCode IS NULL OR LRC.HandledByCode = '' OR LRC.HandledByCode <> ?3) AND LRC.IsEstimated))
    AND NOT EXISTS (
        SELECT * FROM HoursAccounting AS HRA 
        WHERE HRA.ServiceOrderCode = ?1
        AND HRA.ActivityLineNumber = ?2
        AND HRA.ServiceEngineerId = ?3
        AND HRA.CostType = ?4
        AND HRA.LaborLineNumber = LRC.LaborLineNumber       
        AND HRA.ServiceTaskCode = LRC.ServiceTaskCode 
    )

    UNION 
    
    SELECT HRA.ServiceOrderCode, HRA.ActivityLineNumber 
        , COALESCE(LRC.LaborLineNumber,999999) AS LaborLineNumber 
        , HRA.HoursAccountingLineNumber 
        , NULL AS LaborCostPk, HRA.Pk AS HoursAccountingPk 
        , HRA.ServiceTaskCode, HRA.LaborTypeCode 
        , 0 AS EstimatedDuration, 0 AS ActualDuration, HRA.Duration 
        , COALESCE(LRC.IsEstimated, 0) AS IsEstimated, HRA.IsChecked, HRA.UpSyncQueueId, HRA.ServiceEngineerId AS HandledByCode 
        , HRA.ServiceEngineerId 
        , LRC.LaborText AS LaborText 
        , CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock 
        , Year, Period, StartTime 
        , 1 AS IsHoursAccountingLine 
        , HRA.Approved AS Approved
        , HRA.Processed AS Processed
        , HRA.LocalChangeTime AS LocalChangeTime 
    FROM HoursAccounting AS HRA 
    LEFT JOIN LaborCost AS LRC 
    ON LRC.ServiceOrderCode = HRA.ServiceOrderCode 
    AND LRC.ActivityLineNumber = HRA.ActivityLineNumber 
    AND LRC.LaborLineNumber = HRA.LaborLineNumber 
    AND LRC.ServiceTaskCode = HRA.ServiceTaskCode 
    LEFT JOIN LockIndicator AS LIR 
    ON ObjectType = ?5
    AND ObjectPk = HRA.ServiceOrderCode 
    AND EntityType = 'HoursAccounting' 
    AND EntityPk = HRA.Pk 
    WHERE HRA.ServiceOrderCode = ?1 
    AND HRA.ActivityLineNumber = ?2 
    AND HRA.ServiceEngineerId = ?3 
    { (hoursAccountingPk != null ? "AND HRA.Pk = ?7" : (laborLineNumber == null ? "" : "AND 1=0") ) }
    AND HRA.CostType = ?4 
    ) AS LCH 
    LEFT JOIN ServiceTask AS STK 
    ON LCH.ServiceTaskCode = STK.ServiceTaskCode
    ORDER BY IsHoursAccountingLine DESC, StartTime, LaborLineNumber, HoursAccountingLineNumber";
            // The engineer id becomes ?3. It is both the HandledByCode matched on labor lines and
            // the ServiceEngineerId required on hours accounting lines, which makes the list per
            // engineer.
            string handledByCode = AppCore.CompanyPreferences.ServiceEngineerId;
            string costType = HoursAccountingCostType.Labo.EnumToLnString();

            // With no filter key, the query text contains neither ?6 nor ?7, so only the five
            // shared arguments are passed. Otherwise all seven are passed in placeholder order.
            if(laborLineNumber == null && hoursAccountingPk == null)
            { 
                listOfTaskItems = CommonAppCore.DataConnection.Query<ActivityTaskItemModel>(query, new object[] { serviceOrderCode, activityLineNumber, handledByCode, costType, "ServiceOrder" });
            }
            else
            {
                listOfTaskItems = CommonAppCore.DataConnection.Query<ActivityTaskItemModel>(query, new object[] { serviceOrderCode, activityLineNumber, handledByCode, costType, "ServiceOrder", laborLineNumber, hoursAccountingPk });
            }

            // Durations are rounded in place with the Nearest15Minutes mode. Planned labor rows
            // carry Duration 0 from the query.
            for(int i = 0; i < listOfTaskItems.Count; i++)
            {
                listOfTaskItems[i].Duration = DateTimeUtils.RoundTimeSpan(listOfTaskItems[i].Duration, DateTimeUtils.TimeSpanRoundingType.Nearest15Minutes );
            }

            return listOfTaskItems;
        }

        /// <summary>
        /// Returns the assignment's planned start, moved later to the latest end time among the
        /// engineer's unprocessed labor bookings on the same order and activity.
        /// </summary>
        public static DateTime GetNewDefaultStartTime(AssignmentModel assignmentModel)
        {
            // Only StartTime and Duration of these rows are used below. Processed lines are left
            // out, so they never push the default start.
            const string getAllOtherHARHoursAccountingLinesQuery = @"
SELECT HRA.ServiceOrderCode, HRA.ActivityLineNumber 
        , COALESCE(LRC.LaborLineNumber,999999) AS LaborLineNumber 
        , HRA.HoursAccountingLineNumber 
        , NULL AS LaborCostPk, HRA.Pk AS HoursAccountingPk 
        , HRA.ServiceTaskCode, HRA.LaborTypeCode 
        , 0 AS EstimatedDuration, 0 AS ActualDuration, HRA.Duration 
        , COALESCE(LRC.IsEstimated, 0) AS IsEstimated, HRA.IsChecked, HRA.UpSyncQueueId, COALESCE(LRC.HandledByCode, '') AS HandledByCode 
        , ?3 AS ServiceEngineerId 
        , CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock 
        , StartTime
FROM HoursAccounting AS HRA 
    LEFT JOIN LaborCost AS LRC 
    ON LRC.ServiceOrderCode = HRA.ServiceOrderCode 
    AND LRC.ActivityLineNumber = HRA.ActivityLineNumber 
    AND LRC.LaborLineNumber = HRA.LaborLineNumber 
    AND LRC.ServiceTaskCode = HRA.ServiceTaskCode 
    LEFT JOIN LockIndicator AS LIR 
    ON ObjectType = ?5
    AND ObjectPk = HRA.ServiceOrderCode 
    AND EntityType = 'HoursAccounting' 
    AND EntityPk = HRA.Pk 
    WHERE HRA.ServiceOrderCode = ?1 
    AND HRA.ActivityLineNumber = ?2 
    AND HRA.ServiceEngineerId = ?3 
    AND HRA.CostType = ?4 
    AND NOT HRA.Processed";
            string serviceEngineerId = AppCore.CompanyPreferences.ServiceEngineerId;
            string serviceOrderCode = assignmentModel.ServiceOrderCode;
            int activityLineNumber = assignmentModel.ActivityLineNumber;
            string costType = HoursAccountingCostType.Labo.EnumToLnString();
            List<ActivityTaskItemModel> existingHARLines = CommonAppCore.DataConnection.Query<ActivityTaskItemModel>(getAllOtherHARHoursAccountingLinesQuery, new object[] { serviceOrderCode, activityLineNumber, serviceEngineerId, costType, "ServiceOrder" });

            // If the planned start is null, the result is default(DateTime) and the loaded lines
            // are not examined.
            DateTime newDefaultStartTime = assignmentModel.AssignmentPlannedStartTime.GetValueOrDefault();
            if (assignmentModel.AssignmentPlannedStartTime != null)
            {
                foreach(ActivityTaskItemModel existingHARRecord in existingHARLines)
                {
                    if (existingHARRecord.StartTime != null)
                    {
                        TimeSpan recordDuration = existingHARRecord.Duration;
                        // Lines whose start plus duration would pass DateTime.MaxValue are
                        // skipped, since AddTicks would throw there.
                        if (existingHARRecord.StartTime.Value.Ticks + recordDuration.Ticks <= DateTime.MaxValue.Ticks)
                        {
                            DateTime newDefaultStartTimeFromCandindate = existingHARRecord.StartTime.Value.AddTicks(recordDuration.Ticks);
                            if (newDefaultStartTime < newDefaultStartTimeFromCandindate)
                            {
                                newDefaultStartTime = newDefaultStartTimeFromCandindate;
                            }
                        }
                    }
                }
            }
            return newDefaultStartTime;
        }
    }
}
