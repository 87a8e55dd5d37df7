/*
 * Holds the travel-time list for one assignment and decides whether a new travel-time line may be
 * added. Initialize stores the assignment and must run before any refresh, because the queued
 * BeginRefresh reads it directly. Refreshes are also triggered by weak subscriptions to
 * RefreshTravelTimeCommand, SelectedServiceOrderSynced and, for HoursAccounting only,
 * EntitySubmitted. BeginRefresh runs on the job queue; it sets the item view model's static
 * default service task, rebuilds TravelTimes and computes IsNewTravelTimeAllowed, and a completion
 * callback then re-raises the derived flags. Deletion goes through the same queue and checks a
 * business rule first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityTravelTimeViewModel : ListViewModel
    {
        /// <summary>
        /// Set by Initialize and read by every refresh and every delete check.
        /// </summary>
        private AssignmentModel _assignment;
        private WeakSubscription<RefreshTravelTimeCommand> _refreshTravelTimeSubscription;
        private WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        private WeakSubscription<EntitySubmitted> _entitySubmittedSubscription;

        public ActivityTravelTimeViewModel()
        {
            _refreshTravelTimeSubscription = new WeakSubscription<RefreshTravelTimeCommand>(x => Refresh());
            _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>(x => Refresh());
            // Refreshes only for HoursAccounting submissions and ignores other entity types.
            _entitySubmittedSubscription = new WeakSubscription<EntitySubmitted>(x =>
            {
                if (x.Content == nameof(HoursAccounting))
                {
                    Refresh();
                }
            });
        }

        public override void Dispose()
        {
            _refreshTravelTimeSubscription?.Dispose();
            _selectedServiceOrderSyncedSubscription?.Dispose();
            _entitySubmittedSubscription?.Dispose();
            base.Dispose();
        }

        public void Initialize(AssignmentModel assignment)
        {
            _assignment = assignment;
            Refresh();
        }

        /// <summary>
        /// IsChangingAllowed is set synchronously, so the two notifications right after it already
        /// reflect it. IsNewTravelTimeAllowed is recomputed later inside the job and re-raised by
        /// RefreshDerivedProperties on completion.
        /// </summary>
        public void Refresh()
        {
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));

            RaisePropertyChanged(nameof(IsNewTravelTimeAllowed));
            RaisePropertyChanged(nameof(IsNewTravelTimeEnabled));

            CommonAppCore.JobQueue.AddJob(
                "RefreshTravelTime",
                s => BeginRefresh(s),
                r => { RefreshDerivedProperties(); },
                nameof(OtherCost),
                nameof(HoursAccounting),
                nameof(Activity),
                nameof(Assignment)
            );
        }

        /// <summary>
        /// The optional assignment only selects which activity and travel lines are loaded. The
        /// defaults, the estimate check and the permission checks always use _assignment.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult, AssignmentModel assignment = null)
        {
            if (assignment == null)
            {
                assignment = _assignment;
            }
            ActivityTravelTimeItemViewModel.DefaultServiceTaskCode = AppCore.CompanyPreferences.GetTravelTaskCode(_assignment.ServiceDepartmentCode);
            ActivityTravelTimeItemViewModel.DefaultServiceTaskDescription =
                AppCore.GetCodeDescriptions<ServiceTask>().FirstOrDefault(x => x.Code == ActivityTravelTimeItemViewModel.DefaultServiceTaskCode)?.Description;


            ModelInstance = ActivityAssignmentModel.GetActivityAssignment(assignment);
            TravelTimes = ActivityTravelTimeItemViewModel.GetTravelTimeViewModels(this, assignment);

            var hasAtleastOneEstimatedTravelTime = ActivityTravelTimeModel.HasOrderAnyEstimatedTravelTime(CommonAppCore.DataConnection, _assignment.ServiceOrderCode);

            // A new line needs changes allowed and both creation preferences for the department.
            // When estimated travel lines are mandatory, it is also refused once the order already
            // has one; for example, mandatory with one estimated line gives false, while a
            // non-mandatory setting skips the estimate check.
            IsNewTravelTimeAllowed = IsChangingAllowed &&
                                     AppCore.CompanyPreferences.IsCreatingTravelLinesAllowed(_assignment.ServiceDepartmentCode) &&
                                     AppCore.CompanyPreferences.IsCreatingTravelTimeLinesAllowed(_assignment.ServiceDepartmentCode) &&
                                     (!AppCore.CompanyPreferences.IsEstimatedTravelLineMandatory(_assignment.ServiceDepartmentCode) || !hasAtleastOneEstimatedTravelTime);

            return jobResult;
        }

        public List<ActivityTravelTimeItemViewModel> TravelTimes
        {
            get { return GetValue<List<ActivityTravelTimeItemViewModel>>(nameof(TravelTimes)); }
            set { SetValue(nameof(TravelTimes), value); }
        }

        public ActivityAssignmentModel ModelInstance
        {
            get { return GetValue<ActivityAssignmentModel>(nameof(ModelInstance)); }
            set { SetValue(nameof(ModelInstance), value); }
        }

        public bool IsNewTravelTimeAllowed
        {
            get { return GetValue<bool>(nameof(IsNewTravelTimeAllowed)); }

            set { SetNewValue(value, nameof(IsNewTravelTimeAllowed)); }
        }

        /// <summary>
        /// Unlike IsNewTravelTimeAllowed, this ignores company preferences and existing estimates.
        /// </summary>
        public bool IsNewTravelTimeEnabled
        {
            get { return IsChangingAllowed; }
        }

        /// <summary>
        /// Duration is copied first, then a missing start is filled, so the copied StartTime is
        /// never null.
        /// </summary>
        private void SetTravelTimes(ActivityTravelTimeItemModel travelTime, HoursAccounting hoursAccounting)
        {
            hoursAccounting.Duration = travelTime.Duration;
            SetStartTime(travelTime);
            hoursAccounting.StartTime = travelTime.StartTime;
        }

        /// <summary>
        /// Fills a missing start so the line ends at the current UTC time; a 30-minute duration
        /// gives a start 30 minutes before now. A null model or an existing start is left alone.
        /// </summary>
        private void SetStartTime(ActivityTravelTimeItemModel travelTime)
        {
            if (travelTime != null)
            {
                if (travelTime.StartTime == null)
                {
                    // StartTime is always in UTC.
                    travelTime.StartTime = DateTimeUtils.GetUtcNow().Subtract(travelTime.Duration);
                }
            }
        }

        /// <summary>
        /// Queues the delete tagged with OtherCost and HoursAccounting and passes its result to the
        /// optional callback.
        /// </summary>
        public void Delete(ActivityTravelTimeItemModel travelTimeItemModel, Action<DeleteResult> callBack)
        {
            CommonAppCore.JobQueue.AddJob<DeleteResult>(
                "DeleteTravelTime",
                s => BeginDelete(s, travelTimeItemModel),
                r =>
                {
                    if (callBack != null)
                    {
                        callBack.Invoke(r.Value);
                    }
                },
                nameof(OtherCost),
                nameof(HoursAccounting));
        }

        /// <summary>
        /// When the business rule refuses, nothing is deleted and the callback receives a newly
        /// constructed DeleteResult. Otherwise a HoursAccounting entity keyed only by
        /// HoursAccountingPk is built and deleted.
        /// </summary>
        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, ActivityTravelTimeItemModel travelTimeItemModel)
        {
            if (TravelTimeBusinessRules.CanTravelTimeBeDeleted(_assignment, travelTimeItemModel))
            {
                var HAline = HoursAccounting.New<HoursAccounting>(travelTimeItemModel.HoursAccountingPk);
                jobResult.Value = HoursAccounting.Delete(CommonAppCore.DataConnection, HAline);
            }
            else
            {
                jobResult.Value = new DeleteResult();
            }
           
            return jobResult;
        }

        /// <summary>
        /// Runs after the refresh job, because the job is what assigns IsNewTravelTimeAllowed.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged(nameof(IsNewTravelTimeAllowed));
            RaisePropertyChanged(nameof(IsNewTravelTimeEnabled));
        }
    }
}
