/*
 * Drives a screen that lists one service item's stock across warehouses. Initialize queues a load
 * of the service-item list, and that load also restores the last chosen item code. Choosing an
 * item by hand, by restore or by barcode queues a load of that item's per-warehouse rows. A
 * background task then filters those rows by SearchText into FilteredInventoryByItem. The
 * last-selection record is kept in _lastSelectedItem and receives the code after each inventory
 * load, so that load relies on the item-list load having fetched the record first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class InventoryByItemListViewModel : Common.ListViewModel
    {
        /// <summary>
        /// Set after the first Initialize, so later calls only update SearchText and do not reload
        /// anything.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Fetched in SetLastSelectedItem; its StringValue receives the selected code after every
        /// inventory load.
        /// </summary>
        private Common.Entities.LastSelectedValue _lastSelectedItem;

        /// <summary>
        /// Read when a filter run executes; setting it alone does not refilter, SearchTextChanged
        /// does.
        /// </summary>
        public String SearchText { get; set; } = "";
        public String SelectedItemCode
        {
            get { return GetValue<String>("SelectedItemCode"); }
            set { SetNewValue(value, "SelectedItemCode"); }
        }

        public PagedList<CodeDescriptionEntity> PagedItems
        {
            get { return GetValue<PagedList<CodeDescriptionEntity>>("PagedItems"); }
            set { SetNewValue(value, "PagedItems"); }
        }

        public ObservableCollection<InventoryByItemListItemViewModel> InventoryByItem
        {
            get
            {
                return GetValue<ObservableCollection<InventoryByItemListItemViewModel>>("InventoryByItem");
            }
            set
            {
                SetNewValue(value, "InventoryByItem");
            }
        }

        public ObservableCollection<InventoryByItemListItemViewModel> FilteredInventoryByItem
        {
            get
            {
                return GetValue<ObservableCollection<InventoryByItemListItemViewModel>>("FilteredInventoryByItem");
            }
            set
            {
                SetNewValue(value, "FilteredInventoryByItem");
            }
        }

        public bool IsInventoryDataLoading
        {
            get { return GetValue<bool>(nameof(IsInventoryDataLoading)); }
            set
            {
                SetNewValue(value, "IsInventoryDataLoading");
            }
        }

        public bool IsInventoryDataNotAvailable
        {
            get { return GetValue<bool>(nameof(IsInventoryDataNotAvailable)); }
            set
            {
                SetNewValue(value, "IsInventoryDataNotAvailable");
            }
        }

        public bool IsScanBarcodeItemVisible
        {
            // True only when both the BarcodeScanning feature and the profile's scan setting are
            // on; the setter discards values.
            get { return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeItemCode; }
            set { }
        }

        /// <summary>
        /// Replaced on every FilterInventoryItems call, so only the newest filter run can publish
        /// its result.
        /// </summary>
        private CancellationTokenSource _cancelTokenSourceFilterTask = new CancellationTokenSource();

        public void Initialize(string searchText)
        {
            SearchText = searchText;
            // Only the first call queues the list load; later calls keep the loaded data, and the
            // new search text is not applied until SearchTextChanged or another inventory load.
            if (!_isInitialized)
            {
                RefreshItemList();
                IsInventoryDataNotAvailable = false;
            }
            _isInitialized = true;
        }

        public void RefreshItemList()
        {
            // The load itself happens in BeginRefreshItemList when the job queue runs this job,
            // which is given the Item entity name.
            CommonAppCore.JobQueue.AddJob("RefreshItemList",
                delegate (JobResult s) { return BeginRefreshItemList(s); },
                new[] { nameof(Entities.Item) });
        }
        private JobResult BeginRefreshItemList(JobResult jobResult)
        {
            // The lambda receives the query's table alias, so with alias t the condition becomes
            // "t.IsServiceItem = 1", limiting the list to service items.
            PagedItems = Entities.Item.GetPagedList(alias => $"{alias}.IsServiceItem = 1");
            SetLastSelectedItem();
            return jobResult;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        private void SetLastSelectedItem()
        {
            // Restores the code saved under InventoryByItem/LastSelectedItem; a blank value leaves
            // the selection untouched and queues no inventory load.
            _lastSelectedItem = CommonAppCore.LastSelectedValues.GetLastSelectedValue("InventoryByItem", "LastSelectedItem");
            if (!string.IsNullOrWhiteSpace(_lastSelectedItem.StringValue))
            {
                SelectedItemCode = _lastSelectedItem.StringValue;
                ItemSelected();
            }
        }

        public void ItemSelected()
        {
            RefreshInventoryByItem();
        }

        public void RefreshInventoryByItem()
        {
            CommonAppCore.JobQueue.AddJob("RefreshInventoryByItemList",
                delegate (JobResult s) { return BeginRefreshInventoryByItemList(s); },
                new[] { "WarehouseItemInventory" });
        }

        private JobResult BeginRefreshInventoryByItemList(JobResult jobResult)
        {
            // Clearing the rows and raising the loading flag first lets the view drop the old rows
            // while the query runs; not-available is reset so both states never show together.
            InventoryByItem = null;
            IsInventoryDataLoading = true;
            IsInventoryDataNotAvailable = false;
            InventoryByItem = new System.Collections.ObjectModel.ObservableCollection<InventoryByItemListItemViewModel>(InventoryByItemListItemViewModel.GetInventoryByItem(CommonAppCore.DataConnection, SelectedItemCode));
            FilterInventoryItems();
            IsInventoryDataLoading = false;
            // Empty results and a missing item code both count as no data, so a blank
            // SelectedItemCode shows not-available even if the query returned rows.
            IsInventoryDataNotAvailable = InventoryByItem.Count == 0 || string.IsNullOrWhiteSpace(SelectedItemCode);
            // Saves the code into the record fetched by SetLastSelectedItem so the next visit
            // restores it.
            _lastSelectedItem.StringValue = SelectedItemCode;
            return jobResult;
        }

        public void FilterInventoryItems()
        {
            // Cancelling the previous token makes an older run stop at its next item check and
            // skip publishing, so a slower earlier filter cannot overwrite a newer result.
            _cancelTokenSourceFilterTask.Cancel();
            _cancelTokenSourceFilterTask = new CancellationTokenSource();
            var token = _cancelTokenSourceFilterTask.Token;
            // Runs on the thread pool, so the call returns before FilteredInventoryByItem is
            // updated.
            System.Threading.Tasks.Task.Run(() => FilterTask(SearchText, token));
        }

        public void FilterTask(string searchText, CancellationToken token)
        {
            var filteredInventory = new ObservableCollection<InventoryByItemListItemViewModel>();

            // With no loaded list, the previous filtered result is left as it was.
            if (InventoryByItem == null)
                return;
            foreach (var inventoryItem in InventoryByItem)
            {
                if (token.IsCancellationRequested)
                    return;
                // A null or empty search keeps every row; otherwise a row stays if any of its four
                // display fields matches.
                if (string.IsNullOrEmpty(searchText) ||
                    InventoryItemMatchesSearchText(inventoryItem, searchText))
                    filteredInventory.Add(inventoryItem);
            }

            FilteredInventoryByItem = filteredInventory;
        }

        private bool InventoryItemMatchesSearchText(InventoryByItemListItemViewModel inventoryItem, string searchText)
        {
            // Matching covers the warehouse text, both formatted quantities and the unit code, so
            // typing a displayed quantity also finds its row.
            if (inventoryItem.WarehouseDisplayText.MatchesSearchText(searchText) ||
                inventoryItem.OnHandQuantityDisplayValue.MatchesSearchText(searchText) ||
                inventoryItem.OnOrderQuantityDisplayValue.MatchesSearchText(searchText) ||
                inventoryItem.ModelInstance.OnHandQuantityUnitCode.MatchesSearchText(searchText))
                return true;
            return false;
        }

        public void SearchTextChanged()
        {
            FilterInventoryItems();
        }

        /// <summary>
        /// Attempts to use the barcode to set the Item control.
        /// Will call the callBack if the barcode is found.
        /// </summary>
        /// <param name="barcode"></param>
        /// <param name="callBack"></param>
        public void TrySetItemBarcode(string barcode, Action<string, bool> callBack)
        {
            // An empty barcode returns without calling callBack.
            if (string.IsNullOrEmpty(barcode))
                return;
            var barCodeFound = false;
            var result = Entities.Item.SearchItemCode(CommonAppCore.DataConnection, barcode);
            // Only a single match selects the item; zero or several matches report false to
            // callBack and leave the selection unchanged.
            if (result != null && result.Count() == 1)
            {
                SelectedItemCode = result[0].Code;
                ItemSelected();
                barCodeFound = true;
            }
            callBack?.Invoke(barcode, barCodeFound);
        }
    }
}
