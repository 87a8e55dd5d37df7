/*
 * Changes and queries service-engineer assignments held in the local SQLite store, and exposes
 * each assignment's fields as string-keyed slots read through GetValue/SetValue on top of
 * ActivityModel. Both public status-change overloads open one sync transaction and run every
 * affected assignment through the private per-key SaveAssignmentStatus. That method reads the
 * stored Assignment and its Activity, applies a fixed ladder of business checks, sets status and
 * times from a single timestamp, saves within the shared transaction, and then re-evaluates the
 * visit. The list overload merges the per-key results into one error message and an
 * ActivityStarted event. UpdateWithNewKey swaps key parts for their translated values and has
 * SetPks rebuild the derived keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// As an IPrimaryKey an assignment gives its own Pk (the assignment's), not its activity's.
    /// </summary>
    public class AssignmentModel : ActivityModel, IAssignment, Assignment.IPrimaryKeys, IPrimaryKey
    {
        /// <summary>
        /// Backed by its own "AssignmentId" slot, separate from the "AssignmentPk" slot that Pk and
        /// AssignmentPk use.
        /// </summary>
        [Obsolete]
        public int AssignmentId
        {
            get { return GetValue<int>("AssignmentId"); }
            set { SetValue("AssignmentId", value); }
        }

        /// <summary>
        /// Pk reads and writes the same "AssignmentPk" slot as AssignmentPk, so setting either
        /// property changes what the other returns; SetPks therefore updates Pk as well.
        /// </summary>
        public string Pk
        {
            get { return GetValue<string>("AssignmentPk"); }
            set { SetValue("AssignmentPk", value); }
        }

        /// <summary>
        /// The unique key based on ServiceOrderCode, ActivityLineNumber, and AssignmentLineNumber
        /// </summary>
        public string AssignmentPk
        {
            get { return GetValue<string>("AssignmentPk"); }
            set { SetValue("AssignmentPk", value); }
        }

        /// <summary>
        /// The unique key based on ServiceOrderCode and ActivityLineNumber
        /// </summary>
        public string ActivityPk
        {
            // Derived from ServiceOrderCode and ActivityLineNumber by SetPks, so it has to be
            // rebuilt whenever either of those parts changes.
            get { return GetValue<string>("ActivityPk"); }
            set { SetValue("ActivityPk", value); }
        }

        /// <summary>
        /// The line number of the assignment. Used with ServiceOrderCode and ActivityLineNumber as the key.
        /// </summary>
        public int AssignmentLineNumber
        {
            get { return GetValue<int>("AssignmentLineNumber"); }
            set { SetValue("AssignmentLineNumber", value); }
        }

        /// <summary>
        /// The service engineer Id.
        /// </summary>
        public string ServiceEngineerId
        {
            get { return GetValue<string>("ServiceEngineerId"); }
            set { SetValue("ServiceEngineerId", value); }
        }

        /// <summary>
        /// Get a value of service engineer assignment string. (Accepted, Completed, Failed, Issued, Processed, Reject, Started, Stopped, Submitted)
        /// </summary>
        [Column("AssignmentStatus"), MaxLength(15)]
        public string AssignmentStatusString
        {
            // Shares the "AssignmentStatus" slot with the enum property below. This string form is
            // the mapped column. The enum form is marked Ignore, so SQLite-net does not map the
            // column a second time.
            get { return GetValue<string>("AssignmentStatus"); }
            set { SetValue("AssignmentStatus", value); }
        }

        /// <summary>
        /// Get or set the enum value of the service engineer assignment status.
        /// </summary>
        [Ignore]
        public Assignment.Status AssignmentStatus
        {
            get { return GetEnum<Assignment.Status>("AssignmentStatus"); }
            set { SetEnum("AssignmentStatus", value); }
        }

        /// <summary>
        /// Read and written as an UpdatableEntityState enum through the "State" slot.
        /// </summary>
        public UpdatableEntityState State
        {
            get { return GetEnum<UpdatableEntityState>("State"); }
            set { SetEnum("State", value); }
        }

        /// <summary>
        /// Looks up a label in the "AssignmentStatus" category. The activity status takes
        /// precedence over the assignment's own status: Costed is tested first, then Planned. For
        /// example, an Accepted assignment on a Planned activity shows the "planned" label.
        /// </summary>
        public string AssignmentTranslatedStatus
        {
            get
            {
                if (ActivityStatus == Activity.Status.Costed)
                    return Labels["costed", "AssignmentStatus"].LabelText;

                if (ActivityStatus == Activity.Status.Planned)
                    return Labels["planned", "AssignmentStatus"].LabelText;

                // In every other case the raw stored status string is used as the label key.
                return Labels[AssignmentStatusString, "AssignmentStatus"].LabelText;
            }
        }

        public string AssignmentText
        {
            get { return GetValue<string>("AssignmentText"); }
            set { SetValue("AssignmentText", value); }
        }

        /// <summary>
        /// The planned start time of the travel time.
        /// </summary>
        public DateTime? PlannedTravelStartTime
        {
            get { return GetValue<DateTime?>("PlannedTravelStartTime"); }
            set { SetValue("PlannedTravelStartTime", value); }
        }

        /// <summary>
        /// The planned finish time of the travel time.
        /// </summary>
        public DateTime? PlannedTravelFinishTime
        {
            get { return GetValue<DateTime?>("PlannedTravelFinishTime"); }
            set { SetValue("PlannedTravelFinishTime", value); }
        }

        /// <summary>
        /// The actual start time of the travel time.
        /// </summary>
        public DateTime? ActualTravelStartTime
        {
            get { return GetValue<DateTime?>("ActualTravelStartTime"); }
            set { SetValue("ActualTravelStartTime", value); }
        }

        /// <summary>
        /// The actual finish time of the travel time.
        /// </summary>
        public DateTime? ActualTravelFinishTime
        {
            get { return GetValue<DateTime?>("ActualTravelFinishTime"); }
            set { SetValue("ActualTravelFinishTime", value); }
        }

        /// <summary>
        /// The duration of the travel.
        /// </summary>
        public TimeSpan TravelDuration
        {
            get { return GetValue<TimeSpan>("TravelDuration"); }
            set { SetValue("TravelDuration", value); }
        }

        /// <summary>
        /// The planned start time of the work activity.
        /// </summary>
        public DateTime? AssignmentPlannedStartTime
        {
            get { return GetValue<DateTime?>("AssignmentPlannedStartTime"); }
            set { SetValue("AssignmentPlannedStartTime", value); }
        }

        /// <summary>
        /// The planned finish time of the work activity.
        /// </summary>
        public DateTime? AssignmentPlannedFinishTime
        {
            get { return GetValue<DateTime?>("AssignmentPlannedFinishTime"); }
            set { SetValue("AssignmentPlannedFinishTime", value); }
        }

        /// <summary>
        /// The planned duration of the work activity.
        /// </summary>
        public TimeSpan? AssignmentDuration
        {
            // Unlike TravelDuration this is nullable, so a missing planned duration stays null
            // rather than becoming zero.
            get { return GetValue<TimeSpan?>("AssignmentDuration"); }
            set { SetValue("AssignmentDuration", value); }
        }

        /// <summary>
        /// The actual start time of the work activity.
        /// </summary>
        public DateTime? AssignmentActualStartTime
        {
            get { return GetValue<DateTime?>("AssignmentActualStartTime"); }
            set { SetValue("AssignmentActualStartTime", value); }
        }

        /// <summary>
        /// The actual finish time of the work activity.
        /// </summary>
        public DateTime? AssignmentActualFinishTime
        {
            get { return GetValue<DateTime?>("AssignmentActualFinishTime"); }
            set { SetValue("AssignmentActualFinishTime", value); }
        }

        /// <summary>
        /// LN line number for a service engineer visit. Line number of the corresponding record in table tssVisit.
        /// </summary>
        public int LNVisitLineNumber
        {
            get { return GetValue<int>("LNVisitLineNumber"); }
            set { SetValue("LNVisitLineNumber", value); }
        }

        /// <summary>
        /// Flag used to indicate if the assignment is assigned to a service engineer.
        /// </summary>
        public bool IsServiceEngineerAssignment
        {
            get { return GetValue<bool>("IsServiceEngineerAssignment"); }
            set { SetValue("IsServiceEngineerAssignment", value); }
        }

        /// <summary>
        /// Each *DisplayTime property is a second view of the slot behind its raw counterpart.
        /// Reads go through GetDisplayDateTime and writes through SetUtcDateTime, so the raw and
        /// display properties change together.
        /// </summary>
        public DateTime? PlannedTravelStartDisplayTime
        {
            get { return GetDisplayDateTime("PlannedTravelStartTime"); }
            set { SetUtcDateTime("PlannedTravelStartTime", value); }
        }

        public DateTime? PlannedTravelFinishDisplayTime
        {
            get { return GetDisplayDateTime("PlannedTravelFinishTime"); }
            set { SetUtcDateTime("PlannedTravelFinishTime", value); }
        }

        public DateTime? AssignmentPlannedStartDisplayTime
        {
            get { return GetDisplayDateTime("AssignmentPlannedStartTime"); }
            set { SetUtcDateTime("AssignmentPlannedStartTime", value); }
        }

        public DateTime? AssignmentPlannedFinishDisplayTime
        {
            get { return GetDisplayDateTime("AssignmentPlannedFinishTime"); }
            set { SetUtcDateTime("AssignmentPlannedFinishTime", value); }
        }

        public DateTime? AssignmentActualStartDisplayTime
        {
            get { return GetDisplayDateTime("AssignmentActualStartTime"); }
            set { SetUtcDateTime("AssignmentActualStartTime", value); }
        }

        public DateTime? AssignmentActualFinishDisplayTime
        {
            get { return GetDisplayDateTime("AssignmentActualFinishTime"); }
            set { SetUtcDateTime("AssignmentActualFinishTime", value); }
        }

        /// <summary>
        /// Returns one row per assignment of the visit's engineer on the visit's service order,
        /// joined with its activity and service order. The two arguments are bound in order to the
        /// two placeholders.
        /// </summary>
        public static List<AssignmentModel> GetAssignmentsByServiceOrder(VisitModel visit)
        {
            string sql = GetSelectAndFromSql() 
                + " WHERE ASS.ServiceEngineerId = ? AND SOR.ServiceOrderCode = ?";
            return CommonAppCore.DataConnection.Query<AssignmentModel>(sql, visit.ServiceEngineerId, visit.ServiceOrderCode);
        }

        /// <summary>
        /// The inner joins drop any assignment whose activity or service order row is missing. The
        /// left joins keep rows that have no business partner or serialized item, whose columns are
        /// then null. The effective location is the first non-empty value among the activity,
        /// service order, serialized item and partner address codes. The CASE expressions turn
        /// empty strings into NULL so that COALESCE skips them. Example: an activity code of '' and
        /// a service order code 'A1' give 'A1'.
        /// </summary>
        private static string GetSelectAndFromSql()
        {
            return
                "SELECT"
                + "  ASS.Pk AS AssignmentPk,"
                + "  ASS.AssignmentLineNumber AS AssignmentLineNumber,"
                + "  ASS.ServiceEngineerId AS ServiceEngineerId,"
                + "  ASS.AssignmentStatus,"
                + "  ASS.PlannedTravelStartTime AS PlannedTravelStartTime,"
                + "  ASS.PlannedTravelFinishTime AS PlannedTravelFinishTime,"
                + "  ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime,"
                + "  ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime,"
                + "  ASS.AssignmentText AS AssignmentText,"
                + "  ASS.TravelDuration AS TravelDuration,"
                + "  ACT.Pk AS ActivityPk,"
                + "  ACT.ActivityLineNumber AS ActivityLineNumber,"
                + "  ACT.ActivityLocationAddressCode AS ActivityLocationAddressCode,"
                + "  COALESCE("
                + "     CASE WHEN COALESCE(ACT.ActivityLocationAddressCode,'') <> '' THEN ACT.ActivityLocationAddressCode ELSE NULL END,"
                + "     CASE WHEN COALESCE(SOR.ServiceOrderLocationAddressCode, '') <> '' THEN SOR.ServiceOrderLocationAddressCode ELSE NULL END,"
                + "     CASE WHEN COALESCE(SIM.LocationAddressCode, '') <> '' THEN SIM.LocationAddressCode ELSE NULL END,"
                + "     CASE WHEN COALESCE(BPR.AddressCode, '') <> '' THEN BPR.AddressCode ELSE NULL END"
                + "  ) AS EffectiveActivityLocationAddressCode,"
                + "  SOR.ServiceOrderCode AS ServiceOrderCode,"
                + "  SOR.SoldToBusinessPartner AS SoldToBusinessPartner,"
                + "  SOR.ReferenceA As ReferenceA,"
                + "  SOR.ServiceOrderLocationAddressCode AS ServiceOrderLocationAddressCode,"
                + "  BPR.Name AS SoldToBusinessPartnerName"
                + " FROM ServiceOrder AS SOR"
                + " JOIN Activity AS ACT ON ACT.ServiceOrderCode = SOR.ServiceOrderCode"
                + " JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode"
                + "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber"
                + " LEFT JOIN BusinessPartner AS BPR ON BPR.BusinessPartnerCode = SOR.SoldToBusinessPartner"
                + " LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item"
                + "      AND SIM.SerialNumber = SOR.SerialNumber";
        }

        /// <summary>
        /// Sets the status of every assignment of the current engineer on the given visit, all
        /// within one transaction. The per-assignment results are not inspected and no message is
        /// published, so a caller only gets true back from a normal return. With no matching rows
        /// the transaction is still created and nothing is saved.
        /// </summary>
        public static bool SaveAssignmentStatus(int visitId, Assignment.Status assignmentStatus, string rejectReasonCode = null, string assignmentText = null)
        {
            // The alias AssignmentPk AS Pk fills Assignment.Pk, which is the only value the loop
            // reads.
            string sql = "SELECT AssignmentPk AS Pk FROM VisitAssignment WHERE VisitId = ? "
                + "  AND ServiceEngineerId = ?";

            var dataconnection = CommonAppCore.DataConnection;
            List<Assignment> assignments = dataconnection
                .Query<Assignment>(sql, visitId, AppCore.CompanyPreferences.ServiceEngineerId);

            // Created once before the loop, so every save below carries the same transaction id.
            var transactionId = SyncTransaction.CreateNewTransaction(CommonAppCore.DataConnection);
            foreach (Assignment assignment in assignments)
            {
                SaveAssignmentStatus(assignment.Pk, assignmentStatus, transactionId, rejectReasonCode, assignmentText: assignmentText);
            }
            return true;
        }

        /// <summary>
        /// Inner joins to VisitAssignment, Visit and Activity mean an assignment that is not linked
        /// to a visit yields null. If several rows match, only the first is returned. The
        /// assignment's key is selected last, as the activity's Pk column comes later than its own.
        /// </summary>
        public static AssignmentModel GetAssignmentModel(IDataConnection dataConnection, IAssignmentKey assignment)
        {
            // The numbered parameters ?1, ?2 and ?3 are bound to ServiceOrderCode,
            // ActivityLineNumber and AssignmentLineNumber in that order. The VisitActivityStates
            // alias carries the visit's ActivityStates column into the model under its own name.
            var assignmentModelSql = "SELECT * , VST.ActivityStates AS VisitActivityStates, ACT.ActivityStatus, ASS.Pk AS AssignmentPk" + " FROM Assignment AS ASS" + " JOIN VisitAssignment as VTA ON ASS.Pk = VTA.AssignmentPk" + " JOIN Visit AS VST ON VTA.VisitId = VST.Id" + " JOIN Activity AS ACT ON ACT.ServiceOrderCode = ASS.ServiceOrderCode" + " AND ACT.ActivityLineNumber = ASS.ActivityLineNumber" + " WHERE ASS.ServiceOrderCode = ?1" + " AND ASS.ActivityLineNumber = ?2" + " AND ASS.AssignmentLineNumber = ?3";
            return dataConnection.Query<AssignmentModel>(assignmentModelSql, assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber).FirstOrDefault();
        }

        /// <summary>
        /// Applies one status to each given key within a single transaction and keeps every key's
        /// result. It then publishes one error message for all failures and, for Started, one
        /// ActivityStarted event. A failure on one key does not stop the remaining keys from being
        /// processed.
        /// </summary>
        public static void SaveAssignmentStatus(List<string> assignmentPks, Assignment.Status assignmentStatus, string rejectReasonCode = null, string AssignmentText = null)
        {
            var transactionId = SyncTransaction.CreateNewTransaction(CommonAppCore.DataConnection);
            var saveResults = new List<SaveAssignmentStateResult>();
            foreach (string assignmentPk in assignmentPks)
            {
                SaveAssignmentStateResult result = SaveAssignmentStatus(assignmentPk, assignmentStatus, transactionId, rejectReasonCode, AssignmentText);
                saveResults.Add(result);
            }
            // Only results flagged InError take part in the message. No-op results, such as
            // re-completing a completed assignment, carry no error.
            var inError = saveResults.Where(x => x.InError).ToList();
            if (inError.Count > 0)
            {
                var messages = new List<string>();
                var errorMessages = new StringBuilder();
                foreach (var message in inError)
                {
                    // Repeated messages are written once and separated by a blank line. Example:
                    // three failures with messages X, X and Y produce "X", a blank line, then "Y".
                    if (!messages.Contains(message.ErrorMessage))
                    {
                        if (errorMessages.Length > 0)
                        {
                            errorMessages.AppendLine().AppendLine();
                        }
                        messages.Add(message.ErrorMessage);
                        errorMessages.Append(message.ErrorMessage);
                    }
                }
                // The test is on the total number of keys, not on the number of failures. A single
                // key gets the plain "not processed" message. Several keys get a text formatted
                // with the success count and the total: with three keys and one failure the
                // arguments are 2 and 3, and the merged errors are passed as extra detail.
                if (saveResults.Count == 1)
                {
                    CommonAppCore.EventBus.PublishAsync(new ShowMessage(nameof(AssignmentModel), errorMessages.ToString(),
                        CommonAppCore.MessageDictionary["AssignmentStatusUpdateNotProcessed"], type: ShowMessage.Type.Error));
                }
                else
                {
                    CommonAppCore.EventBus.PublishAsync(new ShowMessage(nameof(AssignmentModel), CommonAppCore.MessageDictionary["AssignmentStatusUpdateNotCompletelyProcessedExt", saveResults.Where(x => !x.InError).Count(), saveResults.Count],
                        CommonAppCore.MessageDictionary["AssignmentStatusUpdateNotCompletelyProcessed"], errorMessages.ToString(), type: ShowMessage.Type.Error));
                }
            }
            // One event is published for the whole batch, and only when at least one key saved
            // without error. An empty list publishes nothing.
            if (assignmentStatus == Assignment.Status.Started)
            {
                if (saveResults.Any(x => !x.InError))
                {
                    CommonAppCore.EventBus.PublishAsync(new ActivityStarted(nameof(AssignmentModel) + ".SaveAssignmentStatus", AppCore.SelectedVisit));
                }
            }
        }

        /// <summary>
        /// The WriteResult is newly constructed and is not filled from the delete call.
        /// </summary>
        public static WriteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
        {
            var results = new WriteResult();
            Assignment.Delete(connection, objectKey);
            return results;
        }

        /// <summary>
        /// Matches each translation to a key part by entity type name and asks it for the remote
        /// value of the current local value. On a match that part is replaced and both derived keys
        /// are rebuilt. Example: an Activity translation that maps the current ActivityLineNumber
        /// to 20 sets ActivityLineNumber to 20 and rebuilds ActivityPk and AssignmentPk from
        /// ServiceOrderCode, 20 and AssignmentLineNumber. Translations for other entity types are
        /// ignored.
        /// </summary>
        public void UpdateWithNewKey(List<AutoLogicalKeyTranslation> autoLogicalKeyTranslations)
        {
            // A null or empty list leaves every key unchanged.
            if (autoLogicalKeyTranslations == null || autoLogicalKeyTranslations.Count == 0)
            {
                return;
            }

            foreach (AutoLogicalKeyTranslation translation in autoLogicalKeyTranslations)
            {
                if (translation.EntityType == typeof(ServiceOrder).Name)
                {
                    string serviceOrderCode;
                    if (translation.TryGetStringRemoteKey(ServiceOrderCode, out serviceOrderCode))
                    {
                        ServiceOrderCode = serviceOrderCode;
                        SetPks();
                    }
                }
                else if (translation.EntityType == typeof(Activity).Name)
                {
                    int activityLineNumber;
                    if (translation.TryGetIntegerRemoteKey(ActivityLineNumber, out activityLineNumber))
                    {
                        ActivityLineNumber = activityLineNumber;
                        SetPks();
                    }
                }
                else
                {
                    int assignmentLineNumber;
                    // The Assignment type check and the lookup are combined, so only a matching
                    // Assignment translation changes AssignmentLineNumber.
                    if (translation.EntityType == typeof(Assignment).Name && translation.TryGetIntegerRemoteKey(AssignmentLineNumber, out assignmentLineNumber))
                    {
                        AssignmentLineNumber = assignmentLineNumber;
                        SetPks();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds ActivityPk and AssignmentPk, and through the shared slot also Pk, from the
        /// current key parts. It must follow any change to ServiceOrderCode, ActivityLineNumber or
        /// AssignmentLineNumber, or the keys keep the old values.
        /// </summary>
        private void SetPks()
        {
            ActivityPk = Activity.GetActivityPk(ServiceOrderCode, ActivityLineNumber);
            AssignmentPk = Assignment.GetAssignmentPk(ServiceOrderCode, ActivityLineNumber, AssignmentLineNumber);
        }

        /// <summary>
        /// Reads the stored Assignment entity by key, together with its Activity. It runs the
        /// checks in a fixed order, and the first failing check returns its message without saving
        /// anything. Past the checks it sets status and times, saves within the caller's
        /// transaction, refreshes GPS data for Started, Stopped and Completed, and re-evaluates the
        /// visit. A result with no error means either saved or deliberately left unchanged.
        /// </summary>
        static SaveAssignmentStateResult SaveAssignmentStatus(string pk, Assignment.Status assignmentStatus, int transactionId, string rejectReasonCode = null, string assignmentText = null)
        {
            var assignment = CommonAppCore.DataConnection.Read<Assignment>(pk);
            var activity = Activity.GetActivity(CommonAppCore.DataConnection, assignment.ServiceOrderCode, assignment.ActivityLineNumber);
            var result = new SaveAssignmentStateResult();

            // When completion is not allowed but the assignment is already Completed, the request
            // is treated as a no-op: no error and no save. Otherwise the message names the service
            // order and the activity description.
            if (assignmentStatus == Assignment.Status.Completed && !AssignmentBusinessRules.CanAssignmentBeCompleted(activity.ActivityStatus, assignment.AssignmentStatus, assignment.ActualStartTime, assignment.ActualFinishTime))
            {
                if (assignment.AssignmentStatus == Assignment.Status.Completed)
                {
                    return result;
                }
                result.ErrorMessage = CommonAppCore.MessageDictionary["AssignmentMustBeStartedAndStopped", assignment.ServiceOrderCode, activity.Description];
                result.InError = true;
                return result;
            }
            
            // Because && binds tighter than ||, this reads as (Accepted and not acceptable) or
            // (Rejected and not declinable). Asking for the status the assignment already has
            // returns a silent no-op, so a repeated accept or reject is not reported as an error.
            if (assignmentStatus == Assignment.Status.Accepted && !AssignmentBusinessRules.CanAssignmentBeAccepted(assignment.AssignmentStatus, activity.ActivityStatus) ||
                assignmentStatus == Assignment.Status.Rejected && !AssignmentBusinessRules.CanAssignmentBeDeclined(assignment.AssignmentStatus, activity.ActivityStatus))
            {
                if (assignmentStatus == assignment.AssignmentStatus)
                {
                    return result;
                }
                result.ErrorMessage = CommonAppCore.MessageDictionary["AssignmentStatusUpdateNotProcessedExt"];
                result.InError = true;
                return result;
            }

            // The problem code is required either by company preference or by the activity's
            // service type. It counts as present when the activity's ActualProblemCode is
            // non-empty. Problem, solution, hours and inspection checks run in that order, and
            // only the first failure is reported.
            if (assignmentStatus == Assignment.Status.Completed)
            {
                if (AppCore.CompanyPreferences.IsProblemCodeRequired || ProblemAndSolutionRequired(assignment))
                {
                    if (!HasProblemCode(assignment))
                    {
                        result.ErrorMessage = CommonAppCore.MessageDictionary["ProblemCodeRequiredInDiagnosis", assignment.ServiceOrderCode, activity.Description];
                        result.InError = true;
                        return result;
                    }
                }
            }

            // Same rule as above, checked against ActualSolutionCode.
            if (assignmentStatus == Assignment.Status.Completed)
            {
                if (AppCore.CompanyPreferences.IsSolutionCodeRequired || ProblemAndSolutionRequired(assignment))
                {
                    if (!HasSolutionCode(assignment))
                    {
                        result.ErrorMessage = CommonAppCore.MessageDictionary["SolutionCodeRequiredInDiagnosis", assignment.ServiceOrderCode, activity.Description];
                        result.InError = true;
                        return result;
                    }
                }
            }

            // Checked only when the company preference requires hours. HasHoursBooked defines
            // which hour lines count.
            if (assignmentStatus == Assignment.Status.Completed && AppCore.CompanyPreferences.AreHoursRequired && !HasHoursBooked(assignment))
            {
                result.ErrorMessage = CommonAppCore.MessageDictionary["HoursAccountingRequired", assignment.ServiceOrderCode, activity.Description];
                result.InError = true;
                return result;
            }

            // Open inspections block completion only when the setting is Block; any other setting
            // lets completion continue past this check.
            if (assignmentStatus == Assignment.Status.Completed 
                && AppCore.ProfileEnvironmentSettings.InspectionCompletionCheck == WarningSetting.Block
                && ActivityBusinessRules.UncompletedInspectionsExists(CommonAppCore.DataConnection, assignment.ServiceOrderCode, assignment.ActivityLineNumber))
            {
                result.ErrorMessage = CommonAppCore.MessageDictionary["InspectionCompletionRequired", assignment.ServiceOrderCode, activity.Description];
                result.InError = true;
                return result;
            }

            var changedTime = DateTimeUtils.GetUtcNow(); // used to set more than one time value to same time in this transaction

            // The status is only set in memory here; nothing is persisted until Save further down,
            // so the time fields set below go out in the same write.
            assignment.AssignmentStatus = assignmentStatus;

            if (assignmentStatus == Assignment.Status.Accepted)
            {
                assignment.AcceptTime = changedTime;
            }
            // RejectReasonCode is overwritten even with null. A non-empty reject text is cleaned
            // of invalid XML characters, prefixed with the "RejectText" label and a colon, and
            // appended on a new line to existing text, or used alone when the existing text is
            // blank. Example: existing "Check pump" plus input "No parts" gives "Check pump", a
            // new line, then the label followed by ": No parts".
            if (assignmentStatus == Assignment.Status.Rejected)
            {
                assignment.RejectTime = changedTime;
                assignment.RejectReasonCode = rejectReasonCode;
                if (!string.IsNullOrEmpty(assignmentText))
                {
                    assignmentText = XmlCleaning.RemoveInvalidXmlChars(assignmentText);
                    var rejectText = CommonAppCore.LabelDictionary["RejectText"].LabelText + ": " + assignmentText;
                    if (string.IsNullOrWhiteSpace(assignment.AssignmentText))
                    {
                        assignment.AssignmentText = rejectText;
                    }
                    else
                    {
                        assignment.AssignmentText = assignment.AssignmentText
                            + Environment.NewLine
                            + rejectText;
                    }
                }
            }
            // An existing actual start is kept, so restarting does not move it. A missing start
            // becomes the current time or the planned start, depending on the profile setting. The
            // finish is cleared so that a later stop computes a fresh one.
            if (assignmentStatus == Assignment.Status.Started)
            {
                if (assignment.ActualStartTime == null)
                {
                    if (AppCore.ProfileEnvironmentSettings.DefaultAssignmentActualTimes == DefaultAssignmentActualTimesOption.Current)
                    {
                        assignment.ActualStartTime = changedTime;
                    }
                    else
                    {
                        assignment.ActualStartTime = assignment.AssignmentPlannedStartTime;
                    }
                }
                assignment.ActualFinishTime = null;
            }
            // Runs for Stopped, and for Completed only when the named feature is active. A finish
            // that is already set is kept. With the Current option the finish is now, unless the
            // start is not before now; in that case it is start plus planned duration. Example:
            // start 10:00, planned 09:00 to 10:30, now 09:45 gives 11:30. If either planned time
            // is null, the nullable arithmetic yields null and the finish stays null.
            if (assignmentStatus == Assignment.Status.Stopped || (assignmentStatus == Assignment.Status.Completed && FeatureActive.Instance.IsActive("ChangeStatusOfAllActivitiesByOneAction")))
            {
                CommonAppCore.EntityExecutionFactory.ProcessSubmitMethods(null, assignment);
                if (assignment.ActualFinishTime == null)
                {
                    if (AppCore.ProfileEnvironmentSettings.DefaultAssignmentActualTimes == DefaultAssignmentActualTimesOption.Current)
                    {
                        if (assignment.ActualStartTime == null || assignment.ActualStartTime < changedTime)
                        {
                            assignment.ActualFinishTime = changedTime;
                        }
                        else
                        {
                            assignment.ActualFinishTime = assignment.ActualStartTime + (assignment.AssignmentPlannedFinishTime - assignment.AssignmentPlannedStartTime);
                        }
                    }
                    else
                    {
                        // With the other option the finish is the planned finish, unless the start
                        // is on or after it; then it is start plus planned duration. Example:
                        // planned 09:00 to 10:00 and start 10:15 give 11:15.
                        if (assignment.ActualStartTime == null || assignment.ActualStartTime < assignment.AssignmentPlannedFinishTime)
                        {
                            assignment.ActualFinishTime = assignment.AssignmentPlannedFinishTime;
                        }
                        else
                        {
                            assignment.ActualFinishTime = assignment.ActualStartTime + (assignment.AssignmentPlannedFinishTime - assignment.AssignmentPlannedStartTime);
                        }
                    }
                }
            }
            // The completion time and the warehouse material lines are updated before the save,
            // against the same in-memory assignment.
            if (assignmentStatus == Assignment.Status.Completed)
            {
                assignment.CompletionTime = changedTime;
                MaterialCost.UpdateWarehouseMaterialLines(CommonAppCore.DataConnection, assignment);
            }
            assignment.Save(CommonAppCore.DataConnection, transactionId);
            // By this point assignment.AssignmentStatus equals the requested status, so this tests
            // the new status.
            if (assignment.AssignmentStatus == Assignment.Status.Started || assignment.AssignmentStatus == Assignment.Status.Stopped || assignment.AssignmentStatus == Assignment.Status.Completed)
            {
                EmployeeGpsDataModel.UpSyncGPSInformation(CommonAppCore.DataConnection);
            }
            // Runs after every successful save, so with several keys the visit is re-evaluated
            // once per assignment.
            Visit.UpdateReEvaluatedVisit(assignment, AppCore.CompanyPreferences.ServiceEngineerId);

            return result;
        }

        /// <summary>
        /// True only when the activity's service type row exists and its flag is true. A missing
        /// service type gives false through ?. and == true.
        /// </summary>
        static bool ProblemAndSolutionRequired(Assignment assignment)
        {
            return ReadServiceType(ReadActivity(assignment.ServiceOrderCode, assignment.ActivityLineNumber).ServiceTypeCode)?.ProblemAndSolutionRequired == true;
        }

        /// <summary>
        /// Present means a non-null, non-empty ActualProblemCode on a fresh read of the activity.
        /// </summary>
        static bool HasProblemCode(Assignment assignment)
        {
            return !String.IsNullOrEmpty(ReadActivity(assignment.ServiceOrderCode, assignment.ActivityLineNumber).ActualProblemCode);
        }

        static bool HasSolutionCode(Assignment assignment)
        {
            return !String.IsNullOrEmpty(ReadActivity(assignment.ServiceOrderCode, assignment.ActivityLineNumber).ActualSolutionCode);
        }

        /// <summary>
        /// True when at least one labour ('labo') line exists for this activity and the current
        /// engineer that is either checked or has a line number below
        /// CommonAppCore.LOCAL_KEY_OFFSET. Only the existence of such a line matters; the selected
        /// columns are not used.
        /// </summary>
        static bool HasHoursBooked(Assignment assignment)
        {
            var sql = "SELECT ServiceOrderCode, ActivityLineNumber, ServiceEngineerId FROM HoursAccounting WHERE ServiceOrderCode = ?1 AND ActivityLineNumber = ?2 AND ServiceEngineerId = ?3 AND CostType = 'labo' AND (IsChecked = 1 OR HoursAccountingLineNumber < ?4 )";
            var hours = CommonAppCore.DataConnection.Query<HoursAccounting>(sql, assignment.ServiceOrderCode, assignment.ActivityLineNumber, AppCore.CompanyPreferences.ServiceEngineerId, CommonAppCore.LOCAL_KEY_OFFSET).FirstOrDefault();
            return hours != null;
        }

        /// <summary>
        /// Selects only a few columns, so every other Activity property on the result keeps its
        /// default and must not be relied on. Returns null when no row matches.
        /// </summary>
        static Activity ReadActivity(string serviceOrderCode, int activityLineNumber)
        {
            var sql = "SELECT ServiceOrderCode, ActivityLineNumber, ActualProblemCode, ActualSolutionCode, ServiceTypeCode FROM Activity WHERE ServiceOrderCode = ? AND ActivityLineNumber = ?";
            return CommonAppCore.DataConnection.Query<Activity>(sql, serviceOrderCode, activityLineNumber).FirstOrDefault();
        }

        /// <summary>
        /// Returns null when the code has no ServiceType row; only the code and
        /// ProblemAndSolutionRequired are filled.
        /// </summary>
        static ServiceType ReadServiceType(string serviceTypeCode)
        {
            var sql = "SELECT ServiceTypeCode, ProblemAndSolutionRequired FROM ServiceType WHERE ServiceTypeCode = ?";
            return CommonAppCore.DataConnection.Query<ServiceType>(sql, serviceTypeCode).FirstOrDefault();
        }

        /// <summary>
        /// A new instance has InError false and ErrorMessage null, so the default result means
        /// success or a deliberate no-op.
        /// </summary>
        class SaveAssignmentStateResult
        {
            public bool InError { get; set; }

            public string ErrorMessage { get; set; }
        }
    }
}
