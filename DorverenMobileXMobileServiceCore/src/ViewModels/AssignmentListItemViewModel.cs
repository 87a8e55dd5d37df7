/*
 * Wraps one AssignmentListItemModel as a list row for a single day, its ListItemDay, and decides
 * which planned start and finish parts that row shows. The flags compare the planned start, the
 * planned finish and the row day by calendar date only. A multi-day assignment therefore shows its
 * start time only on the start day's row, and a finish date on every row except the finish day's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class AssignmentListItemViewModel : ListItemViewModel
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AssignmentListItemModel _Assignment;

        public AssignmentListItemViewModel()
        {
            var test = CommonAppCore.IsInDesignMode;
        }

        public AssignmentListItemViewModel(AssignmentListItemModel assignment)
        {
            Assignment = assignment;
        }

        public AssignmentListItemModel Assignment
        {
            get
            {
                return _Assignment;
            }
            set
            {
                // A null value always raises the notice; a non-null value raises it only when it
                // differs from the current one.
                if (value == null || !value.Equals(_Assignment))
                {
                    _Assignment = value;
                    RaisePropertyChanged("Assignment");
                }
            }
        }

        public bool IsPlannedStartTimeVisible
        {
            get
            {
                bool isVisible = false;

                // A missing planned time becomes DateTime.MinValue. If both are missing they share
                // a date, so the start time is shown.
                DateTime plannedStart = Assignment.AssignmentPlannedStartTime.GetValueOrDefault();
                DateTime plannedFinish = Assignment.AssignmentPlannedFinishTime.GetValueOrDefault();
                DateTime listItemDay = (DateTime)Assignment.ListItemDay;

                if (plannedStart.Date == plannedFinish.Date || listItemDay.Date == plannedStart.Date)
                {
                    isVisible = true;
                }

                return isVisible;
            }
        }
        public bool IsPlannedStartDateVisible
        {
            get
            {
                return false;
            }
        }
        public bool IsPlannedFinishTimeVisible
        {
            get
            {
                return true;
            }
        }
        public bool IsPlannedFinishDateVisible
        {
            get
            {
                bool isVisible = false;

                DateTime plannedStart = Assignment.AssignmentPlannedStartTime.GetValueOrDefault();
                DateTime plannedFinish = Assignment.AssignmentPlannedFinishTime.GetValueOrDefault();
                DateTime listItemDay = (DateTime)Assignment.ListItemDay;

                // For a start Monday 09:00 and a finish Wednesday 17:00, the Monday and Tuesday
                // rows show the finish date and the Wednesday row does not. A same-day assignment
                // never shows it.
                if (plannedStart.Date != plannedFinish.Date && listItemDay.Date != plannedFinish.Date)
                {
                    isVisible = true;
                }

                return isVisible;
            }
            
        }
    }
}
