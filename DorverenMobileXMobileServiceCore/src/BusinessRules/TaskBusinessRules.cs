/*
 * Decides whether an hours-accounting task may be edited or deleted under its assignment, and
 * proposes a default start time for a new task.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public static class TaskBusinessRules
    {
        /// <summary>
        /// Editable only if the task exists, is neither approved nor processed, and its assignment
        /// is editable; a null task gives false without checking the assignment.
        /// </summary>
        public static bool CanTaskBeEdited(AssignmentModel assignment, HoursAccountingModel task)
        {
            var canBeEdited = false;
            if (task != null
                && !task.Approved
                && !task.Processed
                && AssignmentBusinessRules.CanAssignmentBeEdited(assignment))
            {
                canBeEdited = true;
            }

            return canBeEdited;
        }

        /// <summary>
        /// Deletion also requires the task to be an hours-accounting line.
        /// </summary>
        public static bool CanTaskBeDeleted(AssignmentModel assignment, HoursAccountingModel task)
        {
            return (task.IsHoursAccountingLine
                && CanTaskBeEdited(assignment, task));
        }

        /// <summary>
        /// Returns the latest end time among the tasks that have a start, or assignmentStartTime if
        /// none do. The first such task replaces the assignment start even when it ends earlier: an
        /// assignment at 08:00 with a single task starting 07:00 and lasting 30 minutes gives
        /// 07:30.
        /// </summary>
        public static DateTime DetermineDefaultStartTime(List<HoursAccountingModel> taskModels, DateTime assignmentStartTime)
        {
            var startTime = DateTime.UtcNow;
            startTime = assignmentStartTime;

            var isFirstTask = true;
            foreach (HoursAccountingModel task in taskModels)
            {
                if (task.StartTime.HasValue)
                {
                    var duration = task.Duration;

                    DateTime endTask;

                    // A task whose end would pass DateTime.MaxValue is skipped, because AddTicks
                    // would throw.
                    if (task.StartTime.Value.Ticks + task.Duration.Ticks <= DateTime.MaxValue.Ticks)
                    {
                        endTask = task.StartTime.Value.AddTicks(task.Duration.Ticks);

                        if (startTime < endTask || isFirstTask)
                        {
                            startTime = endTask;
                            isFirstTask = false;
                        }
                    }
                }
            }

            return startTime;
        }
    }
}
