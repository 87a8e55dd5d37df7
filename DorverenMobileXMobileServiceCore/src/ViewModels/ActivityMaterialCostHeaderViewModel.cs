/*
 * Drives the material cost header of an assignment and coordinates an optional child material cost
 * list view model. The constructor loads the source and source group label dictionaries, and
 * Initialize stores the assignment and child before queuing a refresh that also refreshes the
 * child. A SubmitMaterialCostsCommand message queues a submit job, which sends the costs and
 * queues another full refresh.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using static Dorveren.MobileX.Common.Utils;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityMaterialCostHeaderViewModel : ListViewModel
    {
        private AssignmentModel _assignment;

        /// <summary>
        /// Optional child list; when one is given this header disposes it and refreshes it with its
        /// own refreshes.
        /// </summary>
        private ActivityMaterialCostViewModel _activityMaterialCostViewModel;

        private WeakSubscription<SubmitMaterialCostsCommand> _submitMaterialCostsSubscription;

        public ActivityMaterialCostHeaderViewModel()
        {
            Sources = CommonAppCore.LabelDictionary.GetEnumDictionary<MaterialCostSource, MaterialCostSourceGroup>();

            SourceGroups = CommonAppCore.LabelDictionary.GetEnumDictionary<MaterialCostSourceGroup>();

            SourceGroupsTotalLabelText = CommonAppCore.LabelDictionary.GetEnumDictionary<MaterialCostSourceGroup>("total");

            // The subscription lets a SubmitMaterialCostsCommand message start a submit without a
            // direct call.
            _submitMaterialCostsSubscription = new WeakSubscription<SubmitMaterialCostsCommand>(x => { SubmitMaterialCosts(); });
        }

        public void Initialize(AssignmentModel assignment, ActivityMaterialCostViewModel activityMaterialCostViewModel = null)
        {
            _assignment = assignment;

            _activityMaterialCostViewModel = activityMaterialCostViewModel;

            // Creation permission comes only from the company preference, while editing is decided
            // separately in BeginRefresh.
            IsCreateAllowed = AppCore.CompanyPreferences.CanCreateMaterialLine;

            // Passing true makes the first load refresh the child list as well.
            Refresh(true);
        }

        public void Refresh(bool mustRefreshChilds = false)
        {
            CommonAppCore.JobQueue.AddJob("RefreshActivityMaterialCost", s => BeginRefresh(s, mustRefreshChilds), "MaterialCost");
        }

        public JobResult BeginRefresh(JobResult jobResult, bool mustRefreshChilds)
        {
            ActivityMaterialCostModel = ActivityMaterialCostHeaderModel.GetActivityDescriptions(_assignment);

            // A null header ends the job early, so neither the child refresh nor the edit flag
            // update runs.
            if (ActivityMaterialCostModel == null)
                return jobResult;

            if (mustRefreshChilds)
                _activityMaterialCostViewModel?.Refresh(null);

            // The edit flag is recomputed on every header refresh from the assignment's current
            // state.
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));

            return jobResult;
        }

        public override void Dispose()
        {
            // The child is disposed here, so the caller must not keep using it after this header
            // is disposed.
            if (_activityMaterialCostViewModel != null)
                _activityMaterialCostViewModel.Dispose();

            if (_submitMaterialCostsSubscription != null)
                _submitMaterialCostsSubscription.Dispose();

            base.Dispose();
        }

        public ActivityMaterialCostHeaderModel ActivityMaterialCostModel
        {
            get { return GetValue<ActivityMaterialCostHeaderModel>(); }
            set { SetValue(value); }
        }

        public EnumDictionary<MaterialCostSource> Sources
        {
            get { return GetValue<EnumDictionary<MaterialCostSource>>(); }
            private set { SetValue(value); }
        }

        public EnumDictionary<MaterialCostSourceGroup> SourceGroups
        {
            get { return GetValue<EnumDictionary<MaterialCostSourceGroup>>(); }
            private set { SetValue(value); }
        }

        public EnumDictionary<MaterialCostSourceGroup> SourceGroupsTotalLabelText
        {
            get { return GetValue<EnumDictionary<MaterialCostSourceGroup>>(); }
            private set { SetValue(value); }
        }

        public void SubmitMaterialCosts()
        {
            CommonAppCore.JobQueue.AddJob("SubmitActivityMaterialCost", s => BeginSubmitMaterialCosts(s), "MaterialCost");
        }

        public JobResult BeginSubmitMaterialCosts(JobResult jobResult)
        {
            MaterialCost.Submit(CommonAppCore.DataConnection, _assignment);

            // Refresh(true) queues a separate job that reloads the header and the child list after
            // the submit.
            Refresh(true);

            return jobResult;
        }

    }
}
