/*
 * Drives a search screen where the user picks an item and one of its serial numbers, or a serial
 * number that has no item. Refresh queues a background job that loads the item and serial paged
 * lists, builds a fresh model, restores the last chosen item and serial, and fills the serial
 * dropdown according to whether an item is set. The selection handlers and barcode methods write
 * into ModelInstance and then reuse the same Handle helpers to rebuild SerializedItems and the
 * visibility flags. Choices are written back into the last-selected records, which exist only
 * after BeginRefresh has run.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    using Entities;
    using Dorveren.MobileX.Common;
    using Dorveren.MobileX.Common.Attributes;
    using Dorveren.MobileX.Common.Lib;
    using Dorveren.MobileX.Common.Logging;
    using Dorveren.MobileX.MobileService.Core.App;
    using Dorveren.MobileX.MobileService.Core.Models;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    public class PhysicalBreakdownSearchViewModel : ViewModel
    {
        /// <summary>
        /// Records fetched under the "PhysicalBreakdown" key in BeginRefresh; setting StringValue
        /// in ItemSelected or SerialNumberSelected is how the next refresh restores the user's
        /// choice.
        /// </summary>
        private Dorveren.MobileX.Common.Entities.LastSelectedValue _lastSelectedItem;
        private Dorveren.MobileX.Common.Entities.LastSelectedValue _lastSelectedSerialNumber;
        private string _scannedSerialNumberBarcode;
        /// <summary>
        /// True when no item resolves, showing the input that searches serial numbers across items;
        /// it also picks the lookup path in TrySetSerializedItemBarcode.
        /// </summary>
        private bool _IsSerialNumberInputWithoutItemVisible = false;

        public void Initialize()
        {
            Refresh();
        }

        public void Refresh()
        {
            // BeginRefresh does the loading, and the completion callback re-raises the computed
            // flags, which otherwise never notify the view.
            CommonAppCore.JobQueue.AddJob("PhysicalBreakdownSearchRefresh", s => BeginRefresh(s), r =>
            {
                RefreshDerivedProperties();
            }, new string[] { "PhysicalBreakdown", "Item", "SerializedItem" });
        }

        /// <summary>
        /// The order matters: the model must exist before the restores write into it, and both
        /// restores must finish before the branch below. For example, a stored item "" with serial
        /// "S1" takes the itemless path, while a stored item "A" takes the item path whatever the
        /// serial is.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            GetLists();
            ModelInstance = new PhysicalBreakdownSearchModel();
            SetLastSelectedItem();
            SetLastSelectedSerialNumber();

            // When both values are blank, the else branch runs with a blank code; if no item is
            // found for it, the serial is blanked and the item-less input is shown.
            if (string.IsNullOrWhiteSpace(ModelInstance.Item) &&  !string.IsNullOrWhiteSpace(ModelInstance.SerialNumber))
            {
                HandleSerialNumbersForItemlessSerialNumber(ModelInstance.SerialNumber);
            }
            else
            {
                HandleSerialNumbersForChangedItem(ModelInstance.Item);
            }
            return jobResult;
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Property returns an instance of the model instance.
        /// </summary>
        public PhysicalBreakdownSearchModel ModelInstance
        {
            get { return GetValue<PhysicalBreakdownSearchModel>("ModelInstance"); }
            set { SetValue<PhysicalBreakdownSearchModel>("ModelInstance", value); }
        }

        /// <summary>
        /// A collection of all items that can be selected.
        /// </summary>
        public PagedList<CodeDescriptionEntity> PagedItems
        {
            get { return GetValue<PagedList<CodeDescriptionEntity>>("PagedItems"); }
            set { SetNewValue<PagedList<CodeDescriptionEntity>>(value, "PagedItems"); }
        }

        /// <summary>
        /// A collection of all serialized items that can be selected.
        /// </summary>
        public ObservableCollection<CodeDescriptionEntity> SerializedItems
        {
            get { return GetValue<ObservableCollection<CodeDescriptionEntity>>("SerializedItems"); }
            set { SetValue<ObservableCollection<CodeDescriptionEntity>>("SerializedItems", value); }
        }

        public PagedList<CodeDescriptionEntity> PagedSerializedItems
        {
            get { return GetValue<PagedList<CodeDescriptionEntity>>("PagedSerializedItems"); }
            set { SetNewValue<PagedList<CodeDescriptionEntity>>(value, "PagedSerializedItems"); }
        }

        /// <summary>
        /// Property returns the pk of the selected Item/Serial number combination
        /// </summary>
        public string SerializedItemPk
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }
                if (!string.IsNullOrEmpty(ModelInstance.Item) &&
                    !string.IsNullOrEmpty(ModelInstance.SerialNumber))
                {
                    // The key joins the item code, the Entity.PKS separator and the serial, so
                    // both parts must be non-empty; otherwise the getter returns null.
                    return ModelInstance.Item + Entity.PKS.ToString() + ModelInstance.SerialNumber;
                }
                return null;
            }
            set { }
        }

        public string ScannedSerialNumberBarcode
        {
            get { return _scannedSerialNumberBarcode; }
            set { _scannedSerialNumberBarcode = value; }
        }

        public bool IsSerialNumberEditable
        {
            // The serial is editable when no item is chosen, or when the chosen item has at least
            // one serial in the dropdown. For example, item "A" with an empty SerializedItems
            // gives false.
            get
            {
                if (ModelInstance == null) { return false; }
                return string.IsNullOrWhiteSpace(ModelInstance.Item) ? true :
                    (SerializedItems != null && SerializedItems.Count > 0);
            }
        }

        public bool IsScanBarcodeSerialNumberEnabled
        {
            get
            {
                if (ModelInstance == null) { return false; }
                return IsSerialNumberEditable ? true : false;
            }
            set { }
        }

        public bool IsScanBarcodeItemVisible
        {
            get
            {
                // Visible only when the BarcodeScanning feature is active and the profile enables
                // item-code scanning.
                return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeItemCode;
            }
            set { }
        }

        public bool IsSerialNumberInputWithoutItemVisible
        {
            get
            {
                return _IsSerialNumberInputWithoutItemVisible;
            }
            set
            {
                _IsSerialNumberInputWithoutItemVisible = value;
                // The notification is raised here because the value sits in a plain field rather
                // than in GetValue/SetValue storage.
                RaisePropertyChanged("IsSerialNumberInputWithoutItemVisible");
            }
        }

        public bool IsScanBarcodeSerialNumberVisible
        {
            get
            {
                return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeSerialNumber;
            }
            set { }
        }

        #region Selected events
        /// <summary>
        /// Passing true clears any serial left over from the previous item. ModelInstance must be
        /// non-null, and the item is then stored as last selected.
        /// </summary>
        public void OnItemSelected()
        {
            HandleSerialNumbersForChangedItem(ModelInstance.Item, true);
            RaisePropertyChanged("SerializedItemPk");
            RaisePropertyChanged("IsSerialNumberEditable");
            ItemSelected();
        }

        public void OnSerialSelected()
        {
            // Itemless serials repeat the database lookup; other serials only have their
            // serialized flag reapplied, which can blank the serial.
            if (ModelInstance.IsItemlessSerial)
            {
                HandleSerialNumbersForItemlessSerialNumber(ModelInstance.SerialNumber);
            }
            else
            {
                SetSerialFields(ModelInstance.IsSerialized);
            }

            RaisePropertyChanged("SerializedItemPk");
            RaisePropertyChanged("IsQuantityEnabled");
            SerialNumberSelected();
        }

        /// <summary>
        /// Code3 holds the item code and Code2 the serial, as TrySetSerializedItemBarcode builds
        /// them. The first branch adopts a different item only if it exists and is a service item.
        /// The second branch accepts a serial with no item if the serial is found in the database.
        /// The final two calls store the current values even when neither branch ran.
        /// </summary>
        public void OnSerialWithoutItemSelected(CodeDescriptionEntity codeDescriptionEntity)
        {
            if (this.ModelInstance.Item != codeDescriptionEntity.Code3 && !string.IsNullOrWhiteSpace(codeDescriptionEntity.Code3))
            {
                Entities.Item item = ConfigurationItem.GetItemByCode(codeDescriptionEntity.Code3);
                if (item != null && item.IsServiceItem)
                {
                    this.ModelInstance.Item = codeDescriptionEntity.Code3;
                    this.ModelInstance.SerialNumber = codeDescriptionEntity.Code2;
                    // Default clearSerialNumber is false, so the serial just set survives unless
                    // the item is not serialized.
                    HandleSerialNumbersForChangedItem(this.ModelInstance.Item);
                    RaisePropertyChanged("IsSerialNumberEditable");
                }
            }
            else if (string.IsNullOrWhiteSpace(codeDescriptionEntity.Code3) && !string.IsNullOrWhiteSpace(codeDescriptionEntity.Code2) &&
                SerializedItem.GetSerializedItem(CommonAppCore.DataConnection, "", codeDescriptionEntity.Code2) != null)
            {
                // Code3 is blank in this branch, so the model's item becomes blank too.
                this.ModelInstance.Item = codeDescriptionEntity.Code3;
                this.ModelInstance.SerialNumber = codeDescriptionEntity.Code2;
                HandleSerialNumbersForItemlessSerialNumber(this.ModelInstance.SerialNumber);
                RaisePropertyChanged("IsNewSerialNumberEnabled");
                RaisePropertyChanged("IsScanBarcodeSerialNumberEnabled");
                RaisePropertyChanged("IsQuantityEnabled");
            }

            ItemSelected();
            SerialNumberSelected();
        }


        /// <summary>
        /// Try to set the Item by barcode.  
        /// </summary>
        public void TrySetItemBarcode(string barcode, Action<string, bool> callBack)
        {
            if (ModelInstance == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }

            bool isKnownItemCode = false;
            // Only an exact single match sets the item; zero or several matches leave the model
            // unchanged and report false. The early returns above skip the callback entirely.
            List<Entities.Item> items = Entities.Item.SearchItemCode(CommonAppCore.DataConnection, barcode);
            if (items != null && items.Count() == 1)
            {
                this.ModelInstance.Item = items[0].Code;
                this.OnItemSelected();
                isKnownItemCode = true;
            }

            if (callBack != null)
            {
                callBack(barcode, isKnownItemCode);
            }
        }

        /// <summary>
        /// Try to set the SerializedItem by barcode.  
        /// </summary>
        public void TrySetSerializedItemBarcode(string barcode, Action<string, bool> callBack)
        {
            if (ModelInstance == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }

            bool isKnownSerial = false;

            // Search in the db
            if (this.IsSerialNumberInputWithoutItemVisible)
            {
                List<SerializedItem> items = SerializedItem.SearchSerialNumber(CommonAppCore.DataConnection, barcode, null, "SRI.IsServiceItem = 1"); 
                if (items != null && items.Count() == 1)
                {
                    SerializedItem item = items[0];
                    OnSerialWithoutItemSelected(new CodeDescriptionEntity { Code = item.Pk, Code2 = item.SerialNumber, Code3 = item.ItemCode });
                    isKnownSerial = true;
                }
            }
            // Search in the dropdown
            else if (this.SerializedItems != null)
            {
                // The match ignores case and stores the entry's Code, not the barcode, so barcode
                // "ab12" matching entry "AB12" sets "AB12".
                IEnumerable<CodeDescriptionEntity> knownSerials = this.SerializedItems.Where(x =>
                    x.Code.Equals(barcode, StringComparison.OrdinalIgnoreCase));
                if (knownSerials != null && knownSerials.Count() == 1)
                {
                    ModelInstance.SerialNumber = knownSerials.First().Code;
                    OnSerialSelected();
                    isKnownSerial = true;
                }
            }

            if (callBack != null)
            {
                callBack(barcode, isKnownSerial);
            }
        }
        #endregion

        #region Private methods
        private void SetLastSelectedItem()
        {
            _lastSelectedItem = CommonAppCore.LastSelectedValues.GetLastSelectedValue("PhysicalBreakdown", "lastSelectedItem");
            // A blank stored value leaves the fresh model's item as constructed.
            if (!string.IsNullOrWhiteSpace(_lastSelectedItem.StringValue))
            {
                ModelInstance.Item = _lastSelectedItem.StringValue;
            }
        }
        private void SetLastSelectedSerialNumber()
        {
            _lastSelectedSerialNumber = CommonAppCore.LastSelectedValues.GetLastSelectedValue("PhysicalBreakdown", "lastSelectedSerialNumber");
            if (!string.IsNullOrWhiteSpace(_lastSelectedSerialNumber.StringValue))
            {
                ModelInstance.SerialNumber = this._lastSelectedSerialNumber.StringValue;
            }
        }

        private void GetLists()
        {
            // The callback receives a table alias; for "ITM" it adds a condition limiting the list
            // to serialized items, and any other alias gets null.
            this.PagedItems = Entities.ConfigurationItem.GetPagedList((@alias) =>
            {
                if (@alias == "ITM")
                    return @alias + ".IsSerialized = 1";
                return null;
            });

            this.PagedSerializedItems = SerializedItemCodeDescriptionEntity.GetSerialAndItemPagedList(null);
        }

        /// <summary>
        /// If there is an ItemCode, populate the serial numbers associated with the item code, and make them selectable
        /// Otherwise, clear out the serial numbers
        /// </summary>
        /// <param name="itemCode"></param>
        private void HandleSerialNumbersForChangedItem(string itemCode, bool clearSerialNumber = false)
        {
            // If the item is found, the dropdown is filled, the serial flags are applied and the
            // item-less input is hidden. If not, the serial is blanked and the item-less input is
            // shown, but IsSerialized is left as it was.
            Entities.Item item = ConfigurationItem.GetItemByCode(itemCode);

            if (item != null)
            {
                PopulateSerialNumbers(item.Code, item.IsSerialized);
                SetSerialFields(item.IsSerialized, clearSerialNumber);
                IsSerialNumberInputWithoutItemVisible = false;
            }
            else
            {
                if (this.ModelInstance != null)
                {
                    this.ModelInstance.SerialNumber = "";
                }
                IsSerialNumberInputWithoutItemVisible = true;
            }
        }

        private void HandleSerialNumbersForItemlessSerialNumber(string serialNumber)
        {
            // The lookup uses an empty item code. If it finds the serial, the model is marked
            // itemless, the dropdown is narrowed to this serial and the serial is kept. If not,
            // both flags and the serial are reset.
            SerializedItem item = SerializedItem.GetSerializedItem(CommonAppCore.DataConnection, "", serialNumber);
            if (item != null)
            {
                if (this.ModelInstance != null)
                {
                    this.ModelInstance.IsItemlessSerial = true;
                }
                PopulateSerialNumbers("", true, serialNumber);
                SetSerialFields(true, false);
                IsSerialNumberInputWithoutItemVisible = false;
            }
            else
            {
                if (this.ModelInstance != null)
                {
                    this.ModelInstance.IsSerialized = false;
                    this.ModelInstance.IsItemlessSerial = false;
                    this.ModelInstance.SerialNumber = "";
                }
                IsSerialNumberInputWithoutItemVisible = true;
            }
        }

        private void PopulateSerialNumbers(string itemCode, bool isSerializedItem, string serialNumber = null)
        {
            if (isSerializedItem)
            {
                // With no item code, the full list fetched for "" is narrowed to entries whose
                // Code equals the serial. Non-serialized items get an empty collection, which
                // makes IsSerialNumberEditable false once an item is set.
                if (String.IsNullOrEmpty(itemCode) && !String.IsNullOrEmpty(serialNumber))
                {
                    this.SerializedItems = new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>("").Where(x => x.Code == serialNumber));
                    return;
                }
                this.SerializedItems = new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(itemCode));
            }
            else
            {
                this.SerializedItems = new ObservableCollection<CodeDescriptionEntity>();
            }
        }

        private void SetSerialFields(bool isSerializedItem, bool clearSerialNumber = false)
        {
            if (this.ModelInstance != null)
            {
                ModelInstance.IsSerialized = isSerializedItem;

                // An empty serial is left as it is. A set serial is blanked if clearing is
                // requested or the item is not serialized; for example, a non-serialized item with
                // serial "S1" ends with "".
                if(!string.IsNullOrEmpty(ModelInstance.SerialNumber))
                {
                    if(clearSerialNumber)
                    {
                        ModelInstance.SerialNumber = "";
                    }

                    if (!isSerializedItem)
                    {
                        ModelInstance.SerialNumber = "";
                    }
                }
            }
        }

        /// <summary>
        /// These getters are computed, so the view sees their new values only through these raise
        /// calls.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("SerializedItemPk");
            RaisePropertyChanged("IsSerialNumberEditable");
            RaisePropertyChanged("IsScanBarcodeSerialNumberEnabled");
        }

        /// <summary>
        /// _lastSelectedItem is assigned only in BeginRefresh, so a refresh must run before any
        /// selection is stored.
        /// </summary>
        private void ItemSelected()
        {
            _lastSelectedItem.StringValue = ModelInstance.Item;
        }

        private void SerialNumberSelected()
        {
            // This stores the serial as it stands after the handlers ran, which may be blank if
            // they cleared it.
            _lastSelectedSerialNumber.StringValue = ModelInstance.SerialNumber;
        }

        #endregion
    }
}
