/*
 * Loads the service engineer's assignments in a queued job and exposes them as one row per
 * assignment per day. Refresh queues BeginRefresh on CommonAppCore.JobQueue. BeginRefresh fetches
 * the models and swaps in a fresh Assignments collection. FillAssignments then appends a row for
 * each start day and, through AddExtraDays, one copy for each further day the assignment spans.
 * SelectionChanged passes the chosen row on as an event on CommonAppCore.EventBus.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class AssignmentListViewModel : ListViewModel
    {
        readonly AssignmentListViewModel.INotifyDataContextPropertyChanged _dataContextPropertyChangedCallBack;

        public interface INotifyDataContextPropertyChanged
        {
            void UpdateDataContextProperty();
        }

        public AssignmentListViewModel() : this(null)
        {
        }

        public AssignmentListViewModel(AssignmentListViewModel.INotifyDataContextPropertyChanged cb)
        {
            _dataContextPropertyChangedCallBack = cb;
            // Nothing is loaded in the designer or before AppCore finishes initialising; in those
            // cases Assignments stays unfilled until Refresh is called.
            if (CommonAppCore.IsInDesignMode || !AppCore.Instance.IsInitializationComplete)
            {
                return;
            }
            Refresh();
        }

        public void Refresh()
        {
            // The job runs BeginRefresh with the JobResult the queue supplies and hands that same
            // result back.
            CommonAppCore.JobQueue.AddJob("RefreshAssignments", s =>
            {
                return BeginRefresh(s);
            }, "Visits", "Assignment", "Activity");
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            List<AssignmentListItemModel> assignmentModels = AssignmentListItemModel.GetAssignmentListItems(AppCore.CompanyPreferences.ServiceEngineerId);
            // A new collection is assigned before filling, so rows from an earlier refresh are
            // replaced rather than added to.
            Assignments = new ObservableCollection<AssignmentListItemViewModel>();

            FillAssignments(assignmentModels);
            return jobResult;
        }

        public AssignmentListViewModel InitializeCallBacks(AssignmentListViewModel.INotifyDataContextPropertyChanged i)
        {
            return this;
        }

        public ObservableCollection<AssignmentListItemViewModel> Assignments
        {
            get
            {
                return GetValue<ObservableCollection<AssignmentListItemViewModel>>("Assignments");
            }
            set
            {
                SetValue("Assignments", value);
            }
        }

        private void FillAssignments(List<AssignmentListItemModel> assignmentModels)
        {
            foreach (AssignmentListItemModel assignmentModel in assignmentModels)
            {
                DateTime plannedStartTime = assignmentModel.AssignmentPlannedStartTime.GetValueOrDefault();
                DateTime plannedFinishTime = assignmentModel.AssignmentPlannedFinishTime.GetValueOrDefault();

                // The first row stands for the planned start day. A missing start time gives
                // DateTime.MinValue here.
                assignmentModel.ListItemDay = plannedStartTime.Date;
                Assignments.Add(new AssignmentListItemViewModel(assignmentModel));
                AddExtraDays(assignmentModel, plannedStartTime, plannedFinishTime);
            }
        }

        private void AddExtraDays(AssignmentListItemModel assignmentModel, DateTime PlannedStartTime, DateTime PlannedFinishTime)
        {
            if (PlannedStartTime.Date != PlannedFinishTime.Date)
            {
                TimeSpan duration = PlannedFinishTime - PlannedStartTime;
                int daysDuration = duration.Days;

                // Rounds a partial day up. Monday 09:00 to Wednesday 17:00 is 2 days 8 hours, so
                // daysDuration becomes 3 and the loop adds rows for day 1 and day 2, the Tuesday
                // and the Wednesday.
                if (duration.TotalDays > duration.Days)
                {
                    daysDuration++;
                }

                for (int day = 1; day < daysDuration; day++)
                {
                    AssignmentListItemModel extraDayAssignment = assignmentModel.GetShallowCopy();
                    // Each extra row uses the object from GetShallowCopy, so its ListItemDay can
                    // differ from the original's start day. The day is set one second past
                    // midnight, and the item view model compares only its Date.
                    extraDayAssignment.ListItemDay = PlannedStartTime.Date + new TimeSpan(day, 0, 0, 1);
                    Assignments.Add(new AssignmentListItemViewModel(extraDayAssignment));
                }
            }

        }

        public void SelectionChanged(AssignmentListItemViewModel assignmentListItemViewModel)
        {
            CommonAppCore.EventBus.PublishAsync(new AssignmentListItemSelectionChanged(this, assignmentListItemViewModel));
        }

    }
}
