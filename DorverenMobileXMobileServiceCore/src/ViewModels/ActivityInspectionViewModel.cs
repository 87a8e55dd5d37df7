/*
 * Keeps the inspection list for one activity up to date and runs inspection submit, delete and
 * undo work as queued jobs. Initialize stores the parent activity page and triggers Refresh, which
 * recomputes the edit flag and queues BeginRefresh to reload the model and item view models.
 * Messenger subscriptions created in the constructor call Refresh again when inspections change or
 * the selected service order syncs, so Initialize must have run before any of them fires. A single
 * document list view model is shared for the inspection item last opened, and a key translation
 * message can rewrite that item's Guid so later document lookups use the new key.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using static Dorveren.MobileX.Common.Utils;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityInspectionViewModel : ListViewModel
    {
        /// <summary>
        /// Parent page supplying the Assignment that every refresh, rule check and submit reads; it
        /// is null until Initialize is called.
        /// </summary>
        private ActivityPageViewModel _assignmentViewModel;

        private const string INSPECTION_DOCUMENT = "InspectionDocument";

        /// <summary>
        /// The subscriptions are held in fields so they can be disposed in Dispose; until then each
        /// incoming message reaches this instance.
        /// </summary>
        private TinyMessenger.WeakSubscription<RefreshInspectionCommand> _refreshInspectionsSubscription;
        private TinyMessenger.WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        private WeakSubscription<AutoLogicalKeyTranslationExecuted> _autoLogicalKeyTranslatedSubscription;
        private WeakSubscription<EntitySubmitted> _entitySubmittedSubscription;

        /// <summary>
        /// Caches the document hub lookup for IsDocumentButtonVisible: null means not yet checked,
        /// and after the first check the value is kept for the life of this instance.
        /// </summary>
        private bool? isDocumentUpDownloadAllowed;

        /// <summary>
        /// The inspection item whose documents are shown, and its document view model; the document
        /// lambdas read this field when they run, so a later change to its InspectionGuid is picked
        /// up.
        /// </summary>
        private ActivityInspectionItemModel _documentViewInspectionItemModel;
        private DocumentListViewModel _documentViewModel;

        public ActivityInspectionViewModel()
        {
            _refreshInspectionsSubscription = new WeakSubscription<RefreshInspectionCommand>(x => { Refresh(); });
            _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>(x => { Refresh(); });
            _autoLogicalKeyTranslatedSubscription = new WeakSubscription<Common.Lib.AutoLogicalKeyTranslationExecuted>(m => { UpdateWithNewKey(m); });
            // EntitySubmitted is shared by several entity kinds, so only a message whose Content
            // is "Inspection" triggers a refresh.
            _entitySubmittedSubscription = new WeakSubscription<Common.Lib.EntitySubmitted>(x => { if (x.Content == "Inspection") Refresh(); });
        }

        /// <summary>
        /// Call to instantiate and initialize class.
        /// </summary>
        /// <param name="assignmentViewModel"></param>
        public void Initialize(ActivityPageViewModel assignmentViewModel)
        {
            _assignmentViewModel = assignmentViewModel;
            Refresh();
        }

        /// <summary>
        /// Call to refresh data. Data gets refreshed in separate thread and raises event when refresh is complete.
        /// </summary>
        public void Refresh()
        {
            // The edit flag is set before the two notifications below so bindings re-read
            // IsNewInspectionAllowed and IsNewInspectionEnabled against the new value.
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(_assignmentViewModel.Assignment));

            RaisePropertyChanged("IsNewInspectionAllowed");
            RaisePropertyChanged("IsNewInspectionEnabled");

            // The reload goes through the job queue under the tag "Inspection", while the document
            // view model is reinitialized right away on the calling thread.
            CommonAppCore.JobQueue.AddJob("RefreshActivityInspection", s => BeginRefresh(s), r => { RefreshDerivedProperties(); }, "Inspection");
            RefreshDocumentViewModel();
        }

        /// <summary>
        /// Initiates a refresh for items.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            // A cancelled job is marked and returned before any data is read, leaving
            // ModelInstance and the items as they were.
            if (jobResult.CancellationToken.IsCancelled)
            {
                jobResult.IsCancelled = true;
                return jobResult;
            }

            ModelInstance = ActivityInspectionModel.GetInspectionActivityData(_assignmentViewModel.Assignment);

            // With no model for the assignment, ActivityInspectionItems keeps its previous list
            // and IsUpdateAllowed is not raised.
            if (ModelInstance == null)
                return jobResult;

            ActivityInspectionItems = ActivityInspectionItemViewModel.GetInspectionItemViewModels(this, _assignmentViewModel.Assignment);

            RaisePropertyChanged("IsUpdateAllowed");

            return jobResult;
        }

        /// <summary>
        /// Disposing the subscriptions stops later messages from calling Refresh or
        /// UpdateWithNewKey on a disposed instance.
        /// </summary>
        public override void Dispose()
        {
            if (_refreshInspectionsSubscription != null)
                _refreshInspectionsSubscription.Dispose();

            if (_selectedServiceOrderSyncedSubscription != null)
                _selectedServiceOrderSyncedSubscription.Dispose();

            if (_autoLogicalKeyTranslatedSubscription != null)
                _autoLogicalKeyTranslatedSubscription.Dispose();

            if (_entitySubmittedSubscription != null)
                _entitySubmittedSubscription.Dispose();

            base.Dispose();
        }

        public ActivityInspectionModel ModelInstance
        {
            get { return GetValue<ActivityInspectionModel>(); }
            set { SetValue(value); }
        }

        public List<ActivityInspectionItemViewModel> ActivityInspectionItems
        {
            get { return GetValue<List<ActivityInspectionItemViewModel>>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// A new inspection needs both the company preference and the edit flag set by Refresh;
        /// either one false hides the option.
        /// </summary>
        public bool IsNewInspectionAllowed => AppCore.CompanyPreferences.IsUsingInspectonsAllowed && IsNewInspectionEnabled;
        public bool IsNewInspectionEnabled => IsChangingAllowed;

        /// <summary>
        /// Visible only when DMS is implemented, inspections are allowed and the "inspection"
        /// document hub parameter permits upload or download. Example: DMS on, inspections allowed,
        /// CanUpload false and CanDownload true gives true.
        /// </summary>
        public bool IsDocumentButtonVisible
        {
            get
            {
                bool visible = AppCore.CompanyPreferences.IsDmsImplemented;

                if (visible)
                    visible = AppCore.CompanyPreferences.IsUsingInspectonsAllowed;

                if (visible)
                {
                    if (!isDocumentUpDownloadAllowed.HasValue)
                    {
                        // False is stored first so a missing hub parameter is cached as not
                        // allowed and not looked up again.
                        isDocumentUpDownloadAllowed = false;

                        DocumentHubParameter documentHubParameter = DocumentHubParameter.GetDocumentHubParameter(CommonAppCore.DataConnection, "inspection");

                        if (documentHubParameter != null)
                            isDocumentUpDownloadAllowed = documentHubParameter.CanUpload || documentHubParameter.CanDownload;
                    }

                    visible = isDocumentUpDownloadAllowed.Value;
                }

                return visible;
            }
            set { }
        }

        public void SubmitInspections()
        {
            CommonAppCore.JobQueue.AddJob("SubmitActivityInspection", s => BeginSubmitInspections(s), "Inspection");
        }

        /// <summary>
        /// Queues the confirmed inspections for upload, then refreshes the list in a job of its
        /// own, as the other cost lists do.
        /// </summary>
        public JobResult BeginSubmitInspections(JobResult jobResult)
        {
            InspectionModel.Submit(CommonAppCore.DataConnection, _assignmentViewModel.Assignment);
            Refresh();

            return jobResult;
        }

        /// <summary>
        /// The callback receives the DeleteResult produced on the job; a null callback is skipped.
        /// </summary>
        public void Delete(ActivityInspectionItemModel activityInspectionItemModel, Action<DeleteResult> callBack)
        {
            CommonAppCore.JobQueue.AddJob<DeleteResult>("DeleteInspection", s => BeginDelete(s, activityInspectionItemModel), r => callBack?.Invoke(r.Value), "Inspection");
        }

        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, ActivityInspectionItemModel activityInspectionItemModel)
        {
            // When the business rule refuses, a new DeleteResult is returned in its default state
            // instead of touching the database.
            if (InspectionBusinessRules.CanInspectionBeDeleted(activityInspectionItemModel, _assignmentViewModel.Assignment))
            {
                // Only the primary key of the list item is carried into the Inspection handed to
                // Delete.
                Inspection inspectionToDelete = TransactionalEntity.New<Inspection>(activityInspectionItemModel.Pk);

                jobResult.Value = Inspection.Delete(CommonAppCore.DataConnection, inspectionToDelete);
            }
            else
                jobResult.Value = new DeleteResult();

            return jobResult;
        }

        public void Undo(ActivityInspectionItemModel activityInspectionItemModel, Action<DeleteResult> callBack)
        {
            CommonAppCore.JobQueue.AddJob<DeleteResult>("UndoInspection", s => BeginUndo(s, activityInspectionItemModel), r => callBack?.Invoke(r.Value), "Inspection");
        }

        private JobResult<DeleteResult> BeginUndo(JobResult<DeleteResult> jobResult, ActivityInspectionItemModel activityInspectionItemModel)
        {
            // Undo checks its rule against the data connection as well as the item and assignment;
            // a refusal yields a default DeleteResult as in BeginDelete.
            if (InspectionBusinessRules.CanInspectionBeUndone(CommonAppCore.DataConnection, activityInspectionItemModel, _assignmentViewModel.Assignment))
            {
                Inspection inspection = TransactionalEntity.New<Inspection>(activityInspectionItemModel.Pk);

                jobResult.Value = Inspection.Undo(CommonAppCore.DataConnection, inspection);
            }
            else
                jobResult.Value = new DeleteResult();

            return jobResult;
        }

        private void RefreshDerivedProperties()
        {
        }

        #region Document methods

        /// <summary>
        /// Gets a document view model for an inspection item.
        /// </summary>
        /// <param name="documentViewInspectionItemModel"></param>
        /// <returns></returns>
        public DocumentListViewModel GetInspectionDocumentViewModel(ActivityInspectionItemModel documentViewInspectionItemModel)
        {
            // The item is stored even when null; a null item leaves the previously built document
            // view model in place and returns it, which is null if none was built.
            _documentViewInspectionItemModel = documentViewInspectionItemModel;

            if (_documentViewInspectionItemModel != null)
            {
                // A new document view model is created on each call, replacing the one
                // RefreshDocumentViewModel reinitializes.
                _documentViewModel = new DocumentListViewModel();
                _documentViewModel.Initialize(GetDocumentBusinessObjectIndentity(), INSPECTION_DOCUMENT, () => { return FieldServiceDocuments.GetDocumentBusinessObjects(CommonAppCore.DataConnection, _documentViewInspectionItemModel.InspectionGuid); }, () => { return FieldServiceDocuments.GetDocumentMetaData(CommonAppCore.DataConnection, _documentViewInspectionItemModel.InspectionGuid); });
            }
            return _documentViewModel;
        }

        /// <summary>
        /// Reinitializes the existing document view model with a fresh identity, so a Guid changed
        /// by UpdateWithNewKey reaches the document list on the next Refresh.
        /// </summary>
        private void RefreshDocumentViewModel()
        {
            if (_documentViewModel != null && _documentViewInspectionItemModel != null)
                _documentViewModel.Initialize(GetDocumentBusinessObjectIndentity(), INSPECTION_DOCUMENT, () => { return FieldServiceDocuments.GetDocumentBusinessObjects(CommonAppCore.DataConnection, _documentViewInspectionItemModel.InspectionGuid); }, () => { return FieldServiceDocuments.GetDocumentMetaData(CommonAppCore.DataConnection, _documentViewInspectionItemModel.InspectionGuid); });
        }

        /// <summary>
        /// Callers must have set _documentViewInspectionItemModel, since the identity is built from
        /// its InspectionGuid.
        /// </summary>
        private BusinessObjectIdentity GetDocumentBusinessObjectIndentity()
        {
            // IsLocalInstance is true when a used key translation exists for the Guid, meaning the
            // inspection is still known under a local key.
            return new BusinessObjectIdentity()
            {
                BusinessObjectType = DocumentBusinessObjectType.Inspection.EnumToLnString<DocumentBusinessObjectType>(),
                BusinessObject = _documentViewInspectionItemModel.InspectionGuid,
                BusinessObjectLineReference = "",
                BusinessObjectDetailReference = "",
                UsePrimaryKeyInFilename = false,
                IsLocalInstance = AutoLogicalKeyTranslation.GetUsedKey(CommonAppCore.DataConnection, _documentViewInspectionItemModel.InspectionGuid) != null
            };
        }

        #region Auto logical key translation

        /// <summary>
        /// Rewrites the open item's InspectionGuid from local to remote key; nothing is refreshed
        /// here, and the new key takes effect when the document lambdas or RefreshDocumentViewModel
        /// next run.
        /// </summary>
        private void UpdateWithNewKey(AutoLogicalKeyTranslationExecuted m)
        {
            List<Common.Entities.AutoLogicalKeyTranslation> keyTranslationList = m.Content;

            if (keyTranslationList == null || keyTranslationList.Count == 0)
                return;

            if (_documentViewInspectionItemModel != null)
            {
                foreach (Common.Entities.AutoLogicalKeyTranslation keyTranslation in keyTranslationList)
                {
                    string remoteKey;
                    // Only translations for the Inspection entity type are applied; a later
                    // matching translation is compared against the Guid already replaced by an
                    // earlier one.
                    if (keyTranslation.EntityType == nameof(Dorveren.MobileX.MobileService.Core.Entities.Inspection))
                        if (keyTranslation.TryGetStringRemoteKey(_documentViewInspectionItemModel.InspectionGuid, out remoteKey))
                            _documentViewInspectionItemModel.InspectionGuid = remoteKey;
                }
            }
        }

        #endregion

        #endregion
    }
}
