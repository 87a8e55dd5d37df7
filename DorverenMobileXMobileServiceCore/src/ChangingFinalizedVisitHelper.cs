/*
 * Remembers in memory which assignment keys (service order code, activity line number, assignment
 * line number) are marked as allowed to change: SetChangingAllowed records a key once, and
 * AllowChangingAssignment checks for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core
{
    public class ChangingFinalizedVisitHelper
    {
        /// <summary>
        /// Static, so one list is shared by every caller for the life of the process; nothing here
        /// ever removes an entry.
        /// </summary>
        private static List<Assignment> _allowedChangingAssignmentPk = new List<Assignment>();
        /// <summary>
        /// Needs an exact match on all three values: after marking ("SO1", 10, 2), the call with
        /// ("SO1", 10, 3) returns false.
        /// </summary>
        public static Boolean AllowChangingAssignment(String serviceOrderCode, Int32 activityLineNumber, Int32 assignmentLineNumber)
        {
            return _allowedChangingAssignmentPk.Any(x => x.ServiceOrderCode == serviceOrderCode && x.ActivityLineNumber == activityLineNumber && x.AssignmentLineNumber == assignmentLineNumber);
        }
        public static void SetChangingAllowed(String serviceOrderCode, Int32 activityLineNumber, Int32 assignmentLineNumber)
        {
            //add assignment if not already added
            if (!_allowedChangingAssignmentPk.Any(x => x.ServiceOrderCode == serviceOrderCode && x.ActivityLineNumber == activityLineNumber && x.AssignmentLineNumber == assignmentLineNumber))
            {
                Assignment newAssignmentPk = new Assignment()
                {
                    ServiceOrderCode = serviceOrderCode,
                    ActivityLineNumber = activityLineNumber,
                    AssignmentLineNumber = assignmentLineNumber
                };
                _allowedChangingAssignmentPk.Add(newAssignmentPk);
            }
        }
    }
}
