using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using System.Collections.Generic;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Activity Container Other Cost ViewModel
    /// </summary>
    public class ActivityOtherCostViewModel : ListViewModel
    {
        private AssignmentModel _assignment;
        private WeakSubscription<RefreshOtherCostCommand> _refreshOtherCostsSubscription;
        private WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        private WeakSubscription<SubmitOtherCostsCommand> _submitOtherCostsSubscription;
        private WeakSubscription<EntitySubmitted> _entitySubmittedSubscription;

        /// <summary>
        /// Constructor for an ActivityOtherCostViewModel
        /// </summary>
        public ActivityOtherCostViewModel()
        {
            _refreshOtherCostsSubscription = new WeakSubscription<RefreshOtherCostCommand>(m => this.Refresh());

            _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>(m => this.Refresh());

            _submitOtherCostsSubscription = new WeakSubscription<SubmitOtherCostsCommand>(m => SubmitOtherCosts());

            _entitySubmittedSubscription = new WeakSubscription<EntitySubmitted>(m =>
            {
                // EntitySubmitted arrives for every entity type, and only other-cost submissions
                // trigger a refresh here.
                if (m.Content == "OtherCost")
                {
                    this.Refresh();
                }
            });
        }

        /// <summary>
        /// Sets as well as refreshes the assignment
        /// </summary>
        /// <param name="assignment">Assignment Model</param>
        /// <param name="initializeCallBack">callback to be inserted into job</param>
        public void Initialize(AssignmentModel assignment, Action initializeCallBack = null)
        {
            _assignment = assignment;

            this.Refresh(initializeCallBack);
        }

        /// <summary>
        /// Kick-off refreshing all of the lists for child view models.
        /// </summary>
        /// <param name="initializeCallBack">callback to be inserted into job</param>
        public void Refresh(Action initializeCallBack = null)
        {
            // Set on the calling thread before the job is queued, because BeginRefresh reads
            // IsChangingAllowed when it computes IsNewOtherCostAllowed.
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));

            // IsNewOtherCostEnabled is computed from IsChangingAllowed, so it is already current
            // here and can be announced before the job runs.
            this.RaisePropertyChanged("IsNewOtherCostAllowed");
            this.RaisePropertyChanged("IsNewOtherCostEnabled");

            // The completion step raises the derived flags first and then invokes the caller's
            // callback, so the callback sees the new values.
            CommonAppCore.JobQueue.AddJob(
                "RefreshActivityOtherCost",
                s => this.BeginRefresh(s),
                r =>
                {
                    RefreshDerivedProperties();
                    initializeCallBack?.Invoke();
                },
                "Assignment",
                "Activity",
                "OtherCost");
        }

        /// <summary>
        /// Job step to possibly refresh
        /// </summary>
        /// <param name="jobResult">The ongoing job result</param>
        /// <param name="assignment">assignment this model represents</param>
        /// <returns>The ongoing job result</returns>
        public JobResult BeginRefresh(JobResult jobResult, AssignmentModel assignment = null)
        {
            // A caller can run this step against another assignment without changing _assignment.
            if (assignment == null)
            {
                assignment = _assignment;
            }

            this.ModelInstance = ActivityOtherCostModel.GetOtherCost(assignment);

            // Without an other-cost model the item list and every permission flag keep their
            // previous values.
            if (this.ModelInstance == null)
            {
                return jobResult;
            }

            this.ActivityOtherCostItems = ActivityOtherCostItemViewModel.GetOtherCostItemViewModels(this, assignment);

            // Callout and travel distance lines both require travel lines to be allowed for the
            // assignment's service department. For example, if travel lines are off for the
            // department, neither kind may be added, whatever its own setting says.
            this.IsNewCalloutChargeAllowed = AppCore.CompanyPreferences.IsCreatingTravelLinesAllowed(assignment.ServiceDepartmentCode) &&
                                             AppCore.CompanyPreferences.IsCreatingCalloutLinesAllowed(assignment.ServiceDepartmentCode);

            this.IsNewTravelDistanceAllowed = AppCore.CompanyPreferences.IsCreatingTravelLinesAllowed(assignment.ServiceDepartmentCode) &&
                                              AppCore.CompanyPreferences.IsCreatingTravelDistanceLinesAllowed(assignment.ServiceDepartmentCode);

            // The other-line kind depends on a single preference that does not take the department
            // code.
            this.IsNewOtherCostOtherAllowed = AppCore.CompanyPreferences.IsCreatingOtherLinesAllowed;

            // True only when the assignment can be edited and at least one kind may be added. For
            // example, editing allowed with only other lines permitted gives true, while editing
            // not allowed always gives false.
            this.IsNewOtherCostAllowed = this.IsChangingAllowed && (
                this.IsNewCalloutChargeAllowed ||
                this.IsNewTravelDistanceAllowed ||
                this.IsNewOtherCostOtherAllowed);

            return jobResult;
        }

        /// <summary>
        /// Dispose of temporary resources
        /// </summary>
        public override void Dispose()
        {
            // Disposing the subscriptions stops messages from refreshing this instance after
            // disposal.
            if (_refreshOtherCostsSubscription != null)
                _refreshOtherCostsSubscription.Dispose();
            if (_entitySubmittedSubscription != null)
                _entitySubmittedSubscription.Dispose();
            if (_submitOtherCostsSubscription != null)
                _submitOtherCostsSubscription.Dispose();
            if (_selectedServiceOrderSyncedSubscription != null)
                _selectedServiceOrderSyncedSubscription.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// ActivityOtherCostModel instance
        /// </summary>
        public Models.ActivityOtherCostModel ModelInstance
        {
            get { return GetValue<Models.ActivityOtherCostModel>("ModelInstance"); }
            set { SetValue<Models.ActivityOtherCostModel>("ModelInstance", value); }
        }

        /// <summary>
        /// Other Cost Item List
        /// </summary>
        public List<ActivityOtherCostItemViewModel> ActivityOtherCostItems
        {
            get { return GetValue<List<ActivityOtherCostItemViewModel>>("ActivityOtherCostItems"); }
            set { SetValue<List<ActivityOtherCostItemViewModel>>("ActivityOtherCostItems", value); }
        }

        /// <summary>
        /// Gets a flag specifying if there is an other cost line item that can be added to the activity
        /// </summary>
        public bool IsNewOtherCostAllowed
        {
            get { return GetValue<bool>("IsNewOtherCostAllowed"); }
            set { SetNewValue(value, "IsNewOtherCostAllowed"); }
        }

        /// <summary>
        /// Gets a flag specifying if the user is allowed to add Other Costs
        /// </summary>
        public bool IsNewOtherCostEnabled
        {
            get { return IsChangingAllowed; }
        }

        /// <summary>
        /// Gets a flag specifying if a new callout charge line may be added
        /// </summary>
        public bool IsNewCalloutChargeAllowed
        {
            get { return GetValue<bool>("IsNewCalloutChargeAllowed"); }
            set { SetNewValue(value, "IsNewCalloutChargeAllowed"); }
        }

        /// <summary>
        /// Gets a flag specifying if a new travel distance line may be added
        /// </summary>
        public bool IsNewTravelDistanceAllowed
        {
            get { return GetValue<bool>("IsNewTravelDistanceAllowed"); }
            set { SetNewValue(value, "IsNewTravelDistanceAllowed"); }
        }

        /// <summary>
        /// Gets a flag specifying if a new other cost line may be added
        /// </summary>
        public bool IsNewOtherCostOtherAllowed
        {
            get { return GetValue<bool>("IsNewOtherCostOtherAllowed"); }
            set { SetNewValue(value, "IsNewOtherCostOtherAllowed"); }
        }

        /// <summary>
        /// Submits the Other Costs
        /// </summary>
        public void SubmitOtherCosts()
        {
            CommonAppCore.JobQueue.AddJob(
                "SubmitActivityOtherCost",
                s => this.BeginSubmitOtherCosts(s),
                "OtherCost");
        }

        /// <summary>
        /// Job step for submitting other costs
        /// </summary>
        /// <param name="jobResult">The parent Job Result instance</param>
        /// <returns>Return Job Result after submitting other costs</returns>
        public JobResult BeginSubmitOtherCosts(JobResult jobResult)
        {
            // Uses the assignment from Initialize, so Initialize must run before a submit command
            // arrives.
            Entities.OtherCost.Submit(CommonAppCore.DataConnection, _assignment);
            // This queues a separate refresh job rather than refreshing inside this step.
            this.Refresh();

            return jobResult;
        }

        /// <summary>
        /// Delete an other cost model
        /// </summary>
        /// <param name="activityOtherCostItemModel">The model to be deleted</param>
        /// <param name="callBack">Callback to be executed after the delete</param>
        public void Delete(ActivityOtherCostItemModel activityOtherCostItemModel, Action<DeleteResult> callBack)
        {
            CommonAppCore.JobQueue.AddJob<DeleteResult>(
                "DeleteOtherCost",
                s => this.BeginDelete(s, activityOtherCostItemModel),
                r =>
                {
                    // A null callback is allowed, and the delete still runs.
                    if (callBack != null)
                        callBack(r.Value);
                },
                "OtherCost");
        }

        /// <summary>
        /// Delete an other Cost
        /// </summary>
        /// <param name="jobResult">The Job Result Instance to populate with the result of the delete</param>
        /// <param name="activityOtherCostItemModel">The model to be deleted</param>
        /// <returns>A populated Job Result for the delete</returns>
        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, ActivityOtherCostItemModel activityOtherCostItemModel)
        {
            // When the business rule refuses the delete, an empty DeleteResult is returned, so the
            // callback never gets a null value.
            if (OtherCostBusinessRules.CanOtherCostBeDeleted(_assignment, activityOtherCostItemModel))
            {
                // The entity is built from the primary key alone.
                var entity = TransactionalEntity.New<Entities.OtherCost>(activityOtherCostItemModel.Pk);
                jobResult.Value = Entities.OtherCost.Delete(CommonAppCore.DataConnection, entity);
            }
            else
            {
                jobResult.Value = new DeleteResult();
            }

            return jobResult;
        }

        /// <summary>
        /// Raised once the job completes so bindings reread the flags that BeginRefresh assigned.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            this.RaisePropertyChanged("IsNewCalloutChargeAllowed");
            this.RaisePropertyChanged("IsNewTravelDistanceAllowed");
            this.RaisePropertyChanged("IsNewOtherCostOtherAllowed");
        }
    }
}
