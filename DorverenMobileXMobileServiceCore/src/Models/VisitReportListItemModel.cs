/*
 * Lists the assignments that go into a visit report as lightweight rows carrying keys and
 * statuses. GetAssignmentSelection picks one of two queries by profile setting: assignments
 * already selected through LNVisit links, or completed assignments reached through the visit. Both
 * queries share the column list from SqlFieldsString and sort by activity line, then assignment
 * line.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    using Common.Lib;

    public class VisitReportListItemModel : Model
    {
        public string AssignmentPk
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ServiceOrderCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public int ActivityLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        public int AssignmentLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        public string ServiceEngineerId
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The Column attribute maps the query's AssignmentStatus column into this string; the enum
        /// beside it is marked Ignore and is not mapped.
        /// </summary>
        [Column("AssignmentStatus")]
        [MaxLength(15)]
        public string AssignmentStatusString
        {
            get { return GetValue<string>("AssignmentStatus"); }
            set { SetValue<string>("AssignmentStatus", value); }
        }

        [Ignore]
        public Assignment.Status AssignmentStatus {
            get { return GetEnum<Assignment.Status>(); }
            set { SetEnum(value); }
        }

        public string ActivityPk
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Column("ActivityStatus")]
        [MaxLength(10)]
        public string ActivityStatusString
        {
            get { return GetValue<string>("ActivityStatus"); }
            set { SetValue<string>("ActivityStatus", value); }
        }

        [Ignore]
        public Activity.Status ActivityStatus
        {
            get { return GetEnum<Activity.Status>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// Only a ShowCompletedActivitiesBeforeReport equal to true takes the LNVisit selection;
        /// any other value takes the completed assignments of the visit.
        /// </summary>
        public static List<VisitReportListItemModel> GetAssignmentSelection(VisitModel visitModel)
        {
            List<VisitReportListItemModel> results = null;

            if (AppCore.ProfileEnvironmentSettings.ShowCompletedActivitiesBeforeReport == true)
            {
                results = GetSelectedAssignments(visitModel);
            }
            else
            {
                results = GetCompletedAssignments(visitModel);
            }

            return results;
        }

        /// <summary>
        /// Reads through LNVisit and LNVisitAssignment for the visit's engineer and service order,
        /// keeping completed assignments. In SQL, LVS.Status != 'finalized' is NULL when the status
        /// is NULL, so LNVisit rows without a status are excluded as well as finalized ones. The
        /// visit Id plays no part here.
        /// </summary>
        private static List<VisitReportListItemModel> GetSelectedAssignments(VisitModel visitModel)
        {
            string sqlStatement = "SELECT" + SqlFieldsString() +
                " FROM LNVisit AS LVS JOIN LNVisitAssignment AS LVA ON LVS.VisitLineNumber = LVA.VisitLineNumber" +
                "      AND LVS.ServiceOrderCode = LVA.ServiceOrderCode " +
                "JOIN Assignment AS ASS ON LVA.AssignmentLineNumber = ASS.AssignmentLineNumber" +
                "      AND LVA.ServiceOrderCode = ASS.ServiceOrderCode " +
                "JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode" +
                "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
                "JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode " +
                "WHERE LVS.ServiceEngineerId = ? " +
                "AND ASS.ServiceOrderCode = ? " +
                "AND LVS.Status != 'finalized' " +

                "AND ASS.AssignmentStatus = 'completed' " +
                "ORDER BY ACT.ActivityLineNumber, ASS.AssignmentLineNumber";

            return Common.Lib.CommonAppCore.DataConnection.Query<VisitReportListItemModel>(sqlStatement,
                visitModel.ServiceEngineerId, 
                visitModel.ServiceOrderCode);
        }

        /// <summary>
        /// Only CompletedActivitiesOrder widens the filter to other visits, provided their
        /// ActivityStates differs from 256; every other content type keeps only this visit. In the
        /// narrow case the bare ? is the first parameter, so the bindings stay ?1 Id, ?2 engineer,
        /// ?3 order in both cases. Example: under CompletedActivitiesOrder, a completed assignment
        /// of this engineer on the order from another visit whose ActivityStates is 256 is left
        /// out.
        /// </summary>
        private static List<VisitReportListItemModel> GetCompletedAssignments(VisitModel visitModel)
        {
            string sqlStatement = "SELECT" + SqlFieldsString() +
                " FROM Visit AS VST JOIN VisitAssignment AS VTA ON VST.Id = VTA.VisitId " +
                "JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk " +
                "JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode" +
                "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
                "JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode " +
                "WHERE " +
                " " + (AppCore.ProfileEnvironmentSettings.VisitReportContent == VisitReportContentType.CompletedActivitiesOrder ? "(VST.Id = ?1 OR (VST.Id != ?1 AND VST.ActivityStates != " + 256.ToString() + "))" : "(VST.Id = ?)") + " " +
                "AND VTA.ServiceEngineerId = ?2 " +
                "AND ASS.ServiceOrderCode = ?3 " +
                "AND ASS.AssignmentStatus = 'completed' " +

                "ORDER BY ACT.ActivityLineNumber, ASS.AssignmentLineNumber";

            return Common.Lib.CommonAppCore.DataConnection.Query<VisitReportListItemModel>(sqlStatement,
                visitModel.Id, 
                visitModel.ServiceEngineerId, 
                visitModel.ServiceOrderCode);
        }

        /// <summary>
        /// The leading space is needed because callers append this string right after "SELECT".
        /// AssignmentStatus and ActivityStatus have no alias, so SQLite names those result columns
        /// after the column itself, which matches the Column attributes on the string properties.
        /// </summary>
        private static string SqlFieldsString()
        {
            return " ASS.Pk AS AssignmentPk, ASS.ServiceOrderCode AS ServiceOrderCode, ASS.ActivityLineNumber AS ActivityLineNumber, ASS.AssignmentLineNumber AS AssignmentLineNumber, ASS.ServiceEngineerId AS ServiceEngineerId, ASS.AssignmentStatus, ACT.Pk AS ActivityPk, ACT.ActivityStatus";
        }
    }
}
