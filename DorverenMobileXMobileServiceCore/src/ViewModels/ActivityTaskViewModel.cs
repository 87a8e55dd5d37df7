/*
 * Holds the task list for one assignment's activity and keeps it current. Initialize stores the
 * assignment and calls Refresh, which sets the editable state and queues BeginRefresh. That job
 * loads the activity model, rebuilds every ActivityTaskItemViewModel and works out whether new
 * tasks may be added. Three weak event subscriptions call Refresh again on a refresh command, a
 * sync of the selected service order, or a submitted hours-accounting entity. Items call back into
 * RefreshDefaultStartTimes after saving, and Delete removes a task's hours-accounting record when
 * the task rules allow it.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityTaskViewModel : ListViewModel
    {
        /// <summary>
        /// Set only by Initialize. Refresh, BeginRefreshDefaultStartTimes and BeginDelete read it,
        /// so Initialize must run before them.
        /// </summary>
        AssignmentModel _assignment;
        
        /// <summary>
        /// Kept in fields so Dispose can end the subscriptions. Their handlers capture this view
        /// model.
        /// </summary>
        private WeakSubscription<RefreshTaskCommand> _refreshTasksSubscription;
        private WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        private WeakSubscription<EntitySubmitted> _entitySubmittedSubscription;

        public ActivityTaskViewModel()
        {
            _refreshTasksSubscription = new WeakSubscription<RefreshTaskCommand>((x) =>
            {
                Refresh();
            });

            _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>((x) =>
            {
                Refresh();
            });

            // Only a submission whose content equals the HoursAccounting info type name triggers a
            // reload.
            _entitySubmittedSubscription = new WeakSubscription<EntitySubmitted>((x) =>
            {
                if (x.Content == InfoType.HoursAccounting.ToString())
                {
                    Refresh();
                }
            });
        }

        public void Initialize(AssignmentModel assignment)
        {
            _assignment = assignment;
            Refresh();
        }

        public void Refresh()
        {
            // The editable flag is set synchronously, before the queued reload. IsNewTaskAllowed
            // is recomputed in BeginRefresh and raised again when the job completes.
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));
            RaisePropertyChanged("IsNewTaskAllowed");
            RaisePropertyChanged("IsNewTaskEnabled");

            CommonAppCore.JobQueue.AddJob("RefreshActivityTask", (s) => {
                return BeginRefresh(s);
            },
            (r) => {
                RefreshDerivedProperties();
            },
            new string[] {
                    InfoType.Activity.ToString(),
                    InfoType.Assignment.ToString(),
                    InfoType.HoursAccounting.ToString(),
            });
        }

        /// <summary>
        /// The optional assignment replaces the stored one for this load only. If no activity
        /// assignment is found, the item list is left as it was.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult, AssignmentModel assignment = null)
        {
            if (assignment == null)
            {
                assignment = _assignment;
            }
            ModelInstance = ActivityAssignmentModel.GetActivityAssignment(assignment);
            if (ModelInstance == null)
            {
                return jobResult;
            }

            // Rebuilding replaces the whole list, so item view models from earlier loads are no
            // longer in ActivityTaskItems.
            ActivityTaskItems = ActivityTaskItemViewModel.GetTaskItemViewModels(this, assignment);
            bool hasEstimatedLabor = LaborCost.OrderHasEstimatedLabor(CommonAppCore.DataConnection, assignment.ServiceOrderCode);
            // A new task needs a changeable assignment, permission to register hours, and either
            // company permission for new tasks or an order with no estimated labor. For example,
            // with new tasks disallowed, an order with estimated labor gets false and one without
            // gets true.
            IsNewTaskAllowed = IsChangingAllowed && AppCore.CompanyPreferences.IsRegisterHoursAllowed && (AppCore.CompanyPreferences.IsNewTaskAllowed || hasEstimatedLabor == false);
            return jobResult;
        }

        /// <summary>
        /// Recomputes the default starts for all items in a queued job, then refreshes each item's
        /// derived bindings when that job completes.
        /// </summary>
        public void RefreshDefaultStartTimes()
        {
            CommonAppCore.JobQueue.AddJob("RefreshActivityTaskDefaultStartTimes", (s) => {
                return BeginRefreshDefaultStartTimes(s);
            },
            (r) => {
                foreach (ActivityTaskItemViewModel itemViewModel in ActivityTaskItems)
                {
                    itemViewModel.RefreshDerivedBindings();
                }
            },
            new string[] {
                    InfoType.Activity.ToString(),
                    InfoType.Assignment.ToString(),
                    InfoType.HoursAccounting.ToString(),
            });
        }

        public JobResult BeginRefreshDefaultStartTimes(JobResult jobResult)
        {
            // Default start times are filled only when the assignment has a planned start time.
            // Initialize must have run first.
            if (_assignment.AssignmentPlannedStartTime.HasValue)
                ActivityTaskItemViewModel.FillDefaultStartTimes(ActivityTaskItems, _assignment.AssignmentPlannedStartTime.Value);
            return jobResult;
        }

        /// <summary>
        /// Each subscription is disposed if present, before the base class cleans up.
        /// </summary>
        public override void Dispose()
        {
            if(_refreshTasksSubscription != null)
            {
                _refreshTasksSubscription.Dispose();
            }
            if(_selectedServiceOrderSyncedSubscription != null)
            {
                _selectedServiceOrderSyncedSubscription.Dispose();
            }
            if(_entitySubmittedSubscription != null)
            {
                _entitySubmittedSubscription.Dispose();
            }
            base.Dispose();
        }

        public List<ActivityTaskItemViewModel> ActivityTaskItems
        {
            get { return GetValue<List<ActivityTaskItemViewModel>>("ActivityTaskItems"); }
            set { SetValue<List<ActivityTaskItemViewModel>>("ActivityTaskItems", value); }
        }

        public ActivityAssignmentModel ModelInstance
        {
            get { return GetValue<ActivityAssignmentModel>("ModelInstance"); }
            set { SetValue<ActivityAssignmentModel>("ModelInstance", value); }
        }

        public bool IsNewTaskAllowed
        {
            get { return GetValue<bool>("IsNewTaskAllowed"); }
            set { SetNewValue<bool>(value, "IsNewTaskAllowed"); }
        }

        /// <summary>
        /// Depends only on the editable state, whereas IsNewTaskAllowed also checks company
        /// settings and estimated labor.
        /// </summary>
        public bool IsNewTaskEnabled
        {
            get {
                return IsChangingAllowed;
            }
        }

        /// <summary>
        /// callBack may be null. When given, it receives the DeleteResult from BeginDelete.
        /// </summary>
        public void Delete(ActivityTaskItemModel activityTaskItemModel, Action<DeleteResult> callBack)
        {
            CommonAppCore.JobQueue.AddJob<DeleteResult>("DeleteTask", (s) => {
                return BeginDelete(s, activityTaskItemModel);
            },
            (r) =>
            {
                if (callBack != null)
                {
                    callBack(r.Value);
                }
            },
            new string[] {
                    InfoType.Task.ToString(),
                    InfoType.HoursAccounting.ToString(),
            });
        }

        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, ActivityTaskItemModel activityTaskItemModel)
        {
            // If the task rules reject the delete, nothing is removed and a new DeleteResult is
            // returned. Otherwise an entity built from the task's hours-accounting key is deleted.
            if (TaskBusinessRules.CanTaskBeDeleted(_assignment, activityTaskItemModel))
            {
                HoursAccounting hoursAccountingEntity = HoursAccounting.New<HoursAccounting>(activityTaskItemModel.HoursAccountingPk);
                jobResult.Value = HoursAccounting.Delete(CommonAppCore.DataConnection, hoursAccountingEntity);
            }
            else
            {
                jobResult.Value = new DeleteResult();
            }
            return jobResult;
        }        

        /// <summary>
        /// Runs when the refresh job completes, after BeginRefresh has set IsNewTaskAllowed.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("IsNewTaskAllowed");
            RaisePropertyChanged("IsNewTaskEnabled");
        }
    }
}
