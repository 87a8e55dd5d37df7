/*
 * Drives a screen that lists the stock held in one warehouse. Initialize queues a load of the
 * warehouse choices. That load first restores the last chosen warehouse and, if none was saved,
 * falls back to the service car warehouse of the service engineer set in the company preferences.
 * Selecting a warehouse queues a load of its inventory rows, which a background task filters by
 * SearchText into FilteredInventoryByWarehouse. The last-selection record fetched during the
 * warehouse load is kept and receives the chosen code after each inventory load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class InventoryByWarehouseListViewModel : Common.ListViewModel
    {
        /// <summary>
        /// Guards against reloading when Initialize is called again.
        /// </summary>
        private bool _isInitialized;
		private Common.Entities.LastSelectedValue _lastSelectedWarehouse;

        /// <summary>
        /// Read when a filter run executes; changing it needs SearchTextChanged to refilter.
        /// </summary>
        public String SearchText { get; set; } = "";
		public String SelectedWarehouseCode { get { return GetValue<String>("SelectedWarehouseCode"); } set { SetNewValue(value, "SelectedWarehouseCode"); } }
		public List<CodeDescriptionEntity> Warehouses
        {
            get { return GetValue<List<CodeDescriptionEntity>>("Warehouses"); }
            set { SetValue("Warehouses", value); }
        }

        public ObservableCollection<InventoryByWarehouseListItemViewModel> InventoryByWarehouse
        {
            get
            {
                return GetValue<ObservableCollection<InventoryByWarehouseListItemViewModel>>("InventoryByWarehouse");
            }
            set
            {
                SetNewValue(value, "InventoryByWarehouse");
            }
        }

        public ObservableCollection<InventoryByWarehouseListItemViewModel> FilteredInventoryByWarehouse
        {
            get
            {
                return GetValue<ObservableCollection<InventoryByWarehouseListItemViewModel>>("FilteredInventoryByWarehouse");
            }
            set
            {
                SetNewValue(value, "FilteredInventoryByWarehouse");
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

        /// <summary>
        /// Swapped on each filter request, so that only the newest filter run publishes.
        /// </summary>
        private CancellationTokenSource _cancelTokenSourceFilterTask = new CancellationTokenSource();

        public void Initialize(string searchText)
        {
            SearchText = searchText;
            // Only the first call queues the warehouse load; later calls keep the current data.
            if (!_isInitialized)
            {
                RefreshWarehouseList();
                IsInventoryDataNotAvailable = false;
            }
            _isInitialized = true;
        }

        public void RefreshWarehouseList()
        {
            // The work happens in BeginRefreshWarehouseList when the queue runs the job, which is
            // given the Warehouse, ServiceCar and Employee entity names.
            CommonAppCore.JobQueue.AddJob("RefreshWarehouseList",
                delegate (JobResult s) { return BeginRefreshWarehouseList(s); },
                new[] { nameof(Entities.Warehouse), nameof(Entities.ServiceCar), nameof(Common.Entities.Employee) });
        }

        private JobResult BeginRefreshWarehouseList(JobResult jobResult)
        {
			Warehouses = AppCore.GetFilteredWarehouses("AllWarehouses");
			// Must run before the blank check: a restored code queues its own inventory load and
			// so prevents the default from being applied.
			SetLastSelectedWarehouse();
            if (string.IsNullOrWhiteSpace(SelectedWarehouseCode)) // set default if no warehouse is set from last selection
                SetDefaultWarehouse();
			return jobResult;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        private void SetDefaultWarehouse()
        {
            // Looks up the employee whose id is the configured service engineer; only a null
            // ServiceCarWarehouseCode leaves the selection blank and queues no load.
            var empModel = ServiceEmployeeModel.GetServiceEmployee(CommonAppCore.DataConnection,
                AppCore.CompanyPreferences.ServiceEngineerId);
            if (empModel.ServiceCarWarehouseCode != null)
            {
                SelectedWarehouseCode = empModel.ServiceCarWarehouseCode;
                WarehouseSelected();
            }
        }

        private void SetLastSelectedWarehouse()
        {
			// A blank saved value leaves SelectedWarehouseCode as it is, so
			// BeginRefreshWarehouseList goes on to try the default.
			_lastSelectedWarehouse = CommonAppCore.LastSelectedValues.GetLastSelectedValue("InventoryByWarehouse", "LastSelectedWarehouse");
			if (!string.IsNullOrWhiteSpace(_lastSelectedWarehouse.StringValue))
			{
				SelectedWarehouseCode = _lastSelectedWarehouse.StringValue;
				WarehouseSelected();
			}
		}

        public void WarehouseSelected()
        {
            RefreshInventoryByWarehouse();
        }

        public void RefreshInventoryByWarehouse()
        {
            CommonAppCore.JobQueue.AddJob("RefreshInventoryByWarehouse",
                delegate (JobResult s) { return BeginRefreshInventoryByWarehouse(s); },
                new[] { "WarehouseItemInventory", nameof(Entities.Warehouse), nameof(Entities.Item), nameof(Entities.ServiceCar)});
        }

        private JobResult BeginRefreshInventoryByWarehouse(JobResult jobResult)
        {
            // Clearing the rows and raising the loading flag first lets the view drop the old rows
            // during the query; not-available is reset at the same time.
            InventoryByWarehouse = null;
            IsInventoryDataLoading = true;
            IsInventoryDataNotAvailable = false;
            InventoryByWarehouse = new System.Collections.ObjectModel.ObservableCollection<InventoryByWarehouseListItemViewModel>(InventoryByWarehouseListItemViewModel.GetInventoryByWarehouse(CommonAppCore.DataConnection, SelectedWarehouseCode));
            FilterInventoryItems();
            IsInventoryDataLoading = false;
            // No rows and no warehouse code both show not-available, so a blank code counts as
            // unavailable even if rows came back.
            IsInventoryDataNotAvailable = InventoryByWarehouse.Count == 0 || string.IsNullOrWhiteSpace(SelectedWarehouseCode);
            // Stores the code in the record fetched by SetLastSelectedWarehouse for the next
            // visit.
            _lastSelectedWarehouse.StringValue = SelectedWarehouseCode;
            return jobResult;
        }
        public void FilterInventoryItems()
        {
            // Cancelling the earlier token stops a still-running filter at its next item, so it
            // never overwrites this newer result.
            _cancelTokenSourceFilterTask.Cancel();
            _cancelTokenSourceFilterTask = new CancellationTokenSource();
            var token = _cancelTokenSourceFilterTask.Token;
            // Runs on the thread pool, so callers return before FilteredInventoryByWarehouse is
            // set.
            System.Threading.Tasks.Task.Run(() => FilterTask(SearchText, token));
        }

        public void FilterTask(string searchText, CancellationToken token)
        {
            var filteredInventory = new ObservableCollection<InventoryByWarehouseListItemViewModel>();

            // Without a loaded list, the previous filtered result stays.
            if (InventoryByWarehouse == null)
                return;
            foreach (var inventoryItem in InventoryByWarehouse)
            {
                if (token.IsCancellationRequested)
                    return;
                // A null or empty search keeps all rows.
                if (String.IsNullOrEmpty(searchText) ||
                    InventoryItemMatchesSearchText(inventoryItem, searchText))
                    filteredInventory.Add(inventoryItem);
            }

            FilteredInventoryByWarehouse = filteredInventory;
        }

        private bool InventoryItemMatchesSearchText(InventoryByWarehouseListItemViewModel inventoryItem, string searchText)
        {
            // A row matches on its item text, either formatted quantity or its unit code.
            if (inventoryItem.ItemDisplayText.MatchesSearchText(searchText) ||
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
    }
}
