using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    /// <summary>
    /// Handles the rules for combining assignments into visits
    /// </summary>
    public static class VisitBusinessRules
    {
        /// <summary>
        /// Padded Start Date on or before visit start date
        /// Padded Start Date after visit end date
        /// Location Same
        /// Sold to Same
        /// Has Travel 		- Only CW W/ Travel can add Travel data
        /// 						- Send Travel when interrupted by anothers
        /// Time Between Assignments
        ///                 - Send Travel when interrupted by anothers
        /// Service Order Same
        /// Travel time must be included in SS/SE availability and in the visit length 
        /// </summary>
        /// <typeparam name="V"></typeparam>
        /// <typeparam name="A"></typeparam>
        /// <param name="assignments"></param>
        /// <param name="serviceEngineerId"></param>
        /// <param name="isPlanned"></param>
        /// <returns></returns>
        public static List<V> ComposeVisits<V, A>(List<A> assignments, String serviceEngineerId, Boolean isPlanned)
            where V : VisitModel<A>, new()
            where A : AssignmentModel
        {
            var visitsList = new List<V>();

            V currentVisit = null;
            V lastVisit = null;

            var nonOwnerAssignmentBuffer = new List<A>();

            String lastLocationAddressCode = null;
            String lastSoldToBusinessPartner = null;
            String lastServiceOrderCode = null;
            var lastVisitLineNumber = 0;

            String lastLocationAddressCodeForCurrentVisit = null;
            String lastSoldToBusinessPartnerForCurrentVisit = null;
            String lastServiceOrderCodeForCurrentVisit = null;
            var lastVisitLineNumberForCurrentVisit = 0;

            String debugLogReportBreak = null;
            String debugLogReportBreakDescription = null;

            // Sort the assignments on ServiceOrderCode, and then make sure the PadededStart is ordered correctly to prevent broken travel time
            // Sort dependant upon the setting Planned/UnPlanned SubTabs          
            // Sort the assignments on ServiceOrderCode, and then make sure the PadededStart is ordered correctly to prevent broken travel time
            // UnPlanned Sort by Service Order first      
            // Planned SubTab
            List<A> sortedAssignments;
            if (isPlanned)
            {
                sortedAssignments = new List<A>();
                if (AppCore.ProfileEnvironmentSettings.SplitVisitOnOverlap)
                {
                    sortedAssignments = assignments.OrderBy(x => x.AssignmentPlannedStartTime).ThenBy(x => x.AssignmentPk).ToList();
                }
                else
                {
                    sortedAssignments = assignments.OrderBy(x => x.ServiceOrderCode).ThenBy(x => x.AssignmentPlannedStartTime).ToList();
                }
            }
            else
            {
                sortedAssignments = assignments.OrderBy(x => x.ServiceOrderCode).ThenBy(x => x.LNVisitLineNumber).ThenBy(x => x.AssignmentPlannedStartTime).ToList();
            }

            // Each assignment runs through the break checks until it settles in a visit. A second
            // pass happens only when a break rolled back into the previous visit (forceNewVisit),
            // so the same assignment is tested again against that restored visit.
            foreach (var nextAssignment in sortedAssignments)
            {
                do
                {
                    var forceNewVisit = false;

                    // The break checks are an else-if chain, so only the first matching reason is
                    // recorded. The order below sets which reason is logged and which one wins. A
                    // visit line number of 0 never forces a break on its own.
                    if (lastVisitLineNumber != nextAssignment.LNVisitLineNumber && nextAssignment.LNVisitLineNumber > 0)
                    {
                        debugLogReportBreak = "LNVisitLineNumber";
                        debugLogReportBreakDescription = $"{nextAssignment.LNVisitLineNumber}";
                    }
                    // Location
                    else if (lastLocationAddressCode != nextAssignment.EffectiveActivityLocationAddressCode)
                    {
                        debugLogReportBreak = "LocationAdress";
                        debugLogReportBreakDescription = nextAssignment.EffectiveActivityLocationAddressCode;
                    }
                    // Sold
                    else if (lastSoldToBusinessPartner != nextAssignment.SoldToBusinessPartner)
                    {
                        debugLogReportBreak = "SoldToBusinessPartner";
                        debugLogReportBreakDescription = nextAssignment.SoldToBusinessPartner;
                    }
                    // Travel
                    else if (nextAssignment.PlannedTravelStartTime.HasValue && 
                             nextAssignment.PlannedTravelStartTime < nextAssignment.AssignmentPlannedStartTime
                             && (nextAssignment.PlannedTravelStartTime != nextAssignment.PlannedTravelFinishTime || nextAssignment.TravelDuration.Ticks != 0)
                             && nextAssignment.ServiceEngineerId == serviceEngineerId)
                    {
                        debugLogReportBreak = "HasTravel";
                        debugLogReportBreakDescription = nextAssignment.PlannedTravelStartTime.ToString();                             
                    }
                    else if (nextAssignment.LNVisitLineNumber == 0 && currentVisit != null && currentVisit.Assignments.Count > 0 && SplitVisitOnTime(currentVisit, nextAssignment))
                    {
                        debugLogReportBreak = "TimeBetweenAssignments";
                        debugLogReportBreakDescription = nextAssignment.AssignmentPlannedStartTime.ToString();
                    }
                    else if (lastServiceOrderCode != nextAssignment.ServiceOrderCode)
                    {
                        debugLogReportBreak = "ServiceOrder";
                        debugLogReportBreakDescription = nextAssignment.ServiceOrderCode;
                    }
                    // This shouldn't happen because many CW monitoring is supported
                    else if (nextAssignment.ServiceEngineerId != serviceEngineerId &&
                        ((nextAssignment.AssignmentPlannedStartTime > currentVisit.AssignmentPlannedFinishTime)
                        || (nextAssignment.AssignmentPlannedFinishTime < currentVisit.AssignmentPlannedStartTime)))
                    {
                        debugLogReportBreak = "CoWorkerOutsideVisitTime";
                        debugLogReportBreakDescription = nextAssignment.ServiceEngineerId.ToString();
                    }                    

                    if (debugLogReportBreak != null)
                    {
                        // A co-worker break neither closes the visit nor changes the grouping
                        // keys. debugLogReportBreak therefore stays "CoWorkerOutsideVisitTime"
                        // until the next real break, and that keeps the co-worker assignment out
                        // of the buffer.
                        if (debugLogReportBreak != "CoWorkerOutsideVisitTime")
                        {
                            lastLocationAddressCode = nextAssignment.EffectiveActivityLocationAddressCode;
                            lastSoldToBusinessPartner = nextAssignment.SoldToBusinessPartner;
                            lastServiceOrderCode = nextAssignment.ServiceOrderCode;
                            lastVisitLineNumber = nextAssignment.LNVisitLineNumber;

                            if (currentVisit == null)
                            {
                                // First visit, do nothing
                                currentVisit = new V();
                            }
                            else if (currentVisit.AssignmentPk != null)
                            {
                                // Visit filled so create new visit
                                DetermineAdditionalVisitProperties<V, A>(serviceEngineerId, currentVisit);

                                // Co-worker assignments collected since the last break are
                                // appended after the owner assignments. They become part of the
                                // visit being closed, not the new one.
                                if (nonOwnerAssignmentBuffer.Count > 0)
                                {
                                    currentVisit.Assignments.AddRange(nonOwnerAssignmentBuffer);
                                }

                                lastVisit = currentVisit;

                                // The values are saved only here, where they already hold the new
                                // assignment's keys, not the closed visit's. A later rollback
                                // restores these keys, so the re-test of the same assignment does
                                // not break again on the same key.
                                lastLocationAddressCodeForCurrentVisit = lastLocationAddressCode;
                                lastServiceOrderCodeForCurrentVisit = lastServiceOrderCode;
                                lastSoldToBusinessPartnerForCurrentVisit = lastSoldToBusinessPartner;
                                lastVisitLineNumberForCurrentVisit = lastVisitLineNumber;

                                visitsList.Add(currentVisit);
                                currentVisit = new V();

                                if (Logger.IsDebugEnabled())
                                {
                                    Logger.Debug($"Break on {debugLogReportBreak}:{debugLogReportBreakDescription} {currentVisit.AssignmentPlannedStartTime}-{nextAssignment.AssignmentPlannedFinishTime}");
                                }
                            }
                            else if (visitsList.Count > 0)
                            {
                                // Back up if current visit is empty
                                // reset var
                                currentVisit = lastVisit;
                                lastLocationAddressCode = lastLocationAddressCodeForCurrentVisit;
                                lastServiceOrderCode = lastServiceOrderCodeForCurrentVisit;
                                lastSoldToBusinessPartner = lastSoldToBusinessPartnerForCurrentVisit;
                                lastVisitLineNumber = lastVisitLineNumberForCurrentVisit;

                                if (visitsList.Count > 0)
                                {
                                    visitsList.Remove(visitsList.Last());
                                }

                                // This loops again so the same assignment is re-checked against
                                // the restored visit and restored keys.
                                forceNewVisit = true;
                            }

                            // Any co-worker assignments buffered since the last break are
                            // discarded here. This covers both the close path, after they were
                            // added to the closed visit, and the rollback path, where they are
                            // dropped.
                            nonOwnerAssignmentBuffer = new List<A>();
                            debugLogReportBreak = null;
                        }
                    }

                    // check if we need to start a new visit
                    if (!forceNewVisit)
                    {
                        break;
                    }

                }
                while (true);

                // Add the assignment to the current visit or buffer it                            
                if (nextAssignment.ServiceEngineerId == serviceEngineerId)
                {
                    // The first owner assignment sets the visit's fields through Fill. Later owner
                    // assignments only push the finish time later; the start time stays that of
                    // the first owner assignment in sort order.
                    if (currentVisit.AssignmentPk == null)
                    {
                        // Paint local var from first assignment
                        // Some Paints Are overridden as needed
                        currentVisit.Fill(nextAssignment);
                    }
                    else
                    {
                        if (nextAssignment.AssignmentPlannedFinishTime > currentVisit.AssignmentPlannedFinishTime)
                        {
                            currentVisit.AssignmentPlannedFinishTime = nextAssignment.AssignmentPlannedFinishTime;
                        }
                    }    
                    
                    currentVisit.Assignments.Add(nextAssignment);
                }
                else
                {
                    // Co-worker assignments are buffered and attached when the visit closes, so
                    // they never drive Fill or the visit's times.
                    if (debugLogReportBreak == null || debugLogReportBreak != "CoWorkerOutsideVisitTime")
                    {
                        nonOwnerAssignmentBuffer.Add(nextAssignment);
                    }
                }
            }

            // Add currentVisit if it contains an owner assignment
            if (currentVisit != null && currentVisit.AssignmentPk != null)
            {
                DetermineAdditionalVisitProperties<V, A>(serviceEngineerId, currentVisit);

                if (nonOwnerAssignmentBuffer.Count > 0)
                {
                    currentVisit.Assignments.AddRange(nonOwnerAssignmentBuffer);
                }

                visitsList.Add(currentVisit);
            }

            return visitsList;
        }

        private static void DetermineAdditionalVisitProperties<V, A>(String serviceEngineerId, V currentVisit) where V : VisitModel<A>, new() where A : AssignmentModel
        {
            // All of the Determine* helpers below filter by serviceEngineerId themselves, except
            // DetermineIsRental, which considers every assignment on the visit, including
            // co-workers'.
            var assignments = currentVisit.Assignments.Cast<AssignmentModel>().ToList();

            currentVisit.VisitStatusResult = DetermineVisitStatus(assignments, serviceEngineerId);
            currentVisit.MoveAllowed = DetermineMoveAllowed(assignments, serviceEngineerId);
            currentVisit.VisitPriorityValue = DetermineVisitPriority(assignments, serviceEngineerId);

            DetermineEarliestStartLatestFinishTime(assignments, serviceEngineerId, out var earliestStartTime, out var latestFinishTime);

            currentVisit.EarliestStartTime = earliestStartTime;
            currentVisit.LatestFinishTime = latestFinishTime;
            currentVisit.Appointment = DetermineIsAppointment(assignments, serviceEngineerId);
            currentVisit.IsRental = DetermineIsRental(assignments);
        }

        /// <summary>
        /// Assignments are grouped by consecutive runs of (TopItem, TopItemSerialNumber) after
        /// sorting by planned start. The same top item at two non-adjacent times therefore yields
        /// two groups.
        /// </summary>
        public static List<VisitActivityListItemViewModel> ComposeTopItems(List<VisitAssignmentItemViewModel> assignments)
        {
            var topItems = new List<VisitActivityListItemViewModel>();

            VisitActivityListItemViewModel topItem = null;
            String lastTopItem = null;
            String lastTopItemSerialNumber = null;

            foreach (var assignment in assignments.OrderBy(x => x.Assignment.AssignmentPlannedStartTime)
                                                  .ThenBy(x => x.Assignment.TopItem)
                                                  .ThenBy(x => x.Assignment.TopItemSerialNumber))
            {

                // A new group starts on the first assignment or whenever the top item or its
                // serial number changes from the previous row.
                if (topItem == null || lastTopItem != assignment.Assignment.TopItem || lastTopItemSerialNumber != assignment.Assignment.TopItemSerialNumber)
                {
                    // End one item list and create a new grouped activity view item holder 
                    TryAddTopItem(topItems, topItem);

                    topItem = new VisitActivityListItemViewModel();
                    topItem.TopItem = assignment.Assignment;
                    topItem.Assignments = new List<VisitAssignmentItemViewModel>();

                    lastTopItem = assignment.Assignment.TopItem;
                    lastTopItemSerialNumber = assignment.Assignment.TopItemSerialNumber;
                }

                topItem.Assignments.Add(assignment);
            }

            TryAddTopItem(topItems, topItem);

            return topItems;
        }

        /// <summary>
        /// A null holder is skipped and returns false. This happens on the first call in
        /// ComposeTopItems, made before any group exists.
        /// </summary>
        private static Boolean TryAddTopItem(List<VisitActivityListItemViewModel> topItemList, VisitActivityListItemViewModel topItem)
        {
            var wasAdded = false;

            if (topItem != null)
            {
                // The header is hidden for a single-assignment group whose item is the top item
                // itself, since the header would just repeat the row. A filter can force it to
                // stay visible.
                if (((topItem.Assignments.Count == 1)
                    && (topItem.Assignments[0].Assignment.Item == topItem.Assignments[0].Assignment.TopItem))
                    && (topItem.Assignments[0].Assignment.SerialNumber == topItem.Assignments[0].Assignment.TopItemSerialNumber)
                    && !topItem.Assignments[0].ForceVisibleHeaderForFiltering)
                {
                    topItem.HideHeader = true;
                }

                // The header is also hidden whenever the first assignment has no serial number.
                // This check ignores ForceVisibleHeaderForFiltering.
                if (topItem.Assignments.Count >= 1 && String.IsNullOrEmpty(topItem.Assignments[0].Assignment.SerialNumber))
                {
                    topItem.HideHeader = true;
                }

                topItemList.Add(topItem);
                wasAdded = true;
            }

            return wasAdded;
        }

        private static String DetermineLocationAddressCode(AssignmentModel assignment)
        {
            // Use the activity address first, fall back to the service order address
            var result = assignment.ActivityLocationAddressCode;

            if (string.IsNullOrWhiteSpace(result))
            {
                result = assignment.ServiceOrderLocationAddressCode;
            }
            return result;
            
        }

        /// <summary>
        ///  Determine <see cref="VisitStatusResult"/> for a <see cref="VisitModel"/> object based on the assignments of the service engineer
        /// </summary>
        /// <param name="assignments"></param>
        /// <param name="serviceEngineerId"></param>
        /// <returns></returns>
        public static VisitStatusResult DetermineVisitStatus(List<AssignmentModel> assignments, String serviceEngineerId)
        {
            // The result is a bit set: each distinct state of the engineer's own assignments is
            // OR-ed in, and Unknown adds nothing. If the engineer has no assignments on the visit,
            // the result stays Unknown.
            var statesCombined = AssignedActivityStates.Unknown;
            var state = AssignedActivityStates.Unknown;

            foreach (var assignment in assignments.Where(x => x.ServiceEngineerId == serviceEngineerId))
            {
                state = ConvertToAssignedActivityState(assignment.AssignmentStatus, assignment.ActivityStatus);

                if (state != AssignedActivityStates.Unknown && !statesCombined.HasFlag(state))
                {
                    statesCombined |= state;
                }
            }

            return new VisitStatusResult(statesCombined);
        }

        /// <summary>
        /// This will pick the one visit status and determine which one is represented by a specific menu item
        /// </summary>
        /// <param name="newAssignmentStatus"></param>
        /// <param name="newActivityStatus"></param>
        /// <returns></returns>
        public static VisitStatus ConvertToVisitStatus(Assignment.Status newAssignmentStatus, Activity.Status newActivityStatus)
        {
            switch (newAssignmentStatus)
            {
                case Assignment.Status.Unknown:
                    return VisitStatus.Unknown;
                case Assignment.Status.Assigned:
                    // An assignment that is Assigned but whose activity is still Planned is
                    // reported as Planned rather than Assigned.
                    if (newActivityStatus == Activity.Status.Planned)
                    {
                        return VisitStatus.Planned;
                    }

                    return VisitStatus.Assigned;
                case Assignment.Status.Rejected:
                    return VisitStatus.Rejected;
                case Assignment.Status.Accepted:
                    return VisitStatus.Accepted;
                case Assignment.Status.Started:
                    return VisitStatus.Started;
                case Assignment.Status.Stopped:
                    return VisitStatus.Stopped;
                case Assignment.Status.Completed:
                    return VisitStatus.Completed;
                default:
                    return VisitStatus.Unknown;
            }
        }

        private static AssignedActivityStates ConvertToAssignedActivityState(Assignment.Status assignmentStatus, Activity.Status activityStatus)
        {
            AssignedActivityStates assignedStatus;

            switch (assignmentStatus)
            {
                case Assignment.Status.Assigned:
                    assignedStatus = AssignedActivityStates.Assigned;
                    break;
                case Assignment.Status.Rejected:
                    assignedStatus = AssignedActivityStates.Rejected;
                    break;
                case Assignment.Status.Accepted:
                    assignedStatus = AssignedActivityStates.Accepted;
                    break;
                case Assignment.Status.Started:
                    assignedStatus = AssignedActivityStates.Started;
                    break;
                case Assignment.Status.Stopped:
                    assignedStatus = AssignedActivityStates.Stopped;
                    break;
                case Assignment.Status.Completed:
                    assignedStatus = AssignedActivityStates.Completed;
                    break;
                default:
                    assignedStatus = AssignedActivityStates.Unknown;
                    break;
            }

            // Overwrite state based on ActivityStatus
            switch (activityStatus)
            {
                case Activity.Status.Planned:
                    assignedStatus = AssignedActivityStates.Planned;
                    break;
                case Activity.Status.Costed:
                    assignedStatus = AssignedActivityStates.Costed;
                    break;
                case Activity.Status.Free:
                case Activity.Status.Released:
                case Activity.Status.Completed:
                case Activity.Status.Closed:
                case Activity.Status.Canceled:
                    break;
                default:
                    assignedStatus = AssignedActivityStates.Unknown;
                    break;
            }

            return assignedStatus;
        }

        /// <summary>
        /// Determine whether or not a move, breaking, cancel, or service hold is allowed on a <see cref="VisitModel"/> object
        /// This evaluates teh status of the <see cref="Assignment"/> and the <see cref="Activity"/>
        /// </summary>
        /// <param name="assignments"></param>
        /// <param name="serviceEngineerId"></param>
        /// <returns></returns>
        public static bool DetermineMoveAllowed(List<AssignmentModel> assignments, String serviceEngineerId)
        {
            // Check Activities
            if (assignments.Where(x => x.ServiceEngineerId == serviceEngineerId && !ActivityBusinessRules.MoveActivityAllowed(x.ActivityStatus, x.IsRental)).FirstOrDefault() != null)
            {
                return false;
            }

            // Check Assignments
            if (assignments.Where(x => x.ServiceEngineerId == serviceEngineerId && !AssignmentBusinessRules.MoveAssignmentAllowed(x.AssignmentStatus)).FirstOrDefault() != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determine whether or not a visit should be split due to time span between current assignment and previous assignment
        /// </summary>
        /// <param name="currentVisit"></param>
        /// <param name="assignment"></param>
        /// <returns></returns>
        private static bool SplitVisitOnTime(VisitModel currentVisit, AssignmentModel assignment)
        {
            // If preference "Split Assignments Based on Time Interval" is off then do not split visits over time
            if (!AppCore.ProfileEnvironmentSettings.SplitVisitOnTime)
            {
                return false;
            }
            // Time that has to pass between activities in order for the visit to be split
            var splitVisitTime = (double)AppCore.ProfileEnvironmentSettings.SplitVisitTime.GetValueOrDefault();
            
            //Check if there is a record (cluster assignment) that overlaps the current assignment. If yes then visits should not be split
            if(assignment.AssignmentPlannedStartTime.Value <= currentVisit.AssignmentPlannedFinishTime.Value) 
            {
                return false;
            }
            else
            {
                // Worked example: visit finishes 10:00, next assignment starts 10:45, so the gap
                // is 45 minutes. With SplitVisitTime 30 the visit splits; with 60 it does not. A
                // gap exactly equal to the setting does not split.
                var timeDifference = assignment.AssignmentPlannedStartTime.Value - currentVisit.AssignmentPlannedFinishTime.Value;
                // If time between current assignment and previous assignment is bigger than the supplied value then split visits
                if (timeDifference.TotalMinutes > splitVisitTime)
                    return true;
                else
                    return false;

            }
        }

        // Visit takes on the priority of the lowest assignment (lowest is the most urgent)
        // Priority: Problem > Customer > SerializedItem
        // Problem
        // Customer
        // SerializedItem
        public static Int32 DetermineVisitPriority(List<AssignmentModel> assignments, String serviceEngineerId)
        {
            // Default priority value if there is no problem, customer or serialized item priority found
            var defaultPriorityValue = 100;
            // 100 is a sentinel meaning "no priority". Values of 0 or null are mapped to it, and a
            // result still at 100 at the end is returned as 0.
            var visitPriority = defaultPriorityValue;

            foreach (var assignment in assignments.Where(x => x.ServiceEngineerId == serviceEngineerId))
            {
                // Set default priority value for unset state
                var priorityValuesList = new[] { 
                    assignment.ProblemPriorityValue.GetValueOrDefault() == 0 ? defaultPriorityValue : assignment.ProblemPriorityValue.Value, 
                    assignment.CustomerPriorityValue.GetValueOrDefault() == 0 ? defaultPriorityValue : assignment.CustomerPriorityValue.Value, 
                    assignment.SerializedItemPriorityValue.GetValueOrDefault() == 0 ? defaultPriorityValue : assignment.SerializedItemPriorityValue.Value 
                };

                // Assign the smallest (most urgent) priority value to the visit
                if (priorityValuesList.Min() < defaultPriorityValue && priorityValuesList.Min() < visitPriority)
                {
                    visitPriority = priorityValuesList.Min();
                }
            }

            // If there is no problem, customer or serialized item priority found then clear visit priority bar
            if (visitPriority == defaultPriorityValue)
                visitPriority = 0;

            return visitPriority;
        }

        /// <summary>
        /// Determines the earliest times that an assignment can be started, and the latest time that an assignment will be finished.
        /// </summary>
        /// <param name="assignments"></param>
        /// <param name="serviceEngineerId"></param>
        /// <param name="earliestStartTime"></param>
        /// <param name="latestFinishTime"></param>
        public static void DetermineEarliestStartLatestFinishTime(List<AssignmentModel> assignments, String serviceEngineerId, out DateTime? earliestStartTime, out DateTime? latestFinishTime)
        {
            earliestStartTime = null;
            latestFinishTime = null;

            foreach (var assignment in assignments.Where(x => x.ServiceEngineerId == serviceEngineerId))
            {
                // Set to earliest Start Time found in assignments
                if (assignment.EarliestStartTime != null && assignment.EarliestStartTime != DateTime.MinValue)
                {
                    if (earliestStartTime == null || (DateTime.Compare((DateTime)assignment.EarliestStartTime, (DateTime)earliestStartTime) <= 0))
                    {
                        earliestStartTime = (DateTime)assignment.EarliestStartTime;
                    }
                }

                // Set to latest Finish Time found in assignments
                if (assignment.LatestFinishTime != null && assignment.LatestFinishTime != DateTime.MinValue)
                {
                    if (latestFinishTime == null || (DateTime.Compare((DateTime)assignment.LatestFinishTime, (DateTime)latestFinishTime) >= 0))
                    {
                        latestFinishTime = (DateTime)assignment.LatestFinishTime;
                    }
                }
            }
        }

        /// <summary>
        /// Determines if any assignment in an assignment is an appointment
        /// </summary>
        /// <param name="assignments"></param>
        /// <param name="serviceEngineerId"></param>
        /// <returns></returns>
        public static Boolean DetermineIsAppointment(List<AssignmentModel> assignments, String serviceEngineerId)
        {
            return assignments.Any(x => x.Appointment && x.ServiceEngineerId == serviceEngineerId);
        }

        /// <summary>
        /// Determines if any assignment in an assignment is a rental
        /// </summary>
        /// <param name="assignments"></param>
        /// <returns></returns>
        public static Boolean DetermineIsRental(List<AssignmentModel> assignments)
        {
            return assignments.Any(x => x.IsRental);
        }

        /// <summary>
        /// Determines if visits are allowed to be moved on the agenda
        /// </summary>
        /// <returns></returns>
        public static Boolean MoveVisitsAllowed()
        {
            if (!AppCore.CompanyPreferences.CanRescheduleVisits)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Confirm that the service order is in start status and has not been deleted and the service order delete has not been synced to LN
        /// </summary>
        /// <param name="visitId"></param>
        /// <returns></returns>
        public static bool CanDelete(int visitId)
        {
            var query = "SELECT SOR.* " +
                "FROM ServiceOrder AS SOR " +
                "JOIN Assignment AS ASS " +
                "ON SOR.ServiceOrderCode = ASS.ServiceOrderCode " +
                "JOIN VisitAssignment AS VTA " +
                " ON ASS.Pk = VTA.AssignmentPk " +
                "WHERE VTA.VisitId = ?1";

            // Only the first service order found is checked, even if the visit's assignments span
            // several orders.
            var serviceOrder = CommonAppCore.DataConnection.Query<ServiceOrder>(query, visitId).FirstOrDefault();

            // not found
            if (serviceOrder == null) return false;

            // only a service order created on the device and not yet synced can be deleted
            if (serviceOrder.State != UpdatableEntityState.New)
            {
                return false;
            }

            var serviceOrderDeleteStatus = ServiceOrder.ServiceOrderDeleteModel.GetLocalDeletionList(CommonAppCore.DataConnection, serviceOrder.Pk).FirstOrDefault();

            // Service Order delete has been synced to LN
            if (serviceOrderDeleteStatus?.HasBeenSynced ?? false) return false;

            return true;
        }

        public static Boolean CanVisitBeEdited(VisitDetailModel visit, Boolean activitiesExist)
        {
            if (visit == null)
            {
                return false;
            }

            // A visit without activities is always editable. The rental and move checks apply only
            // when activities exist.
            if (!activitiesExist)
            {
                return true;
            }

            if (visit.IsRental)
            {
                return false;
            }

            if (VisitBusinessRules.MoveVisitsAllowed() && visit.MoveAllowed)
            {
                return true;
            }

            return false;
        }

        public static string GetTranslatedVisitStatus(VisitModel visitModel)
        {
            // The Unknown label is looked up first so there is a value to return when
            // MaxStatusCode is Unknown.
            string translatedStatus = CommonAppCore.LabelDictionary[Utils.EnumToLnString(VisitStatus.Unknown), "AssignmentStatus"].LabelText;

            if (visitModel.MaxStatusCode == Entities.VisitStatus.Unknown) return translatedStatus;

            translatedStatus = CommonAppCore.LabelDictionary[Utils.EnumToLnString(visitModel.MaxStatusCode), "AssignmentStatus"].LabelText;

            if (visitModel.HasPartialStatus)
            {
                // With a partial status, the "partially." key replaces the plain status label.
                translatedStatus = CommonAppCore.LabelDictionary["partially." + Utils.EnumToLnString(visitModel.MaxStatusCode), "AssignmentStatus"].LabelText;
            }

            return translatedStatus;
        }

        /// <summary>
        /// Check if mx-allow-changing-finalized-visit is set to Yes.
        /// No activities are costed,
        /// Visit has status Finalized
        /// </summary>
        /// <returns></returns>
        public static bool IsAllowChangingFinalizedVisitApplicable(IDataConnection dataConnection, VisitModel visit)
        {
            // Editing a finalized visit is allowed only when the company preference is Yes and the
            // visit is not fully costed.
            return visit.MaxStatusCode == VisitStatus.Finalized &&
                   AppCore.CompanyPreferences.AllowChangingFinalizedVisit ==
                   CompanyPreferences.ChangesIfFinalized.Yes && !VisitIsCosted(dataConnection, visit.Id);

        }

        /// <summary>
        /// Returns true if the technician has activities on the visit, at least one of them is Costed or Closed,
        /// and every activity is either Costed, Closed or Canceled.
        /// </summary>
        /// <param name="dataConnection"></param>
        /// <param name="visitId"></param>
        /// <returns></returns>
        public static bool VisitIsCosted(IDataConnection dataConnection, Int32 visitId)
        {
            var query = "SELECT " +
                        " ACT.ActivityStatus " +
                        "FROM Activity AS ACT " +
                        "JOIN Assignment AS ASS " +
                        "ON ACT.ServiceOrderCode = ASS.ServiceOrderCode " +
                        "AND ACT.ActivityLineNumber = ASS.ActivityLineNumber " +
                        "JOIN VisitAssignment AS VTA " +
                        "ON ASS.Pk = VTA.AssignmentPk " +
                        "WHERE VTA.VisitId = ? " +
                        "AND ASS.ServiceEngineerId = ?";
            // The query runs on CommonAppCore.DataConnection and the company's own engineer id,
            // not on the dataConnection parameter.
            var visitActivities = CommonAppCore.DataConnection.Query<Activity>(query, visitId, AppCore.CompanyPreferences.ServiceEngineerId);

            if (visitActivities != null && visitActivities.Count() > 0)
            {
                // Costed means at least one activity is Costed or Closed and every activity is
                // Costed, Closed or Canceled. A visit whose activities are all Canceled is not
                // costed.
                if (visitActivities.Any(x => x.ActivityStatus == Activity.Status.Costed || x.ActivityStatus == Activity.Status.Closed))
                {
                    if (!visitActivities.Any(x => x.ActivityStatus != Activity.Status.Costed && x.ActivityStatus != Activity.Status.Closed && x.ActivityStatus != Activity.Status.Canceled))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Startable if:
        /// - travel is not started
        /// - has a status of Accepted or higher
        /// - has an activity
        ///  - and StartStopTravel feature is active 
        ///  - and WorkscheduleLineCreationRule/TravelOption = 1
        ///  - and WorkscheduleTimeLineCreationRule/TravelOption = 1
        /// </summary>
        /// <param name="visit"></param>
        /// <returns></returns>
        public static Boolean IsStartTravelAllowed(VisitModel visit)
        {
            if (visit != null &&
                !visit.IsTravelStarted &&
                visit.MaxStatusCode >= Entities.VisitStatus.Accepted &&
                visit.ActivityLineNumber != -1 &&
                FeatureActive.Instance.IsActive("StartStopTravel") &&
                AppCore.CompanyPreferences.IsCreatingTravelLinesAllowed(visit.ServiceDepartmentCode) &&
                AppCore.CompanyPreferences.IsCreatingTravelTimeLinesAllowed(visit.ServiceDepartmentCode))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Confirm that travel has been started and StartStopTravel feature is active
        /// </summary>
        /// <param name="visit"></param>
        /// <returns></returns>
        public static Boolean IsStopTravelAllowed(VisitModel visit)
        {
            if (visit != null && visit.IsTravelStarted && FeatureActive.Instance.IsActive("StartStopTravel"))
            {
                return true;
            }

            return false;
        }

        public static Boolean CanBeAccepted(VisitModel visit)
        {
            var result = false;

            if (visit != null)
            {
                // A null setting counts as showing the buttons.
                if (AppCore.ProfileEnvironmentSettings.ShowAcceptDeclineButtonsInAgenda ?? true)
                {
                    var assignedActivityStates = visit.ActivityStates;

                    // At least one assignment must be Assigned, Accepted or Rejected, and none may
                    // be Completed, Costed, Planned, Started or Stopped.
                    if (assignedActivityStates.HasFlag(AssignedActivityStates.Assigned)
                        || assignedActivityStates.HasFlag(AssignedActivityStates.Accepted)
                        || assignedActivityStates.HasFlag(AssignedActivityStates.Rejected))
                    {
                        if (!assignedActivityStates.HasFlag(AssignedActivityStates.Completed)
                            && !assignedActivityStates.HasFlag(AssignedActivityStates.Costed)
                            && !assignedActivityStates.HasFlag(AssignedActivityStates.Planned)
                            && !assignedActivityStates.HasFlag(AssignedActivityStates.Started)
                            && !assignedActivityStates.HasFlag(AssignedActivityStates.Stopped))
                        {
                            // A visit that is already fully Accepted cannot be accepted again. A
                            // mix that still includes Assigned or Rejected can be.
                            if (!assignedActivityStates.HasFlag(AssignedActivityStates.Accepted) || assignedActivityStates.HasFlag(AssignedActivityStates.Assigned) || assignedActivityStates.HasFlag(AssignedActivityStates.Rejected))
                            {
                                result = true;
                            }
                        }
                    }
                }
            }

            return result;
        }

        public static Boolean CanBeDeclined(VisitModel visit)
        {
            var result = false;

            if (visit != null)
            {
                if (AppCore.ProfileEnvironmentSettings.ShowAcceptDeclineButtonsInAgenda ?? true)
                {
                    var assignedActivityStates = visit.ActivityStates;

                    if (assignedActivityStates.HasFlag(AssignedActivityStates.Assigned)
                        || assignedActivityStates.HasFlag(AssignedActivityStates.Accepted)
                        || assignedActivityStates.HasFlag(AssignedActivityStates.Rejected))
                    {
                        if (!assignedActivityStates.HasFlag(AssignedActivityStates.Completed)
                            && !assignedActivityStates.HasFlag(AssignedActivityStates.Costed)
                            && !assignedActivityStates.HasFlag(AssignedActivityStates.Planned)
                            && !assignedActivityStates.HasFlag(AssignedActivityStates.Started)
                            && !assignedActivityStates.HasFlag(AssignedActivityStates.Stopped))
                        {
                            // A visit that is already fully Rejected cannot be declined again. A
                            // mix that still includes Assigned or Accepted can be.
                            if (!assignedActivityStates.HasFlag(AssignedActivityStates.Rejected) || assignedActivityStates.HasFlag(AssignedActivityStates.Assigned) || assignedActivityStates.HasFlag(AssignedActivityStates.Accepted))
                            {
                                result = true;
                            }
                        }
                    }
                }
            }

            return result;
        }
                       
        public static bool VisitHasTexts(IDataConnection dataConnection, int visitId)
        {
            // The visit has texts if any of its assignments has a non-empty text on its service
            // order, activity, problem, solution or assignment. COALESCE makes NULL count as
            // empty.
            var queryString = $@"SELECT VTA.Id FROM VisitAssignment AS VTA
                            JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk
                            JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode
                                AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
                            JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode
                            WHERE VTA.VisitId = ?1 AND 
                                ( COALESCE(SOR.OrderText, '') <> '' OR
                                COALESCE(ACT.ActivityText, '') <> '' OR
                                COALESCE(ACT.ProblemText, '') <> '' OR
                                COALESCE(ACT.SolutionText, '') <> '' OR
                                COALESCE(ASS.AssignmentText, '') <> '')";

            var visitAssignments = dataConnection.Query<VisitAssignment>(queryString, visitId);

            return visitAssignments.Count() > 0;
        }
    }
}
