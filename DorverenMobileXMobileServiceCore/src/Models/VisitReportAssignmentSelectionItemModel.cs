/*
 * Builds the selectable rows of a visit report. One static query gathers the assignments of a
 * service order and sorts them into groups: the current visit, other visits of the same engineer,
 * and, when a profile setting allows it, other engineers. sqlite-net maps each result column onto
 * the property of the same name. Each row then derives its own display texts (group heading,
 * status label, duration) and a check state. The check state starts from what is already linked to
 * an LNVisit for the order, or from the VisitReportContent setting, and once the caller sets it
 * the stored value is what counts.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using SQLite;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    using Common.Lib;

    public class VisitReportAssignmentSelectionItemModel : Model
    {
        /// <summary>
        /// GroupId values; they match the literal numbers 1, 2 and 3 selected as GroupId in the
        /// UNION branches of GetReportAssignmentSelectionItems, and GroupText and IsChecked branch
        /// on them.
        /// </summary>
        public const string VISIT_ASSIGNMENTS = "1";
        public const string OTHER_ORDER_ASSIGNMENTS = "2";
        public const string OTHER_SERVICE_ENGINEERS_ASSIGNMENTS = "3";
        /// <summary>
        /// Set by the IsChecked setter and never cleared in this class; while it is false,
        /// IsChecked computes a default instead of returning the stored value.
        /// </summary>
        private bool _isCheckChanged = false;

        public TimeSpan AssignmentDuration
        {
            get { return GetValue<TimeSpan>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Formats AssignmentDuration as hours:minutes after rounding. Hours are the whole
        /// TotalHours with no wrap at 24, and minutes are the two-digit minute component. For
        /// example a rounded duration of 1 day 2 h 5 min gives TotalHours 26.08, so the text is
        /// "26:05".
        /// </summary>
        public string AssignmentDurationDisplayValue
        {
            get
            {
                TimeSpan roundedDuration = DateTimeUtils.RoundTimeSpan(AssignmentDuration, DateTimeUtils.TimeSpanRoundingType.TwoDecimals);
                return $"{(int)roundedDuration.TotalHours:###0}:{roundedDuration.Minutes:00}";
            }
        }

        public string ActivityDescription
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string TopItem
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ServiceOrderItemDescription
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ServiceOrderSerialNumber
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }
        
        public string ServiceOrderInstallationGroup
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string GroupId
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string GroupText
        {
            get
            {
                // Groups 1 and 2 pick between two labels depending on the
                // "OneVisitReportForMultipleEngineers" feature. Group 3 always has one label, and
                // any other GroupId, including null, falls to the NotSupportedActualVisitGroup
                // label.
                switch(GroupId)
                {
                    case VISIT_ASSIGNMENTS:
                        return FeatureActive.Instance.IsActive("OneVisitReportForMultipleEngineers") ? Labels["VisitActivities"].LabelText : Labels["PlannedActivities"].LabelText;
                    case OTHER_ORDER_ASSIGNMENTS:
                        return FeatureActive.Instance.IsActive("OneVisitReportForMultipleEngineers") ? Labels["OtherOrderActivities"].LabelText : Labels["OtherActivities"].LabelText;
                    case OTHER_SERVICE_ENGINEERS_ASSIGNMENTS:
                        return Labels["OtherServiceEngineersActivities"].LabelText;
                    default:
                        return Labels["NotSupportedActualVisitGroup"].LabelText;
                }
            }
        }

        public string Pk
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ServiceOrderCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// An activity status of Costed or Planned overrides the assignment status in the label.
        /// Only otherwise is the raw AssignmentStatusString used as the key into the
        /// "AssignmentStatus" label set.
        /// </summary>
        public string AssignmentTranslatedStatus
        {
            get
            {
                return this.ActivityStatus == Activity.Status.Costed ? Labels["costed", "AssignmentStatus"].LabelText :
                       this.ActivityStatus == Activity.Status.Planned ? Labels["planned", "AssignmentStatus"].LabelText :
                       Labels[AssignmentStatusString, "AssignmentStatus"].LabelText;
            }
        }

        /// <summary>
        /// Column maps the query's AssignmentStatus column to this string, which is stored under
        /// the key "AssignmentStatus", the same name as the typed enum property below; MaxLength
        /// limits it to 15 characters.
        /// </summary>
        [Column("AssignmentStatus")]
        [MaxLength(15)]
        public string AssignmentStatusString
        {
            get { return GetValue<string>("AssignmentStatus"); }
            set { SetValue<string>("AssignmentStatus", value); }
        }

        /// <summary>
        /// Ignore keeps sqlite-net from treating this enum as a column, so the query fills only the
        /// string form.
        /// </summary>
        [Ignore]
        public Assignment.Status AssignmentStatus
        {
            get { return GetEnum<Assignment.Status>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// Same pairing as the assignment status: the ActivityStatus column fills this string, with
        /// a 10-character limit.
        /// </summary>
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
        /// The setter passes the name of AssignmentPlannedStartDisplayTime along with the value,
        /// tying the display property to every change of this one; the other three time pairs
        /// follow the same pattern.
        /// </summary>
        public DateTime? AssignmentPlannedStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(nameof(AssignmentPlannedStartTime), value, nameof(AssignmentPlannedStartDisplayTime)); }
        }

        public DateTime? AssignmentPlannedFinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(nameof(AssignmentPlannedFinishTime), value, nameof(AssignmentPlannedFinishDisplayTime)); }
        }

        /// <summary>
        /// Has no storage of its own. The getter converts the stored AssignmentPlannedStartTime
        /// through GetDisplayDateTime, and the setter writes back through SetUtcDateTime, so both
        /// properties reflect one value.
        /// </summary>
        public DateTime? AssignmentPlannedStartDisplayTime
        {
            get { return GetDisplayDateTime(nameof(AssignmentPlannedStartTime)); }
            set { SetUtcDateTime(nameof(AssignmentPlannedStartTime), value); }
        }

        public DateTime? AssignmentPlannedFinishDisplayTime
        {
            get { return GetDisplayDateTime(nameof(AssignmentPlannedFinishTime)); }
            set { SetUtcDateTime(nameof(AssignmentPlannedFinishTime), value); }
        }

        public DateTime? AssignmentActualStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(nameof(AssignmentActualStartTime), value, nameof(AssignmentActualStartDisplayTime)); }
        }

        public DateTime? AssignmentActualFinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(nameof(AssignmentActualFinishTime), value, nameof(AssignmentActualFinishDisplayTime)); }
        }

        public DateTime? AssignmentActualStartDisplayTime
        {
            get { return GetDisplayDateTime(nameof(AssignmentActualStartTime)); }
            set { SetUtcDateTime(nameof(AssignmentActualStartTime), value); }
        }

        public DateTime? AssignmentActualFinishDisplayTime
        {
            get { return GetDisplayDateTime(nameof(AssignmentActualFinishTime)); }
            set { SetUtcDateTime(nameof(AssignmentActualFinishTime), value); }
        }

        public int ActivityLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        public string Item
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ItemDescription
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string SerialNumber
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string HandledByCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Check state of the row in the report selection. Until the setter has run, the value is
        /// derived on each read. If an LNVisit exists for the service order, the row is checked
        /// when LNVisitAssignment marks this assignment line as selected or when the stored flag is
        /// true. Otherwise the default comes from the VisitReportContent setting and the group, and
        /// applies only to Completed assignments.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                if (_isCheckChanged)
                {
                    return GetValue<bool>();
                }
   
                // Calls into the database on every read of IsChecked while no explicit value has
                // been set.
                if (LNVisit.GetLnVisit(CommonAppCore.DataConnection, ServiceOrderCode) != null)
                {
                    return LNVisitAssignment.IsAssignmentSelected(CommonAppCore.DataConnection, ServiceOrderCode,
                        AssignmentLineNumber) || GetValue<bool>();
                }

                // Each content type widens the set of checked groups: CompletedActivitiesVisit
                // checks group 1, CompletedActivitiesOrder groups 1 and 2, and
                // CompletedActivitiesAllEngineers groups 1 to 3. For example, under
                // CompletedActivitiesOrder a completed assignment in group "3" stays unchecked. A
                // group "1" assignment that is not Completed is unchecked under any setting.
                return (((AppCore.ProfileEnvironmentSettings.VisitReportContent ==
                          VisitReportContentType.CompletedActivitiesVisit && GroupId == VISIT_ASSIGNMENTS) ||
                         (AppCore.ProfileEnvironmentSettings.VisitReportContent ==
                          VisitReportContentType.CompletedActivitiesOrder &&
                          (GroupId == VISIT_ASSIGNMENTS || GroupId == OTHER_ORDER_ASSIGNMENTS)) ||
                         (AppCore.ProfileEnvironmentSettings.VisitReportContent ==
                          VisitReportContentType.CompletedActivitiesAllEngineers &&
                          (GroupId == VISIT_ASSIGNMENTS || GroupId == OTHER_ORDER_ASSIGNMENTS ||
                           GroupId == OTHER_SERVICE_ENGINEERS_ASSIGNMENTS))) &&
                        (AssignmentStatus == Assignment.Status.Completed));
            }
            set
            {
                // Stores the value first, then marks it as changed; from then on the getter
                // returns this stored value and skips the LNVisit lookup and the defaults.
                SetValue(value);
                _isCheckChanged = true;
            }
        }

        public DateTime? LocalChangeTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(nameof(LocalChangeTime), value, nameof(IsLocallyChanged)); }
        }

        /// <summary>
        /// Ignore keeps this computed flag out of column mapping. It is true whenever
        /// LocalChangeTime holds a value, and LocalChangeTime's setter names it alongside each
        /// change.
        /// </summary>
        [Ignore]
        public bool IsLocallyChanged => LocalChangeTime != null;

        public string EmployeeName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Returns the assignments the report can list for the visit's service order, ordered by
        /// group. Parameters bind as ?1 the visit Id, ?2 the engineer from CompanyPreferences, and
        /// ?3 the visit's service order code. Rows come back as group 1 (this visit), group 2
        /// (other visits of the same engineer) and group 3 (other engineers, only when the profile
        /// setting allows it).
        /// </summary>
        public static List<VisitReportAssignmentSelectionItemModel> GetReportAssignmentSelectionItems(VisitModel visitModel)
        {
            // Branches 1 and 2 differ only in VST.Id = ?1 versus != ?1; both require status
            // 'completed' and this engineer on the VisitAssignment. The NOT EXISTS drops any
            // assignment already linked through LNVisitAssignment to an LNVisit of the same order
            // whose Status is 'finalized' or NULL. Aliases must match property names, since
            // sqlite-net maps by column name and skips columns with no matching property. UNION
            // removes duplicate rows, but the differing GroupId keeps an assignment found by two
            // branches as two rows.
            string sqlStatement = "SELECT " + 
                "1 AS GroupId, " +
                "ASS.Pk AS AssignmentPk, " +
                "ASS.AssignmentLineNumber AS AssignmentLineNumber, " +
                "ASS.ServiceEngineerId AS ServiceEngineerId, " +
                "ASS.AssignmentStatus AS AssignmentStatus, " +
                "ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime, " +
                "ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime, " +
                "ASS.ActualStartTime AS AssignmentActualStartTime, " +
                "ASS.ActualFinishTime AS AssignmentActualFinishTime, " +
                "ASS.TravelDuration AS TravelDuration, " +
                "ASS.AssignmentText AS AssignmentText, " +
                "ASS.AssignmentDuration AS AssignmentDuration, " +
                "ACT.Pk AS ActivityPk, " +
                "ACT.ActivityLineNumber AS ActivityLineNumber, " +
                "ACT.Description AS ActivityDescription, " +
                "ACT.ActivityStatus AS ActivityStatus, " +
                "ACT.Item AS Item, " +
                "ACT.ItemDescription AS ItemDescription, " +
                "ACT.SerialNumber AS SerialNumber, " +
                "SOR.ServiceOrderCode AS ServiceOrderCode, " +
                "SOR.SerialNumber AS ServiceOrderSerialNumber, " +
                "SOR.ItemDescription AS ServiceOrderItemDescription, " +
                "SOR.InstallationGroup AS ServiceOrderInstallationGroup, " +
                "EMP.Name AS EmployeeName " +

                "FROM Visit AS VST JOIN VisitAssignment AS VTA ON VST.Id = VTA.VisitId " +
                "JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk " +
                "JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode" +
                "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
                "JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode " +
                "LEFT JOIN InstallationGroup AS ING ON ING.InstallationGroupCode = SOR.InstallationGroup " +
                "LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = ASS.ServiceEngineerId " +

                "WHERE VST.Id = ?1 " +
                "AND VTA.ServiceEngineerId = ?2 " +
                "AND ASS.ServiceOrderCode = ?3 " +
                "AND ASS.AssignmentStatus = 'completed' " +
                "      AND NOT EXISTS (SELECT *" +
                "           FROM LNVisit" +
                "           JOIN LNVisitAssignment AS LVA ON LVA.ServiceOrderCode = ASS.ServiceOrderCode" +
                "                AND LVA.VisitLineNumber = LNVisit.VisitLineNumber" +
                "                AND LVA.AssignmentLineNumber = ASS.AssignmentLineNumber" +
                "           WHERE LNVisit.ServiceOrderCode = ASS.ServiceOrderCode" +
                "           AND (LNVisit.Status = 'finalized'" +
                "           OR LNVisit.Status IS NULL)) UNION " +

                "SELECT " +
                "2 AS GroupId, " +
                "ASS.Pk AS AssignmentPk, " +
                "ASS.AssignmentLineNumber AS AssignmentLineNumber, " +
                "ASS.ServiceEngineerId AS ServiceEngineerId, " +
                "ASS.AssignmentStatus AS AssignmentStatus, " +
                "ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime, " +
                "ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime, " +
                "ASS.ActualStartTime AS AssignmentActualStartTime, " +
                "ASS.ActualFinishTime AS AssignmentActualFinishTime, " +
                "ASS.TravelDuration AS TravelDuration, " +
                "ASS.AssignmentText AS AssignmentText, " +
                "ASS.AssignmentDuration AS AssignmentDuration, " +
                "ACT.Pk AS ActivityPk, " +
                "ACT.ActivityLineNumber AS ActivityLineNumber, " +
                "ACT.Description AS ActivityDescription, " +
                "ACT.ActivityStatus AS ActivityStatus, " +
                "ACT.Item AS Item, " +
                "ACT.ItemDescription AS ItemDescription, " +
                "ACT.SerialNumber AS SerialNumber, " +
                "SOR.ServiceOrderCode AS ServiceOrderCode, " +
                "SOR.SerialNumber AS ServiceOrderSerialNumber, " +
                "SOR.ItemDescription AS ServiceOrderItemDescription, " +
                "SOR.InstallationGroup AS ServiceOrderInstallationGroup, " +
                "EMP.Name AS EmployeeName " +
 
                "FROM Visit AS VST JOIN VisitAssignment AS VTA ON VST.Id = VTA.VisitId " +
                "JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk " +
                "JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode" +
                "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
                "JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode " +
                "LEFT JOIN InstallationGroup AS ING ON ING.InstallationGroupCode = SOR.InstallationGroup " +
                "LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = ASS.ServiceEngineerId " +

                "WHERE VST.Id != ?1 " +
                "AND VTA.ServiceEngineerId = ?2 " +
                "AND ASS.ServiceOrderCode = ?3 " +
                "AND ASS.AssignmentStatus = 'completed' " +
                "      AND NOT EXISTS (SELECT *" +
                "           FROM LNVisit" +
                "           JOIN LNVisitAssignment AS LVA ON LVA.ServiceOrderCode = ASS.ServiceOrderCode" +
                "                AND LVA.VisitLineNumber = LNVisit.VisitLineNumber" +
                "                AND LVA.AssignmentLineNumber = ASS.AssignmentLineNumber" +
                "           WHERE LNVisit.ServiceOrderCode = ASS.ServiceOrderCode" +
                "           AND (LNVisit.Status = 'finalized'" +
                "           OR LNVisit.Status IS NULL)) ";

            // Only an explicit true adds group 3. That branch reads Assignment directly, without
            // the Visit join, and takes any engineer other than ?2 on the same order. It has no
            // 'completed' filter, but the same LNVisit exclusion applies. Its leading UNION relies
            // on the trailing space of the preceding string.
            if (AppCore.ProfileEnvironmentSettings.AllowAssignmentsOtherEngineersInVisitReport == true)
            {
                sqlStatement += "UNION SELECT " +
                "3 AS GroupId, " +
                "ASS.Pk AS AssignmentPk, " +
                "ASS.AssignmentLineNumber AS AssignmentLineNumber, " +
                "ASS.ServiceEngineerId AS ServiceEngineerId, " +
                "ASS.AssignmentStatus AS AssignmentStatus, " +
                "ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime, " +
                "ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime, " +
                "ASS.ActualStartTime AS AssignmentActualStartTime, " +
                "ASS.ActualFinishTime AS AssignmentActualFinishTime, " +
                "ASS.TravelDuration AS TravelDuration, " +
                "ASS.AssignmentText AS AssignmentText, " +
                "ASS.AssignmentDuration AS AssignmentDuration, " +
                "ACT.Pk AS ActivityPk, " +
                "ACT.ActivityLineNumber AS ActivityLineNumber, " +
                "ACT.Description AS ActivityDescription, " +
                "ACT.ActivityStatus AS ActivityStatus, " +
                "ACT.Item AS Item, " +
                "ACT.ItemDescription AS ItemDescription, " +
                "ACT.SerialNumber AS SerialNumber, " +
                "SOR.ServiceOrderCode AS ServiceOrderCode, " +
                "SOR.SerialNumber AS ServiceOrderSerialNumber, " +
                "SOR.ItemDescription AS ServiceOrderItemDescription, " +
                "SOR.InstallationGroup AS ServiceOrderInstallationGroup, " +
                "EMP.Name AS EmployeeName " +

                "FROM Assignment AS ASS " +
                "JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode" +
                "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
                "JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode " +
                "LEFT JOIN InstallationGroup AS ING ON ING.InstallationGroupCode = SOR.InstallationGroup " +
                "LEFT JOIN Employee AS EMP ON EMP.EmployeeCode = ASS.ServiceEngineerId " +

                "WHERE " +
                "ASS.ServiceEngineerId != ?2 " +
                "AND ASS.ServiceOrderCode = ?3 " +
                "      AND NOT EXISTS (SELECT *" +
                "           FROM LNVisit" +
                "           JOIN LNVisitAssignment AS LVA ON LVA.ServiceOrderCode = ASS.ServiceOrderCode" +
                "                AND LVA.VisitLineNumber = LNVisit.VisitLineNumber" +
                "                AND LVA.AssignmentLineNumber = ASS.AssignmentLineNumber" +
                "           WHERE LNVisit.ServiceOrderCode = ASS.ServiceOrderCode" +
                "           AND (LNVisit.Status = 'finalized'" +
                "           OR LNVisit.Status IS NULL)) ";
            }

            // ORDER BY has to follow the last UNION branch, so it is appended after the optional
            // group 3. SQLite matches GroupID to the GroupId alias case-insensitively, and the
            // order within a group is left to SQLite.
            sqlStatement +=
                "ORDER BY " +

                "GroupID";

            // sqlite-net creates one model instance per result row.
            return Common.Lib.CommonAppCore.DataConnection.Query<VisitReportAssignmentSelectionItemModel>(sqlStatement, visitModel.Id, AppCore.CompanyPreferences.ServiceEngineerId, visitModel.ServiceOrderCode);
        }

    }
}
