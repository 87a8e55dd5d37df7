/*
 * Extends InspectionModel with the description and text of an activity and the text of one of its
 * assignments. GetInspectionActivityData fetches these three fields by joining Activity and
 * Assignment on the assignment's service order code, activity line number and assignment line
 * number. It returns the first row, or null when there is no assignment or no match.
 */
using System.Collections.Generic;
using Utils = Dorveren.MobileX.Common.Utils;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Adds only display texts. ActivityDescription, ActivityText and AssignmentText are filled
    /// through the column aliases of the GetInspectionActivityData query.
    /// </summary>
    public class ActivityInspectionModel : InspectionModel
    {        

        public string ActivityDescription
        {
            get { return GetValue<string>("ActivityDescription"); }
            set { SetValue("ActivityDescription", value); }
        }

        public string ActivityText
        {
            get { return GetValue<string>("ActivityText"); }
            set { SetValue("ActivityText", value); }
        }

        public string AssignmentText
        {
            get { return GetValue<string>("AssignmentText"); }
            set { SetValue("AssignmentText", value); }
        }

        /// <summary>
        /// Load activity and assignment for assignment parameter
        /// </summary>
        /// <param name="assignment"></param>
        /// <returns></returns>
        internal static ActivityInspectionModel GetInspectionActivityData(AssignmentModel assignment)
        {
            // Starts empty so that a null assignment skips the query and reaches the null return
            // instead of throwing.
            var resultList = new List<ActivityInspectionModel>();

            if (assignment != null)
            {
                // The assignment line is filtered too, so the row holds this assignment's text.
                string query = @"SELECT  ACT.Description    AS    ActivityDescription,
                                         ACT.ActivityText   AS    ActivityText,
                                         ASS.AssignmentText AS    AssignmentText
                                 FROM        Activity   AS  ACT
                                 JOIN        Assignment AS  ASS     ON    ASS.ServiceOrderCode     =  ACT.ServiceOrderCode
                                                                    AND   ASS.ActivityLineNumber   =  ACT.ActivityLineNumber                            
                                 WHERE       ACT.ServiceOrderCode   =     ?
                                   AND       ACT.ActivityLineNumber =     ?
                                   AND       ASS.AssignmentLineNumber =   ?";

                // The arguments bind to the ? placeholders in order. A missing activity or
                // assignment row gives no match under the inner join, which leaves the list empty.
                resultList = CommonAppCore.DataConnection.Query<ActivityInspectionModel>(query, assignment.ServiceOrderCode, assignment.ActivityLineNumber, assignment.AssignmentLineNumber);
            }

            // At most one row matches the assignment's key.
            if (resultList.Count > 0)
                return resultList[0];
            else
                return null;
        }
    }
}
