/*
 * Backs the header of an assignment's material cost view. The constructor builds localized label
 * dictionaries for cost sources, source groups and group totals, and subscribes to
 * SubmitMaterialCostsCommand. Initialize must run before any refresh or submit, because the queued
 * jobs read the stored assignment. Refresh queues a "MaterialCost" job that loads the header
 * descriptions, can refresh the child cost view model and updates the editing permission.
 * Submitting queues a job that submits the costs and then refreshes with the children.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
  public class VisitHeaderViewModel : ListViewModel
  {
    /// <summary>
    /// Set only by Initialize and null until then.
    /// </summary>
    private AssignmentModel _assignment;

    private ActivityMaterialCostViewModel _activityMaterialCostViewModel;
    private WeakSubscription<SubmitMaterialCostsCommand> _submitMaterialCostsSubscription;

    public VisitHeaderViewModel()
    {
      Sources = Utils.GetEnumDictionary<MaterialCostSource, MaterialCostSourceGroup>(CommonAppCore.LabelDictionary);
      SourceGroups = Utils.GetEnumDictionary<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary);
      // The same group dictionary, built with the "total" argument to give the label text for
      // group totals.
      SourceGroupsTotalLabelText = Utils.GetEnumDictionary<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary, "total");

      // A SubmitMaterialCostsCommand delivered to this subscription triggers SubmitMaterialCosts;
      // the subscription is disposed in Dispose.
      _submitMaterialCostsSubscription = new WeakSubscription<SubmitMaterialCostsCommand>(x => { SubmitMaterialCosts(); });
    }

    public void Initialize(AssignmentModel assignment, ActivityMaterialCostViewModel activityMaterialCostViewModel = null)
    {
      _assignment = assignment;
      _activityMaterialCostViewModel = activityMaterialCostViewModel;
      // Passes true so the child view model is refreshed as well.
      Refresh(true);
    }

    public void Refresh(bool mustRefreshChilds = false)
    {
      CommonAppCore.JobQueue.AddJob("RefreshActivityMaterialCost", (JobResult s) => this.BeginRefresh(s, mustRefreshChilds), new[] { "MaterialCost" });
    }

    public JobResult BeginRefresh(JobResult jobResult, bool mustRefreshChilds)
    {
      ActivityMaterialCostModel = ActivityMaterialCostHeaderModel.GetActivityDescriptions(_assignment);
      if (mustRefreshChilds)
      {
        // Skipped when Initialize was given no child.
        _activityMaterialCostViewModel?.Refresh();
      }
      SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));
      return jobResult;
    }

    public override void Dispose()
    {
      // The header disposes the child passed to Initialize.
      if (_activityMaterialCostViewModel != null)
      {
        _activityMaterialCostViewModel.Dispose();
      }
      if (_submitMaterialCostsSubscription != null)
      {
        _submitMaterialCostsSubscription.Dispose();
      }
      base.Dispose();
    }

    #region Properties
    
    public ActivityMaterialCostHeaderModel ActivityMaterialCostModel
    {
      get { return GetValue<ActivityMaterialCostHeaderModel>(); }
      set { SetValue("ActivityMaterialCostModel", value); }
    }

    public EnumDictionary<MaterialCostSource> Sources
    {
      get { return GetValue<EnumDictionary<MaterialCostSource>>(); }
      private set { SetValue("Sources", value); }
    }

    public EnumDictionary<MaterialCostSourceGroup> SourceGroups
    {
      get { return GetValue<EnumDictionary<MaterialCostSourceGroup>>(); }
      private set { SetValue("SourceGroups", value); }
    }

    public EnumDictionary<MaterialCostSourceGroup> SourceGroupsTotalLabelText
    {
      get { return GetValue<EnumDictionary<MaterialCostSourceGroup>>(); }
      private set { SetValue("SourceGroupsTotalLabelText", value); }
    }

    #endregion

    #region Methods

    public void SubmitMaterialCosts()
    {
      CommonAppCore.JobQueue.AddJob("SubmitActivityMaterialCost", (JobResult s) => this.BeginSubmitMaterialCosts(s), new[] { "MaterialCost" });
    }

    public JobResult BeginSubmitMaterialCosts(JobResult jobResult)
    {
      MaterialCost.Submit(CommonAppCore.DataConnection, _assignment);
      // Queues a separate refresh job with children, so the header and the child reload after the
      // submit.
      Refresh(true);

      return jobResult;
    }

    #endregion

  }
  
}
