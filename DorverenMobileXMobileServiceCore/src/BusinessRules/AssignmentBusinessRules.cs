/*
 * Answers whether an assignment may be edited, accepted, declined, completed, finalized or moved,
 * and computes a duration from two times. Most checks compare assignment and activity status enums
 * with < and >=, so they depend on the declaration order of those enums. Some checks also read
 * company preferences from AppCore or a feature flag. Editing a finalized visit can be deferred to
 * ChangingFinalizedVisitHelper, and finalizing asks the entity execution factory about uncompleted
 * records on the data connection. No state is kept between calls.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using static Dorveren.MobileX.MobileService.Core.Entities.Activity;
using static Dorveren.MobileX.MobileService.Core.Entities.Assignment;
using Dorveren.MobileX.MobileService.Core.Models;

// ReSharper disable once CheckNamespace
namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public static class AssignmentBusinessRules
    {
        /// <summary>
        /// Calculates the assignment duration.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="finish"></param>
        /// <returns>Timespan, difference between start and finish time.</returns>
        public static TimeSpan CalculateAssignmentDuration(DateTime? start, DateTime? finish)
        {            
            // Both times are required; a missing value throws ArgumentNullException naming the
            // offending parameter, with start checked first.
            if (!start.HasValue)
            {
                var invalidArgException =
                    new ArgumentNullException("start", "Start date cannot be null");

                throw invalidArgException;
            }

            if (!finish.HasValue)
            {
                var invalidArgException =
                    new ArgumentNullException("finish", "Finish date cannot be null");

                throw invalidArgException;
            }

            // The result is finish minus start and can be negative. Example: start 10:00 and
            // finish 09:30 give minus 30 minutes.
            return finish.Value.Subtract(start.Value);
        }

        /// <summary>
        /// Method checks the validation for an editable Assignment state.
        /// </summary>
        public static bool CanAssignmentBeEdited(AssignmentModel assignment)
        {
            // A null assignment is reported as not editable instead of throwing.
            bool isEditable = false;

            if (assignment != null)
            {
                isEditable = true;

                // Check Assignment Status
                if (assignment.AssignmentStatus < Entities.Assignment.Status.Accepted ||
                    assignment.ActivityStatus == Entities.Activity.Status.Costed ||
                    assignment.ActivityStatus >= Entities.Activity.Status.Completed)
                {
                    // Editing is blocked when the assignment has not yet reached Accepted, when
                    // the activity is Costed, or when the activity is Completed or any later
                    // status.
                    isEditable = false;
                }
                else if (VisitStatusResult.GetVisitStatus(assignment.VisitActivityStates) == Entities.VisitStatus.Finalized)
                {
                    // The finalized-visit check runs only after the status checks pass. Preference
                    // No always blocks editing. Yes defers to the helper for this exact service
                    // order, activity line and assignment line. Any other preference value leaves
                    // the assignment editable.
                    if (AppCore.CompanyPreferences.AllowChangingFinalizedVisit == CompanyPreferences.ChangesIfFinalized.No)
                    {
                        isEditable = false;
                    }
                    else if (AppCore.CompanyPreferences.AllowChangingFinalizedVisit == CompanyPreferences.ChangesIfFinalized.Yes &&
                             !ChangingFinalizedVisitHelper.AllowChangingAssignment(assignment.ServiceOrderCode, assignment.ActivityLineNumber,
                                                                                   assignment.AssignmentLineNumber))
                    {
                        isEditable = false;
                    }
                }
            }

            return isEditable;
        }

        /// <summary>
        /// Method that determines if an Assignment can be accepted
        /// </summary>
        public static bool CanAssignmentBeAccepted(Entities.Assignment.Status assignmentStatus, Entities.Activity.Status activityStatus)
        {
            // Check Activity Status
            if (activityStatus >= Entities.Activity.Status.Completed)
            {
                // A Completed or later activity blocks acceptance whatever the assignment status
                // is.
                return false;
            }

            // Check Assignment Status
            if (assignmentStatus == Entities.Assignment.Status.Assigned || assignmentStatus == Entities.Assignment.Status.Rejected)
            {
                // Only Assigned or Rejected can be accepted, so a rejected assignment can be
                // accepted again.
                return true;
            }

            // Every other status, including Accepted itself, cannot be accepted a second time.
            return false;
        }

        /// <summary>
        /// Method that determines if an Assignment can be declined
        /// </summary>
        public static bool CanAssignmentBeDeclined(Entities.Assignment.Status assignmentStatus, Entities.Activity.Status activityStatus)
        {
            // Check Activity Status
            if (activityStatus >= Entities.Activity.Status.Completed)
            {
                return false;
            }

            // Check Assignment Status
            if (assignmentStatus == Entities.Assignment.Status.Assigned || assignmentStatus == Entities.Assignment.Status.Accepted)
            {
                // Assigned or Accepted may be declined; an assignment that is already Rejected
                // cannot be declined again.
                return true;
            }

            return false;
        }

        /// <summary>
        /// This overload is gated first on the company preference for reporting complete
        /// assignments; when that preference is off, the result is always false. Unlike the
        /// overload that also takes the activity status, it does not look at a Costed activity.
        /// </summary>
        public static bool CanAssignmentBeCompleted(Entities.Assignment.Status assignmentStatus, DateTime? actualStartTime = null, DateTime? actualFinishTime = null)
        {
            bool canBeCompleted = false;

            if (AppCore.CompanyPreferences.IsReportCompleteAssignmentsAllowed)
            {
                // With the feature active, only an actual start time is required. Example:
                // Accepted with a start time and no finish time returns true here, but false on
                // the other branch.
                if (FeatureActive.Instance.IsActive("ChangeStatusOfAllActivitiesByOneAction"))
                {
                    if (assignmentStatus != Entities.Assignment.Status.Completed && 
                        assignmentStatus >= Entities.Assignment.Status.Accepted && 
                        actualStartTime.HasValue)
                    {
                        canBeCompleted = true;
                    }
                }
                else if (assignmentStatus != Entities.Assignment.Status.Completed && 
                         assignmentStatus >= Entities.Assignment.Status.Accepted && 
                         actualStartTime.HasValue &&
                         actualFinishTime.HasValue)
                {
                    // Without the feature, both actual start and actual finish times are needed,
                    // on top of a status of at least Accepted that is not Completed.
                    canBeCompleted = true;
                }
            }
            

            return canBeCompleted;
        }

        /// <summary>
        /// This overload skips the company preference check, but it refuses a Costed activity.
        /// Otherwise it applies the same feature-dependent time rules as the overload above.
        /// </summary>
        public static bool CanAssignmentBeCompleted(Entities.Activity.Status activityStatus, Entities.Assignment.Status assignmentStatus, DateTime? actualStartTime = null, DateTime? actualFinishTime = null)
        {
            bool canBeCompleted = false;

            if (FeatureActive.Instance.IsActive("ChangeStatusOfAllActivitiesByOneAction"))
            {
                if (assignmentStatus != Entities.Assignment.Status.Completed && activityStatus != Entities.Activity.Status.Costed && assignmentStatus >= Entities.Assignment.Status.Accepted && actualStartTime.HasValue)
                {
                    canBeCompleted = true;
                }
            }
            else if (assignmentStatus != Entities.Assignment.Status.Completed && activityStatus != Entities.Activity.Status.Costed && assignmentStatus >= Entities.Assignment.Status.Accepted && actualStartTime.HasValue && actualFinishTime.HasValue)
            {
                canBeCompleted = true;
            }

            return canBeCompleted;
        }

        /// <summary>
        /// Method that determines if an Activity can be finalized
        /// </summary>
        public static bool CanAssignmentBeFinalized(Entities.Activity.Status activityStatus, Entities.Assignment assignment)
        {
            // Finalizing needs either a Completed assignment or a Costed activity. The
            // uncompleted-records query runs only after this status test passes.
            if (assignment.AssignmentStatus == Entities.Assignment.Status.Completed || activityStatus == Entities.Activity.Status.Costed)
            {
                // Even with the right status, any uncompleted entity record linked to the
                // assignment blocks finalizing.
                if (!CommonAppCore.EntityExecutionFactory.CheckHasUncompletedEntityRecords(CommonAppCore.DataConnection, assignment))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Move Assignment methods.
        /// </summary>
        /// <param name="assignmentStatus">Current Assignment Status</param>
        /// <returns>Bool, returns false if move is not allowed.</returns>
        public static bool MoveAssignmentAllowed(Entities.Assignment.Status assignmentStatus)
        {
            // When the company does not allow rescheduling visits, no assignment can be moved,
            // whatever its status.
            if (!AppCore.CompanyPreferences.CanRescheduleVisits)
                return false;
            // Relies on enum order: Started and every later status block a move, and so does
            // Rejected.
            if (assignmentStatus == Entities.Assignment.Status.Rejected || assignmentStatus >= Entities.Assignment.Status.Started)
                return false;
            // Only statuses ordered before Started, other than Rejected, reach this point.
            return true;
        }
    }
}
