/*
 * List view model for the bench stock of one selected warehouse. Initialize restricts the
 * warehouses to four types, restores the last selected warehouse or falls back to the service
 * employee's car warehouse, and then queues a load. The load builds row view models through
 * BenchStockListItemViewModel.GetBenchStockViewModels, and a cancellable background task filters
 * them into FilteredBenchStockItems. A weak subscription reloads the list after a sync that
 * brought down ServiceInventoryOrder entities. OrderItems queues an ordering job followed by an
 * optional sync job. Initialize must run before any load, because BeginRefresh writes to
 * _lastSelectedWarehouse, which only SetLastSelectedWarehouse assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Threading.Tasks;
using System.Threading;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.Common.Entities;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public partial class BenchStockListViewModel : ListViewModel
    {
        /// <summary>
        /// Stored last selection; BeginRefresh writes the current warehouse code back to it after
        /// every load.
        /// </summary>
        private Common.Entities.LastSelectedValue _lastSelectedWarehouse;

        /// <summary>
        /// Replaced on every filter run, so only the newest filter task is left uncancelled.
        /// </summary>
        private CancellationTokenSource _cancelTokenSourceFilterTask = new CancellationTokenSource();

        public String SearchText { get; set; } = "";
        /// <summary>
        /// FilterTask only tests for "OnOrder"; any other value keeps every row that matches the
        /// search.
        /// </summary>
        public String OnOrderFilter { get; set; } = "All";

        public BenchStockListViewModel()
        {
            // Reloads only when the finished sync included ServiceInventoryOrder among its
            // down-synced entities; the subscription is disposed in Dispose.
            _syncFinishedSubscription = new TinyMessenger.WeakSubscription<Common.Lib.SyncFinished>(x =>
            {
                if (x.Content.DownSyncEntities.Exists(y => y.Name == nameof(ServiceInventoryOrder)))
                {
                    Refresh();
                }
            });
        }

        public void Initialize(String searchText)
        {
            SearchText = searchText;

            IsBenchStockDataNotAvailable = false;

            // Keeps only the warehouses whose Filter1 equals the Ln string of the Normal, Service,
            // Project or ConsignmentOwn type.
            Warehouses = AppCore.CarWarehousesCache.FindAll(x => x.Filter1 == Utils.EnumToLnString(WarehouseType.Normal)
                                                                 || x.Filter1 == Utils.EnumToLnString(WarehouseType.Service)
                                                                 || x.Filter1 == Utils.EnumToLnString(WarehouseType.Project)
                                                                 || x.Filter1 == Utils.EnumToLnString(WarehouseType.ConsignmentOwn));

            // A restored warehouse takes precedence over the default. Restoring calls
            // WarehouseSelected, which queues one load, and the Refresh at the end of Initialize
            // queues another.
            SetLastSelectedWarehouse();

            if (String.IsNullOrWhiteSpace(SelectedWarehouseCode))
            {
                SetDefaultWarehouse();
            }

            Refresh();
        }

        private TinyMessenger.WeakSubscription<Dorveren.MobileX.Common.Lib.SyncFinished> _syncFinishedSubscription = null;

        public override void Dispose()
        {
            if (_syncFinishedSubscription != null)
                _syncFinishedSubscription.Dispose();

            base.Dispose();
        }

        public void Refresh()
        {
            AppCore.JobQueue.AddJob("RefreshBenchStockList", s => BeginRefresh(s), new String[1] { nameof(ServiceInventoryOrder) });
        }

        private JobResult BeginRefresh(JobResult jobResult)
        {
            // The list is cleared and the loading flag raised before the read, so the UI can show
            // the loading state.
            BenchStockItems = null;
            IsBenchStockDataLoading = true;
            IsBenchStockDataNotAvailable = false;

            BenchStockItems = BenchStockListItemViewModel.GetBenchStockViewModels(AppCore.DataConnection,
                SelectedWarehouseCode);

            // Filtering runs on a background task, so FilteredBenchStockItems may be assigned
            // after this job has returned.
            FilterBenchStockItems();

            IsBenchStockDataLoading = false;
            // Reported as not available when the list is empty or no warehouse is selected.
            IsBenchStockDataNotAvailable = BenchStockItems.Count == 0 || String.IsNullOrWhiteSpace(SelectedWarehouseCode);

            // Persists the loaded warehouse so that the next Initialize can restore it.
            _lastSelectedWarehouse.StringValue = SelectedWarehouseCode;

            return jobResult;
        }

        private void SetDefaultWarehouse()
        {
            // The default applies only if the employee's car warehouse is in the filtered list;
            // otherwise SelectedWarehouseCode stays blank and the load reports no data.
            var serviceEmployee = ServiceEmployeeModel.GetServiceEmployee(AppCore.DataConnection,
                AppCore.CompanyPreferences.ServiceEngineerId);

            var defaultWarehouse = serviceEmployee.ServiceCarWarehouseCode;

            if (Warehouses.Any(x => x.Code == defaultWarehouse))
            {
                SelectedWarehouseCode = defaultWarehouse;
            }
        }

        private void SetLastSelectedWarehouse()
        {
            _lastSelectedWarehouse = AppCore.LastSelectedValues.GetLastSelectedValue("BenchStock",
                "LastSelectedWarehouse");

            // Restored only when the stored value is non-blank and still among the allowed
            // warehouses.
            if (!String.IsNullOrWhiteSpace(_lastSelectedWarehouse.StringValue)
                && Warehouses.Any(x => x.Code == _lastSelectedWarehouse.StringValue))
            {
                SelectedWarehouseCode = _lastSelectedWarehouse.StringValue;
                WarehouseSelected();
            }
        }

        public void FilterBenchStockItems()
        {
            // The previous task is cancelled first; it stops at its next per-item check without
            // assigning its results.
            _cancelTokenSourceFilterTask.Cancel();
            _cancelTokenSourceFilterTask = new CancellationTokenSource();
            CancellationToken ct = _cancelTokenSourceFilterTask.Token;

            // The search text and filter are captured as arguments when the task starts, so later
            // edits need a new run.
            Task.Run(() =>
            {
                FilterTask(SearchText, OnOrderFilter, ct);
            });
        }

        public void FilterTask(string searchText, string onOrderFilter, CancellationToken token)
        {
            var filteredBenchStockItems = new System.Collections.ObjectModel.ObservableCollection<BenchStockListItemViewModel>();

            // The list is null before the first load and while a reload is running.
            if (BenchStockItems == null)
            {
                return;
            }

            foreach (var benchStockItem in BenchStockItems)
            {
                // A cancelled run returns without assigning, so stale results cannot overwrite a
                // newer filter.
                if (token.IsCancellationRequested == true)
                    return;

                if (String.IsNullOrEmpty(searchText) || BenchStockItemMatchesSearchText(benchStockItem, searchText))
                {
                    // Example: with "OnOrder", a row that matches the search but has an
                    // OnOrderQuantityValue of null or 0 is skipped.
                    if (onOrderFilter == "OnOrder")
                    {
                        if (benchStockItem.ModelInstance.OnOrderQuantityValue == null || 
                            benchStockItem.ModelInstance.OnOrderQuantityValue == 0.0)
                        {
                            continue;
                        }
                    }

                    filteredBenchStockItems.Add(benchStockItem);
                }
            }

            // Assigned from the background task's thread.
            FilteredBenchStockItems = filteredBenchStockItems;
        }

        #region Data Bound Properties

        public System.Collections.ObjectModel.ObservableCollection<BenchStockListItemViewModel> BenchStockItems
        {
            get { return GetValue<System.Collections.ObjectModel.ObservableCollection<BenchStockListItemViewModel>>("DataCollection"); }
            // Stored under the key "DataCollection", and each change also notifies
            // OrderItemsIsApplicable.
            set { SetValue("DataCollection", value, new String[1] { nameof(OrderItemsIsApplicable) }); }
        }

        public System.Collections.ObjectModel.ObservableCollection<BenchStockListItemViewModel> FilteredBenchStockItems
        {
            get { return GetValue<System.Collections.ObjectModel.ObservableCollection<BenchStockListItemViewModel>>(); }
            set { SetValue(nameof(FilteredBenchStockItems), value, nameof(OrderItemsIsApplicable)); }
        }

        public List<CodeDescriptionEntity> Warehouses
        {
            get { return GetValue<List<CodeDescriptionEntity>>(); }
            set { SetValue(value); }
        }

        public void WarehouseSelected()
        {
            /// Trigger a fresh retrieval of the BenchStock items.
            Refresh();
        }

        public String SelectedWarehouseCode
        {
            get { return GetValue<String>(); }
            set { SetValue(value); }
        }

        public bool IsBenchStockDataLoading
        {
            get { return GetValue<bool>(); }
            set { SetNewValue(value); }
        }

        public bool IsBenchStockDataNotAvailable
        {
            get { return GetValue<bool>(); }
            set { SetNewValue(value); }
        }

        public bool OrderItemsIsApplicable
        {
            // Based on the full loaded list, not on the filtered one.
            get { return BenchStockItems != null && BenchStockItems.Count > 0; }
        }

        public void OrderItems(Func<Task> syncAction = null)
        {
            var jobList = new List<Job>();

            // Both jobs are queued together: ordering first, whose completion handler refreshes
            // the ordered rows, then the sync job.
            jobList.Add(new Job("OrderItems",
                s => BeginOrderItems(s, SelectedWarehouseCode), r => RefreshOrderedItems(r),
                new String[1] { nameof(ServiceInventoryOrder) }));

            jobList.Add(new Job("SyncOrderedItems",
                s => BeginSynchronize(s, syncAction), new String[1] { nameof(ServiceInventoryOrder) }));

            AppCore.JobQueue.AddJobs(jobList.ToArray());
        }

        private JobResult BeginOrderItems(JobResult jobResult, String selectedWarehouseCode)
        {
            jobResult.ProcessedRecords = BenchStockListModel.OrderItems(SelectedWarehouseCode);

            return jobResult;
        }

        private void RefreshOrderedItems(JobResult jobResult)
        {
            if (jobResult.ProcessedRecords > 0 && BenchStockItems != null)
            {
                foreach (var benchStockItem in BenchStockItems)
                {
                    // Only rows with a nonzero ToOrderQuantityValue are reloaded; a null value
                    // also passes, because null != 0 is true for a nullable double.
                    if (benchStockItem.ModelInstance != null &&
                        benchStockItem.ModelInstance.ToOrderQuantityValue != 0)
                    {
                        benchStockItem.Refresh();
                    }
                }
            }
        }

        private JobResult BeginSynchronize(JobResult jobResult, Func<Task> syncAction)
        {
            // The sync runs only when this job result shows processed records, the profile
            // requires an automatic up-sync when ordering, and an action was supplied.
            if (jobResult.ProcessedRecords > 0 &&
                AppCore.ProfileEnvironmentSettings.MustAutoUpSyncWhenOrderingNow && syncAction != null)
            {
                // The returned task is not awaited, so this job finishes as soon as syncAction
                // returns it.
                syncAction();
            }

            return jobResult;
        }

        public void SearchTextChanged()
        {
            FilterBenchStockItems();
        }

        private bool BenchStockItemMatchesSearchText(BenchStockListItemViewModel benchStockItem, String searchText)
        {
            // Matches the display text, the formatted total, the unit, the total and unit joined
            // by a space (for example "5.00" and "PCS" give "5.00 PCS"), or the raw to-order
            // quantity as a string.
            if (Utils.MatchesSearchText(benchStockItem.ItemDisplayText, searchText) ||
                Utils.MatchesSearchText(benchStockItem.FormattedTotalOrderedQuantityValue, searchText) ||
                Utils.MatchesSearchText(benchStockItem.QuantityUnit, searchText) ||
                Utils.MatchesSearchText(benchStockItem.FormattedTotalOrderedQuantityValue +  " " + benchStockItem.QuantityUnit, searchText) ||
                Utils.MatchesSearchText(benchStockItem.ModelInstance.ToOrderQuantityValue.ToString(), searchText))
                return true;

            return false;
        }

        #endregion
    }
}
