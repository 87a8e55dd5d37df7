/*
 * Shows one assignment's material cost lines twice: as a flat list and as groups by source group.
 * Refresh, delete and undo all run as jobs on the shared job queue under the "MaterialCost" tag.
 * Initialize stores the assignment and starts Refresh. Refresh updates editability, then queues
 * BeginRefresh, which rebuilds the model and both collections; when the job completes, derived
 * properties are raised and the caller's callback runs. Weak subscriptions made in the constructor
 * re-run Refresh on sync or submit messages and pass key translations to the assignment. Dispose
 * releases them before the base dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
   /// <summary>
   /// ActivityMaterialCostViewModel
   /// </summary>
   public class ActivityMaterialCostViewModel : ListViewModel
   {
      /// <summary>
      /// Kept in fields so that Dispose can release each subscription.
      /// </summary>
      private WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
      private WeakSubscription<EntitySubmitted> _entitySubmittedSubscription;
      private WeakSubscription<AutoLogicalKeyTranslationExecuted> _autoLogicalKeyTranslatedSubscription;

      public ActivityMaterialCostViewModel() {
         _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>((x) => Refresh());

         _entitySubmittedSubscription = new WeakSubscription<EntitySubmitted>((x) => {
            // Only submissions whose content is "MaterialCost" cause a refresh; submissions of
            // other entities are ignored.
            if (x.Content == "MaterialCost") {
               Refresh();
            }
         });

         _autoLogicalKeyTranslatedSubscription = new WeakSubscription<AutoLogicalKeyTranslationExecuted>((x) => UpdateWithNewKey(x));
      }

      public void Initialize(AssignmentModel assignment, Action initializeCallBack = null) {
         Assignment = assignment;
         // IsCreateAllowed depends on the company preference alone, while IsNewMaterialCostAllowed
         // also requires the assignment to be editable.
         IsCreateAllowed = AppCore.CompanyPreferences.CanCreateMaterialLine;
         Refresh(initializeCallBack);
      }

      public override void Dispose() {
         _selectedServiceOrderSyncedSubscription?.Dispose();
         _entitySubmittedSubscription?.Dispose();
         _autoLogicalKeyTranslatedSubscription?.Dispose();
         base.Dispose();
      }

      public void Refresh(Action initializeCallBack = null) {
         // Editability is recomputed before the job is queued. The two dependent properties are
         // raised at once, so bindings update without waiting for the job.
         SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(Assignment));
         RaisePropertyChanged("IsNewMaterialCostAllowed");
         RaisePropertyChanged("IsNewMaterialCostEnabled");

         // BeginRefresh does the work. The completion handler raises derived properties first and
         // then invokes the caller's callback, which may be null.
         CommonAppCore.JobQueue.AddJob("RefreshActivityMaterialCost", s => BeginRefresh(s), r => {
            RefreshDerivedProperties();
            initializeCallBack?.Invoke();
         }, "MaterialCost");
      }

      public JobResult BeginRefresh(JobResult jobResult) {
         ModelInstance = ActivityMaterialCostModel.GetActivityDescription(Assignment);
         // When no model exists for the assignment, both collections keep their previous contents
         // and the job still completes normally.
         if (ModelInstance == null)
            return jobResult;

         // Groups are composed from the same item instances, so each item appears in both
         // collections. Composing also sets each item's Parent to this view model.
         var materialCostItems = ActivityMaterialCostItemViewModel.GetMaterialCostItemViewModels(this, Assignment);
         var activityMaterialCostGroups = ComposeActivityMaterialCostGroups(this, materialCostItems);

         ActivityMaterialCostItems = new ObservableCollection<ActivityMaterialCostItemViewModel>(materialCostItems);
         ActivityMaterialCostGroups = new ObservableCollection<ActivityMaterialCostItemViewModel>(activityMaterialCostGroups);

         return jobResult;
      }

      public AssignmentModel Assignment {
         get { return GetValue<AssignmentModel>(); }
         set { SetValue(value); }
      }

      public ActivityMaterialCostModel ModelInstance {
         get { return GetValue<ActivityMaterialCostModel>(); }
         set { SetValue(value); }
      }

      public ObservableCollection<ActivityMaterialCostItemViewModel> ActivityMaterialCostItems {
         get { return GetValue<ObservableCollection<ActivityMaterialCostItemViewModel>>(); }
         set { SetValue(value); }
      }

      public ObservableCollection<ActivityMaterialCostItemViewModel> ActivityMaterialCostGroups {
         get { return GetValue<ObservableCollection<ActivityMaterialCostItemViewModel>>(); }
         set { SetValue(value); }
      }

      public bool IsNewMaterialCostAllowed {
         // Both the company preference and the editable state, read through
         // IsNewMaterialCostEnabled, must be true.
         get { return AppCore.CompanyPreferences.CanCreateMaterialLine && IsNewMaterialCostEnabled; }
      }

      public bool IsNewMaterialCostEnabled {
         get { return IsChangingAllowed; }
      }

      public bool IsMaterialSourceGroupUsedAllowed {
         get { return MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(MaterialCostSourceGroup.Used); }
      }

      public bool IsMaterialSourceGroupReturnedAllowed {
         get { return MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(MaterialCostSourceGroup.Returned); }
      }

      public bool IsMaterialSourceGroupScrappedAllowed {
         get { return MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(MaterialCostSourceGroup.Scrapped); }
      }

      public bool IsMaterialSourceGroupOrderedAllowed {
         get { return MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(MaterialCostSourceGroup.Ordered); }
      }

      /// <summary>
      /// Creates one header view model for each run of consecutive items that share a
      /// SourceGroupString. Each header holds its run's items and reuses the model of the run's
      /// first item. Items are only compared with the previous group name. For example, groups A,
      /// A, B, A give three headers: A with two items, B with one and A with one.
      /// </summary>
      public List<ActivityMaterialCostItemViewModel> ComposeActivityMaterialCostGroups(ActivityMaterialCostViewModel parent, List<ActivityMaterialCostItemViewModel> materialCosts) {
         List<ActivityMaterialCostItemViewModel> result = new List<ActivityMaterialCostItemViewModel>();
         ActivityMaterialCostItemViewModel groupVm = null;
         string groupName = null;

         // group composition depends on sorting such that all the lines from the same group appear together
         foreach (var materialCostVm in materialCosts) {
            // On the first item groupVm is null, so a group is started. Later, a change of name
            // closes the current group and opens a new one.
            if (groupVm == null || groupName != materialCostVm.ModelInstance.SourceGroupString) {
               if (groupVm != null) {
                  result.Add(groupVm);
               }

               groupVm = new ActivityMaterialCostItemViewModel();
               groupVm.ModelInstance = materialCostVm.ModelInstance;
               groupVm.ActivityMaterialCostItems = new List<ActivityMaterialCostItemViewModel>();
               groupName = materialCostVm.ModelInstance.SourceGroupString;
            }

            groupVm.ActivityMaterialCostItems.Add(materialCostVm);
            materialCostVm.Parent = parent;
         }

         // Adds the last open group. An empty input list leaves groupVm null and returns an empty
         // list.
         if (groupVm != null) {
            result.Add(groupVm);
         }

         return result;
      }

      private void UpdateWithNewKey(AutoLogicalKeyTranslationExecuted x) {
         List<AutoLogicalKeyTranslation> autoTranslations = x.Content;
         // Applies the translated keys to the assignment only. The collections are not rebuilt
         // here.
         Assignment.UpdateWithNewKey(autoTranslations);
      }

      public void Delete(ActivityMaterialCostItemModel activityMaterialCostItemModel, Action<DeleteResult> callBack) {
         // r.Value is the DeleteResult set by BeginDelete, and it is passed on to the callback.
         CommonAppCore.JobQueue.AddJob<DeleteResult>("DeleteMaterialCost", s => BeginDelete(s, activityMaterialCostItemModel), r => {
            callBack?.Invoke(r.Value);
         }, "MaterialCost");
      }

      private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, ActivityMaterialCostItemModel activityMaterialCostItemModel) {
         // When the rule refuses the deletion, a default DeleteResult is returned and the data
         // connection is not touched.
         if (MaterialCostBusinessRules.CanMaterialCostBeDeleted(Assignment, activityMaterialCostItemModel)) {
            // The entity to delete is built from the item's primary key alone.
            MaterialCost entity = TransactionalEntity.New<MaterialCost>(activityMaterialCostItemModel.Pk);
            jobResult.Value = MaterialCost.Delete(CommonAppCore.DataConnection, entity);
         }
         else {
            jobResult.Value = new DeleteResult();
         }

         return jobResult;
      }

      public void Undo(ActivityMaterialCostItemModel activityMaterialCostItemModel, Action<DeleteResult> callBack) {
         CommonAppCore.JobQueue.AddJob<DeleteResult>("UndoMaterialCost", s => BeginUndo(s, activityMaterialCostItemModel), r => {
            callBack?.Invoke(r.Value);
         }, "MaterialCost");
      }

      private JobResult<DeleteResult> BeginUndo(JobResult<DeleteResult> jobResult, ActivityMaterialCostItemModel activityMaterialCostItemModel) {
         // Unlike the delete rule, the undo rule also receives the data connection together with
         // the item and the assignment.
         if (MaterialCostBusinessRules.CanMaterialCostBeUndone(CommonAppCore.DataConnection, activityMaterialCostItemModel, Assignment)) {
            MaterialCost entity = TransactionalEntity.New<MaterialCost>(activityMaterialCostItemModel.Pk);
            jobResult.Value = MaterialCost.Undo(CommonAppCore.DataConnection, entity);
         }
         else {
            jobResult.Value = new DeleteResult();
         }

         return jobResult;
      }

      private void RefreshDerivedProperties() {
         // Raised when each refresh job completes, so that bindings re-read IsQuantityEnabled.
         RaisePropertyChanged("IsQuantityEnabled");
      }
   }
}
