/*
 * Loads the activity description, activity text and assignment text of a single assignment,
 * identified by service order code, activity line number and assignment line number, through one
 * join of Activity and Assignment.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class VisitReportAssignmentSelectionModel : Model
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

        public string AssignmentText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Returns the row of the assignment's own line, or null if the activity line has no such
        /// assignment.
        /// </summary>
        internal static VisitReportAssignmentSelectionModel GetAssignmentSelectionModel(AssignmentModel assignment)
        {
            List<VisitReportAssignmentSelectionModel> header = null;
            // The three positional parameters bind in order: service order code, activity line
            // number, assignment line number.
            string sqlStatement = "SELECT " +
                "ACT.Description AS ActivityDescription, ACT.ActivityText AS ActivityText, ASS.AssignmentText AS AssignmentText " +
                "FROM Activity AS ACT JOIN Assignment AS ASS ON ASS.ServiceOrderCode = ACT.ServiceOrderCode" +
                "      AND ASS.ActivityLineNumber = ACT.ActivityLineNumber " +
                "WHERE ACT.ServiceOrderCode = ? AND ACT.ActivityLineNumber = ? AND ASS.AssignmentLineNumber = ?";

            // sqlite-net maps the three aliased columns onto the properties of the same name.
            header = Common.Lib.CommonAppCore.DataConnection.Query<VisitReportAssignmentSelectionModel>(sqlStatement, assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber);

            // When several rows match, the first one returned is used.
            return header.Count > 0 ? header[0] : null;
        }
    }
}
