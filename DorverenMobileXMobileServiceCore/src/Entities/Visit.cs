/*
 * Builds and maintains the stored Visit table, in which each visit groups assignments, together
 * with its VisitAssignment link rows. RebuildData runs two assignment queries: one for assignments
 * tied to LN visits whose status is null or finalized, and one for the rest. It passes each set
 * through VisitBusinessRules.ComposeVisits in GetVisits and turns the result into Visit and
 * VisitAssignment entities. These are either written after both tables are emptied, or merged with
 * the stored rows so that unchanged visits keep their Ids. Afterwards, UpdateVisitStatus and
 * UpdateReEvaluatedVisit recompute one visit's status and move flag from its linked assignments
 * and persist them through WriteVisitStatus.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Every property reads and writes a named value through the base Entity's GetValue and
    /// SetValue (or SetNewValue), keyed by the property name string.
    /// </summary>
    public class Visit : Entity
    {
        private static readonly object _enitityLock = new object();

        public Visit()
        {
        }

        /// <summary>
        /// The Id comes from SQLite autoincrement, and RebuildData reads Id.Value right after Write
        /// to fill the VisitId of the visit's assignment rows.
        /// </summary>
        [SQLite.PrimaryKey]
        [SQLite.AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>("Id"); }
            set { SetValue("Id", value); }
        }


        /// <summary>
        /// Copied from the composed visit's AssignmentPlannedStartTime, and the finish time below
        /// from AssignmentPlannedFinishTime, and both take part in the equality check in
        /// RebuildData.
        /// </summary>
        public DateTime? VisitPlannedStartTime
        {
            get { return GetValue<DateTime?>("VisitPlannedStartTime"); }
            set { SetValue("VisitPlannedStartTime", value); }
        }
        public DateTime? VisitPlannedFinishTime
        {
            get { return GetValue<DateTime?>("VisitPlannedFinishTime"); }
            set { SetValue("VisitPlannedFinishTime", value); }
        }
        public DateTime? EarliestStartTime
        {
            get { return GetValue<DateTime?>("EarliestStartTime"); }
            set { SetValue("EarliestStartTime", value); }
        }
        public DateTime? LatestFinishTime
        {
            get { return GetValue<DateTime?>("LatestFinishTime"); }
            set { SetValue("LatestFinishTime", value); }
        }
        /// <summary>
        /// VisitStatus is not a column, so its setter also copies ActivityStates, which is the
        /// persisted part of the status and the part compared in RebuildData.
        /// </summary>
        [SQLite.Ignore]
        public VisitStatusResult VisitStatus
        {
            get { return GetValue<VisitStatusResult>("VisitStatus"); }
            set {
                SetValue("VisitStatus", value);
                ActivityStates = value.ActivityStates;
            }
        }
        public AssignedActivityStates ActivityStates
        {
            get { return GetValue<AssignedActivityStates>("ActivityStates"); }
            set { SetValue("ActivityStates", value); }
        }
        /// <summary>
        /// Set first from the composed visit and later replaced by WriteVisitStatus with the result
        /// of DetermineMoveAllowed.
        /// </summary>
        public bool MoveAllowed
        {
            get { return GetValue<bool>("MoveAllowed"); }
            set { SetValue("MoveAllowed", value); }
        }
        public int VisitPriorityValue
        {
            get { return GetValue<int>("VisitPriorityValue"); }
            set { SetValue("VisitPriorityValue", value); }
        }
        public bool Appointment
        {
            get { return GetValue<bool>("Appointment"); }
            set { SetNewValue(value, "Appointment"); }
        }
        public bool IsRental
        {
            get {return GetValue<bool>("IsRental"); }
            set {SetNewValue(value, "IsRental"); }
        }

        /// <summary>
        /// Loads one stored visit by primary key through the given connection; WriteVisitStatus
        /// uses the same connection.Read path.
        /// </summary>
        public static Visit Read(IDataConnection connection, int id)
        {
            return connection.Read<Visit>(id);
        }

        /// <summary>
        /// Persists through the given connection and returns the result of WriteObject; RebuildData
        /// and WriteVisitStatus both store visits this way.
        /// </summary>
        public int Write(IDataConnection connection)
        {
            return connection.WriteObject(this);
        }

        /// <summary>
        /// The actual records are collected before the planned ones, so in both branches they are
        /// written first; serviceEngineerId filters only the planned query's marker and the
        /// composition, while source is passed unchanged to the rebuild event.
        /// </summary>
        public static void RebuildData(IDataConnection dataconnection, string serviceEngineerId, bool inTransaction, string source = null)
        {
            var visitRecords = new List<VisitAndAssignmentRecord>();

            // Get visit records based on actual assignments
            visitRecords.AddRange(GetVisits(GetAssignmentListItemsActual(), serviceEngineerId, false));

            // Get visit records based on planned assignments
            visitRecords.AddRange(GetVisits(GetAssignmentListItemsPlanned(serviceEngineerId), serviceEngineerId, true));

            /*
             * Update visit records:
             * - Delete existing Visit records that are not included in the new visit records
             * - Write the new Visit records to the database. If a record with identical Assignments and identical values exists,
             * then keep the existing record, otherwise add a new record
             */
            if (inTransaction)
            {
                // The delete and full rewrite run inside RunInTransaction, so they are applied as
                // one unit.
                CommonAppCore.DataConnection.RunInTransaction(() =>
                {
                    // Both tables are emptied first, so in this branch every visit gets a new Id
                    // and no stored Id survives.
                    new DataCommand(dataconnection, "DELETE FROM Visit").ExecuteNonQuery();
                    new DataCommand(dataconnection, "DELETE FROM VisitAssignment").ExecuteNonQuery();
                    foreach (var visitRecord in visitRecords)
                    {
                        // The visit is written before its assignments so that its Id exists when
                        // each VisitId is set below.
                        visitRecord.Visit.Write(CommonAppCore.DataConnection);
                        foreach (var visitAssignment in visitRecord.VisitAssignments)
                        {
                            visitAssignment.VisitId = visitRecord.Visit.Id.Value;
                            visitAssignment.Write(CommonAppCore.DataConnection);
                        }
                    }
                });
            }
            else
            {
                // All stored visits and links are loaded and grouped by VisitId into records, and
                // each record starts out marked for deletion until a new record matches it.
                List<Visit> storedVisits = CommonAppCore.DataConnection.Query<Visit>("SELECT * FROM Visit");
                List<VisitAssignment> storedVisitAssignments = CommonAppCore.DataConnection.Query<VisitAssignment>("SELECT * FROM VisitAssignment");
                var visitsToDelete = new List<VisitAndAssignmentRecord>();
                foreach (var storedVisit in storedVisits)
                {
                    var visitAssignments = storedVisitAssignments.Where(x => x.VisitId == storedVisit.Id).ToList();
                    visitsToDelete.Add(new VisitAndAssignmentRecord(storedVisit, visitAssignments));
                }
                foreach (var visitRecord in visitRecords)
                {
                    // A stored record is a candidate when it has the same number of assignments
                    // and each of its AssignmentPks appears among the new ones, regardless of
                    // order; new {A,B} matches stored {B,A} but not {A} or {A,B,C}.
                    bool compareVisitsCommon(VisitAndAssignmentRecord storedRecord)
                    {
                        return visitRecord.VisitAssignments.Count == storedRecord.VisitAssignments.Count &&
                            !storedRecord.VisitAssignments.Any(storedAssignment => !visitRecord.VisitAssignments.Any(a => a.AssignmentPk == storedAssignment.AssignmentPk));
                    }

                    bool delete;
                    // Only the first candidate is examined; if its fields differ, no other
                    // candidate is tried and the new record is written.
                    VisitAndAssignmentRecord storedVisitRecord = visitsToDelete.Where(compareVisitsCommon).FirstOrDefault();
                    // Every persisted visit field must be equal for the stored row to be reused;
                    // any difference writes a new row and leaves the stored one to be deleted
                    // below.
                    if (storedVisitRecord != null &&
                        storedVisitRecord.Visit.VisitPlannedStartTime == visitRecord.Visit.VisitPlannedStartTime &&
                        storedVisitRecord.Visit.VisitPlannedFinishTime == visitRecord.Visit.VisitPlannedFinishTime &&
                        storedVisitRecord.Visit.ActivityStates == visitRecord.Visit.ActivityStates &&
                        storedVisitRecord.Visit.MoveAllowed == visitRecord.Visit.MoveAllowed &&
                        storedVisitRecord.Visit.EarliestStartTime == visitRecord.Visit.EarliestStartTime &&
                        storedVisitRecord.Visit.LatestFinishTime == visitRecord.Visit.LatestFinishTime &&
                        storedVisitRecord.Visit.VisitPriorityValue == visitRecord.Visit.VisitPriorityValue &&
                        storedVisitRecord.Visit.Appointment == visitRecord.Visit.Appointment &&
                        storedVisitRecord.Visit.IsRental == visitRecord.Visit.IsRental)
                    {
                        delete = false;
                        // Each link must also match in line number and engineer; for example,
                        // stored A=1,B=2 against new B=1,A=2 sets delete, so a new visit is
                        // written and the old one removed.
                        foreach (var visitAssignmentRecord in visitRecord.VisitAssignments)
                        {
                            var visitAssignment = (storedVisitRecord.VisitAssignments.Where(sta => sta.AssignmentPk == visitAssignmentRecord.AssignmentPk)).FirstOrDefault();
                            if (visitAssignment.VisitAssignmentLineNumber != visitAssignmentRecord.VisitAssignmentLineNumber ||
                                visitAssignment.AssignmentPk != visitAssignmentRecord.AssignmentPk ||
                                visitAssignment.ServiceEngineerId != visitAssignmentRecord.ServiceEngineerId)
                            {
                                delete = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        delete = true;
                    }
                    // Removing the matched record keeps its rows and Id in the table, and also
                    // stops a later new record from matching the same stored one.
                    if (!delete)
                    {
                        visitsToDelete.Remove(storedVisitRecord);
                    }
                    else
                    {
                        // The new visit and its links are inserted, and any stored counterpart
                        // stays in visitsToDelete.
                        visitRecord.Visit.Write(CommonAppCore.DataConnection);
                        foreach (var visitAssignment in visitRecord.VisitAssignments)
                        {
                            visitAssignment.VisitId = visitRecord.Visit.Id.Value;
                            visitAssignment.Write(CommonAppCore.DataConnection);
                        }
                    }
                }
                // Whatever stored records were never matched are deleted by Id, links first and
                // then the visit.
                foreach (var visitToDelete in visitsToDelete)
                {
                    foreach (var visitAssignmentToDelete in visitToDelete.VisitAssignments)
                    {
                        string sql = "DELETE FROM VisitAssignment WHERE Id = @id";
                        DataCommand cmd = new DataCommand(CommonAppCore.DataConnection, sql);
                        cmd.Bind("@id", visitAssignmentToDelete.Id);
                        cmd.ExecuteNonQuery();
                    }
                    string sql2 = "DELETE FROM Visit WHERE Id = @id";
                    DataCommand cmd2 = new DataCommand(CommonAppCore.DataConnection, sql2);
                    cmd2.Bind("@id", visitToDelete.Visit.Id);
                    cmd2.ExecuteNonQuery();
                }
            }
            // The event is published after either branch, with an empty Visit instance and the
            // caller's source.
            CommonAppCore.EventBus.Publish(new App.VirtualTablesRebuild(new Visit(), source));
        }

        /// <summary>
        /// Pairs a visit with its link rows, both for freshly composed records and for records
        /// rebuilt from stored rows.
        /// </summary>
        public class VisitAndAssignmentRecord
        {
            public Visit Visit;
            public List<VisitAssignment> VisitAssignments;

            public VisitAndAssignmentRecord(Visit visit, List<VisitAssignment> visitAssignments)
            {
                Visit = visit;
                VisitAssignments = visitAssignments;
            }
        }

        /// <summary>
        /// ComposeVisits groups the assignments into visit models, and each model becomes one
        /// unsaved Visit plus VisitAssignment entities whose VisitId is filled in only when
        /// RebuildData writes them.
        /// </summary>
        private static List<VisitAndAssignmentRecord> GetVisits(List<Dorveren.MobileX.MobileService.Core.Models.AssignmentModel> assignments, string serviceEngineerId, bool isPlanned)
        {
            var visitRecords = new List<VisitAndAssignmentRecord>();
            var visits = MobileService.Core.BusinessRules.VisitBusinessRules.ComposeVisits<Dorveren.MobileX.MobileService.Core.Models.VisitModel<Dorveren.MobileX.MobileService.Core.Models.AssignmentModel>, Dorveren.MobileX.MobileService.Core.Models.AssignmentModel>(assignments, serviceEngineerId, isPlanned);
            
            foreach (var visit in visits)
            {
                var entityVisit = Model.New<Visit>();
                entityVisit.VisitPlannedStartTime = visit.AssignmentPlannedStartTime;
                entityVisit.VisitPlannedFinishTime = visit.AssignmentPlannedFinishTime;
                if (isPlanned)
                {
                    // Planned visits take the status computed by the business rules, and its
                    // ActivityStates is copied through the VisitStatus setter.
                    entityVisit.VisitStatus = visit.VisitStatusResult;
                }
                else
                {
                    // Actual visits come from LN visits whose status is null or finalized (see
                    // GetAssignmentListItemsActual), so their status is fixed to Finalized instead
                    // of the composed result.
                    entityVisit.VisitStatus = new VisitStatusResult(AssignedActivityStates.Finalized);
                }
                entityVisit.MoveAllowed = visit.MoveAllowed;
                entityVisit.EarliestStartTime = visit.EarliestStartTime;
                entityVisit.LatestFinishTime = visit.LatestFinishTime;
                entityVisit.VisitPriorityValue = visit.VisitPriorityValue;
                entityVisit.Appointment = visit.Appointment;
                entityVisit.IsRental = visit.IsRental;

                var entityVisitAssignments = new List<VisitAssignment>();
                // Line numbers restart at 1 for each visit and follow the order of the model's
                // Assignments, which RebuildData compares link by link.
                int visitAssignmentLineNumber = 1;
                foreach (var visitAssignment in visit.Assignments)
                {
                    var entityVisitAssignment = Model.New<VisitAssignment>();
                    entityVisitAssignment.VisitAssignmentLineNumber = visitAssignmentLineNumber;
                    entityVisitAssignment.AssignmentPk = visitAssignment.AssignmentPk;
                    entityVisitAssignment.ServiceEngineerId = visitAssignment.ServiceEngineerId;
                    entityVisitAssignments.Add(entityVisitAssignment);
                    ++visitAssignmentLineNumber;
                }

                visitRecords.Add(new VisitAndAssignmentRecord(entityVisit, entityVisitAssignments));
            }
            return visitRecords;
        }
        /// <summary>
        /// Joins the link table to Visit and returns the first visit containing the assignment, or
        /// null when it belongs to none.
        /// </summary>
        public static Visit GetVisitByAssignment(String assignmentPk)
        {
            var sql1 = @"SELECT VST.* FROM VisitAssignment AS VAT JOIN Visit AS VST ON VST.Id = VAT.VisitId WHERE VAT.AssignmentPk = ?1";
            return CommonAppCore.DataConnection.Query<Visit>(sql1, assignmentPk).FirstOrDefault();
        }
        /// <summary>
        /// Looks up the assignment's link row, gathers every assignment in the same visit with its
        /// activity status, recomputes status and move flag, writes them, and returns the new
        /// status.
        /// </summary>
        public static VisitStatusResult UpdateReEvaluatedVisit(Entities.Assignment assignment, string serviceEngineerId)
        {
            var sql1 = @"SELECT * FROM VisitAssignment AS VAT WHERE VAT.AssignmentPk = ?1";
            var visitAssignment = CommonAppCore.DataConnection.Query<VisitAssignment>(sql1, assignment.Pk).FirstOrDefault();

            // The self join on VisitAssignment (VAT to VAT2 by VisitId) widens the given
            // assignment to all assignments sharing its visit, the given one included.
            var sql = @"SELECT ASS.*, ACT.ActivityStatus FROM VisitAssignment AS VAT JOIN VisitAssignment AS VAT2 ON VAT2.VisitId = VAT.VisitId JOIN Assignment AS ASS ON VAT2.AssignmentPk = ASS.Pk JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber WHERE VAT.AssignmentPk = ?1";
            var allRelatedAssignments = CommonAppCore.DataConnection.Query<MobileService.Core.Models.AssignmentModel>(sql, assignment.Pk).ToList();
            var visitStatus = MobileService.Core.BusinessRules.VisitBusinessRules.DetermineVisitStatus(allRelatedAssignments, serviceEngineerId);
            var moveAllowed = MobileService.Core.BusinessRules.VisitBusinessRules.DetermineMoveAllowed(allRelatedAssignments, serviceEngineerId);


            WriteVisitStatus(CommonAppCore.DataConnection, visitAssignment.VisitId, visitStatus, moveAllowed);

            return visitStatus;
        }
        /// <summary>
        /// Not filtered by engineer; it keeps only assignments that have a planned start and are
        /// linked through LNVisitAssignment to an LN visit whose status is null or equals the bound
        /// finalized string.
        /// </summary>
        public static List<MobileService.Core.Models.AssignmentModel> GetAssignmentListItemsActual()
        {
            string joinRentalActivity = Dorveren.MobileX.Common.FeatureActive.Instance.IsActive("RentalAgreements") ? NormalActivitiesAndOrdersWithRentalActivities() : NormalActivitiesOnly();
            
            // The address picks the first non-empty code among activity, service order, serialized
            // item and business partner; empty strings become NULL so they fall through, e.g.
            // activity '' and order 'X' give 'X'.
            var sql = @"SELECT "
                + " ASS.Id AS AssignmentId, ASS.Pk AS AssignmentPk, ASS.ServiceEngineerId AS ServiceEngineerId, "
                + " ASS.AssignmentStatus, " +
                " ASS.PlannedTravelStartTime AS PlannedTravelStartTime, ASS.PlannedTravelFinishTime AS PlannedTravelFinishTime, ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime, ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime, "
                + " LVA.VisitLineNumber AS LNVisitLineNumber, "
                +" COALESCE(     CASE WHEN COALESCE(ACT.ActivityLocationAddressCode,'') <> '' THEN ACT.ActivityLocationAddressCode ELSE NULL END,     CASE WHEN COALESCE(SOR.ServiceOrderLocationAddressCode, '') <> '' THEN SOR.ServiceOrderLocationAddressCode ELSE NULL END,     CASE WHEN COALESCE(SIM.LocationAddressCode, '') <> '' THEN SIM.LocationAddressCode ELSE NULL END,     CASE WHEN COALESCE(BPR.AddressCode, '') <> '' THEN BPR.AddressCode ELSE NULL END  ) AS EffectiveActivityLocationAddressCode, ACT.ActivityStatus, ACT.EarliestStartTime, ACT.LatestFinishTime, ACT.ProblemPriorityValue, ACT.CustomerPriorityValue, ACT.SerializedItemPriorityValue, ACT.Appointment, ACT.IsRental, SOR.ServiceOrderCode AS ServiceOrderCode, SOR.SoldToBusinessPartner AS SoldToBusinessPartner FROM ServiceOrder AS SOR JOIN Activity AS ACT ON ACT.ServiceOrderCode = SOR.ServiceOrderCode JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber JOIN LNVisitAssignment AS LVA ON LVA.ServiceOrderCode = ACT.ServiceOrderCode      AND LVA.AssignmentLineNumber = ASS.AssignmentLineNumber JOIN LNVisit AS LVT ON LVT.ServiceOrderCode = LVA.ServiceOrderCode      AND LVT.VisitLineNumber = LVA.VisitLineNumber LEFT JOIN BusinessPartner AS BPR ON BPR.BusinessPartnerCode = SOR.SoldToBusinessPartner LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item      AND SIM.SerialNumber = SOR.SerialNumber WHERE ASS.AssignmentPlannedStartTime IS NOT NULL" + joinRentalActivity + " AND (LVT.Status IS NULL OR LVT.Status = ?)";

            // The single positional parameter is the finalized status text compared with
            // LVT.Status.
            return CommonAppCore.DataConnection.Query<MobileService.Core.Models.AssignmentModel>(sql, LNVisitStatus.Finalized.EnumToLnString());
        }
        /// <summary>
        /// Selects assignments of every engineer with a planned start, marks those of the given
        /// engineer in IsServiceEngineerAssignment, and through NOT EXISTS drops those linked to an
        /// LN visit whose status is null or finalized, which are the ones the actual query returns.
        /// </summary>
        public static List<MobileService.Core.Models.AssignmentModel> GetAssignmentListItemsPlanned(string serviceEngineerId)
        {
            string joinRentalActivity = Dorveren.MobileX.Common.FeatureActive.Instance.IsActive("RentalAgreements") ? NormalActivitiesAndOrdersWithRentalActivities() : NormalActivitiesOnly();
            
            // Service Engineer assignments - all assignments of a service order are selected
            var sql = @"SELECT "
                + " ASS.Id AS AssignmentId, ASS.Pk AS AssignmentPk, ASS.ServiceEngineerId AS ServiceEngineerId, "
                +" ASS.AssignmentStatus, " +
                " ASS.PlannedTravelStartTime AS PlannedTravelStartTime, ASS.PlannedTravelFinishTime AS PlannedTravelFinishTime, ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime, ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime, "
                +" COALESCE(     CASE WHEN COALESCE(ACT.ActivityLocationAddressCode,'') <> '' THEN ACT.ActivityLocationAddressCode ELSE NULL END,     CASE WHEN COALESCE(SOR.ServiceOrderLocationAddressCode, '') <> '' THEN SOR.ServiceOrderLocationAddressCode ELSE NULL END,     CASE WHEN COALESCE(SIM.LocationAddressCode, '') <> '' THEN SIM.LocationAddressCode ELSE NULL END,     CASE WHEN COALESCE(BPR.AddressCode, '') <> '' THEN BPR.AddressCode ELSE NULL END  ) AS EffectiveActivityLocationAddressCode, ACT.ActivityStatus, ACT.EarliestStartTime, ACT.LatestFinishTime, ACT.ProblemPriorityValue, ACT.CustomerPriorityValue, ACT.SerializedItemPriorityValue, ACT.Appointment, ACT.IsRental, SOR.ServiceOrderCode AS ServiceOrderCode, SOR.SoldToBusinessPartner AS SoldToBusinessPartner, CASE WHEN ASS.ServiceEngineerId = ?1 THEN 1 ELSE 0 END AS IsServiceEngineerAssignment FROM ServiceOrder AS SOR JOIN Activity AS ACT ON ACT.ServiceOrderCode = SOR.ServiceOrderCode JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber LEFT JOIN BusinessPartner AS BPR ON BPR.BusinessPartnerCode = SOR.SoldToBusinessPartner LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = SOR.Item      AND SIM.SerialNumber = SOR.SerialNumber WHERE ASS.AssignmentPlannedStartTime IS NOT NULL       AND NOT EXISTS (SELECT *           FROM LNVisitAssignment AS LVA           JOIN LNVisit AS LVT ON LVT.ServiceOrderCode = LVA.ServiceOrderCode                 AND LVT.VisitLineNumber = LVA.VisitLineNumber           WHERE LVA.ServiceOrderCode = ACT.ServiceOrderCode           AND LVA.AssignmentLineNumber = ASS.AssignmentLineNumber           AND (LVT.Status IS NULL OR LVT.Status = ?2))" + joinRentalActivity + "";

            // ?1 binds the engineer used in the IsServiceEngineerAssignment flag and ?2 binds the
            // finalized status used in the NOT EXISTS filter.
            return CommonAppCore.DataConnection.Query<MobileService.Core.Models.AssignmentModel>(sql, serviceEngineerId, LNVisitStatus.Finalized.EnumToLnString());
        }
        //rental / normal | service order
        private static string NormalActivitiesOnly()
        {
            // The fragment starts with AND so it can be appended to a WHERE clause; it keeps only
            // non-rental activities (IsRental 0 or NULL) whose status is not Planned.
            return " AND (ACT.IsRental = 0 OR ACT.IsRental IS NULL) AND ACT.ActivityStatus <> '" + Activity.Status.Planned.EnumToLnString() + "'";
        }
        //rental / mixed order
        private static string NormalActivitiesAndOrdersWithRentalActivities()
        {
            // Keeps an activity that is not Planned, or is rental, or belongs to an order with any
            // rental activity, so Planned non-rental activities on mixed orders are included.
            return " AND (ACT.ActivityStatus <> '" + Activity.Status.Planned.EnumToLnString() + "' OR ACT.IsRental = 1 OR EXISTS (SELECT ACT2.IsRental FROM Activity AS ACT2 WHERE ACT2.ServiceOrderCode = SOR.ServiceOrderCode AND ACT2.IsRental = 1)) ";
        }
        /// <summary>
        /// Works in two steps on the passed connection: find the assignment's VisitId, then load
        /// every assignment linked to that visit and store the recomputed status and move flag.
        /// </summary>
        public static void UpdateVisitStatus(IDataConnection connection, string assignmentPk, string serviceEngineerId)
        {
            // Only VisitId is selected, so that is the only field filled on the returned link row.
            var sql1 = @"SELECT VisitId FROM VisitAssignment WHERE AssignmentPk = ?";
            var visitAssignment = connection.Query<VisitAssignment>(sql1, assignmentPk).FirstOrDefault();

            // Joins each link of the visit to its assignment and activity, so the business rules
            // see all assignment statuses and activity statuses of the visit.
            var sql = @"SELECT ASS.*, ASS.AssignmentStatus, ACT.ActivityStatus FROM VisitAssignment AS VTA JOIN Assignment AS ASS ON ASS.Pk = VTA.AssignmentPk JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber WHERE VTA.VisitId = ?";
            var allRelatedAssignments = connection.Query<MobileService.Core.Models.AssignmentModel>(sql, visitAssignment.VisitId).ToList();

            var visitStatus = MobileService.Core.BusinessRules.VisitBusinessRules.DetermineVisitStatus(allRelatedAssignments, serviceEngineerId);
            var moveAllowed = MobileService.Core.BusinessRules.VisitBusinessRules.DetermineMoveAllowed(allRelatedAssignments, serviceEngineerId);

            WriteVisitStatus(connection, visitAssignment.VisitId, visitStatus, moveAllowed);
        }
        /// <summary>
        /// Reads the stored visit, replaces its status, which also replaces ActivityStates through
        /// the setter, and its move flag, then writes it back on the same connection.
        /// </summary>
        public static void WriteVisitStatus(IDataConnection connection, int visitId, VisitStatusResult visitStatus, bool moveAllowed)
        {
            var visit = connection.Read<Visit>(visitId);
            visit.VisitStatus = visitStatus;
            visit.MoveAllowed = moveAllowed;
            visit.Write(connection);
        }
    }
}
