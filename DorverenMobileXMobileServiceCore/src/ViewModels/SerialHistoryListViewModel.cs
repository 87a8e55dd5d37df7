/*
 * View model for a serial number history screen: the user picks an item and a serial number, by
 * list or by barcode, and the model loads the service orders and activities recorded for that
 * pair. Every reload goes through Refresh, which queues a background-queue job: BeginRefresh
 * reloads the pick lists and, when both filters are set, builds a tree of orders, then activities,
 * then sub-item groups, which it stores in SerialHistoryList. When the job completes,
 * RefreshDerivedProperties raises change notifications. Changing the item with
 * HandleSerialNumbersForChangedItem reloads the serial number choices for it, or switches the
 * screen to serial entry without an item when no item is chosen.
 */
using System;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.Common.Lib;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class SerialHistoryListViewModel : ListViewModel, IDisposable
    {
        private bool _isInitialized;
        private TinyMessenger.WeakSubscription<CacheCleared> _cacheClearedSubscription;

        public SerialHistoryListViewModel()
		{
			_cacheClearedSubscription = new TinyMessenger.WeakSubscription<CacheCleared>(x => RefreshCachedLists(x.Content));
		}

        /// <summary>
        /// Runs once: later calls change nothing. The item is applied with refresh off so its
        /// serial list is loaded first, and a single Refresh then runs after both filters are in
        /// place.
        /// </summary>
        public void Initialize(string itemFilter = null, string serialNumberFilter = null)
        {
            if (!_isInitialized)
            {
                SelectedItemCode = itemFilter;
                OnItemSelected(false);
                SelectedSerialNumberCode = serialNumberFilter;
                Refresh();
            }
            _isInitialized = true;
        }

        #region private methods

        public void Refresh()
        {
            // The job is named "RefreshSerialHistoryList" and tagged "SerialHistory". BeginRefresh
            // does the work and receives the job result, and RefreshDerivedProperties runs once
            // the job finishes.
            CommonAppCore.JobQueue.AddJob("RefreshSerialHistoryList", s => BeginRefresh(s), r => RefreshDerivedProperties(), new string[] { "SerialHistory" });
        }

        /// <summary>
        /// The pick lists are always reloaded. The history is cleared unless an item is selected
        /// and the serial number is non-empty; otherwise both the activities and their sub-items
        /// for that item and serial are read and composed.
        /// </summary>
        private JobResult BeginRefresh(JobResult jobResult)
        {
            GetList();
            RefreshCachedLists(null);
            if ((SelectedItemCode == null) || String.IsNullOrEmpty(SelectedSerialNumberCode))
            {
                SerialHistoryList = null;
            }
            else
            {
                List<SerialHistoryActivityItemModel> assignedActivities = SerialHistoryActivityItemModel.GetSerialActivityItems(CommonAppCore.DataConnection, SelectedItemCode, SelectedSerialNumberCode);
                List<SerialHistoryActivitySubItemModel> activityItems = SerialHistoryActivitySubItemModel.GetSerialActivitySubItems(CommonAppCore.DataConnection, SelectedItemCode, SelectedSerialNumberCode);
                jobResult = ComposeSerialHistory(jobResult, assignedActivities, activityItems); 
            }
            return jobResult;
        }

        private void GetList()
        {
            PagedItems = Item.GetPagedList(null);
            PagedSerializedItems = SerializedItemCodeDescriptionEntity.GetSerialAndItemPagedList(null);
        }


		public void RefreshCachedLists(string listName = null)
        {
            if (listName != null)
            {
                switch (listName)
                {
                    case "Item":
                        break;
                    default:
                        break;
                }
            }
        }

        public override void Dispose()
        {
            _cacheClearedSubscription?.Dispose();
        }


        /// <summary>
        /// Starts a new order header whenever the planned start time or the order key differs from
        /// the previous row's, so rows of one order are merged only when they are adjacent. For
        /// example, rows in order 1, order 1, order 2, order 1 give three headers: two activities,
        /// then one, then one.
        /// </summary>
        private JobResult ComposeSerialHistory(JobResult jobResult, List<SerialHistoryActivityItemModel> assignedActivities, List<SerialHistoryActivitySubItemModel> activityItems)
        {
            var serialHistoryViewModels = new List<SerialHistoryListItemViewModel>();
            DateTime? lastDateTime = null;
            string lastOrderPk = "";
            SerialHistoryListItemViewModel serialHistoryListItemViewModel = null;
            foreach (var item in assignedActivities)
            {
                if ((lastDateTime != item.OrderPlannedStartTime) || (lastOrderPk != item.OrderPk))
                {
                    lastDateTime = item.OrderPlannedStartTime;
                    lastOrderPk = item.OrderPk;
                    serialHistoryListItemViewModel = new SerialHistoryListItemViewModel();
                    serialHistoryListItemViewModel.Fill(item);
                    serialHistoryListItemViewModel.Pk = item.OrderPk;
                    serialHistoryListItemViewModel.SerialHistoryActivities = new List<SerialHistoryActivityItemViewModel>();
                    serialHistoryViewModels.Add(serialHistoryListItemViewModel);
                }
                var serialHistoryActivityViewModel = new SerialHistoryActivityItemViewModel();
                serialHistoryActivityViewModel.ModelInstance = item;
                serialHistoryActivityViewModel.Pk = item.ActivityPk;

                // Sub-items are matched to an activity by its key; sub-items whose key matches no
                // activity in the list are left out of the tree.
                var activityItemsPerActivity = activityItems.Where(x => (x.ActivityPk == item.ActivityPk)).ToList();

                serialHistoryActivityViewModel.SerialHistoryActivitySubItemGroupList = ComposeSerialSubItemHistory(jobResult, activityItemsPerActivity);
                serialHistoryListItemViewModel.SerialHistoryActivities.Add(serialHistoryActivityViewModel);
            }
            // The whole list is assigned in one step, so the bound view receives a single change
            // notification after it is fully built.
            SerialHistoryList = serialHistoryViewModels;
			return jobResult; 
        }

        /// <summary>
        /// Sorts sub-items by type, then starts a new group each time the type's string form
        /// changes. For example, types B, A, B become group A holding one sub-item and group B
        /// holding two.
        /// </summary>
        private List<SerialHistoryActivitySubItemGroupViewModel> ComposeSerialSubItemHistory(JobResult jobResult, List<SerialHistoryActivitySubItemModel> activityItems)
        {
            var serialHistoryActivitySubItemViewModelGroupList = new List<SerialHistoryActivitySubItemGroupViewModel>();
            string lastSerialHistorySubItemTypeString = "";
            SerialHistoryActivitySubItemGroupViewModel serialHistoryActivitySubItemViewModelGroup = null;
            // OrderBy is stable, so sub-items of the same type keep their original relative order
            // inside their group.
            foreach (var activityItem in activityItems.OrderBy(x => x.SerialHistorySubItemType))
            {
                if (lastSerialHistorySubItemTypeString != activityItem.SerialHistorySubItemTypeString)
                {
                    lastSerialHistorySubItemTypeString = activityItem.SerialHistorySubItemTypeString;
                    serialHistoryActivitySubItemViewModelGroup = new SerialHistoryActivitySubItemGroupViewModel(activityItem.SerialHistorySubItemType);
                    serialHistoryActivitySubItemViewModelGroupList.Add(serialHistoryActivitySubItemViewModelGroup);
                }
                var serialHistoryActivitySubItemViewModel = new SerialHistoryActivitySubItemViewModel();
                serialHistoryActivitySubItemViewModel.ModelInstance = activityItem;
                serialHistoryActivitySubItemViewModel.Pk = activityItem.SubItemPk;
                serialHistoryActivitySubItemViewModel.SubItemType = activityItem.SerialHistorySubItemType;
                serialHistoryActivitySubItemViewModelGroup.SerialHistoryActivitySubItemList.Add(serialHistoryActivitySubItemViewModel);
            }
			return serialHistoryActivitySubItemViewModelGroupList;
        }
        #endregion

        #region properties

        public PagedList<CodeDescriptionEntity> PagedItems { get { return GetValue<PagedList<CodeDescriptionEntity>>("PagedItems"); } set { SetNewValue(value, "PagedItems"); } }
        public List<CodeDescriptionEntity> SerializedItems { get { return GetValue<List<CodeDescriptionEntity>>("SerializedItems"); } set { SetNewValue(value, "SerializedItems"); } }
        public PagedList<CodeDescriptionEntity> PagedSerializedItems { get { return GetValue<PagedList<CodeDescriptionEntity>>("PagedSerializedItems"); } set { SetNewValue(value, "PagedSerializedItems"); } }

        public string SelectedItemCode { get { return GetValue<string>("SelectedItemCode"); } set { SetNewValue(value, "SelectedItemCode"); } }
        public string SelectedSerialNumberCode { get { return GetValue<string>("SelectedSerialNumberCode"); } set { SetNewValue(value, "SelectedSerialNumberCode"); } }

        /// <summary>
        /// Non-null only when an item is selected and no serial number is chosen. Its notification
        /// is raised after each refresh, because its value depends on the two filters.
        /// </summary>
        public string SerializedItemPk { get { if (!String.IsNullOrEmpty(SelectedItemCode) && (String.IsNullOrEmpty(SelectedSerialNumberCode))) { return SelectedItemCode + Entity.PKS.ToString() + SelectedItemCode; } return null;  } set { } }

        /// <summary>
        /// Shown only when the barcode scanning feature is on and the profile allows scanning item
        /// codes; the setter ignores its value.
        /// </summary>
        public bool IsScanBarcodeItemVisible { get { return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeItemCode; } set { } }
        private bool _IsSerialNumberInputWithoutItemVisible;
        /// <summary>
        /// Set by HandleSerialNumbersForChangedItem: true when no item is selected, so a serial
        /// number can be entered on its own.
        /// </summary>
        public bool IsSerialNumberInputWithoutItemVisible { get { return _IsSerialNumberInputWithoutItemVisible; } set { _IsSerialNumberInputWithoutItemVisible = value; RaisePropertyChanged("IsSerialNumberInputWithoutItemVisible"); } }

        public bool IsScanBarcodeSerialNumberVisible { get { return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeSerialNumber; } set { } }

        /// <summary>
        /// The serial number choices are rebuilt before the refresh is queued, so the refresh sees
        /// the new item's list.
        /// </summary>
        public void OnItemSelected(bool refresh = true)
        {
            HandleSerialNumbersForChangedItem();
            if (refresh)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Code3 carries the item code and Code2 the serial number. Nothing happens when the item
        /// code is blank, is already selected, or is not found by GetItemByCode; in the
        /// already-selected case the serial number is not changed either.
        /// </summary>
        public void OnSerialWithoutItemSelected(CodeDescriptionEntity codeDescriptionEntity)
        {
            if ((SelectedItemCode != codeDescriptionEntity.Code3) && !string.IsNullOrWhiteSpace((codeDescriptionEntity.Code3)))
            {
                Item item = Item.GetItemByCode(codeDescriptionEntity.Code3);
                if (item != null)
                {
                    SelectedItemCode = codeDescriptionEntity.Code3;
                    SelectedSerialNumberCode = codeDescriptionEntity.Code2;
                    HandleSerialNumbersForChangedItem();
                    Refresh();
                }
            }
        }

        /// <summary>
        /// An empty barcode returns without calling back. A match needs exactly one item: zero or
        /// several results report false, and one result selects the item and queues a refresh.
        /// </summary>
        public void TrySetItemBarcode(string barcode, Action<string, bool> callBack)
        {
            if (String.IsNullOrEmpty((barcode)))
            {
                return;
            }

            bool success = false;
            List<Item> items = Item.SearchItemCode(CommonAppCore.DataConnection, barcode, null);
            if ((items != null) && (items.Count() == 1))
            {
                SelectedItemCode = items[0].Code;
                OnItemSelected();
                success = true;
            }

            if (callBack != null)
            {
                callBack(barcode, success);
            }
        }

        /// <summary>
        /// An empty barcode returns without calling back. Without a selected item, the barcode is
        /// searched as a serial number among service items, and a single match selects both item
        /// and serial. With an item, it is compared case-insensitively against that item's serial
        /// list codes; only one match counts, and it sets the serial number without queuing a
        /// refresh.
        /// </summary>
        public void TrySetSerializedItemBarcode(string barcode, Action<string, bool> callBack)
        {
            if (String.IsNullOrEmpty(barcode))
            {
                return;
            }

            bool success = false;
            if (IsSerialNumberInputWithoutItemVisible)
            {
                List<SerializedItem> serializedItems = SerializedItem.SearchSerialNumber(CommonAppCore.DataConnection, barcode, null, "SRI.IsServiceItem = 1");
                if ((serializedItems != null) && (serializedItems.Count() == 1))
                {
                    var serializedItem = serializedItems[0];
                    OnSerialWithoutItemSelected(new CodeDescriptionEntity() { Code = serializedItem.Pk, Code2 = serializedItem.SerialNumber, Code3 = serializedItem.ItemCode });
                    success = true;
                }
            }
            else
            {
                if (SerializedItems != null)
                {
                    IEnumerable<CodeDescriptionEntity> list = SerializedItems.Where(x => x.Code.Equals(barcode, StringComparison.OrdinalIgnoreCase));
                    if ((list != null) && (list.Count() == 1))
                    {
                        SelectedSerialNumberCode = list.First().Code;
                        success = true;
                    }
                }
            }
		
			if (callBack != null)
			{
				callBack(barcode, success);
			}
        }

        #endregion properties

		#region Helper methods

        /// <summary>
        /// When the item code is blank, SerializedItems keeps its previous contents and only the
        /// visibility flag changes.
        /// </summary>
        private void HandleSerialNumbersForChangedItem()
        {
            if (!string.IsNullOrWhiteSpace(SelectedItemCode))
            {
                // The entries are fetched for the selected item, and their display text is set
                // before they are assigned, so the bound list shows final text.
                var codeDescriptionEntities = AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(SelectedItemCode);
                SerializedItemCodeDescriptionEntity.SetSerializedListItemDisplayText(codeDescriptionEntities);
                SerializedItems = codeDescriptionEntities;
                IsSerialNumberInputWithoutItemVisible = false;
            }
            else
            {
                IsSerialNumberInputWithoutItemVisible = true;
            }
        }

        public void OnSerialNumberSelected()
        {
            Refresh();
        }

        private List<SerialHistoryActivityItemViewModel> FindActivities(JobResult jobResult, string orderCode, List<SerialHistoryActivityItemModel> activities)
        {
            return new List<SerialHistoryActivityItemViewModel>();
        }

        public List<SerialHistoryListItemViewModel> SerialHistoryList { get { return GetValue<List<SerialHistoryListItemViewModel>>("SerialHistoryList"); } set { SetNewValue(value, "SerialHistoryList"); } }
        #endregion 

        #region Notification methods
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("SerializedItemPk");
        }
        #endregion
    }
}
