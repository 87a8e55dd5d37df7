/*
 * Looks up the activity description, activity text and assignment text for a single assignment by
 * joining the Activity and Assignment tables on service order code and activity line number, then
 * hands back the first matching row as a model.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class ActivityOtherCostModel : OtherCostModel
    {
        public string ActivityDescription { get { return GetValue<string>(); } set { SetValue(value); } }
        public string ActivityText { get { return GetValue<string>(); } set { SetValue(value); } }
        public string AssignmentText { get { return GetValue<string>(); } set { SetValue(value); } }

        /// <summary>
        /// Returns null when the assignment is null or no row matches; otherwise returns the first
        /// row from the query.
        /// </summary>
        internal static ActivityOtherCostModel GetOtherCost(AssignmentModel assignment)
        {
            if (assignment != null)
            {
                // The three placeholders are bound by position, so the argument array must stay in
                // the order service order code, activity line number, assignment line number.
                const string query = @"SELECT 
                        ACT.ServiceOrderCode AS ServiceOrderCode
                        , ACT.ActivityLineNumber AS ActivityLineNumber
                        , ACT.Description AS ActivityDescription
                        , ACT.ActivityText AS ActivityText
                        , ASS.AssignmentText AS AssignmentText
                        FROM    Activity AS ACT
                        JOIN    Assignment AS ASS 
                        ON      ASS.ServiceOrderCode = ACT.ServiceOrderCode 
                        AND     ASS.ActivityLineNumber = ACT.ActivityLineNumber
                        WHERE   ACT.ServiceOrderCode = ? 
                        AND     ACT.ActivityLineNumber = ?
                        AND     ASS.AssignmentLineNumber = ?";

                List<ActivityOtherCostModel> resultList = CommonAppCore.DataConnection.Query<ActivityOtherCostModel>(query, new object[] { assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber });

                // Any rows after the first are ignored.
                if (resultList.Count > 0)
                {
                    return resultList[0];
                }
            }
            return null;
        }
    }
}
