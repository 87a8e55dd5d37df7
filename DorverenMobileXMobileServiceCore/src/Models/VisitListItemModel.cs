/*
 * Loads the rows of an engineer's visit list, one VisitListItemModel per visit. Each row comes
 * from a single SQLite query that joins the visit's first assignment to its activity, service
 * order, address, priority and lock data. The three public readers all go through
 * ReadVisitListItems. It first normalizes the date window with CorrectDatesInput, then applies
 * either a date-range filter or a single-visit filter. Properties read and write named values
 * through the inherited GetValue/SetValue members, and a feature switch changes how HasOrderText
 * is worked out.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class VisitListItemModel
    : VisitModel
    , IAssignmentKey
    , IActivityKey
    , IServiceOrderKey
    {
        #region TravelDuration and TravelDistance

        public TimeSpan TravelDuration
        {
            get { return GetValue<TimeSpan>("TravelDuration"); }
            set { SetValue("TravelDuration", value); }
        }

        public double? TravelDistanceValue
        {
            get { return GetValue<double?>("TravelDistanceValue"); }
            set { SetValue("TravelDistanceValue", value); }
        }

        public String TravelDistanceUnit
        {
            get { return GetValue<String>("TravelDistanceUnit"); }
            set { SetValue("TravelDistanceUnit", value); }
        }

        public String TravelDistanceDisplayFormat
        {
            get { return GetValue<String>("TravelDistanceDisplayFormat"); }
            set { SetValue("TravelDistanceDisplayFormat", value); }
        }

        public LnDistance TravelDistance
        {
            get { return GetValue<LnDistance>("TravelDistance"); }
            set { SetValue("TravelDistance", value); }
        }

        #endregion TravelDuration and TravelDistance

        #region Activity

        public String EffectiveActivityLocationAddressName
        {
            get { return GetValue<String>("EffectiveActivityLocationAddressName"); }
            set { SetValue("EffectiveActivityLocationAddressName", value); }
        }

        /// <summary>
        /// The query fills this with the first non-empty address code from the activity, the
        /// service order, the serialized item or the sold-to partner, in that order.
        /// </summary>
        public String EffectiveActivityLocationAddressCode
        {
            get { return GetValue<String>("EffectiveActivityLocationAddressCode"); }
            set { SetValue("EffectiveActivityLocationAddressCode", value); }
        }

        public String EffectiveActivityLocationFullAddress
        {
            get { return GetValue<String>("EffectiveActivityLocationFullAddress"); }
            set { SetValue("EffectiveActivityLocationFullAddress", value); }
        }

        #endregion Activity

        #region Address

        public String Telephone
        {
            get { return GetValue<String>("Telephone"); }
            set { SetValue("Telephone", value); }
        }

        public String FormattedAddressLine01
        {
            get { return GetValue<String>("FormattedAddressLine01"); }
            set { SetValue("FormattedAddressLine01", value); }
        }

        public String FormattedAddressLine02
        {
            get { return GetValue<String>("FormattedAddressLine02"); }
            set { SetValue("FormattedAddressLine02", value); }
        }

        public String FormattedAddressLine03
        {
            get { return GetValue<String>("FormattedAddressLine03"); }
            set { SetValue("FormattedAddressLine03", value); }
        }

        public String FormattedAddressLine04
        {
            get { return GetValue<String>("FormattedAddressLine04"); }
            set { SetValue("FormattedAddressLine04", value); }
        }

        public String FormattedAddressLine05
        {
            get { return GetValue<String>("FormattedAddressLine05"); }
            set { SetValue("FormattedAddressLine05", value); }
        }

        public String FormattedAddressLine06
        {
            get { return GetValue<String>("FormattedAddressLine06"); }
            set { SetValue("FormattedAddressLine06", value); }
        }

        public String FormattedAddressLine07
        {
            get { return GetValue<String>("FormattedAddressLine07"); }
            set { SetValue("FormattedAddressLine07", value); }
        }

        public String FormattedAddressLine08
        {
            get { return GetValue<String>("FormattedAddressLine08"); }
            set { SetValue("FormattedAddressLine08", value); }
        }

        public String FormattedAddressLine09
        {
            get { return GetValue<String>("FormattedAddressLine09"); }
            set { SetValue("FormattedAddressLine09", value); }
        }

        public String FormattedAddressLine10
        {
            get { return GetValue<String>("FormattedAddressLine10"); }
            set { SetValue("FormattedAddressLine10", value); }
        }

        #endregion Address

        #region Extensions

        public String ServiceOrderStatus
        {
            get { return GetValue<String>("ServiceOrderStatus"); }
            set { SetValue("ServiceOrderStatus", value); }
        }

        public String InstallationGroup
        {
            get { return GetValue<String>("InstallationGroup"); }
            set { SetValue("InstallationGroup", value); }
        }

        public String Item
        {
            get { return GetValue<String>("Item"); }
            set { SetValue("Item", value); }
        }

        public String SerialNumber
        {
            get { return GetValue<String>("SerialNumber"); }
            set { SetValue("SerialNumber", value); }
        }

        public String ItemDescription
        {
            get { return GetValue<String>("ItemDescription"); }
            set { SetValue("ItemDescription", value); }
        }


        /// <summary>
        /// With the "VisitTextsView" feature active, the query sets this when any assignment of the
        /// visit has non-empty order, activity, problem, solution or assignment text. Otherwise it
        /// checks only the OrderText of the first assignment's service order.
        /// </summary>
        public Boolean HasOrderText
        {
            get { return GetValue<Boolean>("HasOrderText"); }
            set { SetNewValue(value, "HasOrderText"); }
        }

        public String ServiceTypeDescription
        {
            get { return GetValue<String>("ServiceTypeDescription"); }
            set { SetValue("ServiceTypeDescription", value); }
        }

        public String InstallationGroupDescription
        {
            get { return GetValue<String>("InstallationGroupDescription"); }
            set { SetValue("InstallationGroupDescription", value); }
        }

        public String AlternateSerialNumber
        {
            get { return GetValue<String>("AlternateSerialNumber"); }
            set { SetValue("AlternateSerialNumber", value); }
        }

        /// <summary>
        /// The query sets this to 1 when a lock indicator exists whose object and entity are both
        /// this service order; HasChildLock covers locks on entities below it.
        /// </summary>
        public Boolean HasLock
        {
            get { return GetValue<Boolean>("HasLock"); }
            set { SetValue("HasLock", value); }
        }

        /// <summary>
        /// Set when a service-order lock indicator's EntityPk starts with the order code of any
        /// assignment in the visit, followed by Entity.PKS and that assignment's activity line
        /// number.
        /// </summary>
        public Boolean HasChildLock
        {
            get { return GetValue<Boolean>("HasChildLock"); }
            set { SetValue("HasChildLock", value); }
        }

        /// <summary>
        /// Backed by the "ListItemLocalDay" key, not by a key that matches the property name.
        /// </summary>
        public DateTime ListItemLocalDate
        {
            get { return GetValue<DateTime>("ListItemLocalDay"); }
            set { SetValue("ListItemLocalDay", value); }
        }

        #endregion Extensions

        #region Constructors

        public VisitListItemModel()
            : base()
        {
        }

        /// <summary>
        /// Runs the default constructor first, then Fill copies data from the assignment list item.
        /// </summary>
        public VisitListItemModel(AssignmentListItemModel assignment)
            : this()
        {
            Fill(assignment);
        }

        #endregion Constructors

        /// <summary>
        /// MemberwiseClone copies each field as it stands, so reference-type fields are shared
        /// between the copy and the original.
        /// </summary>
        public VisitListItemModel GetShallowCopy()
        {
            return (VisitListItemModel)MemberwiseClone();
        }

        /// <summary>
        /// No date bounds are given. CorrectDatesInput widens them to DateTime.MinValue and
        /// DateTime.MaxValue, so every visit of the engineer that passes the query's other
        /// conditions is returned.
        /// </summary>
        public static List<VisitListItemModel> GetVisitListItems(String serviceEngineerId)
        {
            return ReadVisitListItems(serviceEngineerId);
        }

        /// <summary>
        /// Filters by visit id instead of dates, and returns null when no visit of this engineer
        /// matches.
        /// </summary>
        public static VisitListItemModel GetVisitListItem(String serviceEngineerId, Int32 visitId)
        {
            return ReadVisitListItems(serviceEngineerId, null, null, visitId).FirstOrDefault();
        }

        /// <summary>
        /// Returns visits that overlap the window: planned finish after fromUtcDate and planned
        /// start before untilUtcDate. For a window of 08:00 to 17:00, a visit from 07:00 to 09:00
        /// is included, but one starting at 17:00 is not.
        /// </summary>
        public static List<VisitListItemModel> GetVisitListItems(String serviceEngineerId, DateTime fromUtcDate, DateTime untilUtcDate)
        {
            return ReadVisitListItems(serviceEngineerId, fromUtcDate, untilUtcDate);
        }

        private static List<VisitListItemModel> ReadVisitListItems(
            String serviceEngineerId,
            DateTime? fromUtcDate = null,
            DateTime? untilUtcDate = null,
            Int32? visitId = null)
        {
            // Must run before the query arguments are chosen, so that a visit lookup sends no
            // dates and a range lookup never sends a null bound.
            CorrectDatesInput(visitId, ref fromUtcDate, ref untilUtcDate);

            // Uses numbered SQLite parameters: ?1 is the engineer id and appears in several
            // places. ?2 and ?3 are the date bounds, or ?2 alone is the visit id.
            // VisitPriorityCode turns 0 into an empty string and, for example, 3 into '3'.
            // EffectiveActivityLocationAddressCode treats empty strings as missing, so an activity
            // code of '' with an order code of 'A1' yields 'A1'. Address is then joined on that
            // computed code.
            String sql =
@"SELECT
VST.Id
,VST.VisitPlannedStartTime AS AssignmentPlannedStartTime
,VST.VisitPlannedFinishTime AS AssignmentPlannedFinishTime
,VST.ActivityStates
,VST.Appointment
,VST.IsRental
,VST.VisitPriorityValue
,CASE WHEN VST.VisitPriorityValue <> 0 THEN CAST(VST.VisitPriorityValue AS varchar) ELSE '' END AS VisitPriorityCode
,ASS.Pk AS AssignmentPk
,ASS.AssignmentLineNumber AS AssignmentLineNumber
,ACT.Pk AS ActivityPk
,ACT.ActivityLineNumber AS ActivityLineNumber
,ACT.ActivityLocationAddressCode AS ActivityLocationAddressCode
,COALESCE(
    CASE WHEN COALESCE(ACT.ActivityLocationAddressCode,'') <> '' THEN ACT.ActivityLocationAddressCode ELSE NULL END,
    CASE WHEN COALESCE(SOR.ServiceOrderLocationAddressCode, '') <> '' THEN SOR.ServiceOrderLocationAddressCode ELSE NULL END,
    CASE WHEN COALESCE(SIM.LocationAddressCode, '') <> '' THEN SIM.LocationAddressCode ELSE NULL END,
    CASE WHEN COALESCE(BPR.AddressCode, '') <> '' THEN BPR.AddressCode ELSE NULL END
 ) AS EffectiveActivityLocationAddressCode
,SOR.Pk AS ServiceOrderPk
,SOR.ServiceOrderCode AS ServiceOrderCode
,SOR.SoldToBusinessPartner AS SoldToBusinessPartner 
,SOR.Item AS Item
,SOR.ItemDescription AS ItemDescription
,SOR.SerialNumber AS SerialNumber
,SOR.ServiceDepartment AS ServiceDepartmentCode
" + (FeatureActive.Instance.IsActive("VisitTextsView") ? @"
,EXISTS (SELECT VTAT.Id
        FROM VisitAssignment AS VTAT
        JOIN Assignment AS ASST ON VTAT.AssignmentPk = ASST.Pk
        JOIN Activity AS ACTT ON ASST.ServiceOrderCode = ACTT.ServiceOrderCode
             AND ASST.ActivityLineNumber = ACTT.ActivityLineNumber
        JOIN ServiceOrder AS SORT ON ACTT.ServiceOrderCode = SORT.ServiceOrderCode
        WHERE VTAT.VisitId = VST.Id
        AND (
             COALESCE(SORT.OrderText, '') <> ''
             OR COALESCE(ACTT.ActivityText, '') <> ''
             OR COALESCE(ACTT.ProblemText, '') <> ''
             OR COALESCE(ACTT.SolutionText, '') <> ''
             OR COALESCE(ASST.AssignmentText, '') <> '')) AS HasOrderText" :
@"
,(SOR.OrderText <> '' AND SOR.OrderText IS NOT NULL) AS HasOrderText") + @"
,STP.Description AS ServiceTypeDescription
,BPR.Name AS SoldToBusinessPartnerName
,ADR.Name AS EffectiveActivityLocationAddressName
,ADR.FullAddress AS EffectiveActivityLocationFullAddress
,ADR.Telephone
,ADR.FormattedAddressLine01
,ADR.FormattedAddressLine02
,ADR.FormattedAddressLine03
,ADR.FormattedAddressLine04
,ADR.FormattedAddressLine05
,ADR.FormattedAddressLine06
,ADR.FormattedAddressLine07
,ADR.FormattedAddressLine08
,ADR.FormattedAddressLine09
,ADR.FormattedAddressLine10
,PRI.Description AS VisitPriorityDescription
,CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock 
," + @"
EXISTS (
	SELECT LIR2.Id
	FROM LockIndicator AS LIR2
	JOIN VisitAssignment AS VTA2 JOIN Assignment AS ASS2 ON ASS2.Pk = VTA2.AssignmentPk
	WHERE LIR2.ObjectType = 'ServiceOrder' AND LIR2.ObjectPk = SOR.ServiceOrderCode
	AND VTA2.VisitId = VST.Id
	AND LIR2.EntityPk LIKE ASS2.ServiceOrderCode || '" + Entity.PKS.ToString() + @"' || ASS2.ActivityLineNumber || '%'
) AS HasChildLock 
" + @",
EXISTS (
    SELECT HRA.IsTravelStart FROM HoursAccounting AS HRA JOIN VisitAssignment AS VTA3
    WHERE HRA.IsTravelStart = 1
	AND HRA.ServiceOrderCode = ACT.ServiceOrderCode
	AND HRA.ServiceEngineerId = ?1
	AND VTA3.VisitId = VST.Id
	AND VTA3.AssignmentPk LIKE HRA.ServiceOrderCode || '" + Entity.PKS.ToString() + @"' || HRA.ActivityLineNumber || '%'
) AS IsTravelStarted
" + @"
FROM Visit AS VST
JOIN VisitAssignment AS VTA ON VST.Id = VTA.VisitId AND VTA.VisitAssignmentLineNumber = 1
JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk
JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
     AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode

LEFT JOIN ServiceType AS STP ON STP.ServiceTypeCode = SOR.ServiceTypeCode
LEFT JOIN BusinessPartner AS BPR ON BPR.BusinessPartnerCode = SOR.SoldToBusinessPartner
LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item
     AND SIM.SerialNumber = SOR.SerialNumber
LEFT JOIN Address AS ADR ON ADR.AddressCode = EffectiveActivityLocationAddressCode
LEFT JOIN Priority AS PRI ON VST.VisitPriorityValue = PRI.PriorityValue
LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'ServiceOrder' AND LIR.ObjectPk = SOR.ServiceOrderCode
     AND LIR.EntityType = 'ServiceOrder' AND LIR.EntityPk = SOR.ServiceOrderCode
WHERE ASS.AssignmentPlannedStartTime IS NOT NULL
AND ASS.ServiceEngineerId = ?1
" + (!visitId.HasValue ? "AND VST.VisitPlannedFinishTime > ?2" : "") + @"
" + (!visitId.HasValue ? "AND VST.VisitPlannedStartTime < ?3" : "") + @"
" + (visitId.HasValue ? "AND VST.Id = ?2" : "");
            // Visits come back in planned-start order in both modes.
            String orderBy = @" ORDER BY VST.VisitPlannedStartTime";

            // Each argument list must match the placeholders built above: three values for the
            // range form, and two for the single-visit form, where visitId binds to ?2.
            // IsTravelStarted also reads ?1, checking for a travel-start hours entry by this
            // engineer on the visit's service order.
            List<VisitListItemModel> visitItems = visitId == null ?
                CommonAppCore.DataConnection.Query<VisitListItemModel>(sql + orderBy,
                                                                       serviceEngineerId, fromUtcDate, untilUtcDate) :
                CommonAppCore.DataConnection.Query<VisitListItemModel>(sql + orderBy,
                                                                       serviceEngineerId, visitId);

            return visitItems;
        }

        /// <summary>
        /// With a visit id the dates are cleared, because the query then has no date placeholders.
        /// Otherwise a missing bound becomes DateTime.MinValue or DateTime.MaxValue, so the overlap
        /// test never excludes a visit on that side.
        /// </summary>
        private static void CorrectDatesInput(Int32? visitId, ref DateTime? fromUtcDate, ref DateTime? untilUtcDate)
        {
            if (visitId != null)
            {
                fromUtcDate = untilUtcDate = null;
            }
            else
            {
                fromUtcDate = fromUtcDate ?? DateTime.MinValue;
                untilUtcDate = untilUtcDate ?? DateTime.MaxValue;
            }
        }
    }
}
