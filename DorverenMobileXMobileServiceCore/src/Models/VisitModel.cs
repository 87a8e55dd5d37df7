/*
 * Reads visits from the local database as bindable models and deletes locally created visits.
 * VisitModel keeps its fields in named value slots and derives its status flags from one
 * VisitStatusResult object. It also exposes display-time views over the same stored start and
 * finish times. Its static readers join a visit to its assignment, activity, service order and
 * related descriptions, and resolve the effective location address through a fallback chain.
 * VisitModel<T> gathers a visit's assignments in a list, and VisitModelBase removes a visit's
 * assignments and activities, plus its service order once nothing else uses it, while that order
 * is still unsynced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.BusinessRules;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	/// <summary>
	/// Each property stores its value under the given string key through GetValue and SetValue; the
	/// display-time properties below reuse keys of other properties.
	/// </summary>
	public class VisitModel : AssignmentModel
	{
		public int Id { get { return GetValue<int>("Id"); } set { SetValue<int>("Id", value); } }

		public string ItemDescription { get { return GetValue<string>("ItemDescription"); } set { SetValue<string>("ItemDescription", value); } }
		public string ServiceTypeDescription { get { return GetValue<string>("ServiceTypeDescription"); } set { SetValue<string>("ServiceTypeDescription", value); } }
		public VisitStatusResult VisitStatusResult
		{
			get
			{
				return GetValue<VisitStatusResult>("VisitStatusResult");
			}
			set
			{
				// The four names passed with the value are the properties derived from this object
				// below, whose values change whenever it is replaced.
				SetValue<VisitStatusResult>("VisitStatusResult", value, new string[] { "HasPartialStatus", "MaxStatusCode", "HasOnlyAssignedStatus", "ActivityStates" });
			}
		}
		/// <summary>
		/// The three read-only flags fall back to false or VisitStatus.Unknown while no
		/// VisitStatusResult is set.
		/// </summary>
		public bool HasPartialStatus => VisitStatusResult?.HasPartialStatus ?? false;
		public VisitStatus MaxStatusCode => VisitStatusResult?.MaxStatusCode ?? VisitStatus.Unknown;
		public bool HasOnlyAssignedStatus => VisitStatusResult?.HasOnlyAssignedStatus ?? false;
		public AssignedActivityStates ActivityStates
		{
			get => VisitStatusResult?.ActivityStates ?? AssignedActivityStates.Unknown;
			set
			{
				// With no result yet, the value goes through the VisitStatusResult setter as a new
				// object; otherwise the existing object is changed in place, which bypasses
				// SetValue.
				if (VisitStatusResult == null)
				{
					VisitStatusResult = new VisitStatusResult(value);
				}
				else
				{
					VisitStatusResult.ActivityStates = value;
				}

				// Because an in-place change does not pass through SetValue, the four
				// notifications are raised here explicitly so bound views refresh the state and
				// its derived flags.
				RaisePropertyChanged("ActivityStates");
				RaisePropertyChanged("HasPartialStatus");
				RaisePropertyChanged("MaxStatusCode");
				RaisePropertyChanged("HasOnlyAssignedStatus");
			}
		}

		/// <summary>
		/// These visit window times share their slots with the display-time properties further
		/// down.
		/// </summary>
		public DateTime? VisitEarliestStartTime
		{
			get { return GetValue<DateTime?>("VisitEarliestStartTime"); }
			set { SetValue<DateTime?>("VisitEarliestStartTime", value); }
		}
		public DateTime? VisitLatestFinishTime
		{
			get { return GetValue<DateTime?>("VisitLatestFinishTime"); }
			set { SetValue<DateTime?>("VisitLatestFinishTime", value); }
		}
		public bool MoveAllowed
		{
			get => GetValue<bool>("MoveAllowed");
			set => SetValue<bool>("MoveAllowed", value);
		}
		public int VisitPriorityValue
		{
			get => GetValue<int>("VisitPriorityValue");
			set => SetValue<int>("VisitPriorityValue", value);
		}
		public string VisitPriorityCode
		{
			get => GetValue<string>("VisitPriorityCode");
			set => SetValue<string>("VisitPriorityCode", value);
		}
		public string VisitPriorityDescription
		{
			get => GetValue<string>("VisitPriorityDescription");
			set => SetValue<string>("VisitPriorityDescription", value);
		}
		public bool IsTravelStarted
		{
			get => GetValue<bool>("IsTravelStarted");
			// IsTravelStarted and TranslatedStatus are written through SetNewValue with the value
			// first, unlike the SetValue calls above.
			set => SetNewValue<bool>(value, "IsTravelStarted");
		}

		public string TranslatedStatus
		{
			get => GetValue<string>("TranslatedStatus");
			set => SetNewValue<string>(value, "TranslatedStatus");
		}

		#region DisplayTime

		/// <summary>
		/// Each display property is read through GetDisplayDateTime and written through
		/// SetUtcDateTime on the same slot as the plain time property, so both views hold one
		/// stored value.
		/// </summary>
		public DateTime? AssignmentActualDisplayStartTime
		{
			get => GetDisplayDateTime("AssignmentActualStartTime");
			set => SetUtcDateTime("AssignmentActualStartTime", value);
		}
		public DateTime? VisitEarliestStartDisplayTime
		{
			get => GetDisplayDateTime("VisitEarliestStartTime");
			set => SetUtcDateTime("VisitEarliestStartTime", value);
		}
		public DateTime? VisitLatestFinishDisplayTime
		{
			get => GetDisplayDateTime("VisitLatestFinishTime");
			set => SetUtcDateTime("VisitLatestFinishTime", value);
		}
		#endregion DisplayTime

		/// <summary>
		/// Returns the VisitModel of the given Assigment.
		/// </summary>
		/// <param name="assignment">Instance of assignment</param>
		/// <returns>VisitModel of the assignment, null if no visit is found.</returns>
		public static VisitModel GetVisitByAssignment(Assignment.IPrimaryKeys assignment)
		{
			VisitModel result = null;
			// A null key returns null before any query is built.
			if (assignment == null)
			{
				return result;
			}

			// The COALESCE column takes the first non-blank code among activity, service order,
			// serialized item and sold-to partner address, treating empty strings as missing:
			// activity '' and service order 'A1' gives 'A1', and all four blank gives NULL.
			// VisitPriorityCode turns priority 3 into '3' and 0 into ''. Planned times come from
			// the visit but are aliased as assignment times.
			string sqlString = "SELECT VST.Id, " +
												" VTA.ServiceEngineerId, " +
												" ASS.Pk AS AssignmentPk, " +
												" ASS.ServiceOrderCode, " +
												" ASS.ActivityLineNumber, " +
												" ASS.AssignmentLineNumber, " +
												" ASS.AssignmentStatus, " +
												" ACT.ActivityStatus, " +
												" ACT.Pk AS ActivityPk, " +
												" CASE WHEN COALESCE(ACT.ActivityLocationAddressCode, '') = '' THEN SOR.ServiceOrderLocationAddressCode ELSE ACT.ActivityLocationAddressCode END AS EffectiveActivityLocationAddressCode, " +
												" COALESCE ( " +
												"     CASE WHEN COALESCE(ACT.ActivityLocationAddressCode,'') <> '' THEN ACT.ActivityLocationAddressCode ELSE NULL END, " +
												"     CASE WHEN COALESCE(SOR.ServiceOrderLocationAddressCode, '') <> '' THEN SOR.ServiceOrderLocationAddressCode ELSE NULL END, " +
												"     CASE WHEN COALESCE(SIM.LocationAddressCode, '') <> '' THEN SIM.LocationAddressCode ELSE NULL END, " +
												"     CASE WHEN COALESCE(BPR.AddressCode, '') <> '' THEN BPR.AddressCode ELSE NULL END " +
												"  ) AS EffectiveActivityLocationAddressCode, " +
												" VST.VisitPlannedStartTime AS AssignmentPlannedStartTime, " +
												" VST.VisitPlannedFinishTime AS AssignmentPlannedFinishTime, " +
												" VST.EarliestStartTime AS VisitEarliestStartTime, " +
												" VST.LatestFinishTime AS VisitLatestFinishTime, " +
												" VST.ActivityStates, " +
												" VST.VisitPriorityValue, " +
												" VST.Appointment, " +
												" CASE WHEN VST.VisitPriorityValue <> 0 THEN CAST(VST.VisitPriorityValue AS varchar) ELSE '' END AS VisitPriorityCode, " +
												" SOR.SoldToBusinessPartner, " +
												" SOR.ServiceDepartment AS ServiceDepartmentCode, " +
												" SOR.ServiceTypeCode, " +
												" SOR.Item, " +
												" SOR.ItemDescription, " +
												" SOR.SerialNumber, " +
												" SOR.Interrupted, " +
												" STP.Description AS ServiceTypeDescription, " +
												" BPR.Name AS SoldToBusinessPartnerName, " +
												" PRI.Description AS VisitPriorityDescription, " +
												" SIM.InstallationTime AS InstallationTime " +
												" FROM Visit AS VST " +
												" JOIN VisitAssignment AS VTA ON VST.Id = VTA.VisitId " +
												" JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk " +
												" JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode " +
												"     AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
												" JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = ASS.ServiceOrderCode " +
												" LEFT JOIN ServiceType AS STP ON STP.ServiceTypeCode = SOR.ServiceTypeCode " +
												" LEFT JOIN BusinessPartner AS BPR ON BPR.BusinessPartnerCode = SOR.SoldToBusinessPartner "+
												" LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item " +
												"     AND SIM.SerialNumber = SOR.SerialNumber " +
												" LEFT JOIN Priority AS PRI ON VST.VisitPriorityValue = PRI.PriorityValue " +
												" WHERE ASS.ServiceOrderCode = ? AND AssignmentLineNumber = ?";
			// Rows are matched on service order code and assignment line number only; the key's
			// activity line number is not used.
			var visits = CommonAppCore.DataConnection.Query<VisitModel>(sqlString, assignment.ServiceOrderCode, assignment.AssignmentLineNumber);

			// An empty list leaves result null; otherwise only the first row is used, and its
			// translated status is computed from that loaded row.
			if (visits.Count != 0)
			{
				result = visits[0];
				result.TranslatedStatus = VisitBusinessRules.GetTranslatedVisitStatus(result);
			}

			return result;
		}

		/// <summary>
		/// Returns true if it is allowed to move the Visit, false otherwise.
		/// </summary>
		/// <param name="VisitId">The identifier of the visit.</param>
		/// <param name="serviceEngineerId">The identifier of the engineer.</param>
		/// <returns>true if it is allowed to move the Visit, false otherwise.</returns>
		public static bool ReadMoveVisitAllowed(int VisitId, string serviceEngineerId)
		{
			// Activities are those reached through this visit's assignments that belong to the
			// given engineer; assignments of other engineers on the same visit are not checked.
			string sqlString = "SELECT  ACT.ActivityStatus, " +
				"ACT.IsRental " +
				"FROM Activity AS ACT " +
				"JOIN Assignment AS ASS ON ACT.ServiceOrderCode = ASS.ServiceOrderCode AND ACT.ActivityLineNumber = ASS.ActivityLineNumber " +
				"JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk " +
				"WHERE VTA.VisitId = ? AND ASS.ServiceEngineerId = ?";
			List<ActivityModelBase> activityList = CommonAppCore.DataConnection.Query<ActivityModelBase>(sqlString, VisitId, serviceEngineerId);

			// A single activity that MoveActivityAllowed rejects, given its status and rental
			// flag, blocks the move, and the assignment query is then skipped.
			if (activityList.Where(x => ActivityBusinessRules.MoveActivityAllowed(x.ActivityStatus, x.IsRental) == false).FirstOrDefault() != null)
			{
				return false;
			}

			sqlString = "SELECT  ASS.AssignmentStatus " +
				"FROM Assignment AS ASS " +
				"JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk " +
				"WHERE VTA.VisitId = ? AND ASS.ServiceEngineerId = ?";
			List<AssignmentModelBase> assignmentList = CommonAppCore.DataConnection.Query<AssignmentModelBase>(sqlString, VisitId, serviceEngineerId);
			// The same rule applies to assignment statuses: one rejected assignment is enough to
			// refuse.
			if (assignmentList.Where(x => AssignmentBusinessRules.MoveAssignmentAllowed(x.AssignmentStatus) == false).FirstOrDefault() != null)
			{
				return false;
			}

			// With no linked rows, both checks pass, so a visit without activities or assignments
			// for this engineer counts as movable.
			return true;
		}

		/// <summary>
		/// Rereads a visit with its assignment, location address details and partner names, or
		/// returns null when nothing matches.
		/// </summary>
		public static VisitModel RefreshSelectedVisit(IAssignmentKey visit)
		{
			string sqlString = "SELECT VST.Id, " +
				"VST.VisitPlannedStartTime AS AssignmentPlannedStartTime, " +
				"VST.VisitPlannedFinishTime AS AssignmentPlannedFinishTime, " +
				"VST.ActivityStates, " +
				"VST.VisitPriorityValue, " +
				"CASE WHEN VST.VisitPriorityValue <> 0 THEN CAST(VST.VisitPriorityValue AS varchar) ELSE '' END AS VisitPriorityCode, " +
				"ASS.Pk AS AssignmentPk, " +
				"ASS.AssignmentLineNumber AS AssignmentLineNumber, " +
				"ASS.ServiceEngineerId AS ServiceEngineerId, " +
				"ASS.AssignmentStatus," +
				"ASS.ActualStartTime AS AssignmentActualStartTime, " +
				"ASS.PlannedTravelStartTime AS PlannedTravelStartTime, " +
				"ASS.PlannedTravelFinishTime AS PlannedTravelFinishTime, " +
				"ASS.TravelDuration AS TravelDuration, " +
				"ASS.TravelDistanceValue AS TravelDistanceValue, " +
				"ASS.TravelDistanceUnit AS TravelDistanceUnit, " +
				"ASS.TravelDistanceDisplayFormat AS TravelDistanceDisplayFormat, " +
				"ACT.Pk AS ActivityPk, " +
				"ACT.ActivityLineNumber AS ActivityLineNumber, " +
				"ACT.ActivityLocationAddressCode AS ActivityLocationAddressCode, " +
				"COALESCE ( " +
				"    CASE WHEN COALESCE(ACT.ActivityLocationAddressCode,'') <> '' THEN ACT.ActivityLocationAddressCode ELSE NULL END, " +
				"    CASE WHEN COALESCE(SOR.ServiceOrderLocationAddressCode, '') <> '' THEN SOR.ServiceOrderLocationAddressCode ELSE NULL END, " +
				"    CASE WHEN COALESCE(SIM.LocationAddressCode, '') <> '' THEN SIM.LocationAddressCode ELSE NULL END, " +
				"    CASE WHEN COALESCE(BPR.AddressCode, '') <> '' THEN BPR.AddressCode ELSE NULL END " +
				"  ) AS EffectiveActivityLocationAddressCode, " +
				"SOR.Pk AS ServiceOrderPk, " +
				"SOR.ServiceOrderCode AS ServiceOrderCode, " +
				"SOR.ServiceOrderStatus AS ServiceOrderStatus, " +
				"SOR.SoldToBusinessPartner AS SoldToBusinessPartner, " +
				"SOR.InvoiceToBusinessPartner AS InvoiceToBusinessPartner, " +
				"SOR.ReferenceA AS ReferenceA, " +
				"SOR.ServiceOrderLocationAddressCode AS ServiceOrderLocationAddressCode, " +
				"SOR.InstallationGroup AS InstallationGroup, " +
				"SOR.SerialNumber AS SerialNumber, " +
				"SOR.ItemDescription AS ItemDescription, " +
				"SOR.ServiceDepartment AS ServiceDepartmentCode, " +
				"STP.Description AS ServiceTypeDescription, " +
				"BPR.Name AS SoldToBusinessPartnerName, " +
				"BPI.BusinessPartnerCode AS InvoiceToBusinessPartnerCode, " +
				"BPI.Name AS InvoiceToBusinessPartnerName, " +
				"IGP.Description AS InstallationGroupDescription, " +
				"SIM.AlternateSerialNumber AS AlternateSerialNumber, " +
				"ADR.Name AS EffectiveActivityLocationAddressName, " +
				"ADR.FullAddress AS EffectiveActivityLocationFullAddress, " +
				"ADR.Telephone, " +
				"ADR.FormattedAddressLine01, " +
				"ADR.FormattedAddressLine02, " +
				"ADR.FormattedAddressLine03, " +
				"ADR.FormattedAddressLine04, " +
				"ADR.FormattedAddressLine05, " +
				"ADR.FormattedAddressLine06, " +
				"ADR.FormattedAddressLine07, " +
				"ADR.FormattedAddressLine08, " +
				"ADR.FormattedAddressLine09, " +
				"ADR.FormattedAddressLine10, " +
				"PRI.Description AS VisitPriorityDescription " +
				"FROM Visit AS VST " +
				"JOIN VisitAssignment AS VTA ON VST.Id = VTA.VisitId AND VTA.VisitAssignmentLineNumber = 1 " +
				"JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk " +
				"JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode " +
				"     AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
				"JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode " +
				"LEFT JOIN ServiceType AS STP ON STP.ServiceTypeCode = SOR.ServiceTypeCode " +
				"LEFT JOIN BusinessPartner AS BPR ON BPR.BusinessPartnerCode = SOR.SoldToBusinessPartner " +
				"LEFT JOIN BusinessPartner AS BPI ON BPI.BusinessPartnerCode = SOR.InvoiceToBusinessPartner " +
				"LEFT JOIN InstallationGroup AS IGP ON IGP.InstallationGroupCode = SOR.InstallationGroup " +
				"LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item " +
				"     AND SIM.SerialNumber = SOR.SerialNumber " +
				"LEFT JOIN Address AS ADR ON ADR.AddressCode = EffectiveActivityLocationAddressCode " +
				"LEFT JOIN Priority AS PRI ON VST.VisitPriorityValue = PRI.PriorityValue " +
				"WHERE ASS.ServiceOrderCode = ? AND ASS.AssignmentLineNumber = ?";
			// Rows are mapped as VisitListItemModel, and the first one, or null, is returned
			// through the VisitModel return type.
			var result = CommonAppCore.DataConnection.Query<VisitListItemModel>(sqlString, visit.ServiceOrderCode, visit.AssignmentLineNumber).FirstOrDefault(); ;

			return result;
		}
	}

	/// <summary>
	/// Carries a visit together with its assignments of type T.
	/// </summary>
	public class VisitModel<T> : VisitModel
		where T: AssignmentModel
	{
		public List<T> Assignments { get; set; }

		/// <summary>
		/// The list starts empty, so Assignments is non-null after either constructor.
		/// </summary>
		public VisitModel() : base()
		{
			this.Assignments = new List<T>();
		}

		/// <summary>
		/// Chaining to this() ensures Assignments exists before Add; Fill receives the same
		/// assignment that becomes the list's first entry.
		/// </summary>
		public VisitModel(T assignment) : this()
		{
			Fill(assignment);
			this.Assignments.Add(assignment);
		}
	}

	/// <summary>
	/// Static helpers that locate, inspect or delete a visit's linked records.
	/// </summary>
	public class VisitModelBase
	{
		/// <summary>
		/// Delete the given Visit locally, along with any dependent information not yet backed up on the server, such as Activity.
		/// This will not delete non-locally created objects, such as Service Orders that have been backed up, to prevent synchronization issues.
		/// Currently will delete the Assignments, Activities and Service Orders that are related to the Visit.
		/// </summary>
		public static DeleteResult DeleteLocalVisit(IDataConnection connection, int visitId)
		{
			// A fresh DeleteResult is returned unchanged when no service order is linked, so
			// callers then get its default DeleteState.
			var result = new DeleteResult();
			string serviceOrderQueryString = "SELECT SOR.* FROM ServiceOrder AS SOR "
				+ "JOIN Assignment AS ASS ON SOR.ServiceOrderCode = ASS.ServiceOrderCode "
				+ "JOIN VisitAssignment AS VTA "
				+ " ON ASS.Pk = VTA.AssignmentPk "
				+ "WHERE VTA.VisitId = ?1";
			// Only the first service order found through the visit's assignments is examined.
			ServiceOrder serviceOrder = connection.Query<ServiceOrder>(serviceOrderQueryString, visitId).FirstOrDefault();
			// Without an order, nothing is deleted, including assignments and activities.
			if (serviceOrder == null)
			{
				// No Service Order found for the visit.
				return result;
			}

			// The visit cannot exist in state 0 since it has to be acknowledged to create a service order.
			// The visit can exist in state 1 and if so we must allow it to be deleted locally.
			if (serviceOrder.State != UpdatableEntityState.New)
			{
				// the service order has already been synced to the server, we cannot delete.
				result.DeleteState = DeleteState.NotDeleted;
				result.ValidationResult = new ValidationResult 
				{
					Message = CommonAppCore.MessageDictionary["VisitNotDeletedReason"]
				};
				return result;
			}

			// check deleted status of activity and service order head and do not allow delete if the activity or service order head have been or are
			// being synced to the server.
			var serviceOrderListItem = ServiceOrder.ServiceOrderDeleteModel.GetLocalDeletionList(connection, serviceOrder.Pk).FirstOrDefault();
			// A missing deletion-list entry counts as not synced, so deletion proceeds.
			if (serviceOrderListItem?.HasBeenSynced ?? false)
			{
				result.DeleteState = DeleteState.NotDeleted;
				result.ValidationResult = new ValidationResult
				{
					Message = CommonAppCore.MessageDictionary["VisitNotDeletedReason"]
				};
				return result;
			}

			// Activities are read before any assignment is deleted, because this query reaches
			// them through the assignment and visit-assignment rows.
			string activitiesQueryString = "SELECT ACT.* FROM Activity AS ACT "
			+ "JOIN Assignment AS ASS ON ACT.ServiceOrderCode = ASS.ServiceOrderCode "
			+ "    AND ACT.ActivityLineNumber = ASS.ActivityLineNumber "
			+ "JOIN VisitAssignment AS VTA "
			+ " ON ASS.Pk = VTA.AssignmentPk "
			+ "WHERE VTA.VisitId = ?1";

			var activityList = connection.Query<Activity>(activitiesQueryString, visitId);

			string assignmentsQueryString = "SELECT ASS.* FROM Assignment AS ASS "
				+ "JOIN VisitAssignment AS VTA "
				+ " ON ASS.Pk = VTA.AssignmentPk "
				+ "WHERE VTA.VisitId = ?1";

			foreach (Assignment assignment in connection.Query<Assignment>(assignmentsQueryString, visitId))
			{
				Assignment.Delete(connection, assignment);
			}

			// Each captured activity is removed along with its child entities, keyed by service
			// order code and activity line number.
			foreach (Activity activity in activityList)
			{
				Activity.Delete(connection, activity);
				Activity.DeleteAllActivityChildEntities(connection, activity.ServiceOrderCode, activity.ActivityLineNumber);
			}

			// This count covers every activity of the service order, including those of other
			// visits, so the order survives while any remain. For example, an order with three
			// activities where this visit held one keeps two and is not deleted.
			string activitiesForSORQueryString = "SELECT ACT.* FROM Activity AS ACT "
			+ "JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode "
			+ "WHERE SOR.ServiceOrderCode = ?1";

			var remainingActivitiesCount = connection.Query<Activity>(activitiesForSORQueryString, serviceOrder.ServiceOrderCode).Count;

			if (remainingActivitiesCount == 0)
			{
				ServiceOrder.Delete(connection, serviceOrder);
			}
			// Deleted is reported even when the service order itself was kept.
			result.DeleteState = DeleteState.Deleted;
			return result;
		}

		/// <summary>
		/// Returns true if the Visit has at least one associated ActivityLineNumber not equal to -1.
		/// </summary>
		public static bool ActivitiesExist(IDataConnection connection, int visitId)
		{
			// Line -1 is excluded, and LIMIT 1 keeps the list at zero or one row.
			string queryString = "SELECT ACT.ActivityLineNumber FROM Activity AS ACT "
			+ "JOIN Assignment AS ASS ON ACT.ServiceOrderCode = ASS.ServiceOrderCode "
			+ "    AND ACT.ActivityLineNumber = ASS.ActivityLineNumber "
			+ "JOIN VisitAssignment AS VTA "
			+ " ON ASS.Pk = VTA.AssignmentPk "
			+ "WHERE VTA.VisitId = ?1 AND ACT.ActivityLineNumber <> -1 LIMIT 1";

			var activityList = CommonAppCore.DataConnection.Query<Activity>(queryString, visitId);
			return activityList.Count > 0;
		}

		/// <summary>
		/// Looks up the visit linked to an assignment by its full three-part key, or returns null
		/// when no visit assignment matches.
		/// </summary>
		public static int? GetVisitId(IDataConnection connection, IAssignmentKey visit)
		{
			int? response = null;
			// Table names come from nameof, so they follow the VisitAssignment and Assignment type
			// names.
			string queryString = $"SELECT VTA.VisitId FROM {nameof(VisitAssignment)} AS VTA "
			+ $"JOIN {nameof(Assignment)} AS ASS ON VTA.AssignmentPk = ASS.Pk "
			+ "WHERE ASS.ServiceOrderCode = ? AND ASS.ActivityLineNumber = ? AND ASS.AssignmentLineNumber = ? LIMIT 1";

			// ActivityLineNumber is part of the match here, unlike in GetVisitByAssignment.
			var visitAssignment = CommonAppCore.DataConnection.Query<VisitAssignment>(queryString, visit.ServiceOrderCode, visit.ActivityLineNumber, visit.AssignmentLineNumber).FirstOrDefault();

			if (visitAssignment != null)
			{
				response = visitAssignment.VisitId;
			}
			return response;
		}
	}

}
