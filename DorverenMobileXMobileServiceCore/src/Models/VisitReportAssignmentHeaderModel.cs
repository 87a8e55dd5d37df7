/*
 * Fetches the activity and assignment texts of one assignment line through a SQL query, and
 * returns them as a visit model whose string properties are stored through GetValue and SetValue.
 * The static lookup joins Activity to Assignment by order code and activity line, and filters by
 * assignment line.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class VisitReportAssignmentHeaderModel : LNVisitModel
    {
        public string ActivityDescription
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ActivityText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ServiceOrderCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ActivityLineNumber
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string AssignmentText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Returns the row that joins the activity to the assignment of the same order, activity
        /// line and assignment line, or null when nothing matches.
        /// </summary>
        internal static VisitReportAssignmentHeaderModel GetActivityDescriptions(AssignmentModel assignment)
        {
            List<VisitReportAssignmentHeaderModel> header = null;
            // The three ? placeholders bind in order to the order code, activity line and
            // assignment line passed to Query. A row comes back only when that assignment belongs
            // to that activity.
            string sqlStatement = "SELECT " +
                "ACT.ServiceOrderCode AS ServiceOrderCode, ACT.ActivityLineNumber AS ActivityLineNumber, ACT.Description AS ActivityDescription, ACT.ActivityText AS ActivityText, ASS.AssignmentText AS AssignmentText "+
                "FROM Activity AS ACT JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode" +
                "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
                "WHERE ACT.ServiceOrderCode = ? AND ACT.ActivityLineNumber = ? AND ASS.AssignmentLineNumber = ?";

            // Column aliases must equal the property names so the query result fills them.
            header = Common.Lib.CommonAppCore.DataConnection.Query<VisitReportAssignmentHeaderModel>(sqlStatement, assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber);

            // With no ORDER BY, the row that comes first among several matches is not fixed. An
            // empty result gives null.
            return header.Count > 0 ? header[0] : null;
        }
    }
}
