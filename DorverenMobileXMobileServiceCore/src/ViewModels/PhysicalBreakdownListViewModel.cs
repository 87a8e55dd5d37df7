/*
 * Keeps the list of physical breakdown rows for one item and serial number, plus a filtered copy
 * of that list for display. Initialize stores the item code, serial number and optional service
 * order key, and then queues Refresh. The queued job builds ChildItems, and FilterChildItems then
 * produces FilteredChildItems on a thread-pool task. A down-sync subscription queues a second job
 * that reloads the list when the synced keys touch these rows or the service order. Deletes go
 * through PhysicalBreakdownBusinessRules inside a queued job, which reports a DeleteResult to the
 * caller's callback.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels {
    public class PhysicalBreakdownListViewModel : ListViewModel {
        private string _itemCode;
        private string _serialNumber;
        /// <summary>
        /// When this is non-null, synced ServiceOrder keys equal to its ServiceOrderCode also cause
        /// a reload, not just PhysicalBreakdown keys.
        /// </summary>
        private IServiceOrderKey _serviceOrderActivity;
        /// <summary>
        /// Held in a field so that Dispose can release the subscription.
        /// </summary>
        private WeakSubscription<DownSyncFinished> _downSyncFinishedSubscription;
        /// <summary>
        /// A new source replaces this one on every filter run, and the previous source is cancelled
        /// first.
        /// </summary>
        private CancellationTokenSource _cancelTokenSourceFilterTask = new CancellationTokenSource();

        public PhysicalBreakdownListViewModel() {
            _downSyncFinishedSubscription = new WeakSubscription<DownSyncFinished>(m => {
                // Only sync statuses strictly between Undetermined and FinalizeStarted are considered;
                // anything outside that range is ignored.
                if (m.Content > SyncServiceStatus.Undetermined && m.Content < SyncServiceStatus.FinalizeStarted) {
                    // This only checks that a relevant entity name is present. The key-by-key
                    // comparison happens later in the queued job.
                    if (m.SyncServiceResult.DownSyncEntities.Exists(x => x.Name == "PhysicalBreakdown") || (_serviceOrderActivity != null && m.SyncServiceResult.DownSyncEntities.Exists(x => x.Name == "ServiceOrder"))) {
                        ConsiderRefreshOnSync(m.SyncServiceResult);
                    }
                }
            });
        }

        /// <summary>
        /// Call this before relying on the lists, because FilterTask enumerates ChildItems and
        /// BeginRefresh is what fills it.
        /// </summary>
        public void Initialize(string itemCode, string serialNumber, IServiceOrderKey serviceOrderActivity) {
            _itemCode = itemCode;
            _serialNumber = serialNumber;
            _serviceOrderActivity = serviceOrderActivity;
            Refresh();
        }

        /// <summary>
        /// This stores the keys without reloading, so ChildItems keeps the old rows until Refresh
        /// is called.
        /// </summary>
        public void SetItem(string itemCode, string serialNumber) {
            _itemCode = itemCode;
            _serialNumber = serialNumber;
        }

        public override void Dispose() {
            if (_downSyncFinishedSubscription != null) {
                _downSyncFinishedSubscription.Dispose();
            }
            base.Dispose();
        }

        /// <summary>
        /// The sync result is passed into the queued job, and the key comparison runs as a job
        /// rather than inside the message handler.
        /// </summary>
        public void ConsiderRefreshOnSync(SyncServiceResult syncServiceResult) {
            CommonAppCore.JobQueue.AddJob("RefreshPhysicalBreakdownListOnSync",
                    s => BeginConsiderRefreshOnSync(s, syncServiceResult),
                    "PhysicalBreakdown");
        }

        /// <summary>
        /// Reloads on the first synced PhysicalBreakdown key that either belongs to a row already
        /// listed or starts with the item/serial prefix. If none matches, it looks for a
        /// ServiceOrder key equal to the activity's code; with no match at all, the job result
        /// comes back unchanged and the list is not reloaded.
        /// </summary>
        private JobResult BeginConsiderRefreshOnSync(JobResult jobResult, SyncServiceResult syncServiceResult) {
            // The prefix is item code, then Entity.PKS, then serial number. For example, item "A1"
            // and serial "S9" give "A1" + PKS + "S9", and every key that begins with that counts
            // as a row under this item.
            var serialNumberPrefixPk = string.Concat(_itemCode, Entity.PKS.ToString(), _serialNumber);
            var entity = syncServiceResult.DownSyncEntities.FirstOrDefault(x => x.Name == "PhysicalBreakdown");
            if (entity != null) {
                foreach (var objectKey in entity.ObjectKeys) {
                    // Catches changes to rows that are already shown.
                    if (ChildItems.Where(x => x.ModelInstance.Pk == objectKey).FirstOrDefault() != null) {
                        return BeginRefresh(jobResult);
                    }
                    else if (objectKey.Length >= serialNumberPrefixPk.Length && objectKey.Substring(0, serialNumberPrefixPk.Length) == serialNumberPrefixPk) {
                        return BeginRefresh(jobResult);
                    }
                }
            }
            if (_serviceOrderActivity != null) {
                var entitySo = syncServiceResult.DownSyncEntities.FirstOrDefault(x => x.Name == "ServiceOrder");
                if (entitySo != null) {
                    foreach (var objectKey in entitySo.ObjectKeys) {
                        if (objectKey == _serviceOrderActivity.ServiceOrderCode) {
                            return BeginRefresh(jobResult);
                        }
                    }
                }
            }
            return jobResult;
        }

        /// <summary>
        /// Adding new breakdowns is blocked and announced before the job is queued. The completion
        /// callback re-allows changing once the reload is done.
        /// </summary>
        public void Refresh() {
            SetIsChangingAllowed(false);
            RaisePropertyChanged(PropName.IsNewPhysicalBreakdownAllowed);
            RaisePropertyChanged(PropName.IsNewPhysicalBreakdownEnabled);
            CommonAppCore.JobQueue.AddJob("RefreshPhysicalBreakdownList",
                s => BeginRefresh(s),
                r => { SetIsChangingAllowed(true); RefreshDerivedProperties(); },
                "PhysicalBreakdown");
        }

        private JobResult BeginRefresh(JobResult jobResult) {
            List<PhysicalBreakdownListItemViewModel> listItemViewModels;
            // Without a serial number no lookup is made, and the list is set to empty.
            if (string.IsNullOrEmpty(_serialNumber)) {
                listItemViewModels = new List<PhysicalBreakdownListItemViewModel>();
            }
            else {
                listItemViewModels = PhysicalBreakdownListItemViewModel.GetPhysicalBreakdownItemViewModels(_itemCode, _serialNumber, this);
            }
            // The whole collection is replaced rather than edited, so the filtered copy has to be
            // rebuilt straight afterwards.
            ChildItems = new ObservableCollection<PhysicalBreakdownListItemViewModel>(listItemViewModels);
            FilterChildItems();
            return jobResult;
        }

        public ObservableCollection<PhysicalBreakdownListItemViewModel> ChildItems { get { return GetValue<ObservableCollection<PhysicalBreakdownListItemViewModel>>(); } set { SetValue(value); } }

        public ObservableCollection<PhysicalBreakdownListItemViewModel> FilteredChildItems { get { return GetValue<ObservableCollection<PhysicalBreakdownListItemViewModel>>(); } set { SetValue(value); } }

        public IServiceOrderKey ServiceOrderActivity {
            get { return _serviceOrderActivity; }
        }

        public string SearchText { get { return GetValue<string>(); } set { SetValue(value); } }

        public void SearchTextChanged() {
            FilterChildItems();
        }

        /// <summary>
        /// Each call cancels the previous token source before starting a new task. The result
        /// reaches FilteredChildItems only when the task assigns it.
        /// </summary>
        public void FilterChildItems() {
            _cancelTokenSourceFilterTask.Cancel();
            _cancelTokenSourceFilterTask = new CancellationTokenSource();
            var token = _cancelTokenSourceFilterTask.Token;
            Task.Run(() => FilterTask(SearchText, token));
        }

        /// <summary>
        /// Builds a fresh collection and assigns it once at the end, so bound views see one
        /// replacement. An empty search text copies every child item; otherwise only matching items
        /// are copied.
        /// </summary>
        public void FilterTask(string searchText, CancellationToken token) {
            var newFilteredList = new ObservableCollection<PhysicalBreakdownListItemViewModel>();
            foreach (var item in ChildItems) {
                if (!string.IsNullOrEmpty(SearchText)) {
                    if (PhysicalBreakdownItemMatchesSearchText(item, SearchText)) {
                        newFilteredList.Add(item);
                    }
                }
                else {
                    newFilteredList.Add(item);
                }
            }
            FilteredChildItems = newFilteredList;
        }

        /// <summary>
        /// An item matches if any of five text fields contains the search text. An item without a
        /// model instance never matches.
        /// </summary>
        private bool PhysicalBreakdownItemMatchesSearchText(PhysicalBreakdownListItemViewModel phsyicalBreakdownItem, string searchText) {
            if (phsyicalBreakdownItem.ModelInstance == null) {
                return false;
            }
            if (MatchesSearchText(phsyicalBreakdownItem.ModelInstance.Item, searchText) ||
                    MatchesSearchText(phsyicalBreakdownItem.ModelInstance.ItemDescription, searchText) ||
                    MatchesSearchText(phsyicalBreakdownItem.ModelInstance.SerialNumber, searchText) ||
                    MatchesSearchText(phsyicalBreakdownItem.ModelInstance.SerializedItemDescription, searchText) ||
                    MatchesSearchText(phsyicalBreakdownItem.ModelInstance.QuantityUnitCode, searchText)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This is a case-insensitive ordinal substring test. For example, "ab" matches "XAB1",
        /// while a null or empty field never matches.
        /// </summary>
        private bool MatchesSearchText(string element, string searchText) {
            if (string.IsNullOrEmpty(element)) {
                return false;
            }
            if (element.IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) > -1) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The delete runs as a queued job. On completion the callback, if one was given, receives
        /// the DeleteResult; a null callback is skipped.
        /// </summary>
        public void Delete(PhysicalBreakdownListItemModel physicalBreakdownItemModel, System.Action<DeleteResult> callBack) {
            CommonAppCore.JobQueue.AddJob<DeleteResult>("DeletePhysicalBreakdown",
                s => BeginDelete(s, physicalBreakdownItemModel),
                r => {
                    if (callBack != null) {
                        callBack(r.Value);
                    }
                }, "PhysicalBreakdown");
        }

        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, PhysicalBreakdownListItemModel physicalBreakdownItemModel) {
            // When the rules refuse the delete, a default DeleteResult is returned and nothing is
            // removed; a row that is already gone has nothing to delete.
            if (PhysicalBreakdownBusinessRules.CanPhysicalBreakdownBeDeleted(physicalBreakdownItemModel)) {
                var physicalBreakdown = PhysicalBreakdown.New<PhysicalBreakdown>(physicalBreakdownItemModel.Pk);
                jobResult.Value = PhysicalBreakdown.Delete(CommonAppCore.DataConnection, physicalBreakdown) ?? new DeleteResult(DeleteState.NothingToDelete);
            }
            else {
                jobResult.Value = new DeleteResult();
            }
            return jobResult;
        }

        /// <summary>
        /// Runs after each Refresh job completes. Its body is empty, so no derived properties are
        /// raised here.
        /// </summary>
        private void RefreshDerivedProperties() {
        }
    }
}
