using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Drives the inspection history screen: the header picks an item and serial number, and the
    /// list is loaded only once both are known.
    /// </summary>
    public class SerialHistoryInspectionListViewModel : ListViewModel
    {
        #region Implementation shared by UI and non-visual constructors

        public SerialHistoryInspectionListViewModel()
        {
            // Weak subscription, so the messenger does not keep this view model alive; it is
            // released in Dispose.
            _cacheClearedSubscription = new TinyMessenger.WeakSubscription<CacheCleared>(x =>
            {
                RefreshCachedLists(x.Content);
            });
        }

        #endregion

        #region Private Fields

        private bool _isInitialized = false;
        private TinyMessenger.WeakSubscription<CacheCleared> _cacheClearedSubscription;
        private bool _IsSerialNumberInputWithoutItemVisible;

        #endregion

        #region Properties

        /// <summary>
        /// The inspection records of the selected serialized item
        /// </summary>
        public List<SerialHistoryInspectionListItemViewModel> SerialHistoryInspectionList
        {
            get { return GetValue<List<SerialHistoryInspectionListItemViewModel>>(); }
            set { SetNewValue<List<SerialHistoryInspectionListItemViewModel>>(value); }
        }

        /// the list shown in the header item picker
        public Common.PagedList<CodeDescriptionEntity> PagedItems
        {
            get
            {
                return GetValue<Common.PagedList<CodeDescriptionEntity>>();
            }
            set { SetNewValue<Common.PagedList<CodeDescriptionEntity>>(value); }
        }

        public List<CodeDescriptionEntity> SerializedItems
        {
            get
            {
                return GetValue<List<CodeDescriptionEntity>>();
            }
            set { SetNewValue<List<CodeDescriptionEntity>>(value); }
        }

        /// the list shown in the header serial picker when Item = "ALL Items"
        public Common.PagedList<CodeDescriptionEntity> PagedSerializedItems
        {
            get
            {
                return GetValue<Common.PagedList<CodeDescriptionEntity>>();
            }
            set { SetNewValue<Common.PagedList<CodeDescriptionEntity>>(value); }
        }

        /// the selected item
        public string SelectedItemCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue<string>(value); }
        }

        /// the selected serial number
        public string SelectedSerialNumberCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue<string>(value); }
        }

        /// the selected serialized item
        public string SerializedItemPk
        {
            get
            {
                // Yields a key only when an item is chosen and no serial number is set; it is the
                // item code joined to itself with Entity.PKS, otherwise null.
                if (!string.IsNullOrEmpty(SelectedItemCode) && string.IsNullOrEmpty(SelectedSerialNumberCode))
                {
                    return SelectedItemCode + Entity.PKS + SelectedItemCode;
                }
                return null;
            }
            set { }
        }

        /// indicates if the item barcode needs to be shown
        public bool IsScanBarcodeItemVisible
        {
            // The scan button needs both the BarcodeScanning feature and the profile setting;
            // either one off hides it.
            get { return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeItemCode; }
            set { }
        }

        /// have this set to true if SerialNumberWithoutItem is activated in profile and field is visible
        public bool IsSerialNumberInputWithoutItemVisible
        {
            get { return this._IsSerialNumberInputWithoutItemVisible; }
            // Backed by a plain field rather than GetValue, so change notification is raised by
            // hand here.
            set { this._IsSerialNumberInputWithoutItemVisible = value; this.RaisePropertyChanged(nameof(this.IsSerialNumberInputWithoutItemVisible)); }
        }

        /// indicates if the serial number barcode needs to be shown
        public bool IsScanBarcodeSerialNumberVisible
        {
            get { return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeSerialNumber; }
            set { }
        }

        #endregion Properties

        #region Public Methods
        /// function that is triggered when item is selected on UI
        public void OnItemSelected(bool refresh = true)
        {
            // Reloads the serial choices for the new item before the old serial is cleared, so the
            // picker and selection stay consistent.
            HandleSerialNumbersForChangedItem();

            // A serial from the previous item is not valid for the new one and is always dropped.
            SelectedSerialNumberCode = null;

            if (refresh)
            {
                Refresh();
            }
        }

        /// function that is triggered when serial without item is selected on UI
        public void OnSerialWithoutItemSelected(CodeDescriptionEntity codeDescriptionEntity)
        {
            // Ignores picks that carry no item code or that keep the current item; the item code
            // must also resolve to a known Item before anything changes.
            if (SelectedItemCode != codeDescriptionEntity.Code3 && !string.IsNullOrWhiteSpace(codeDescriptionEntity.Code3))
            {
                if (Item.GetItemByCode(codeDescriptionEntity.Code3) != null)
                {
                    SelectedItemCode = codeDescriptionEntity.Code3;
                    SelectedSerialNumberCode = codeDescriptionEntity.Code2;
                    // Runs after the serial is set and, unlike OnItemSelected, does not clear it;
                    // no refresh is queued here.
                    HandleSerialNumbersForChangedItem();
                }
            }
        }

        /// Try to set item based on barcode value. This function will only set the value, when the barcode will match 1 item.
        /// the callback will provide information why setting the item based on barcode didn't succeed.
        public void TrySetItemBarcode(string barcode, System.Action<string, bool> callBack)
        {
            // An empty barcode returns at once without calling the callback.
            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }

            bool barcodeFound = false;

            List<Item> items = Item.SearchItemCode(CommonAppCore.DataConnection, barcode);

            // Zero or several matches leave the selection untouched and report false to the
            // callback.
            if (items != null && items.Count() == 1)
            {
                SelectedItemCode = items[0].Code;
                OnItemSelected();
                barcodeFound = true;
            }

            if (callBack != null)
            {
                callBack(barcode, barcodeFound);
            }
        }

        /// Try to set serial number based on barcode value. 
        /// This function will only set the value.
        /// the callback will provide information why setting the item based on barcode didn't succeed.
        public void TrySetSerializedItemBarcode(string barcode, System.Action<string, bool> callBack)
        {
            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }

            bool barcodeFound = false;

            //When SerialNumberWithoutItem is active in profile, we can search all serials by using the barcode
            if (IsSerialNumberInputWithoutItemVisible)
            {
                // Searches all service serials; the item is then taken from the matched serial,
                // and only a single match is applied.
                List<SerializedItem> items = SerializedItem.SearchSerialNumber(CommonAppCore.DataConnection, barcode, null, "SRI.IsServiceItem = 1");

                if (items != null && items.Count() == 1)
                {
                    SerializedItem serializedItem = items[0];
                    this.OnSerialWithoutItemSelected(new CodeDescriptionEntity() { Code = serializedItem.Pk, Code2 = serializedItem.SerialNumber, Code3 = serializedItem.ItemCode });
                    barcodeFound = true;
                }
            }
            else if (SerializedItems != null)
            {
                // Matches the scanned text against serial codes of the current item, ignoring
                // case; the stored code, not the scanned text, becomes the selection.
                IEnumerable<CodeDescriptionEntity> items = SerializedItems.Where(x => x.Code.Equals(barcode, System.StringComparison.OrdinalIgnoreCase));

                if (items != null && items.Count() == 1)
                {
                    SelectedSerialNumberCode = items.First().Code;
                    barcodeFound = true;
                }
            }

            if (callBack != null)
            {
                callBack(barcode, barcodeFound);
            }
        }

        #endregion Public Methods
        #region Life Cycle
        /// Refresh this
        public void Refresh()
        {
            // Runs the load as a queued job; derived properties are raised in the completion step
            // after BeginRefresh has set the lists.
            CommonAppCore.JobQueue.AddJob(
                "RefreshSerialHistoryInspectionList",
                s => BeginRefresh(s),
                r => RefreshDerivedProperties(),
                new string[] { "SerialHistory" });
        }

        /// <summary>
        /// Runs its body only on the first call; later calls, whatever filters they pass, change
        /// nothing.
        /// </summary>
        public void Initialize(string itemFilter = null, string serialNumberFilter = null)
        {
            if (!_isInitialized)
            {
                SelectedItemCode = itemFilter;
                // Passes false so the item change does not queue a refresh before the serial
                // filter is applied; a single refresh follows below.
                OnItemSelected(false);
                // Set after OnItemSelected because that call clears the serial number.
                SelectedSerialNumberCode = serialNumberFilter;
                Refresh();
            }
            // Set after the body, so a second call never re-applies filters.
            _isInitialized = true;
        }

        public override void Dispose()
        {
            _cacheClearedSubscription?.Dispose();
        }

        #endregion

        /// <summary>
        /// Runs inside the job queue; it returns the job result it was given unchanged.
        /// </summary>
        private Common.JobResult BeginRefresh(Common.JobResult jobResult)
        {
            // load base data
            GetList();
            RefreshCachedLists();

            // load the main list
            if (SelectedItemCode == null || string.IsNullOrEmpty(SelectedSerialNumberCode))
            {
                // return an empty list, if an item has no serial numbers, otherwise the entire records will be displayed.
                SerialHistoryInspectionList = null;
            }
            else
            {
                // Each model row is wrapped in a row view model that holds only ModelInstance.
                SerialHistoryInspectionList = Models.SerialHistoryInspectionModel.GetSerialHistoryInspectionItems(CommonAppCore.DataConnection, SelectedItemCode, SelectedSerialNumberCode).Select(x =>
                                                       new SerialHistoryInspectionListItemViewModel()
                                                       {
                                                           ModelInstance = x
                                                       }).ToList();
            }
            return jobResult;
        }



        private void GetList()
        {
            // get the list for the header's item combo
            PagedItems = Item.GetPagedList();
            PagedSerializedItems = SerializedItemCodeDescriptionEntity.GetSerialAndItemPagedList();
        }

        public void RefreshCachedLists(string listName = null)
        {
        }

        /// function that is triggered when serial number is selected
        public void OnSerialNumberSelected()
        {
            Refresh();
        }

        /// <summary>
        /// With an item, the serial list is restricted to that item and free serial input is
        /// hidden; with no item, free serial input is shown and SerializedItems is left as it was.
        /// </summary>
        private void HandleSerialNumbersForChangedItem()
        {
            List<CodeDescriptionEntity> serialNumbersForItem;

            // handle when item is set
            if (!string.IsNullOrWhiteSpace(SelectedItemCode))
            {
                //search serial numbers for item
                serialNumbersForItem = AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(SelectedItemCode);

                // remove description in tags: display only serial number as reference
                SerializedItemCodeDescriptionEntity.SetSerializedListItemDisplayText(serialNumbersForItem);

                SerializedItems = serialNumbersForItem;
                IsSerialNumberInputWithoutItemVisible = false;
                return;
            }
            // handle when no item is set		
            IsSerialNumberInputWithoutItemVisible = true;
        }

        /// this event sets derived properties once base properties have been set
        private void RefreshDerivedProperties()
        {
            // SerializedItemPk is computed, so its change must be announced explicitly after a
            // refresh.
            RaisePropertyChanged(nameof(SerializedItemPk));
        }
    }
}
