/*
 * Keeps the on-screen list of calls, newest reported first, and deletes calls singly or in bulk.
 * Both loading and deletion run as jobs on the shared job queue under the "Call" key. Two weak
 * message subscriptions keep the list current: a finished sync that brought down Call data
 * triggers a reload, and a key translation swaps a local call code for its remote one. The class
 * also builds a DocumentListViewModel for one selected call and re-initializes it on each reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TinyMessenger;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Models;
using DocumentHubParameter = Dorveren.MobileX.Common.Entities.DocumentHubParameter;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class CallListViewModel : ListViewModel
    {
        private const string CALL_DOCUMENT = "CallDocument";

        private bool _isInitialized = false;
        private WeakSubscription<SyncFinished> _syncFinishedSubscription;
        private WeakSubscription<AutoLogicalKeyTranslationExecuted> _autoLogicalKeyTranslatedSubscription;
        /// <summary>
        /// Caches the document hub lookup result; null means the lookup has not yet been made.
        /// </summary>
        private bool? isDocumentUpDownloadAllowed = null;

        /// <summary>
        /// The call whose documents are shown, and the view model built for it.
        /// GetCallDocumentViewModel sets both, and RefreshDocumentViewModel and UpdateWithNewKey
        /// reuse them.
        /// </summary>
        private CallListItemModel _documentViewCallItemModel;
        private DocumentListViewModel _documentViewModel;

        public CallListViewModel()
        {
            _syncFinishedSubscription = new WeakSubscription<SyncFinished>(m =>
            {
                // Reloads only when the sync brought down the Call entity, so syncs of other data
                // leave the list alone.
                if (m.Content.DownSyncEntities.Exists(x => x.Name == "Call")) Refresh();
            });

            _autoLogicalKeyTranslatedSubscription = new WeakSubscription<AutoLogicalKeyTranslationExecuted>((m) => UpdateWithNewKey(m));
        }

        public void Initialize()
        {
            // Only the first call loads the list. Later reloads come from Refresh, the sync
            // subscription or DeleteList.
            if (!_isInitialized) Refresh();
            _isInitialized = true;
        }

        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshCallList", s => BeginRefresh(s), "Call");
        }

        private JobResult BeginRefresh(JobResult jobResult)
        {
            // Replaces the whole collection, ordered by ReportedTime descending so the newest call
            // comes first.
            Calls = new ObservableCollection<CallListItemViewModel>(CallListItemViewModel.GetCallItemViewModels().OrderByDescending(x => x.ModelInstance.ReportedTime));
            RefreshDocumentViewModel();
            return jobResult;
        }

        public override void Dispose()
        {
            if (_syncFinishedSubscription != null) _syncFinishedSubscription.Dispose();
            if (_autoLogicalKeyTranslatedSubscription != null) _autoLogicalKeyTranslatedSubscription.Dispose();
            base.Dispose();
        }

        public void Delete(CallListItemModel callListItemModel, Action<DeleteResult> callBack)
        {
            // Deletes one call on the job queue. Unlike DeleteList, it does not reload the list
            // afterwards.
            CommonAppCore.JobQueue.AddJob<DeleteResult>("DeleteCall", s => BeginDelete(s, callListItemModel), r =>
            {
                if (callBack != null) callBack(r.Value);
            }, "Call");
        }

        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, CallListItemModel callListItemModel)
        {
            // A call the rules refuse is not touched, and the caller gets a default DeleteResult
            // instead of an exception; a call that is already gone has nothing to delete.
            if (CallBusinessRules.CanDelete(callListItemModel))
                jobResult.Value = CallModel.Delete(CommonAppCore.DataConnection, callListItemModel) ?? new DeleteResult(DeleteState.NothingToDelete);
            else jobResult.Value = new DeleteResult();
            return jobResult;
        }

        /// <summary>
        /// Delete list of Call.
        /// A Call that may not be deleted according to the business rules is left in place.
        /// afterDeleteCallback list will contain the list of Call which were not deleted.
        /// </summary>
        /// <param name="deletionList"> Call List to be deleted </param>
        /// <param name="afterDeleteCallback"> The callback after deleting the record </param>
        public void DeleteList(List<CallListItemModel> deletionList, Action<List<CallListItemModel>> afterDeleteCallback)
        {
            List<CallListItemModel> unDeletedCalls = new List<CallListItemModel>();
            // unDeletedCalls is created here, filled by the job and read by the completion
            // callback, which runs after the job and so sees every refused call.
            // afterDeleteCallback must not be null.
            CommonAppCore.JobQueue.AddJob("DeleteCallList", s => BeginDeleteList(s, deletionList, unDeletedCalls), new Action<JobResult>(r =>
            {
                afterDeleteCallback(unDeletedCalls);
            }), "Call");
        }

        private JobResult BeginDeleteList(JobResult jobResult, List<CallListItemModel> deletionList, List<CallListItemModel> unDeletedCalls)
        {
            // Each call is checked on its own, so one refused call does not stop the others from
            // being deleted.
            foreach (var call in deletionList)
            {
                if (CallBusinessRules.CanDelete(call))
                {
                    CallModel.Delete(CommonAppCore.DataConnection, call);
                }
                else
                {
                    unDeletedCalls.Add(call);
                }
            }
            // Reloads within the same job, so the list is already current when afterDeleteCallback
            // runs.
            BeginRefresh(jobResult);
            return jobResult;
        }

        public ObservableCollection<CallListItemViewModel> Calls
        {
            get { return GetValue<ObservableCollection<CallListItemViewModel>>(); }
            set { SetValue(value); }
        }

        public bool IsDocumentButtonVisible
        {
            get
            {
                // Visible only when DMS is implemented, the AttachDocumentsToCall feature is on,
                // and the "call" hub parameter allows upload or download.
                var result = MobileX.MobileService.Core.App.AppCore.CompanyPreferences.IsDmsImplemented && FeatureActive.Instance.IsActive("AttachDocumentsToCall");
                if (result)
                {
                    if (!isDocumentUpDownloadAllowed.HasValue)
                    {
                        // Set to false before the lookup, so a missing parameter caches false and
                        // the lookup is not repeated for this instance.
                        isDocumentUpDownloadAllowed = false;
                        var param = DocumentHubParameter.GetDocumentHubParameter(CommonAppCore.DataConnection, "call");

                        if (param != null)
                            isDocumentUpDownloadAllowed = param.CanUpload || param.CanDownload;
                    }

                    result = isDocumentUpDownloadAllowed.Value;
                }

                return result;
            }
            set
            {
            }
        }

        public DocumentListViewModel GetCallDocumentViewModel(CallListItemModel documentViewCallItemModel)
        {
            // With a null argument no new view model is built. The field is cleared, so later
            // refreshes skip it, and whatever view model an earlier call built (or null) is
            // returned.
            _documentViewCallItemModel = documentViewCallItemModel;

            if (_documentViewCallItemModel != null)
            {
                _documentViewModel = new DocumentListViewModel();

                // The loaders read the _documentViewCallItemModel field when they run, so after
                // UpdateWithNewKey replaces its CallCode they fetch by the new code.
                _documentViewModel.Initialize(
                    GetDocumentBusinessObjectIndentity(),
                    CALL_DOCUMENT,
                    () => { return FieldServiceDocuments.GetDocumentBusinessObjects(CommonAppCore.DataConnection, _documentViewCallItemModel); },
                    () => { return FieldServiceDocuments.GetDocumentMetaData(CommonAppCore.DataConnection, _documentViewCallItemModel); });
            }

            return _documentViewModel;
        }

        private void RefreshDocumentViewModel()
        {
            // Runs on every reload so the document view matches the reloaded data. It does nothing
            // until a call has been chosen.
            if (_documentViewModel != null && _documentViewCallItemModel != null)
            {
                _documentViewModel.Initialize(
                    GetDocumentBusinessObjectIndentity(),
                    CALL_DOCUMENT,
                    () => { return FieldServiceDocuments.GetDocumentBusinessObjects(CommonAppCore.DataConnection, _documentViewCallItemModel); },
                    () => { return FieldServiceDocuments.GetDocumentMetaData(CommonAppCore.DataConnection, _documentViewCallItemModel); });
            }
        }

        private Dorveren.MobileX.Common.BusinessObjectIdentity GetDocumentBusinessObjectIndentity()
        {
            // The line and detail references are empty strings. IsLocalInstance is true only for a
            // call code longer than nine characters, so a ten-character code gives true and a
            // nine-character code gives false.
            return new Common.BusinessObjectIdentity
            {
                BusinessObjectType = Dorveren.MobileX.Common.Utils.EnumToLnString(DocumentBusinessObjectType.Call),
                BusinessObject = _documentViewCallItemModel.CallCode,
                BusinessObjectLineReference = "",
                BusinessObjectDetailReference = "",
                UsePrimaryKeyInFilename = false,
                IsLocalInstance = _documentViewCallItemModel.CallCode.Length > 9
            };
        }

        private void UpdateWithNewKey(AutoLogicalKeyTranslationExecuted x)
        {
            var keyTranslationList = x.Content;

            if (keyTranslationList == null || keyTranslationList.Count == 0)
            {
                return;
            }

            // Only Call translations matter, and only one whose local key equals the code of the
            // call whose documents are shown. That call's code is replaced in place by the remote
            // key; the calls in Calls are not changed here.
            foreach (var keyTranslation in keyTranslationList)
            {
                if (keyTranslation.EntityType == typeof(Call).Name)
                {
                    if (_documentViewCallItemModel != null && keyTranslation.LocalKey == _documentViewCallItemModel.CallCode)
                    {
                        _documentViewCallItemModel.CallCode = keyTranslation.RemoteKey;
                    }
                }
            }
        }
    }
}
