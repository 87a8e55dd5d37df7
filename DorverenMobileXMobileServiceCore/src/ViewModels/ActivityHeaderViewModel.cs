/*
 * Loads the material-cost header descriptions for one assignment and keeps an optional child
 * material-cost list in step with it. Refreshing and submitting are both queued as named jobs
 * tagged "MaterialCost" on the shared job queue rather than run inline. The job bodies read the
 * assignment stored by Initialize, so Initialize must come first. Submitting queues a fresh
 * refresh of the header and child list afterwards, and Dispose releases the child view model and
 * the message subscription.
 */
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Localization;


using TinyMessenger;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// The ViewModel for the Assignment Edit header,
    /// shows basic descriptions for the Station, Activity (Stop), Location, and equipment
    /// </summary>
    public class ActivityHeaderViewModel : ListViewModel
    {
        private AssignmentModel _assignment;
        private ActivityMaterialCostViewModel _activityMaterialCostViewModel;
        /// <summary>
        /// Holds the callback that starts SubmitMaterialCosts when a SubmitMaterialCostsCommand
        /// arrives; released in Dispose.
        /// </summary>
        private WeakSubscription<SubmitMaterialCostsCommand> _submitMaterialCostsSubscription;

        public ActivityHeaderViewModel()
        {
            // Label dictionaries are built once here from the shared label dictionary; the third
            // one uses the "total" variant of each group label.
            Sources = Utils.GetEnumDictionary<MaterialCostSource, MaterialCostSourceGroup>(CommonAppCore.LabelDictionary);
            SourceGroups = Utils.GetEnumDictionary<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary);
            SourceGroupsTotalLabelText = Utils.GetEnumDictionary<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary, "total");
            _submitMaterialCostsSubscription = new TinyMessenger.WeakSubscription<SubmitMaterialCostsCommand>((x) => SubmitMaterialCosts());
        }

        public void Initialize(AssignmentModel assignment, ActivityMaterialCostViewModel activityMaterialCostViewModel = null) {
            _assignment = assignment;
            _activityMaterialCostViewModel = activityMaterialCostViewModel;
            // Initialize always refreshes the child list as well as the header.
            Refresh(true);
        }

        public void Refresh(bool mustRefreshChilds = false) {
            // Only queues the work; the job reads _assignment and mustRefreshChilds when it runs,
            // not when Refresh is called.
            CommonAppCore.JobQueue.AddJob("RefreshActivityMaterialCost",
                (s) => { return BeginRefresh(s, mustRefreshChilds); },
                new string[] { "MaterialCost" });
        }

        public JobResult BeginRefresh(JobResult jobResult, bool mustRefreshChilds) {
            // Reloaded from the stored assignment on every run, replacing the previous header
            // model.
            ActivityMaterialCostModel = ActivityMaterialCostHeaderModel.GetActivityDescriptions(_assignment);
            // refresh activity material cost list
            if (mustRefreshChilds && _activityMaterialCostViewModel != null) {
                _activityMaterialCostViewModel.Refresh();
            }
            // Editing permission is recomputed from the assignment's business rules on each
            // refresh, so it follows changes such as a submit.
            SetIsChangingAllowed(BusinessRules.AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));
            return jobResult;
        }

        public override void Dispose() {
            // This view model disposes the child list given to Initialize, so the caller should
            // not dispose it separately.
            if (_activityMaterialCostViewModel != null) _activityMaterialCostViewModel.Dispose();
            if (_submitMaterialCostsSubscription != null) _submitMaterialCostsSubscription.Dispose();
            base.Dispose();
        }

        public ActivityMaterialCostHeaderModel ActivityMaterialCostModel
        {
            get { return GetValue<ActivityMaterialCostHeaderModel>("ActivityMaterialCostModel"); }
            set { SetValue("ActivityMaterialCostModel", value); }
        }

        public EnumDictionary<MaterialCostSource> Sources
        {
            get { return GetValue<EnumDictionary<MaterialCostSource>>("Sources"); }
            private set { SetValue("Sources", value); }
        }

        public EnumDictionary<MaterialCostSourceGroup> SourceGroups
        {
            get { return GetValue<EnumDictionary<MaterialCostSourceGroup>>("SourceGroups"); }
            private set { SetValue("SourceGroups", value); }
        }

        public EnumDictionary<MaterialCostSourceGroup> SourceGroupsTotalLabelText
        {
            get { return GetValue<EnumDictionary<MaterialCostSourceGroup>>("SourceGroupsTotalLabelText"); }
            private set { SetValue("SourceGroupsTotalLabelText", value); }
        }

        public void SubmitMaterialCosts() {
            CommonAppCore.JobQueue.AddJob("SubmitActivityMaterialCost",
                (s) => { return BeginSubmitMaterialCosts(s); },
                new string[] { "MaterialCost" });
        }

        public JobResult BeginSubmitMaterialCosts(JobResult jobResult) {
            MaterialCost.Submit(CommonAppCore.DataConnection, _assignment);
            // Queues a full refresh after submitting so the header and child list show the
            // submitted state.
            Refresh(true);
            return jobResult;
        }
    }
}
