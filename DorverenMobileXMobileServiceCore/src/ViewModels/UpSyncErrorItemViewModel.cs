using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Represents the ViewModel type that serves as collection item holder of <see cref="UpSyncErrorItemModel"/>
    /// </summary>
    public class UpSyncErrorItemViewModel : ListItemViewModel, IEnumerable
    {
        #region Private Members

        /// <summary>
        /// Kept in a field so the handler can dispose its own subscription after the first
        /// SyncFinished message.
        /// </summary>
        private WeakSubscription<SyncFinished> _syncFinishedSubscription;

        #endregion

        #region Constructors

        /// <summary>
        /// Both child lists start empty so the grouping code and the enumerator can add to and walk
        /// them without null checks.
        /// </summary>
        public UpSyncErrorItemViewModel()
        {
            UpSyncRelatedRecords = new List<UpSyncErrorItemViewModel>();
            UpSyncRelatedTransactionRecords = new List<UpSyncErrorItemViewModel>();
            IsErrorTextExpanded = false;
        }

        #endregion



        #region IEnumarable Methods

        /// <summary>
        /// Enumerating an item yields its direct children, which lets the UI treat each top record
        /// as a group; with no list it yields nothing.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (UpSyncRelatedRecords != null)
                return UpSyncRelatedRecords.GetEnumerator();
            return new object[0].GetEnumerator();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the data model instance associated with this item view model
        /// </summary>
        public UpSyncErrorItemModel UpSyncRecord
        {
            get { return GetValue<UpSyncErrorItemModel>("UpSyncRecord"); }
            set { SetValue<UpSyncErrorItemModel>("UpSyncRecord", value); }
        }

        /// <summary>
        /// Represents the header <see cref="UpSyncErrorItemViewModel"/> of this item that is rendered by UI
        /// </summary>
        public UpSyncErrorItemViewModel HeaderViewModel
        {
            get { return GetValue<UpSyncErrorItemViewModel>("HeaderViewModel"); }
            set { SetValue<UpSyncErrorItemViewModel>("HeaderViewModel", value); }
        }

        public bool IsErrorEntry
        {
            get
            {
                if(UpSyncRecord == null)
                    return false;
                return UpSyncRecord.TransportStatus == UpSyncTransportStatus.Error;
            }
        }

        /// <summary>
        /// The checks run in this order and the first match wins; with no record the text is empty.
        /// </summary>
        public string TransportStatusDisplayText
        {
            get
            {
                string retVal = "";

                if (UpSyncRecord != null)
                {
                    if (IsActionSuccess)
                        retVal = CommonAppCore.LabelDictionary["SyncErrorScreenStatusSuccess"].LabelText;
                    else if (IsActionInError)
                        retVal = CommonAppCore.LabelDictionary["SyncErrorScreenStatusError"].LabelText;
                    else if (IsActionBlocked)
                        retVal = CommonAppCore.LabelDictionary["SyncErrorScreenStatusBlocked"].LabelText;
                    else if (IsActionBlockedByPredecessor)
                        retVal = CommonAppCore.LabelDictionary["SyncErrorScreenStatusBlockedByPredecessor"].LabelText;
                    else if (IsActionPending)
                        retVal = CommonAppCore.LabelDictionary["SyncErrorScreenStatusPending"].LabelText;

                }

                return retVal;
            }
        }

        public string ObjectLabelText
        {
            // Throws when UpSyncRecord is null, and the label key is "EntityName" followed by the
            // object name.
            get { return base.Labels["EntityName" + UpSyncRecord.ObjectName].LabelText; }
        }

        public string EntityLabelText
        {
            get { return base.Labels["EntityName" + UpSyncRecord.Entity].LabelText; }
        }

        public string TransactionText { get; set; }
        /// <summary>
        /// Represents the top level UpSyncErrorItemViewModel 
        /// </summary>
        public UpSyncErrorItemViewModel UpSyncTopRecord
        {
            // The backing key is "UpSyncTop", not the property name, so change notifications use
            // that key.
            get { return GetValue<UpSyncErrorItemViewModel>("UpSyncTop"); }
            set { SetValue<UpSyncErrorItemViewModel>("UpSyncTop", value); }
        }

        /// <summary>
        /// Represents the list of children associated with this <see cref="UpSyncErrorItemViewModel"/>
        /// </summary>
        public List<UpSyncErrorItemViewModel> UpSyncRelatedRecords
        {
            get { return GetValue<List<UpSyncErrorItemViewModel>>("UpSyncRelatedRecords"); }
            set { SetValue<List<UpSyncErrorItemViewModel>>("UpSyncRelatedRecords", value); }
        }

        public List<UpSyncErrorItemViewModel> UpSyncRelatedTransactionRecords
        {
            get { return GetValue<List<UpSyncErrorItemViewModel>>("UpSyncRelatedTransactionRecords"); }
            set { SetValue<List<UpSyncErrorItemViewModel>>("UpSyncRelatedTransactionRecords", value); }
        }
        /// <summary>
        /// A bool values indiciating if the error text section should be displayed or not 
        /// </summary>
        public bool IsErrorTextVisible
        {
            // The short error text and the detail section are shown in turn: only one of them is
            // visible at a time, depending on IsErrorTextExpanded.
            get { return !IsErrorTextExpanded && UpSyncRecord != null && !string.IsNullOrEmpty(UpSyncRecord.ErrorText); }
        }


        /// <summary>
        /// A bool values indiciating if the error detail section should be displayed or not 
        /// </summary>
        public bool IsErrorDetailVisible
        {
            get { return IsErrorTextExpanded && UpSyncRecord != null && !string.IsNullOrEmpty(UpSyncRecord.ErrorDetails); }
        }

        /// <summary>
        /// Gets or sets a bool value that is used to determine if the Error Text is expanded indiciating the detail section should be expanded
        /// </summary>
        public bool IsErrorTextExpanded
        {
            get { return GetValue<bool>("IsErrorTextExpanded"); }
            // Setting the flag also raises change notifications for both visibility properties
            // that depend on it.
            set { SetValue("IsErrorTextExpanded", value, "IsErrorDetailVisible", "IsErrorTextVisible"); }
        }

        /// <summary>
        /// A bool value indiciating if blocking actions are enabled
        /// </summary>
        public bool IsBlockingActionEnabled
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;

                // A record in error always allows actions, even while an earlier error is still
                // pending.
                if (UpSyncRecord.TransportStatus == UpSyncTransportStatus.Error)
                    return true;

                // Otherwise actions are allowed only when no earlier unresolved error blocks this
                // record.
                if (!DetermineIsErrorPending())
                    return true;
                return false;
            }
        }

        /// <summary>
        /// A bool value indiciating if Delete Action is enabled
        /// </summary>
        public bool IsDeleteActionEnabled
        {
            get 
            {
               if (UpSyncRecord == null)
                    return false;

                // A TransportId of -1 disables delete; the same value marks a record blocked by
                // its predecessor below.
                if (UpSyncRecord.RequeueStatus != UpSyncRequeueStatus.MarkForDelete &&
                    UpSyncRecord.TransportId != -1 &&
                    IsBlockingActionEnabled)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// A bool value indiciating if Retry button is enabled
        /// </summary>
        public bool IsSyncButtonEnabled
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;

                // Retry needs a requeue choice already stored on the record.
                if ((!(string.IsNullOrEmpty(UpSyncRecord.RequeueStatusString))) && 
                    IsBlockingActionEnabled)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// A bool value indiciating if Requeue button is enabled
        /// </summary>
        public bool IsRequeueButtonEnabled
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;

                if (UpSyncRecord.RequeueStatus != UpSyncRequeueStatus.Requeue &&
                    IsBlockingActionEnabled)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// A bool value indiciating if Deactivate button is enabled
        /// </summary>
        public bool IsDeactivateButtonEnabled
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;

                if (UpSyncRecord.RequeueStatus != UpSyncRequeueStatus.Deactivated && 
                    IsBlockingActionEnabled)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// A bool value indiciating if Delete button is enabled
        /// </summary>
        public bool IsDeleteButtonEnabled
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;

                if (UpSyncRecord.RequeueStatus != UpSyncRequeueStatus.MarkForDelete && 
                    IsDeleteActionEnabled)
                    return true;
                return false;
            }
        }


        /// <summary>
        /// A bool values indiciating if the Action was successfully synced
        /// </summary>
        public bool IsActionSuccess
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;
                return UpSyncRecord.TransportStatus == UpSyncTransportStatus.Success;
            }
        }

        /// <summary>
        /// A bool values indiciating if the Action is in error
        /// </summary>
        public bool IsActionInError
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;
                return UpSyncRecord.TransportStatus == UpSyncTransportStatus.Error;
            }
        }

        /// <summary>
        /// A bool values indiciating if the Action is still blocked
        /// </summary>
        public bool IsActionBlocked
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;
                // Blocked means not yet sent while an earlier error on the same object is still
                // unresolved.
                return UpSyncRecord.TransportStatus == UpSyncTransportStatus.Waiting &&
                    DetermineIsErrorPending();
            }
        }

        /// <summary>
        /// A bool values indiciating if the Action is still blocked by predecessor actions
        /// </summary>
        public bool IsActionBlockedByPredecessor
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;

                // ProcessFlags is a semicolon separated list; the record counts as blocked by its
                // predecessor only when it carries the Predecessor flag and has a TransportId of
                // -1.
                if (UpSyncRecord.ProcessFlags != null)
                    if (UpSyncRecord.ProcessFlags.Split(new [] { ';' }).Any(x => x == Utils.EnumToLnString(UpSyncProcessingFlag.PredecessorDependent)))
                        return UpSyncRecord.TransportId == -1;
                return false;
            }
        }

        /// <summary>
        /// A bool values indiciating if the Action is still Pending to be Added to the PendingQueue or being processed by the BackgroundProcessor
        /// </summary>
        public bool IsActionPending
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;
                // Pending is whatever is left once the other four states are ruled out, so it must
                // be kept in step with them.
                return !IsActionSuccess && !IsActionInError && !IsActionBlocked && !IsActionBlockedByPredecessor;
            }
        }

        public UpSyncRequeueStatus RequeueStatus
        {
            get
            {
                if (UpSyncRecord == null)
                    return UpSyncRequeueStatus.None;

                // A record that is not in error and has no stored status is shown as Requeue,
                // matching how BeginSetResyncState stores Requeue as null for such records.
                if (string.IsNullOrEmpty(UpSyncRecord.RequeueStatusString) && !IsErrorEntry)
                    return UpSyncRequeueStatus.Requeue;

                return UpSyncRecord.RequeueStatus;
            }
        }
        public string RequeueStatusDisplayText
        {
            get
            {
                string retVal = "";
                if (UpSyncRecord != null)
                {
                    // Same rule as RequeueStatus: no stored status on a record that is not in
                    // error shows the sync button text.
                    if (string.IsNullOrEmpty(UpSyncRecord.RequeueStatusString) && !IsErrorEntry)
                        retVal = CommonAppCore.LabelDictionary["SyncButtonText"].LabelText;
                    else
                    {
                        switch (UpSyncRecord.RequeueStatus)
                        {
                            case UpSyncRequeueStatus.None:
                                retVal = CommonAppCore.LabelDictionary["ErrorPending"].LabelText;
                                break;
                            case UpSyncRequeueStatus.Deactivated:
                                retVal = CommonAppCore.LabelDictionary["Deactivated"].LabelText;
                                break;
                            case UpSyncRequeueStatus.Requeue:
                                retVal = CommonAppCore.LabelDictionary["Requeued"].LabelText;
                                break;
                            case UpSyncRequeueStatus.MarkForDelete:
                                retVal = CommonAppCore.LabelDictionary["MarkedForDelete"].LabelText;
                                break;
                            case UpSyncRequeueStatus.Deleted:
                                retVal = CommonAppCore.LabelDictionary["Deleted"].LabelText;
                                break;
                        }
                    }    
                }
               
                return retVal;
            }
        }

        public bool IsRequeue
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;
                return UpSyncRecord.RequeueStatus == UpSyncRequeueStatus.Requeue;
            }
        }

        public bool IsDeactivated
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;
                return UpSyncRecord.RequeueStatus == UpSyncRequeueStatus.Deactivated;
            }
        }

        public bool IsMarkForDelete
        {
            get
            {
                if (UpSyncRecord == null)
                    return false;
                return UpSyncRecord.RequeueStatus == UpSyncRequeueStatus.MarkForDelete;
            }
        }

        /// <summary>
        /// A bool values indiciating if this instance is being sync
        /// </summary>
        public bool IsSynchronizing
        {
            get { return GetValue<bool>("IsSynchronizing"); }
            set { SetValue<bool>("IsSynchronizing",value); }
        }

        /// <summary>
        /// A bool values indiciating if the transaction level of this action is required to be displayed
        /// </summary>
        public bool IsTransactionTextVisible { get; set; }

        /// <summary>
        /// A bool values indiciating if the Entity Path is empty or duplicate of Entity text
        /// </summary>
        public bool IsEntityPathEmptyOrDuplicate { get; set; }

        /// <summary>
        /// The record date converted for display
        /// </summary>
        public DateTime LocalRecordDate
        {
            // Throws when UpSyncRecord is null; a missing record date becomes the default DateTime
            // before conversion.
            get { return DateTimeUtils.GetDisplayDateTime(this.UpSyncRecord.RecordDate.GetValueOrDefault()); }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// A Blocked state is when there exists an earlier entry (higher in the collection) with an error for the same object
        /// that is not requeued or deactivated
        /// </summary>
        /// <returns></returns>
        private bool DetermineIsErrorPending()
        {
            // Top records and orphan entries have no top record, so they are never blocked.
            if (UpSyncTopRecord == null)
                return false;
            foreach (var upSyncRelatedRecord in UpSyncTopRecord.UpSyncRelatedRecords)
            {
                if (this.UpSyncRecord.LocalChangeTime > upSyncRelatedRecord.UpSyncRecord.LocalChangeTime &&
                    upSyncRelatedRecord.UpSyncRecord.TransportStatus == UpSyncTransportStatus.Error &&
                    string.IsNullOrEmpty(upSyncRelatedRecord.UpSyncRecord.RequeueStatusString))
                    return true;
            }
            return false;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Sets or Resets the requeue status on the UpSyncRecord
        /// </summary>
        /// <param name="requeueStatus"></param>
        public void SetResyncState(UpSyncRequeueStatus requeueStatus, Action<WriteResult, UpSyncErrorItemViewModel> callBack = null)
        {
            // The callback runs first, then change notifications are raised from the top record
            // down so that siblings whose blocked state depends on this record update too.
            CommonAppCore.JobQueue.AddJob<WriteResult>("SetNextResyncButtonState",
                s => BeginSetResyncState(s, requeueStatus),
                r =>
                {
                    callBack?.Invoke(r.Value, this);
                    if (UpSyncTopRecord == null)
                    {
                        // if the button tapped was for the root then we just need to update the containing instance
                        RefreshDerivedProperties();
                    }
                    else
                    {
                        UpSyncTopRecord.RefreshDerivedProperties();
                    }
                }, 
                new[] { "UpSyncQueue" });
            
        }

        /// <summary>
        ///  Background thread where Database manipulation works are happening
        /// </summary>
        /// <param name="requeueStatus"></param>
        /// <returns></returns>
        public JobResult<WriteResult> BeginSetResyncState(JobResult<WriteResult> jobResult, UpSyncRequeueStatus requeueStatus)
        {
            // Requeue on a record that is not in error is stored as null; every other choice is
            // stored as its enum string.
            string requeueStatusString = null;
            if ((requeueStatus == UpSyncRequeueStatus.Requeue) && (!IsErrorEntry))
                requeueStatusString = null;
            else
                requeueStatusString = Utils.EnumToLnString(requeueStatus);
            UpSyncRecord.RequeueStatusString = requeueStatusString;
            // Every record in the same transaction gets the same status as this one.
            WriteResult wr;
            // update set the requeue status of all the in error action of the same tranasction as the error
            foreach (var relatedTransactionRecod in UpSyncRelatedTransactionRecords)
            {
                relatedTransactionRecod.UpSyncRecord.RequeueStatusString = requeueStatusString;
            }

            // Each record is written separately and only the last write's result is returned, so
            // an earlier failed write is not reported.
            wr = UpSyncQueue.Update(CommonAppCore.DataConnection, UpSyncRecord);
            foreach (var upSyncErrorItemViewModel in UpSyncRelatedTransactionRecords)
            {
                wr = UpSyncQueue.Update(CommonAppCore.DataConnection, upSyncErrorItemViewModel.UpSyncRecord);
            }
            jobResult.Value = wr;
            return jobResult;
        }

        public void ReSync()
        {
            // Cleared only when a SyncFinished message arrives; the subscription then disposes
            // itself.
            IsSynchronizing = true;
            var upsyncErrorModel = UpSyncRecord;
            
            // setup a subscription to listen for the end of the resync
            _syncFinishedSubscription = new WeakSubscription<SyncFinished>((x) =>
            {
                IsSynchronizing = false;
                _syncFinishedSubscription.Dispose();
            });

            // The resync is started for this record's object and primary key, not for the single
            // queue entry.
            AppCore.SyncService.StartManualSyncAsync(SyncAction.UpAndDownSync, upsyncErrorModel.ObjectName,upsyncErrorModel.PrimaryKeyValue);

        }

        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("IsBlockingActionEnabled");
            RaisePropertyChanged("IsDeleteActionEnabled");
            RaisePropertyChanged("IsSyncButtonEnabled");
            RaisePropertyChanged("IsRequeueButtonEnabled");
            RaisePropertyChanged("IsDeactivateButtonEnabled");
            RaisePropertyChanged("IsDeleteButtonEnabled");
            RaisePropertyChanged("TransportStatusDisplayText");
            RaisePropertyChanged("RequeueStatus");
            RaisePropertyChanged("RequeueStatusDisplayText");
            // Walks the whole subtree so each child recomputes its blocked state after a change.
            if (UpSyncRelatedRecords != null && UpSyncRelatedRecords.Count > 0)
            {
                foreach (var item in UpSyncRelatedRecords)
                {
                    item.RefreshDerivedProperties();
                }
            }
        }

        /// <summary>
        /// Builds the hierarchy of error related up sync entries, grouped by object and primary key
        /// </summary>
        /// <returns></returns>
        public static List<UpSyncErrorItemViewModel> RefreshErrorRelatedEntries()
        {
            // Grouping assumes entries come back ordered so that all rows of one object and
            // primary key are adjacent; otherwise the same object appears under several top
            // records.
            List<UpSyncErrorItemModel> errorRelatedEntries = UpSyncErrorItemModel.GetErrorRelatedEntries().ToList();
            List<UpSyncErrorItemViewModel> topRecords = new List<UpSyncErrorItemViewModel>();
            UpSyncErrorItemViewModel currentTopRecord = null;
            string currentObjectName = null;
            string currentPrimaryKeyValue = null;

            foreach (var modelItem in errorRelatedEntries)
            {
                // The first row of a group is wrapped twice: once as the top record and once as
                // its first child.
                var itemViewModel = new UpSyncErrorItemViewModel { UpSyncRecord = modelItem };

                // a new object starts a new top level entry
                if (currentObjectName != modelItem.ObjectName || currentPrimaryKeyValue != modelItem.PrimaryKeyValue)
                {
                    currentTopRecord = new UpSyncErrorItemViewModel { UpSyncRecord = modelItem };
                    topRecords.Add(currentTopRecord);
                    currentObjectName = modelItem.ObjectName;
                    currentPrimaryKeyValue = modelItem.PrimaryKeyValue;
                }

                itemViewModel.HeaderViewModel = currentTopRecord;
                itemViewModel.IsEntityPathEmptyOrDuplicate = string.IsNullOrEmpty(modelItem.EntityPathIdentificationText) ||
                    modelItem.EntityPathIdentificationText == modelItem.EntityIdentificationText;
                itemViewModel.IsTransactionTextVisible = !string.IsNullOrEmpty(itemViewModel.UpSyncRecord.Action) ||
                    !string.IsNullOrEmpty(itemViewModel.UpSyncRecord.TransactionObjectIdentificationText);
                if (itemViewModel.IsTransactionTextVisible)
                {
                    itemViewModel.TransactionText = CommonAppCore.MessageDictionary[
                        "Action" + Utils.RemoveDotsAndMakeUppercaseWords(itemViewModel.UpSyncRecord.Action),
                        itemViewModel.UpSyncRecord.TransactionObjectIdentificationText];
                }

                if (currentTopRecord == null)
                    continue;

                // A row whose parent is already a child of this top record goes into that parent's
                // transaction list; otherwise it falls through to grouping by transaction.
                if (modelItem.ParentId.HasValue)
                {
                    var parentRecord = currentTopRecord.UpSyncRelatedRecords
                        .FirstOrDefault(x => x.UpSyncRecord.Id == modelItem.ParentId);
                    if (parentRecord != null)
                    {
                        parentRecord.UpSyncRelatedTransactionRecords.Add(itemViewModel);
                        continue;
                    }
                }

                // The first row of each transaction becomes a direct child and gets
                // UpSyncTopRecord; later rows of that transaction sit under it without one, so
                // they are never blocked.
                var transactionRecord = currentTopRecord.UpSyncRelatedRecords
                    .FirstOrDefault(x => x.UpSyncRecord.TransactionId == modelItem.TransactionId);
                if (transactionRecord == null)
                {
                    currentTopRecord.UpSyncRelatedRecords.Add(itemViewModel);
                    itemViewModel.UpSyncTopRecord = currentTopRecord;
                }
                else
                {
                    transactionRecord.UpSyncRelatedTransactionRecords.Add(itemViewModel);
                }
            }

            // drop the top level entries that hold nothing worth showing
            var recordsToRemove = topRecords
                .Where(top => top.UpSyncRelatedRecords.FirstOrDefault(x =>
                    x.UpSyncRecord.TransportStatus != UpSyncTransportStatus.Waiting ||
                    (!string.IsNullOrEmpty(x.UpSyncRecord.RequeueStatusString) &&
                     x.UpSyncRecord.RequeueStatus != UpSyncRequeueStatus.Deleted)) == null)
                .ToList();
            foreach (var record in recordsToRemove)
            {
                topRecords.Remove(record);
            }

            return topRecords;
        }
        #endregion
    }
}
