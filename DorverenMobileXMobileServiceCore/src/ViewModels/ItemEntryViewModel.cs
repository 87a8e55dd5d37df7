/*
 * Holds the state of an item-and-serial-number picker without storing the codes itself: the host
 * assigns getter and setter delegates, and the properties forward reads and writes through them,
 * then raise change notifications. Each selection path (picking an item, picking a serial, picking
 * a serial that carries its own item, or scanning a barcode) runs HandleSerialNumbersForChange.
 * That method looks the item up, rebuilds SerializedItems, sets the serialized and itemless flags,
 * and decides whether the serial-without-item input is shown. The many boolean properties are
 * computed on each read from these values, feature switches, profile settings and the private
 * enable flags. They therefore only refresh in the view when named in a notification or covered by
 * an empty-name notification.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Dorveren.MobileX.Common;
    using Dorveren.MobileX.Common.Lib;
    using Dorveren.MobileX.MobileService.Core.App;
    using Dorveren.MobileX.MobileService.Core.Entities;

    public class ItemEntryViewModel : ViewModel
    {
        // Item section
        public Func<PagedList<CodeDescriptionEntity>> GetPagedItemList;
        public Action<string> SetItemCode;
        public Func<string> GetItemCode;

        // Item Serial section
        public Func<PagedList<CodeDescriptionEntity>> GetPagedSerializedItemList;
        public Func<string, List<CodeDescriptionEntity>> GetSerializedItemFilteredByItemList;
        public Func<string> GetSerialNumberCode;
        public Action<string> SetSerialNumberCode;
        public Func<bool> GetIsItemSerialized;
        public Action<bool> SetIsItemSerialized;
        public Func<bool> GetIsItemlessSerial;
        public Action<bool> SetIsItemlessSerial;
        /// <summary>
        /// These enable flags default to false and change only through the Set...Enabled methods,
        /// which raise no notification, so call Refresh or RefreshFields afterwards for bound
        /// visibility to update.
        /// </summary>
        private bool _addSerialNumberEnabled = false;
        private bool _scanItemBarcodeEnabled = false;
        private bool _scanSerializedItemBarcodeEnabled = false;
        private bool _useItemlessSerialEnabled = false;

        // Item Serial Property section
        public Func<bool> GetIsItemEditable;
        public Func<bool> GetIsSerializedItemEditable;
        public Func<bool> GetIsChangingAllowed;
        /// <summary>
        /// Out parameters let the host fill several new-serial defaults in one call;
        /// AddSerialFields wraps this with fallbacks.
        /// </summary>
        public delegate void GetAddSerialFieldsDelegate(out DateTime? createTime, out string owner, out string locationAddress, out bool allowBusinessPartner, out bool allowAddress);
        public GetAddSerialFieldsDelegate GetAddSerialFields;

        // Options to work with Item
        public Func<string, Item> GetItemByCode;
        public Func<string, List<Item>> SearchItemCode;
        /// <summary>
        /// Invoked directly with no null check by ItemSelected, SerialSelected and the first branch
        /// of SerialWithoutItemSelected, so it must be assigned before those run.
        /// </summary>
        public Action OnItemSelected;          

        /// <summary>
        /// Order matters: the serial list is rebuilt against the current codes before RefreshFields
        /// notifies everything, so bindings read the new list.
        /// </summary>
        public void Refresh()
        {
            RefreshItems();
            RefreshSerializedItems();
            RefreshFields();
        }

        public void RefreshItems()
        {
            PopulateItems();
        }

        public void RefreshSerializedItems()
        {
            // PagedSerializedItems becomes null when no delegate is set; the following call may
            // clear SerialNumberCode if the current item code no longer resolves.
            PagedSerializedItems = GetPagedSerializedItemList?.Invoke();
            HandleSerialNumbersForChange(ItemCode, SerialNumberCode);
        }

        private string _scannedSerialNumberBarcode;
        public string ScannedSerialNumberBarcode
        {
            get { return _scannedSerialNumberBarcode; }
            set { _scannedSerialNumberBarcode = value; }
        }

        /// <summary>
        /// Set only by HandleSerialNumbersForChange: true when no item is found and the
        /// itemless-serial case does not apply, which switches barcode scans to a database-wide
        /// serial search.
        /// </summary>
        private bool _IsSerialNumberInputWithoutItemVisible = false;
        public bool IsSerialNumberInputWithoutItemVisible
        {
            get => _IsSerialNumberInputWithoutItemVisible;
            set
            {
                _IsSerialNumberInputWithoutItemVisible = value;
                RaisePropertyChanged(nameof(IsSerialNumberInputWithoutItemVisible));
            }
        }

        public void RefreshFields()
        {
            RaisePropertyChanged(nameof(ItemCode));
            RaisePropertyChanged("SerializedItemCode");
            RaisePropertyChanged(nameof(IsItemSerialized));
            // Ends with an empty-name notification, which bindings treat as every property having
            // changed.
            RefreshDerivedProperties();
        }

        public void SetAddSerialNumberEnabled(bool editable)
        {
            this._addSerialNumberEnabled = editable;
        }

        public void SetScanItemBarcodeEnabled(bool editable)
        {
            this._scanItemBarcodeEnabled = editable;
        }

        public void SetScanSerializedItemBarcodeEnabled(bool editable)
        {
            this._scanSerializedItemBarcodeEnabled = editable;
        }

        public void SetUseItemlessSerialEnabled(bool enabled)
        {
            this._useItemlessSerialEnabled = enabled;
        }

        public override void Dispose()
        {
        }                 

        public PagedList<CodeDescriptionEntity> PagedItems
        {
            get => GetValue<PagedList<CodeDescriptionEntity>>();
            set => SetNewValue(value);
        }

        public ObservableCollection<CodeDescriptionEntity> SerializedItems
        {
            get => GetValue<ObservableCollection<CodeDescriptionEntity>>();
            set => SetValue(value);
        }
                
        public PagedList<CodeDescriptionEntity> PagedSerializedItems
        {
            get => GetValue<PagedList<CodeDescriptionEntity>>();
            set => SetNewValue(value);
        }

        #region Properties

        /// <summary>
        /// Returns null when no getter is assigned; setting it does not reload serials, so callers
        /// follow with ItemSelected.
        /// </summary>
        public string ItemCode
        {
            get => GetItemCode?.Invoke();
            set
            {
                SetItemCode?.Invoke(value);
                RaisePropertyChanged(nameof(ItemCode));
            }
        }

        public string SerialNumberCode
        {
            get => GetSerialNumberCode?.Invoke();
            set
            {
                SetSerialNumberCode?.Invoke(value);
                RaisePropertyChanged(nameof(SerialNumberCode));
            }
        }

        public bool IsItemSerialized
        {
            // An unassigned getter reads as not serialized.
            get => GetIsItemSerialized?.Invoke() ?? false;
            set
            {
                SetIsItemSerialized?.Invoke(value);
                RaisePropertyChanged(nameof(IsItemSerialized));
            }
        }

        public bool IsItemlessSerial
        {
            get => GetIsItemlessSerial?.Invoke() ?? false;
            set
            {
                SetIsItemlessSerial?.Invoke(value);
                RaisePropertyChanged(nameof(IsItemlessSerial));
            }
        }

        /// <summary>
        /// Composite key of item code, the Entity.PKS separator and serial number, e.g. "A1" and
        /// "S9" give "A1" + PKS + "S9"; null if either part is empty.
        /// </summary>
        public string SerializedItemPk
        {
            get
            {
                if (!string.IsNullOrEmpty(ItemCode) && !string.IsNullOrEmpty(SerialNumberCode))
                    return ItemCode + Entity.PKS.ToString() + SerialNumberCode;

                return null;
            }
            set
            {
                //setter needed for view binding                
            }
        }

        private string _itemLabel = CommonAppCore.LabelDictionary["Item"].LabelText;

        public string ItemLabel
        {
            get => _itemLabel;
            set
            {
                _itemLabel = value;
                RaisePropertyChanged(nameof(ItemLabel));
            }
        }

        private string _serialNumberLabel = CommonAppCore.LabelDictionary["SerialNumber"].LabelText;
        public string SerialNumberLabel
        {
            get => _serialNumberLabel;
            set
            {
                _serialNumberLabel = value;
                RaisePropertyChanged(nameof(SerialNumberLabel));
            }
        }

        /// <summary>
        /// Defaults to true when no delegate is assigned, and most visibility and editability
        /// checks below require it.
        /// </summary>
        public override bool IsChangingAllowed
        {
            get => GetIsChangingAllowed?.Invoke() ?? true;
        }

        /// <summary>
        /// Without its own delegate, item editability follows IsChangingAllowed.
        /// </summary>
        public bool IsItemEditable => GetIsItemEditable?.Invoke() ?? IsChangingAllowed;

        public bool IsScanBarcodeItemEnabled
        {
            get
            {
                if (IsItemEditable)
                {
                    return true;
                }
                return false;
            }
            set { }
        }

        /// <summary>
        /// A serial can be edited when the item is serialized or no item is entered yet, so a
        /// serial may be picked first. Example: ItemCode "A1" that is not serialized gives false;
        /// an empty ItemCode gives IsChangingAllowed when the serialized-item delegate is absent or
        /// returns true.
        /// </summary>
        public bool IsSerialNumberEditable
        {
            get
            {
                if (IsItemSerialized || string.IsNullOrWhiteSpace(ItemCode))
                {
                    if (GetIsSerializedItemEditable?.Invoke() ?? true)
                    {
                        return IsChangingAllowed;
                    }
                }
                return false;
            }
        }

        public bool IsNewSerialNumberEnabled
        {
            get
            {
                // Requires an editable, non-empty and serialized item; any one missing disables
                // new-serial entry.
                if (IsItemEditable && !string.IsNullOrEmpty(ItemCode) && IsItemSerialized)
                    return true;

                return false;
            }
            set { }
        }

        public bool IsScanBarcodeSerialNumberEnabled
        {
            get
            {
                if (IsSerialNumberEditable)
                    return true;
                return false;
            }
            set { }
        }

        public bool IsItemHyperlinkActive
        {
            get
            {
                // Both hyperlinks also need the navigation feature switch; an empty code alone
                // hides them.
                return !string.IsNullOrEmpty(ItemCode) && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        public bool IsSerialNumberHyperlinkActive
        {
            get
            {
                return !string.IsNullOrEmpty(SerialNumberCode) && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        public bool IsScanBarcodeItemVisible
        {
            get
            {
                // All four conditions must hold: feature switch, profile setting, the enable flag
                // and IsChangingAllowed.
                return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeItemCode &&
                       this._scanItemBarcodeEnabled && IsChangingAllowed;
            }
            set { }
        }

        public bool IsNewSerialButtonVisible
        {
            get
            {
                // Requires the company preference, the enable flag set through
                // SetAddSerialNumberEnabled, and IsChangingAllowed.
                return AppCore.CompanyPreferences.IsCreatingSerialsAllowed && this._addSerialNumberEnabled && IsChangingAllowed;
            }
            set { }
        }

        public bool IsScanBarcodeSerialNumberVisible
        {
            get
            {
                return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeSerialNumber &&
                       this._scanSerializedItemBarcodeEnabled && IsChangingAllowed;
            }
            set { }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clears the serial first, so the reload sees only the new item and cannot keep a serial
        /// from the previous one; then each dependent property is notified by name before the host
        /// callback runs.
        /// </summary>
        public void ItemSelected()
        {
            SerialNumberCode = null; 
            HandleSerialNumbersForChange(ItemCode, SerialNumberCode);
            RaisePropertyChanged(nameof(ItemCode));
            RaisePropertyChanged(nameof(SerialNumberCode));
            RaisePropertyChanged(nameof(IsItemSerialized));
            RaisePropertyChanged(nameof(SerializedItemPk));
            RaisePropertyChanged(nameof(IsSerialNumberEditable));
            RaisePropertyChanged(nameof(IsNewSerialNumberEnabled));
            RaisePropertyChanged(nameof(IsScanBarcodeSerialNumberEnabled));
            RaisePropertyChanged(nameof(IsItemHyperlinkActive));
            RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));
            OnItemSelected();
        }

        /// <summary>
        /// Code2 holds the serial and Code3 the item code, as built in TrySetSerializedItemBarcode.
        /// The first branch runs when the entity names a different, non-blank item, or when
        /// itemless serials are enabled and it names none. If Code3 equals the current ItemCode,
        /// nothing happens.
        /// </summary>
        public void SerialWithoutItemSelected(CodeDescriptionEntity codeDescriptionEntity)
        {            
            //Sets serial and item
            if (ItemCode != codeDescriptionEntity.Code3 && !string.IsNullOrWhiteSpace(codeDescriptionEntity.Code3)
                        || (this._useItemlessSerialEnabled && string.IsNullOrWhiteSpace(codeDescriptionEntity.Code3)))
            {
                // A blank serial skips the update; the fallback below also needs a serial, so the
                // call then does nothing.
                if (!string.IsNullOrWhiteSpace(codeDescriptionEntity.Code2))
                {
                    // With itemless serials enabled and a blank Code3, ItemCode becomes blank, so
                    // the reload takes its itemless branch.
                    ItemCode = codeDescriptionEntity.Code3;
                    SerialNumberCode = codeDescriptionEntity.Code2;
                    HandleSerialNumbersForChange(ItemCode, SerialNumberCode);
                    RaisePropertyChanged(nameof(ItemCode));
                    RaisePropertyChanged(nameof(SerialNumberCode));
                    RaisePropertyChanged(nameof(IsItemSerialized));
                    RaisePropertyChanged(nameof(IsNewSerialNumberEnabled));
                    RaisePropertyChanged(nameof(IsScanBarcodeSerialNumberEnabled));
                    RaisePropertyChanged(nameof(IsItemHyperlinkActive));
                    RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));
                    OnItemSelected();
                    
                    return;
                }
            }

            // Itemless serials disabled and the entity has no item: codes stay unchanged and only
            // the serial and key bindings are refreshed.
            if (!this._useItemlessSerialEnabled && string.IsNullOrWhiteSpace(codeDescriptionEntity.Code3) && !string.IsNullOrWhiteSpace(codeDescriptionEntity.Code2))
            {
                RaisePropertyChanged(nameof(SerialNumberCode));
                RaisePropertyChanged(nameof(SerializedItemPk));
            }
        }

        public void SerialSelected()
        {            
            // Only an itemless serial needs a reload; for a known item the serial list is already
            // loaded for that item.
            if (IsItemlessSerial)
            {
                HandleSerialNumbersForChange(ItemCode, SerialNumberCode);
            }
            RaisePropertyChanged(nameof(SerialNumberCode));
            RaisePropertyChanged(nameof(IsItemSerialized));
            RaisePropertyChanged(nameof(SerializedItemPk));
            RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));
            OnItemSelected();
        }

        /// <summary>
        /// An empty serial is ignored; otherwise work runs as a queued job whose completion
        /// refreshes all bindings.
        /// </summary>
        public void UseNewSerial(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
                return;

            CommonAppCore.JobQueue.AddJob(
                "UseSerialNumber",
                (s) => BeginUseNewSerial(s, serialNumber),
                (r) =>
                {
                    RefreshDerivedProperties();
                },
                "SerializedItem"
            );
        }

        public JobResult BeginUseNewSerial(JobResult jobResult, string serialNumber)
        {
            // Rebuilds SerializedItems first so the membership check below sees the list for the
            // current item.
            HandleSerialNumbersForChange(ItemCode, SerialNumberCode);

            if (IsSerialNumberEditable)
            {
                // The new serial is adopted only if editable and already present in
                // SerializedItems by exact, case-sensitive Code match; otherwise SerialNumberCode
                // is left unchanged.
                if (SerializedItems != null && SerializedItems.Count>0 && SerializedItems.Where(x => x.Code == serialNumber).FirstOrDefault() != null)
                {
                    this.SerialNumberCode = serialNumber;
                }
            }

            return jobResult;
        }              

        /// <summary>
        /// An empty barcode returns without calling back. Only exactly one search match selects the
        /// item; zero or several leave ItemCode unchanged and report false.
        /// </summary>
        public void TrySetItemBarcode(string barcode, Action<string, bool> callBack)
        {            
            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }

            var itemFoundByBarcode = false;
            var items = SearchItemCode?.Invoke(barcode);
            if (items != null && items.Count() == 1)
            {
                ItemCode = items[0].Code;
                ItemSelected();
                itemFoundByBarcode = true;
            }

            if (callBack != null)
            {
                callBack(barcode, itemFoundByBarcode);
            }
        }

        public void TrySetSerializedItemBarcode(string barcode, Action<string, bool> callBack)
        {
            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }

            var found = false;            
            // When the serial-without-item input is shown there is no item to filter by, so the
            // database is searched for service-item serials. Otherwise only the loaded list is
            // searched.
            if (this.IsSerialNumberInputWithoutItemVisible)
            {
                var items = SerializedItem.SearchSerialNumber(CommonAppCore.DataConnection, barcode, null, "SRI.IsServiceItem = 1");
                if (items != null && items.Count() == 1)
                {
                    // Maps the record's Pk, serial and item code into Code, Code2 and Code3 for
                    // SerialWithoutItemSelected.
                    SerialWithoutItemSelected(new CodeDescriptionEntity() { Code = items[0].Pk, Code2 = items[0].SerialNumber, Code3 = items[0].ItemCode });
                    found = true;
                }
            }
            else
            {
                if(SerializedItems != null)
                {
                    // Case-insensitive match, and only a single match is accepted.
                    var serializedCode = SerializedItems.Where(x => x.Code.Equals(barcode, StringComparison.OrdinalIgnoreCase));
                    if (serializedCode != null && serializedCode.Count() == 1)
                    {
                        // Stores the list's spelling of the code, not the scanned casing.
                        SerialNumberCode = serializedCode.First().Code;
                        SerialSelected();
                        found = true;
                    }
                }
                
            }
            
            if (callBack != null)
            {
                callBack(barcode, found);
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Three cases. A known item loads its serials (an empty list if not serialized) and sets
        /// the flags. A blank item with itemless serials enabled and a serial narrows the list to
        /// that serial. Otherwise the serial is cleared, the unfiltered list is loaded, and the
        /// serial-without-item input is shown.
        /// </summary>
        private void HandleSerialNumbersForChange(string itemCode, string serialNumber)
        {
            Item item = Item.GetItemByCode(itemCode);
            if (item != null)
            {
                PopulateSerialNumbers(item.Code, item.IsSerialized);
                SetSerialFields(item.IsSerialized);
                IsSerialNumberInputWithoutItemVisible = false;
            }
            else
            {
                if (_useItemlessSerialEnabled && string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(serialNumber))
                {                                        
                    // Calls the list delegate with the blank item code and keeps only entries
                    // matching the serial, then marks the selection as serialized and itemless.
                    SerializedItems = new ObservableCollection<CodeDescriptionEntity>(GetSerializedItemFilteredByItemList?.Invoke(itemCode)?.Where((x) => x.Code == serialNumber));
                    SetSerialFields(true, true);
                    IsSerialNumberInputWithoutItemVisible = false;
                }
                else
                {
                    SerialNumberCode = "";
                    PopulateSerialNumbers("", true);
                    IsSerialNumberInputWithoutItemVisible = true;
                    // Tests the serial value passed in, captured before SerialNumberCode was
                    // cleared above, so the itemless flag is only reset when no serial was given.
                    if (string.IsNullOrEmpty(serialNumber))
                    {
                        IsItemlessSerial = false;
                        RaisePropertyChanged(nameof(IsItemlessSerial));
                    }
                }
            }
        }

        private void PopulateItems()
        {
            PagedItems = GetPagedItemList?.Invoke();
        }

        /// <summary>
        /// A non-serialized item gets an empty collection rather than null, so later Count and
        /// Where calls work.
        /// </summary>
        private void PopulateSerialNumbers(string itemCode, bool isSerializedItem)
        {
            if (isSerializedItem)
            {
                SerializedItems = new ObservableCollection<CodeDescriptionEntity>(GetSerializedItemFilteredByItemList?.Invoke(itemCode));
            }
            else
            {
                SerializedItems = new ObservableCollection<CodeDescriptionEntity>();
            }
        }

        private void SetSerialFields(bool isSerializedItem, bool isItemlessSerial = false)
        {
            IsItemSerialized = isSerializedItem;
            IsItemlessSerial = isItemlessSerial;
            if (!isSerializedItem)
            {
                // Clears any serial left from a previous, serialized item.
                SerialNumberCode = null;
            }
        }

        public void AddSerialFields(out DateTime? createTime, out string owner, out string locationAddress, out bool allowBusinessPartner, out bool allowAddress)
        {
            // Out parameters must be assigned even when no delegate is set; these defaults are
            // what callers get then.
            createTime = null;
            owner = null;
            locationAddress = null;
            allowBusinessPartner = false;
            allowAddress = false;

            GetAddSerialFields?.Invoke(out createTime, out owner, out locationAddress, out allowBusinessPartner, out allowAddress);
        }

        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged(string.Empty);
        }
        #endregion
    }
}
