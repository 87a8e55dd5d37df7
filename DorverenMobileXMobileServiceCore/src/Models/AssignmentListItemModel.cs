/*
 * Builds the assignment list for one service engineer. A single SQL query joins service orders,
 * activities and assignments, adds optional lookups, and maps each row onto a list-item model. A
 * post-pass then turns the three raw travel-distance columns into one TravelDistance value per
 * row. Every property reads and writes through the inherited GetValue/SetValue storage.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
    using Dorveren.MobileX.Common;
    using Dorveren.MobileX.Common.ComplexTypes;
    using Dorveren.MobileX.Common.Lib;
    using Dorveren.MobileX.MobileService.Core.Entities;
    using System;
    using System.Collections.Generic;

    public class AssignmentListItemModel : AssignmentModel
    {
        public TimeSpan TravelDuration
        {
            get { return GetValue<TimeSpan>(); }
            set { SetValue(value); }
        }

		/// <summary>
		/// TravelDistanceValue, TravelDistanceUnit and TravelDistanceDisplayFormat come straight
		/// from the Assignment columns. GetAssignmentListItems reads them once to build
		/// TravelDistance, so later changes to them do not update TravelDistance.
		/// </summary>
		public Double? TravelDistanceValue
        {
            get { return GetValue<Double?>(); }
            set { SetValue(value); }
        }

        public String TravelDistanceUnit
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }

        public String TravelDistanceDisplayFormat
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// No column feeds this property. GetAssignmentListItems sets it after the query from the
        /// three travel-distance properties above.
        /// </summary>
        public LnDistance TravelDistance
        {
            get { return GetValue<LnDistance>(); }
            set { SetValue(value); }
        }
        
        public String ServiceOrderStatus
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public String InstallationGroup
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }

        public String ItemDescription
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }
        public String EffectiveActivityLocationFullAddress
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }
        public String EffectiveActivityLocationAddressName
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }
        public String ServiceTypeDescription
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }
        public String InstallationGroupDescription
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }
        public String AlternateSerialNumber
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The query selects no ListItemDay column, so GetAssignmentListItems leaves this unset.
        /// </summary>
        public DateTime? ListItemDay
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }
        
        /// <summary>
        /// MemberwiseClone copies only this object's own fields. Any field holding a reference ends
        /// up shared by the original and the copy rather than duplicated.
        /// </summary>
        public AssignmentListItemModel GetShallowCopy()
        {
            return (AssignmentListItemModel)this.MemberwiseClone();
        }

        /// <summary>
        /// Returns every assignment of the given engineer that has a planned start time, one model
        /// per result row. Its location fields are resolved through a fallback chain of address
        /// codes.
        /// </summary>
        public static List<AssignmentListItemModel> GetAssignmentListItems(String serviceEngineerId)
        {
            // The COALESCE chain picks the first non-empty code, in this order: activity, service
            // order, serialized item, sold-to partner. Empty strings count as missing. For
            // example, activity '' and order 'A1' give 'A1'. If all four are empty the code is
            // NULL, so the Address join matches nothing and the name and full address stay null.
            // An assignment linked to several visits yields one row per VisitAssignment match.
            var sql = @"
                SELECT 
                      ASS.Pk AS AssignmentPk
	                ,ASS.AssignmentLineNumber AS AssignmentLineNumber
	                ,ASS.ServiceEngineerId AS ServiceEngineerId
                    ,ASS.AssignmentStatus AS AssignmentStatus
                    ,ASS.PlannedTravelStartTime AS PlannedTravelStartTime
                    ,ASS.PlannedTravelFinishTime AS PlannedTravelFinishTime
                    ,ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime
                    ,ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime
                    ,ASS.TravelDuration AS TravelDuration                    
                    ,ASS.TravelDistanceValue AS TravelDistanceValue
                    ,ASS.TravelDistanceUnit AS TravelDistanceUnit
                    ,ASS.TravelDistanceDisplayFormat AS TravelDistanceDisplayFormat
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
                    ,SOR.ServiceOrderStatus AS ServiceOrderStatus
                    ,SOR.SoldToBusinessPartner AS SoldToBusinessPartner
                    ,SOR.ServiceOrderLocationAddressCode AS ServiceOrderLocationAddressCode
                    ,SOR.InstallationGroup AS InstallationGroup
		            ,SOR.SerialNumber AS SerialNumber
		            ,SOR.ItemDescription AS ItemDescription
					,VST.ActivityStates 
                    ,STP.Description AS ServiceTypeDescription
                    ,BPR.Name AS SoldToBusinessPartnerName
                    ,IGP.Description AS InstallationGroupDescription
                    ,SIM.AlternateSerialNumber AS AlternateSerialNumber
                    ,ADR.Name AS EffectiveActivityLocationAddressName
                    ,ADR.FullAddress AS EffectiveActivityLocationFullAddress
                FROM ServiceOrder AS SOR
                JOIN Activity AS ACT ON ACT.ServiceOrderCode = SOR.ServiceOrderCode
                JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                                      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
				LEFT JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk
			    LEFT JOIN Visit AS VST ON VTA.VisitId = VST.Id
                LEFT JOIN ServiceType AS STP ON STP.ServiceTypeCode = SOR.ServiceTypeCode
                LEFT JOIN BusinessPartner AS BPR ON BPR.BusinessPartnerCode = SOR.SoldToBusinessPartner
                LEFT JOIN InstallationGroup AS IGP ON IGP.InstallationGroupCode = SOR.InstallationGroup
                LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item
                                               AND SIM.SerialNumber = SOR.SerialNumber
                LEFT JOIN Address AS ADR ON ADR.AddressCode = EffectiveActivityLocationAddressCode
                WHERE ASS.AssignmentPlannedStartTime IS NOT NULL
                AND ASS.ServiceEngineerId = ?";
            

			// Column aliases equal the model's property names, which is how each row fills the
			// matching properties. The engineer id binds to the single ? placeholder.
			var assignments = CommonAppCore.DataConnection.Query<AssignmentListItemModel>(sql, serviceEngineerId);
			foreach (var assignment in assignments)
			{
				// Runs once per row. A null TravelDistanceValue is passed on to LnDistance
				// unchanged, together with its unit and display format.
				assignment.TravelDistance = new LnDistance(assignment.TravelDistanceValue,
																assignment.TravelDistanceUnit,
																assignment.TravelDistanceDisplayFormat
															);
			}
            // The list is empty when the engineer has no assignment with a planned start time.
            return assignments;
        }
    }
}
