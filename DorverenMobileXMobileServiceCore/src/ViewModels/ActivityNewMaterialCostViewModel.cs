/*
 * Drives the screen for creating or editing one material-cost line of a service assignment. New
 * and Edit load the line through the job queue. Refresh(sourceGroup, item) then rebuilds the
 * option lists (sources, deliver-to targets, warehouses, serials, lots, position lines) and adopts
 * the line as ModelInstance, which nearly every property and method reads. Change handlers such as
 * ItemChanged, SourceChanged, SerialChanged and DeliverToChanged write defaults into ModelInstance
 * and then re-raise the computed enabled, visible and label properties. A nested
 * ItemEntryViewModel reads and writes the parent item and serial on the same model through
 * delegates. Insert and Update queue jobs that warn, validate and write the line.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// View model for one material-cost line. Initialize must run before New or Edit completes,
    /// because Refresh(sourceGroup, item) filters the label lists that Initialize builds and checks
    /// edit permission against the stored assignment.
    /// </summary>
    public class ActivityNewMaterialCostViewModel : DetailViewModel
    {
        /// <summary>
        /// Assignment set by Initialize. Used for edit-permission checks, as the context for
        /// BeginNew and for the service order code in ReplacementForChanged.
        /// </summary>
        protected AssignmentModel _assignment;
        /// <summary>
        /// While true, SerialChanged returns without reading the serialized item or touching the
        /// model.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Blocks a second Insert while one is queued. Insert sets it before adding the job, and
        /// the job's completion callback clears it after invoking the caller's callback.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Listens for CacheCleared messages. The message content is passed as the list name to
        /// RefreshCachedLists. The subscription is created in the constructor and released in
        /// Dispose.
        /// </summary>
        private WeakSubscription<CacheCleared> _cacheClearedSubscription;
        /// <summary>
        /// Holds the last scanned serial barcode as plain storage; setting it raises no change
        /// notification.
        /// </summary>
        private string _scannedSerialNumberBarcode;
        /// <summary>
        /// Backing field for IsSerialNumberInputWithoutItemVisible. Refresh and ItemChanged set it
        /// from whether the line has an item code.
        /// </summary>
        private bool _IsSerialNumberInputWithoutItemVisible;

        /// <summary>
        /// Sub-view model for the parent item and parent serial number pickers. Its delegates are
        /// attached in InitParentItemEntry, so it reads and writes ModelInstance directly.
        /// </summary>
        public ItemEntryViewModel ParentItemEntry { get; set; } = new ItemEntryViewModel();
        #region properties
        /// <summary>
        /// Starts with a blank model in non-edit mode and the ownership choices from the business
        /// rules. It also subscribes to cache-clear messages and wires the parent entry. The option
        /// lists that depend on the line stay empty until Initialize and Refresh(sourceGroup, item)
        /// run.
        /// </summary>
        public ActivityNewMaterialCostViewModel()
        {
            ModelInstance = Model.New<ActivityNewMaterialCostModel>();

            IsInEditMode = false;

            Ownerships = MaterialCostBusinessRules.GetOwnershipValues();

            // A message whose content is null or "Warehouse" reloads the warehouse list for the
            // current model; any other list name is ignored by RefreshCachedLists.
            _cacheClearedSubscription = new WeakSubscription<CacheCleared>(x => RefreshCachedLists(x.Content));

            InitParentItemEntry();
        }

        /// <summary>
        /// Stores the assignment and builds the assignment-independent lists. The two source-group
        /// label lists must exist before Refresh(sourceGroup, item) runs, because that method calls
        /// Where on them.
        /// </summary>
        public void Initialize(AssignmentModel assignment)
        {
            _assignment = assignment;

            // Each list holds one label per source group. The "quantity" and "total.quantity" keys
            // give the labels for the quantity and total quantity fields, and Refresh picks the
            // entry whose key matches the line's source group.
            MaterialCostQuantitySourceGroups = Utils.GetEnumList<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary, "quantity", null);
            MaterialCostTotalQuantitySourceGroups = Utils.GetEnumList<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary, "total.quantity", null);

            // Carriers are loaded once here and are not rebuilt by any refresh in this class.
            Carriers = new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<Carrier>());
        }

        /// <summary>
        /// Connects the parent entry to this view model. Every delegate reads ModelInstance or a
        /// computed property at call time, so the entry follows whichever line is currently loaded.
        /// </summary>
        private void InitParentItemEntry()
        {
            // The parent entry can scan item and serialized-item barcodes, but it cannot create
            // serial numbers.
            ParentItemEntry.SetAddSerialNumberEnabled(false);
            ParentItemEntry.SetScanItemBarcodeEnabled(true);
            ParentItemEntry.SetScanSerializedItemBarcodeEnabled(true);

            // The getters tolerate a null ModelInstance by returning null; the setters write
            // straight into ModelInstance.
            ParentItemEntry.GetItemCode = () => ModelInstance?.ParentItem;
            ParentItemEntry.SetItemCode = (item) => { ModelInstance.ParentItem = item; };

            ParentItemEntry.GetSerialNumberCode = () => ModelInstance?.ParentSerialNumber;
            ParentItemEntry.SetSerialNumberCode = (serializedItem) => { ModelInstance.ParentSerialNumber = serializedItem; };

            // Every parent item is reported as serialized, whatever the item's own setting, so the
            // entry always offers a parent serial field.
            ParentItemEntry.GetIsItemSerialized = () => true;

            // Editability comes from IsParentItemEnabled and IsParentSerialNumberEnabled. Their
            // rules on replacement, source group, changing permission and booked quantity
            // therefore also lock the parent pickers.
            ParentItemEntry.GetIsItemEditable = () => IsParentItemEnabled;
            ParentItemEntry.GetIsSerializedItemEditable = () => IsParentSerialNumberEnabled;

            ParentItemEntry.GetAddSerialFields = GetAddSerialFields;
            ParentItemEntry.OnItemSelected = () => OnParentItemSelected();

            // Uses the same item filter as the main item picker, so parent items are limited to
            // the same service-item types.
            ParentItemEntry.GetPagedItemList = () => Item.GetPagedList(GetItemFilterSql);
            ParentItemEntry.GetPagedSerializedItemList = () => SerializedItemCodeDescriptionEntity.GetSerialAndItemPagedList(() => "SRI.IsServiceItem = 1");

            // Returns the serial list for a given item. An empty item while a parent serial is
            // already set asks for codes with an empty filter. For example, item "" with
            // ParentSerialNumber "S1" calls GetCodeDescriptions(""); otherwise the item value is
            // passed through as given.
            ParentItemEntry.GetSerializedItemFilteredByItemList = (item) =>
            {
                if (string.IsNullOrEmpty(item) && !string.IsNullOrEmpty(ModelInstance.ParentSerialNumber))
                    return AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>("");
                return AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(item);
            };

            ParentItemEntry.GetItemByCode = (item) => Item.GetItemByCode(item);

            ParentItemEntry.SearchItemCode = (item) => Item.SearchItemCode(CommonAppCore.DataConnection, item, GetItemFilterSql);

            // Picker captions come from the label dictionary keys ParentItem and
            // ParentSerialNumber.
            ParentItemEntry.ItemLabel = CommonAppCore.LabelDictionary["ParentItem"].LabelText;
            ParentItemEntry.SerialNumberLabel = CommonAppCore.LabelDictionary["ParentSerialNumber"].LabelText;
        }

        /// <summary>
        /// Queue-side initialisation: loads the paged pickers and warehouses, then re-raises the
        /// computed properties. The passed jobResult is returned unchanged.
        /// </summary>
        public JobResult BeginInitialize(JobResult jobResult, AssignmentModel assignment)
        {
            GetLists();
            RefreshCachedLists();

            Refresh();

            return jobResult;
        }

        /// <summary>
        /// Only re-raises change notifications for the computed properties; no list is rebuilt and
        /// the model is not replaced.
        /// </summary>
        public void Refresh()
        {
            RefreshDerivedProperties();
        }

        /// <summary>
        /// Full recompute for a line. When the source group changes, it rebuilds the source,
        /// deliver-to and warehouse lists and the changing permission. It then sets the quantity
        /// labels, the serial list, lots, replacement and position lines, adopts the line as
        /// ModelInstance and fills the prices. For a new line whose group changed, it also picks a
        /// default source, and a new line with an item gets the item defaults. The method ends by
        /// raising every computed property.
        /// </summary>
        public void Refresh(MaterialCostSourceGroup sourceGroup, ActivityNewMaterialCostModel materialCostItem = null)
        {
            // With no line given, the current ModelInstance is recomputed in place.
            if (materialCostItem == null)
                materialCostItem = ModelInstance;

            bool sourceGroupHasChanged = false;
            Item itemEntity = null;

            // Passing the group the line already has skips this block, so MaterialCostSources,
            // DeliverTos, Warehouses and the changing permission keep whatever values they had
            // before.
            if (materialCostItem.SourceGroup != sourceGroup)
            {
                sourceGroupHasChanged = true;
                materialCostItem.SourceGroup = sourceGroup;

                // Keeps only the sources whose label belongs to the given source group.
                var sources = Utils.GetEnumList<MaterialCostSource, MaterialCostSourceGroup>(
                    CommonAppCore.LabelDictionary, null, Utils.EnumToLnString(sourceGroup));
                var deliverTos = Utils.GetEnumList<DeliverTo>(CommonAppCore.LabelDictionary, null, null);

                // Without the FromCustomersInventory feature, the customer-inventory source is
                // never offered.
                if (!FeatureActive.Instance.IsActive("FromCustomersInventory"))
                    sources = sources.Where(x => x.EnumKey != MaterialCostSource.FromCustInv).ToList();

                // When the source field is editable for this line, OnLocation is removed from the
                // choices.
                if (MaterialCostBusinessRules.IsSourceEnabled(materialCostItem))
                    sources = sources.Where(x => x.EnumKey != MaterialCostSource.OnLocation).ToList();

                // For an existing line, changing is allowed only if its current source is still an
                // allowed material source and the assignment can be edited. The allowed-value
                // filters on sources and deliver-to targets apply only when those fields are
                // editable.
                if (IsInEditMode)
                {
                    SetIsChangingAllowed(MaterialCostBusinessRules.IsMaterialSourceAllowed(materialCostItem.Source) && AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));

                    if (MaterialCostBusinessRules.IsSourceEnabled(materialCostItem))
                        sources = sources.Where(x => MaterialCostBusinessRules.IsMaterialSourceAllowed(x.EnumKey)).ToList();

                    if (MaterialCostBusinessRules.IsDelivertoEnabled(materialCostItem))
                        deliverTos = deliverTos.Where(x => MaterialCostBusinessRules.IsDeliverToAllowed(x.EnumKey)).ToList();
                }
                else
                {
                    // For a new line, changing depends only on the assignment. Both lists are
                    // always narrowed to allowed values, so the default source taken later comes
                    // from the allowed sources.
                    SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(_assignment));
                    sources = sources.Where(x => MaterialCostBusinessRules.IsMaterialSourceAllowed(x.EnumKey)).ToList();
                    deliverTos = deliverTos.Where(x => MaterialCostBusinessRules.IsDeliverToAllowed(x.EnumKey)).ToList();
                }
                MaterialCostSources = sources;
                DeliverTos = deliverTos;

                // Warehouses depend on the source, so they are reloaded together with the source
                // list.
                SetWarehouses(materialCostItem);
            }

            // Quantity label is determined by SourceGroup
            MaterialCostQuantitySourceGroup = this.MaterialCostQuantitySourceGroups.Where(x => x.EnumKey == materialCostItem.SourceGroup).FirstOrDefault();
            // If the group has no entry in either label list, FirstOrDefault yields null and the
            // matching label text property returns an empty string.
            MaterialCostTotalQuantitySourceGroup = this.MaterialCostTotalQuantitySourceGroups.Where(x => x.EnumKey == materialCostItem.SourceGroup).FirstOrDefault();

            // With an item, the serial picker lists that item's serials and the lots are loaded;
            // without one, the serial-without-item input is shown so a serial can select its item.
            if (materialCostItem.ItemCode != null)
            {
                SerializedItems = new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(materialCostItem.ItemCode));
                IsSerialNumberInputWithoutItemVisible = false;

                // The item entity is kept for the price lookup below and stays null when the line
                // has no item.
                itemEntity = Item.GetItemByCode(materialCostItem.ItemCode);
                SetLots(itemEntity);
            }
            else
                IsSerialNumberInputWithoutItemVisible = true;

            // Replacement
            ReplacementForLines = ActivityMaterialCostReplacementForItemModel.GetReplacementForLines(CommonAppCore.DataConnection, materialCostItem.ServiceOrderCode);
            // Position lines depend on the line's parent serial, source group, replacement and
            // booked quantity, so they are rebuilt on every full refresh.
            PopulatePositionLines(materialCostItem);

            // From here on, ModelInstance is the line just refreshed. SourceChanged,
            // DeliverToChanged, ItemChanged and the warehouse text below all read ModelInstance
            // rather than the parameter.
            ModelInstance = materialCostItem;

            // Get SalesPrice and ServicePrice from Item
            if (materialCostItem.ItemCode != null)
            {
                // The price lookup combines the item with the service order's sold-to and ship-to
                // partners, service department and order date. DetermineSalesAndServicePrice then
                // takes the office-level prices when present and the item-level prices otherwise.
                var serviceOrderEntity = ServiceOrder.GetServiceOrder(CommonAppCore.DataConnection, materialCostItem.ServiceOrderCode);
                var itemDataByLevel = new ItemDataByLevel(itemEntity, serviceOrderEntity.SoldToBusinessPartner, serviceOrderEntity.ShipToBusinessPartner, serviceOrderEntity.ServiceDepartment, null, serviceOrderEntity.OrderDate);

                DetermineSalesAndServicePrice(itemDataByLevel);
            }

            if (materialCostItem.ItemCode != null)
            {
                // Get SalesPrice and ServicePrice from Item
                var serviceOrderEntity = ServiceOrder.GetServiceOrder(CommonAppCore.DataConnection, materialCostItem.ServiceOrderCode);
                var itemDataByLevel = new ItemDataByLevel(itemEntity, serviceOrderEntity.SoldToBusinessPartner, serviceOrderEntity.ShipToBusinessPartner, serviceOrderEntity.ServiceDepartment, null, serviceOrderEntity.OrderDate);

                DetermineSalesAndServicePrice(itemDataByLevel);
            }

            // Only a new line whose group just changed gets a default source: the first allowed
            // entry. First throws if the filtered source list is empty.
            if (sourceGroupHasChanged && !IsInEditMode)
            {
                materialCostItem.Source = MaterialCostSources.First().EnumKey;
                SourceChanged();

                // An on-order line delivers to the service car when that target is allowed,
                // otherwise to the location. The carrier is copied from the service order when the
                // order has one.
                if (ModelInstance.Source == MaterialCostSource.OnOrder)
                {
                    if (MaterialCostBusinessRules.IsDeliverToAllowed(DeliverTo.ServiceCar))
                        ModelInstance.DeliverOrderedMaterialTo = DeliverTo.ServiceCar;
                    else
                        ModelInstance.DeliverOrderedMaterialTo = DeliverTo.Location;

                    if (!string.IsNullOrEmpty(ModelInstance.ServiceOrderCarrier))
                        ModelInstance.Carrier = ModelInstance.ServiceOrderCarrier;

                    // With the service car as target, DeliverToChanged may fill the car's
                    // warehouse; with the location as target, it clears the warehouse.
                    DeliverToChanged();
                }
            }

            // A from-car line with delivery type FromServInv has no warehouse. The text box then
            // shows the delivery type label instead of a warehouse identifier.
            if (ModelInstance.Source == MaterialCostSource.FromCar && ModelInstance.DeliveryType == DeliveryType.FromServInv)
            {
                ModelInstance.WarehouseCode = null;
                WarehouseTextBoxText = Labels[ModelInstance.DeliveryTypeString, "DeliveryType"].LabelText;
            }
            else
                WarehouseTextBoxText = Model.ComposeReadableIdentifier(typeof(Warehouse).Name, ModelInstance.WarehouseCode, ModelInstance.WarehouseDescription);

            // A new line that already has an item gets its item defaults (units, prices,
            // ownership, lots). The serial is kept because clearSerial is false.
            if (materialCostItem.EntityState == EntityState.New && materialCostItem.ItemCode != null)
                ItemChanged(false);

            // The parent entry re-reads its values because ModelInstance may now be a different
            // line.
            ParentItemEntry.Refresh();
            RefreshDerivedProperties();
        }
        /// <summary>
        /// Loads the item and serial pickers. Items use GetItemFilterSql, and serials use the fixed
        /// SRI.IsServiceItem = 1 condition.
        /// </summary>
        private void GetLists()
        {
            PagedItems = Item.GetPagedList(GetItemFilterSql);
            PagedSerializedItems = SerializedItemCodeDescriptionEntity.GetSerialAndItemPagedList(() => "SRI.IsServiceItem = 1");
        }

        /// <summary>
        /// A null list name means reload everything this view model caches; currently that is only
        /// the warehouse list.
        /// </summary>
        public void RefreshCachedLists(string listName = null)
        {
            if (listName == null || listName == nameof(Warehouse))
                SetWarehouses(ModelInstance);
        }
        /// <summary>
        /// Picks warehouses for the model's source. When multi-site is active, it keeps only
        /// warehouses whose Filter2 site has an ItemBySite entry for the item. For example,
        /// warehouses W1 (site A) and W2 (site B), with the item known only at site A, leave just
        /// W1. A line with an empty source string gets the general warehouse list.
        /// </summary>
        private void SetWarehouses(ActivityNewMaterialCostModel model)
        {
            if (!string.IsNullOrEmpty(model.SourceString))
            {
                if (CommonAppCore.CommonCompanyPreferences.IsMultiSiteActive())
                    Warehouses = MaterialCostBusinessRules.GetWarehouses(model.Source).Where(x => ItemBySite.Exists(model.ItemCode, x.Filter2)).ToList();
                else
                    Warehouses = MaterialCostBusinessRules.GetWarehouses(model.Source);
            }
            else
                Warehouses = MaterialCostBusinessRules.GetWarehouses();
        }
        /// <summary>
        /// Releases the cache-clear subscription before the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            _cacheClearedSubscription?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// The line being edited. It starts as the blank model from the constructor and is replaced
        /// by Refresh(sourceGroup, item) with the loaded or newly created line.
        /// </summary>
        public ActivityNewMaterialCostModel ModelInstance
        {
            get { return GetValue<ActivityNewMaterialCostModel>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// False for lines started by New and true for lines loaded by Edit. It switches source
        /// filtering, default source selection, the quantity display and the splitting of ordered
        /// serialized lines on insert.
        /// </summary>
        public bool IsInEditMode
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Allowed sources for the current group. It is rebuilt only when Refresh sees a change in
        /// source group, and the default source for a new line is its first entry.
        /// </summary>
        public List<EnumListItem<MaterialCostSource>> MaterialCostSources
        {
            get { return GetValue<List<EnumListItem<MaterialCostSource>>>(); }
            set { SetValue(value); }
        }

        public PagedList<CodeDescriptionEntity> PagedItems
        {
            get { return GetValue<PagedList<CodeDescriptionEntity>>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// Serials of the current item. TrySetSerializedItemBarcode and BeginUseNewSerial only
        /// accept a serial that appears in this list.
        /// </summary>
        public ObservableCollection<CodeDescriptionEntity> SerializedItems
        {
            get { return GetValue<ObservableCollection<CodeDescriptionEntity>>(); }
            set { SetValue(value); }
        }

        public PagedList<CodeDescriptionEntity> PagedSerializedItems
        {
            get { return GetValue<PagedList<CodeDescriptionEntity>>(); }
            set { SetNewValue(value); }
        }

        public List<Lot> Lots
        {
            get { return GetValue<List<Lot>>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Current warehouse choices. SourceChanged, DeliverToChanged, ItemChanged and
        /// ShowWarehouseAsTextBox check codes against it before assigning or listing a warehouse.
        /// </summary>
        public List<CodeDescriptionEntity> Warehouses
        {
            get { return GetValue<List<CodeDescriptionEntity>>(); }
            set { SetValue(value); }
        }
        public List<Reference> Ownerships
        {
            get { return GetValue<List<Reference>>(); }
            set { SetValue(value); }
        }

        public List<EnumListItem<MaterialCostSourceGroup>> MaterialCostQuantitySourceGroups
        {
            get { return GetValue<List<EnumListItem<MaterialCostSourceGroup>>>(); }
            set { SetValue(value); }
        }
        public List<EnumListItem<MaterialCostSourceGroup>> MaterialCostTotalQuantitySourceGroups
        {
            get { return GetValue<List<EnumListItem<MaterialCostSourceGroup>>>(); }
            set { SetValue(value); }
        }
        public List<EnumListItem<DeliverTo>> DeliverTos
        {
            get { return GetValue<List<EnumListItem<DeliverTo>>>(); }
            set { SetValue(value); }
        }

        public ObservableCollection<CodeDescriptionEntity> Carriers
        {
            get { return GetValue<ObservableCollection<CodeDescriptionEntity>>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Lines of the same service order that this line can replace, reloaded on every full
        /// refresh.
        /// </summary>
        public List<ActivityMaterialCostReplacementForItemModel> ReplacementForLines
        {
            get { return GetValue<List<ActivityMaterialCostReplacementForItemModel>>(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Choices for the position field, built by PopulatePositionLines. IsPositionEnabled locks
        /// the field when this list offers no alternative.
        /// </summary>
        public List<ActivityMaterialCostPositionItemModel> PositionLines
        {
            get { return GetValue<List<ActivityMaterialCostPositionItemModel>>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Text shown when the warehouse is displayed as a text box rather than a list. It is set
        /// in Refresh and ItemChanged from the delivery type label or the warehouse identifier.
        /// </summary>
        public string WarehouseTextBoxText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// String view of the replaced line number. On set, int.TryParse leaves 0 for text that is
        /// not a number. For example, "abc" writes 0 and so clears the replacement, while "12"
        /// writes 12; a change notification is raised only when the number differs.
        /// </summary>
        public string ReplacementFor
        {
            get
            {
                if (ModelInstance == null)
                    return null;
                return ModelInstance.ReplacementFor.ToString();
            }
            set
            {
                if (ModelInstance == null)
                    return;
                int position = 0;
                int.TryParse(value, out position);
                if (ModelInstance.ReplacementFor != position)
                {
                    ModelInstance.ReplacementFor = position;
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// String view of the position. Unlike ReplacementFor, text that is not a number is
        /// ignored: "" leaves the stored position untouched, while "4" writes 4 if it differs.
        /// </summary>
        public string Position
        {
            get
            {
                if (ModelInstance == null)
                    return null;
                return ModelInstance.Position.ToString();
            }
            set
            {
                if (ModelInstance == null)
                    return;
                int position = 0;
                if (!int.TryParse(value, out position))
                    return;
                if (ModelInstance.Position != position)
                {
                    ModelInstance.Position = position;
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// Returns 0 when there is no model or the line has no rounding factor.
        /// </summary>
        public double RoundingFactor
        {
            get { return ModelInstance?.RoundingFactor ?? 0; }
        }

        /// <summary>
        /// Numeric input format built from the decimals of the rounding factor, using 0.01 when
        /// none is set. For example, if Utils.GetNumberOfDecimals returns 2, the format is "n2".
        /// The setter ignores assigned values.
        /// </summary>
        public string QuantityInputFormatString
        {
            get
            {
                return "n" + Utils.GetNumberOfDecimals(ModelInstance.RoundingFactor ?? .01).ToString();
            }
            set
            {
            }
        }
        /// <summary>
        /// Formats the four sales price fields that DetermineSalesAndServicePrice copies onto the
        /// line; returns null without a model.
        /// </summary>
        public string SalesPriceDisplayValue
        {
            get
            {
                if (ModelInstance == null)
                    return null;
                LnPrice price = new LnPrice(ModelInstance.SalesPriceValue, ModelInstance.SalesPriceCurrencyCode, ModelInstance.SalesPriceUnitCode, ModelInstance.SalesPriceDisplayFormat);
                return price.DisplayValue;
            }
            set
            {
            }
        }
        /// <summary>
        /// Same as SalesPriceDisplayValue, built from the service price fields.
        /// </summary>
        public string ServicePriceDisplayValue
        {
            get
            {
                if (ModelInstance == null)
                    return null;
                LnPrice price = new LnPrice(ModelInstance.ServicePriceValue, ModelInstance.ServicePriceCurrencyCode, ModelInstance.ServicePriceUnitCode, ModelInstance.ServicePriceDisplayFormat);
                return price.DisplayValue;
            }
            set
            {
            }
        }
        /// <summary>
        /// Composite key of item code, the Entity.PKS separator and serial code. For example, item
        /// "I1" and serial "S9" are joined with that separator; null is returned unless both parts
        /// are non-empty.
        /// </summary>
        public string SerializedItemPk
        {
            get
            {
                if (ModelInstance == null)
                    return null;
                if (!string.IsNullOrEmpty(ModelInstance.ItemCode) && !string.IsNullOrEmpty(ModelInstance.SerialNumberCode))
                    return ModelInstance.ItemCode + Entity.PKS.ToString() + ModelInstance.SerialNumberCode;
                return null;
            }
            set
            {
            }
        }
        public string ScannedSerialNumberBarcode
        {
            get { return _scannedSerialNumberBarcode; }
            set { _scannedSerialNumberBarcode = value; }
        }

        /// <summary>
        /// The business rule result combined with IsChangingAllowed, which Refresh sets when the
        /// source group changes. Most of the enabled flags below follow this pattern, so losing the
        /// changing permission disables them together.
        /// </summary>
        public bool IsEditAllowed
        {
            get { return MaterialCostBusinessRules.IsEditAllowed(ModelInstance) && IsChangingAllowed; }
            set
            {
            }
        }
        public bool IsSourceEnabled
        { 
            get { return MaterialCostBusinessRules.IsSourceEnabled(ModelInstance) && IsChangingAllowed; }
            set
            {
            }
        }
        public virtual bool IsItemEnabled
        { 
            get { return MaterialCostBusinessRules.IsItemEnabled(ModelInstance) && IsChangingAllowed; }
            set
            {
            }
        }
        /// <summary>
        /// Same as IsItemEnabled, but false when no model is loaded.
        /// </summary>
        public bool IsScanBarcodeItemEnabled
        { 
            get
            {
                if (ModelInstance == null)
                    return false;

                if (IsItemEnabled)
                    return true;

                return false;
            }
            set
            { 
            }
        }
        public virtual bool IsSerialNumberEnabled
        { 
            get { return MaterialCostBusinessRules.IsSerialNumberEnabled(ModelInstance) && IsChangingAllowed; }
            set
            {
            }
        }
        /// <summary>
        /// A new serial can be added only for an editable line with a serialized item already
        /// chosen.
        /// </summary>
        public bool IsNewSerialNumberEnabled
        { 
            get
            {
                if (ModelInstance == null)
                    return false;

                if (IsItemEnabled && !string.IsNullOrEmpty(ModelInstance.ItemCode) && ModelInstance.IsSerialized && IsChangingAllowed)
                    return true;

                return false;
            }
            set
            {
            }
        }
        public bool IsScanBarcodeSerialNumberEnabled
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                if (IsSerialNumberEnabled)
                    return true;

                return false;
            }
            set
            {
            }
        }
        /// <summary>
        /// Item navigation needs an item code and the EasyNavigationToItemSerialInformation
        /// feature.
        /// </summary>
        public bool IsItemHyperlinkActive
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                return !string.IsNullOrEmpty(ModelInstance.ItemCode) && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }
        /// <summary>
        /// Serial navigation needs a serial code and the same navigation feature as the item link.
        /// </summary>
        public bool IsSerialNumberHyperlinkActive
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                return !string.IsNullOrEmpty(ModelInstance.SerialNumberCode) && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }
        public bool IsLotEnabled
        { 
            get { return MaterialCostBusinessRules.IsLotEnabled(ModelInstance) && IsChangingAllowed; }
            set
            {
            }
        }
        /// <summary>
        /// Deliver-to can be chosen only when the business rule allows it for this line and
        /// changing is allowed.
        /// </summary>
        public bool IsDeliverToEnabled
        {
            get
            {
                if (!MaterialCostBusinessRules.IsDelivertoEnabled(ModelInstance))
                    return false;

                if (!IsChangingAllowed)
                    return false;

                return true;
            }
            set
            {
            }
        }
        /// <summary>
        /// Starts from the business rule and the changing permission. Scrapped lines never allow a
        /// warehouse, and ordered lines allow one only while their destination may still change.
        /// </summary>
        public bool IsWarehouseEnabled
        { 
            get
            {
                bool enabled = MaterialCostBusinessRules.IsWarehouseEnabled(ModelInstance) && IsChangingAllowed;

                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Scrapped)
                    enabled = false;

                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered && !MaterialCostBusinessRules.CanChangeOrderedMaterialDestination(ModelInstance))
                    enabled = false;

                return enabled;
            }
            set
            {
            }
        }
        /// <summary>
        /// Ownership is fixed when editing is not allowed or some quantity is already booked. It is
        /// also fixed for local purchase and customer inventory, because DetermineOwnership forces
        /// company-owned and customer-owned for those sources.
        /// </summary>
        public bool IsOwnershipEnabled
        {
            get
            {
                bool enabled = true;

                if (!this.IsEditAllowed
                    || ModelInstance.Source == MaterialCostSource.LocalPurchase
                    || ModelInstance.Source == MaterialCostSource.FromCustInv
                    || MaterialCostBusinessRules.CalculateActualQuantity(ModelInstance) != 0)
                    enabled = false;

                return enabled;
            }
            set
            {
            }
        }
        /// <summary>
        /// Only local purchases carry a purchase amount, and it is editable only while changing is
        /// allowed.
        /// </summary>
        public bool IsPurchaseAmountEnabled
        {
            get
            {
                bool enabled = true;

                if (ModelInstance.Source != MaterialCostSource.LocalPurchase)
                    enabled = false;
                if (!IsChangingAllowed)
                    enabled = false;

                return enabled;
            }
            set
            {
            }
        }

        /// <summary>
        /// Carrier applies only to ordered material and also needs both the changing and edit
        /// permissions.
        /// </summary>
        public bool IsCarrierEnabled
        {
            get
            {
                bool enabled = true;

                if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered)
                    enabled = false;
                if (!IsChangingAllowed)
                    enabled = false;
                if (!IsEditAllowed)
                    enabled = false;

                return enabled;
            }
            set
            {
            }
        }

        /// <summary>
        /// Only used material can replace another line. Once a parent item, parent serial or
        /// position has been set without a replacement, the field locks. For example, ParentItem
        /// "P" with ReplacementFor 0 gives false, while ReplacementFor 3 stays editable so it can
        /// be changed or cleared.
        /// </summary>
        public virtual bool IsReplacementForEnabled
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                bool enabled = true;

                if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Used)
                    enabled = false;
                if (!string.IsNullOrEmpty(ModelInstance.ParentItem) || !string.IsNullOrEmpty(ModelInstance.ParentSerialNumber) || ModelInstance.Position > 0)
                {
                    if (ModelInstance.ReplacementFor == 0)
                        enabled = false;
                }
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                    enabled = false;
                if (!IsChangingAllowed)
                    enabled = false;

                return enabled;
            }
            set
            {
            }
        }

        /// <summary>
        /// The parent is locked when it comes from somewhere else: from the replaced line
        /// (ReplacementFor &gt; 0, filled by ReplacementForChanged) or, for serialized returned or
        /// scrapped material, from the physical breakdown through DefaultParentDetailsOnItem. It is
        /// also locked for rentals, without changing permission, or once actual quantity is booked.
        /// </summary>
        public virtual bool IsParentItemEnabled
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                bool enabled = true;

                if (ModelInstance.ReplacementFor > 0
                || ((ModelInstance.SourceGroup == MaterialCostSourceGroup.Returned || ModelInstance.SourceGroup == MaterialCostSourceGroup.Scrapped) && ModelInstance.IsSerialized))
                    enabled = false;
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                    enabled = false;
                if (!IsChangingAllowed)
                    enabled = false;
                if (MaterialCostBusinessRules.CalculateActualQuantity(ModelInstance) != 0)
                    enabled = false;

                return enabled;
            }
            set
            {
            }
        }
        /// <summary>
        /// Applies the same rules as IsParentItemEnabled, so the parent item and parent serial
        /// always lock together.
        /// </summary>
        public virtual bool IsParentSerialNumberEnabled
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                bool enabled = true;

                if (ModelInstance.ReplacementFor > 0
                || ((ModelInstance.SourceGroup == MaterialCostSourceGroup.Returned || ModelInstance.SourceGroup == MaterialCostSourceGroup.Scrapped) && ModelInstance.IsSerialized))
                    enabled = false;
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                    enabled = false;
                if (!IsChangingAllowed)
                    enabled = false;
                if (MaterialCostBusinessRules.CalculateActualQuantity(ModelInstance) != 0)
                    enabled = false;

                return enabled;
            }
            set
            {
            }
        }

        /// <summary>
        /// Serialized used, returned or scrapped material takes its position from elsewhere, so the
        /// field locks; rentals, a missing changing permission and booked quantity lock it as well.
        /// </summary>
        public virtual bool IsPositionEnabled
        {
            get
            {
                if (ModelInstance == null)
                    return false;

                bool enabled = true;

                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Used
                || ModelInstance.SourceGroup == MaterialCostSourceGroup.Returned
                || ModelInstance.SourceGroup == MaterialCostSourceGroup.Scrapped)
                {
                    if (ModelInstance.IsSerialized)
                        enabled = false;
                }
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                    enabled = false;
                if (!IsChangingAllowed)
                    enabled = false;
                // An empty list, or one whose only entry is the line's position, leaves nothing to
                // choose from, so the position stays read-only.
                if (PositionLines == null || PositionLines.Count == 0 || (PositionLines.Count == 1 && PositionLines[0].Value == Position))
                    enabled = false;
                if (MaterialCostBusinessRules.CalculateActualQuantity(ModelInstance) != 0)
                    enabled = false;

                return enabled;
            }
            set
            {
            }
        }

        /// <summary>
        /// Item scanning needs the BarcodeScanning feature, the profile setting for item barcodes
        /// and an editable item field.
        /// </summary>
        public bool IsScanBarcodeItemVisible 
        {
            get
            {
                if (ModelInstance == null)
                    return false;
                return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeItemCode && IsItemEnabled;
            }
            set
            {
            }
        }

        /// <summary>
        /// Raises a change notification on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsSerialNumberInputWithoutItemVisible
        { 
            get { return _IsSerialNumberInputWithoutItemVisible; }
            set
            {
                _IsSerialNumberInputWithoutItemVisible = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Serial creation needs the company preference, a group other than ordered and an editable
        /// item field.
        /// </summary>
        public bool IsNewSerialButtonVisible
        { 
            get
            { 
                if (ModelInstance == null)
                    return false;
                return AppCore.CompanyPreferences.IsCreatingSerialsAllowed && ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered && IsItemEnabled;
            }
            set
            {
            }
        }
        /// <summary>
        /// Serial scanning needs the feature, the profile setting, a group other than ordered and
        /// an editable item field.
        /// </summary>
        public bool IsScanBarcodeSerialNumberVisible
        {
            get
            {
                if (ModelInstance == null)
                    return false;
                return FeatureActive.Instance.IsActive("BarcodeScanning") && 
                    AppCore.ProfileEnvironmentSettings.ScanBarcodeSerialNumber &&
                    ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered &&
                    IsItemEnabled;
            }
            set
            {
            }
        }
        /// <summary>
        /// Deliver-to is shown only for used and ordered material.
        /// </summary>
        public bool IsDeliverToVisible
        { 
            get
            {
                bool visible = true;

                if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Used
                && ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered)
                    visible = false;

                return visible;
            }
            set
            {
            }
        }

        /// <summary>
        /// Scrapped and rented lines have no warehouse field.
        /// </summary>
        public bool IsWarehouseVisible
        { 
            get
            {
                bool visible = true;

                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Scrapped || ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                    visible = false;

                return visible;
            }
            set
            {
            }
        }
        /// <summary>
        /// External ownership needs the company preference and is not applicable to scrapped,
        /// ordered or rented lines.
        /// </summary>
        public bool IsExternalOwnershipApplicable
        {
            get
            {
                bool applicable = true;
                if (!AppCore.CompanyPreferences.IsExternalOwnershipImplemented)
                    applicable = false;
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Scrapped || ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered || ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                    applicable = false;

                return applicable;
            }
            set
            {
            }
        }
        public bool IsLotApplicable
        {
            get { return AppCore.CompanyPreferences.IsLotControlInUse; }
            set
            {
            }
        }
        public bool IsPurchaseAmountVisible
        { 
            get
            {
                bool visible = true;

                if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Used)
                    visible = false;

                return visible;
            }
            set
            {
            }
        }

        /// <summary>
        /// Prices show only with PricingInformation on and the item and serial navigation feature
        /// off; service price uses the same condition.
        /// </summary>
        public bool IsSalesPriceVisible
        {
            get { return FeatureActive.Instance.IsActive("PricingInformation") && !FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation"); }
            set
            {
            }
        }
        public bool IsServicePriceVisible
        {
            get { return FeatureActive.Instance.IsActive("PricingInformation") && !FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation"); }
            set
            {
            }
        }
        /// <summary>
        /// Defaults to visible before a model exists. Otherwise it follows the displayed quantity
        /// and requires the line to be estimated.
        /// </summary>
        public bool IsEstimatedQuantityVisible
        {
            get
            {
                if (ModelInstance == null)
                    return true;
                bool visible = true;
                if (!IsDisplayQuantityVisible || ModelInstance.IsEstimated == false)
                    visible = false;

                return visible;
            }
            set
            {
            }
        }
        /// <summary>
        /// The booked quantity is shown only for existing lines that are not ordered; new lines
        /// hide it.
        /// </summary>
        public bool IsDisplayQuantityVisible
        {
            get
            {
                if (ModelInstance == null)
                    return true;
                bool visible = true;
                if (!IsInEditMode || ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered)
                    visible = false;

                return visible;
            }
            set
            {
            }
        }
        /// <summary>
        /// Serialized and ordered lines hide the used quantity.
        /// </summary>
        public bool IsUsedQuantityVisible
        { 
            get
            {
                if (ModelInstance == null)
                    return false;
                bool visible = true;

                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered || ModelInstance.IsSerialized)
                    visible = false;

                return visible;
            }
            set
            {
            }
        }
        /// <summary>
        /// Follows the same feature pair as the price fields, with RepairableItem in place of
        /// PricingInformation.
        /// </summary>
        public bool IsRepairableVisible
        
        { 
            get { return FeatureActive.Instance.IsActive("RepairableItem") && !FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation"); }
        }
        /// <summary>
        /// The to-be-delivered quantity exists only for ordered material.
        /// </summary>
        public bool IsToBeDeliveredQuantityVisible
        {
            get
            {
                bool visible = true;

                if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered)
                    visible = false;

                return visible;
            }
            set
            {
            }
        }
        /// <summary>
        /// Carrier needs the MaterialCostCarrier feature and an ordered line.
        /// </summary>
        public bool IsCarrierVisible
        { 
            get
            {
                if (!FeatureActive.Instance.IsActive("MaterialCostCarrier"))
                    return false;

                bool visisble = true;

                if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered)
                    visisble = false;

                return visisble;
            }
            set
            {
            }
        }
        /// <summary>
        /// Shown only when the line has non-blank text and TextCostLines is active.
        /// </summary>
        public bool IsMaterialCostTextVisible
        {
            get { return ModelInstance != null && (!string.IsNullOrWhiteSpace(ModelInstance.MaterialCostText) && FeatureActive.Instance.IsActive("TextCostLines")); }
        }
        /// <summary>
        /// The warehouse list and the warehouse text box are never visible at the same time;
        /// ShowWarehouseAsTextBox chooses between them.
        /// </summary>
        public bool IsWarehouseListBoxVisible
        {
            get { return IsWarehouseVisible && !ShowWarehouseAsTextBox; }
            set
            {
            }
        }
        public bool IsWarehouseTextBoxVisible
        {
            get { return IsWarehouseVisible && ShowWarehouseAsTextBox; }
            set
            {
            }
        }
        /// <summary>
        /// Uses a text box for a from-car line delivered FromServInv, which has no warehouse and
        /// shows the delivery type instead. It also uses one when quantity is booked and the stored
        /// warehouse is missing from the current list. For example, warehouse "W9" not in
        /// Warehouses with a used quantity of 2 shows "W9" as text.
        /// </summary>
        public bool ShowWarehouseAsTextBox
        { 
            get
            {
                bool show = false;

                if (ModelInstance.Source == MaterialCostSource.FromCar && ModelInstance.DeliveryType == DeliveryType.FromServInv)
                    show = true;

                if (MaterialCostBusinessRules.CalculateTotalUsedQuantity(ModelInstance) != 0 && ModelInstance.WarehouseCode != null)
                {
                    if (Warehouses == null || !Warehouses.Exists(x => x.Code == ModelInstance.WarehouseCode))
                        show = true;
                }

                return show;
            }
            set
            {
            }
        }

        /// <summary>
        /// Needs both the UpdatePhysicalBreakdownByServiceOrderMaterial feature and the company
        /// preference. Without a model it defaults to visible; otherwise it is shown only for used
        /// material.
        /// </summary>
        public virtual bool IsReplacementForVisible
        {
            get
            {
                if (!FeatureActive.Instance.IsActive("UpdatePhysicalBreakdownByServiceOrderMaterial") ||
                    !AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownFromServiceOrderMaterialAllowed)
                    return false;

                if (ModelInstance == null)
                    return true;
                return ModelInstance.SourceGroup == MaterialCostSourceGroup.Used;
            }
            set
            {
            }
        }
        /// <summary>
        /// Needs the same feature and preference as the replacement field; hidden for ordered
        /// material.
        /// </summary>
        public bool AreParentDetailsVisible
        {
            get
            {
                if (!FeatureActive.Instance.IsActive("UpdatePhysicalBreakdownByServiceOrderMaterial") ||
                    !AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownFromServiceOrderMaterialAllowed)
                    return false;

                if (ModelInstance == null)
                    return true;
                bool visisble = true;

                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered)
                    visisble = false;

                return visisble;
            }
            set
            {
            }
        }

        /// <summary>
        /// Saving is offered only while changing is allowed for the line.
        /// </summary>
        public bool IsSaveButtonVisible
        {
            get { return IsChangingAllowed; }
        }

        /// <summary>
        /// Groups that take material away rather than bring it in (anything except used, ordered or
        /// rented) get the return-source caption.
        /// </summary>
        public string SourceLabelText
        {
            get
            {
                if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Used && ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered && ModelInstance.SourceGroup != MaterialCostSourceGroup.Rented)
                    return Labels["MaterialCostReturnSource"].LabelText;
                return Labels["MaterialCostSourceSource"].LabelText;
            }
            set
            {
            }
        }
        /// <summary>
        /// Every group except used gets the return-warehouse caption.
        /// </summary>
        public string WarehouseLabelText
        {
            get
            {
                if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Used)
                    return Labels["MaterialCostReturnWarehouse"].LabelText;
                return Labels["MaterialCostWarehouse"].LabelText;
            }
            set
            {
            }
        }
        /// <summary>
        /// Message text with the line's local currency code filled in.
        /// </summary>
        public string PurchaseAmountMessage
        {
            get { return Messages["PurchaseAmountMessage", ModelInstance.LocalCurrencyCode]; }
            set
            {
            }
        }
        /// <summary>
        /// Rented lines show the planned rental period message instead of the estimated quantity
        /// message; both take the change unit code.
        /// </summary>
        public string EstimatedQuantityMessage
        {
            get
            {
                string label = "EstimatedQuantityMessage";
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                    label = "PlannedRentalPeriod";
                return Messages[label, ModelInstance.ToChangeQuantityUnitCode];
            }
            set
            {
            }
        }
        public string SalesPriceMessage
        {
            get { return Messages["SalesPriceMessage", ModelInstance.SalesPriceCurrencyCode, ModelInstance.SalesPriceUnitCode]; }
            set
            {
            }
        }
        public string ServicePriceMessage
        {
            get { return Messages["ServicePriceMessage", ModelInstance.ServicePriceCurrencyCode, ModelInstance.ServicePriceUnitCode]; }
            set
            {
            }
        }
        /// <summary>
        /// The setter also raises a change for the text property, so the caption follows the
        /// selected label entry.
        /// </summary>
        public EnumListItem<MaterialCostSourceGroup> MaterialCostQuantitySourceGroup
        {
            get { return GetValue<EnumListItem<MaterialCostSourceGroup>>(); }
            set { SetValue(nameof(MaterialCostQuantitySourceGroup), value, nameof(MaterialCostQuantitySourceGroupText)); }
        }
        /// <summary>
        /// Label text followed by the unit in parentheses; ordered lines use the to-be-delivered
        /// unit. For example, label "Quantity" and unit "pcs" give "Quantity (pcs)". With no label
        /// entry, the result is an empty string.
        /// </summary>
        public string MaterialCostQuantitySourceGroupText
        {
            get {
                string quantitySourceGroupText = "";
                if (MaterialCostQuantitySourceGroup != null)
                {
                    if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered)
                    {
                        quantitySourceGroupText = string.Format(MaterialCostQuantitySourceGroup.Label.LabelText + " ({0})", ModelInstance.ToBeDeliveredQuantityUnitCode);
                    }
                    else
                    {
                        quantitySourceGroupText = string.Format(MaterialCostQuantitySourceGroup.Label.LabelText + " ({0})", ModelInstance.ToChangeQuantityUnitCode);
                    }
                }
                return quantitySourceGroupText;
            }
            set
            {
            }
        }
        /// <summary>
        /// Like MaterialCostQuantitySourceGroup, setting it also raises a change for its text
        /// property.
        /// </summary>
        public EnumListItem<MaterialCostSourceGroup> MaterialCostTotalQuantitySourceGroup
        {
            get { return GetValue<EnumListItem<MaterialCostSourceGroup>>(); }
            set { SetValue(nameof(MaterialCostTotalQuantitySourceGroup), value, nameof(MaterialCostTotalQuantitySourceGroupText)); }
        }
        /// <summary>
        /// Always uses the change quantity unit, even for ordered lines.
        /// </summary>
        public string MaterialCostTotalQuantitySourceGroupText
        {
            get
            {
                string totalQuantitySourceGroupText = "";
                if (MaterialCostTotalQuantitySourceGroup != null)
                    totalQuantitySourceGroupText = string.Format(MaterialCostTotalQuantitySourceGroup.Label.LabelText + " ({0})", ModelInstance.ToChangeQuantityUnitCode);
                return totalQuantitySourceGroupText;
            }
            set
            {
            }
        }

        /// <summary>
        /// Raises change notifications for every computed property, so bindings re-read enabled,
        /// visible, label, message and price values after the model changes. Most calls pass
        /// activatingPropertyName through to the base class. The parent entry is refreshed last.
        /// Subclasses can override it to raise further properties.
        /// </summary>
        protected virtual void RefreshDerivedProperties(string activatingPropertyName = null)
        {
            RaisePropertyChanged(nameof(ReplacementFor), activatingPropertyName);
            RaisePropertyChanged(nameof(Position), activatingPropertyName);

            RaisePropertyChanged(nameof(IsEditAllowed), activatingPropertyName);
            RaisePropertyChanged(nameof(IsSourceEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsItemEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsScanBarcodeItemEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsSerialNumberEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsNewSerialNumberEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsScanBarcodeSerialNumberEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsItemHyperlinkActive));
            RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));
            RaisePropertyChanged(nameof(IsLotEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsLotApplicable), activatingPropertyName);
            RaisePropertyChanged(nameof(IsWarehouseEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsOwnershipEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsPurchaseAmountEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsDeliverToEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsCarrierEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsReplacementForEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsParentItemEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsParentSerialNumberEnabled), activatingPropertyName);
            RaisePropertyChanged(nameof(IsPositionEnabled), activatingPropertyName);

            RaisePropertyChanged(nameof(IsScanBarcodeItemVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsNewSerialButtonVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsScanBarcodeSerialNumberVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsWarehouseVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsWarehouseListBoxVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsWarehouseTextBoxVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsExternalOwnershipApplicable), activatingPropertyName);
            RaisePropertyChanged(nameof(IsPurchaseAmountVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsSalesPriceVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsServicePriceVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsEstimatedQuantityVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsDisplayQuantityVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsUsedQuantityVisible), activatingPropertyName);
            RaisePropertyChanged("IsToChangeQuantityVisible", activatingPropertyName);
            RaisePropertyChanged(nameof(IsRepairableVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsToBeDeliveredQuantityVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsCarrierVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsDeliverToVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsMaterialCostTextVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(IsReplacementForVisible), activatingPropertyName);
            RaisePropertyChanged(nameof(AreParentDetailsVisible), activatingPropertyName);

            RaisePropertyChanged(nameof(QuantityInputFormatString), activatingPropertyName);
            RaisePropertyChanged(nameof(RoundingFactor), activatingPropertyName);

            RaisePropertyChanged(nameof(SourceLabelText), activatingPropertyName);
            RaisePropertyChanged(nameof(WarehouseLabelText), activatingPropertyName);
            RaisePropertyChanged(nameof(MaterialCostQuantitySourceGroupText), activatingPropertyName);
            RaisePropertyChanged(nameof(MaterialCostTotalQuantitySourceGroupText), activatingPropertyName);

            RaisePropertyChanged(nameof(PurchaseAmountMessage), activatingPropertyName);
            RaisePropertyChanged(nameof(EstimatedQuantityMessage), activatingPropertyName);
            RaisePropertyChanged(nameof(SalesPriceMessage), activatingPropertyName);
            RaisePropertyChanged(nameof(ServicePriceMessage), activatingPropertyName);

            RaisePropertyChanged(nameof(SalesPriceDisplayValue), activatingPropertyName);
            RaisePropertyChanged(nameof(ServicePriceDisplayValue), activatingPropertyName);

            RaisePropertyChanged(nameof(SerializedItemPk));
            RaisePropertyChanged("SerialNumberCode", activatingPropertyName);

            RaisePropertyChanged("DeliverOrderedMaterialTo", activatingPropertyName);

            RaisePropertyChanged(nameof(IsSaveButtonVisible));

            // Lets the parent pickers re-read their editability and values after the flags above
            // have changed.
            ParentItemEntry.RefreshFields();
        }

        //only called for creating a new material cost item
        public void New(MaterialCostSourceGroup sourceGroup, Action newCompleted = null)
        {
            // Cleared before the job runs, so the Refresh in the completion callback applies the
            // new-line rules for source filtering and defaults.
            IsInEditMode = false;

            // BeginNew builds the line inside the job. The completion callback then reloads the
            // lists and refreshes with the requested group. If the new line's group differs from
            // that group, Refresh also picks the first allowed source.
            CommonAppCore.JobQueue.AddJob<ActivityNewMaterialCostModel>("NewMaterialCost",
                s => BeginNew(s, _assignment),
                r =>
                {
                    GetLists();
                    RefreshCachedLists();

                    Refresh(sourceGroup, r.Value);

                    if (newCompleted != null)
                        newCompleted();
                }, "MaterialCost");
        }
        /// <summary>
        /// Uses the current model to create a new line for the assignment and passes SetModelFields
        /// as the hook for presetting fields.
        /// </summary>
        public JobResult<ActivityNewMaterialCostModel> BeginNew(JobResult<ActivityNewMaterialCostModel> jobResult, AssignmentModel assignment)
        {
            jobResult.Value = ModelInstance.New(assignment, SetModelFields);
            return jobResult;
        }
        /// <summary>
        /// Empty hook for subclasses to preset fields on a newly created line.
        /// </summary>
        protected virtual void SetModelFields(ActivityNewMaterialCostModel model)
        {

        }

        //only called for getting an existing material cost item
        public void Edit(ActivityMaterialCostItemModel materialCostItemModel, Action editCompleted = null)
        {
            // Set before the job, so Refresh treats the loaded line as existing.
            IsInEditMode = true;

            // The item model serves as the primary key for BeginEdit, and its source group is
            // passed to Refresh.
            CommonAppCore.JobQueue.AddJob<ActivityNewMaterialCostModel>("EditNewMaterialCost",
                s => BeginEdit(s, materialCostItemModel),
                r =>
                {
                    GetLists();
                    RefreshCachedLists();

                    Refresh(materialCostItemModel.SourceGroup, r.Value);

                    if (editCompleted != null)
                        editCompleted();

                    // Runs after Refresh and editCompleted, so values they wrote into the loaded
                    // line become its original values and do not by themselves make it dirty for
                    // Update.
                    ModelInstance.UpdateOriginalValues();
                }, "MaterialCost");
        }
        
        /// <summary>
        /// Replaces nothing itself: it reads the line by primary key, and the completion callback
        /// in Edit passes the result to Refresh.
        /// </summary>
        public JobResult<ActivityNewMaterialCostModel> BeginEdit(JobResult<ActivityNewMaterialCostModel> jobResult, IPrimaryKey primaryKey)
        {
            jobResult.Value = ModelInstance.Read(primaryKey);
            return jobResult;
        }

        /// <summary>
        /// Applies a new source. It reloads warehouses and, for a from-car line, fills an empty
        /// warehouse with the engineer's service car warehouse when that warehouse is listed. Every
        /// other case clears the warehouse. For example, FromCar with "CAR1" listed and no
        /// warehouse gives "CAR1", while OnOrder gives null. Ownership is then re-derived from the
        /// source alone.
        /// </summary>
        public void SourceChanged()
        {
            // The engineer is looked up from the company preference and used without a null check,
            // so the engineer record must exist.
            string serviceCarWarehouseCode = ServiceEmployeeModel.GetServiceEmployee(CommonAppCore.DataConnection, AppCore.CompanyPreferences.ServiceEngineerId).ServiceCarWarehouseCode;

            SetWarehouses(ModelInstance);
            if (ModelInstance.Source == MaterialCostSource.FromCar && Warehouses.Exists(x => x.Code == serviceCarWarehouseCode))
            {
                if (string.IsNullOrEmpty(ModelInstance.WarehouseCode))
                    ModelInstance.WarehouseCode = serviceCarWarehouseCode;
            }
            else
                ModelInstance.WarehouseCode = null;

            DetermineOwnership();

            Refresh();
        }

        /// <summary>
        /// Applies a newly chosen item. It reloads serials and warehouses and sets the unit,
        /// serialized flag, signal, delivery type, prices, lot control, rounding, lots, repairable
        /// flag and item type. New lines also get ownership and a default return warehouse. With
        /// clearSerial true, the serial is emptied and the parent details are re-derived. With no
        /// item, the serial is cleared and the serial-without-item input is shown.
        /// </summary>
        public void ItemChanged(bool clearSerial = true)
        {
            if (!string.IsNullOrEmpty(ModelInstance.ItemCode))
            {
                SerializedItems = new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(ModelInstance.ItemCode));
                IsSerialNumberInputWithoutItemVisible = false;

                // Warehouses depend on the item when multi-site is active, so they are reloaded
                // after every item change.
                RefreshCachedLists(nameof(Warehouse));

                var itemEntity = Item.GetItemByCode(ModelInstance.ItemCode);

                var serviceOrderEntity = ServiceOrder.GetServiceOrder(CommonAppCore.DataConnection, ModelInstance.ServiceOrderCode);
                var itemDataByLevel = new ItemDataByLevel(itemEntity, serviceOrderEntity.SoldToBusinessPartner, serviceOrderEntity.ShipToBusinessPartner, serviceOrderEntity.ServiceDepartment, null, serviceOrderEntity.OrderDate);

                // Ordered lines carry their unit on the to-be-delivered quantity; all other lines
                // carry it on the change quantity.
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered)
                    ModelInstance.ToBeDeliveredQuantityUnitCode = itemEntity.InventoryUnitCode;
                else
                    ModelInstance.ToChangeQuantityUnitCode = itemEntity.InventoryUnitCode;

                ModelInstance.IsSerialized = itemEntity.IsSerialized;
                ModelInstance.ItemSignalCode = itemEntity.ItemSignalCode;

                // Callers that set the item together with its serial (scans, serial-without-item
                // selection, Refresh of a new line) pass false to keep that serial.
                if (clearSerial)
                {
                    ModelInstance.SerialNumberCode = "";
                    DefaultParentDetailsOnItem();
                }

                DetermineDeliveryType(itemDataByLevel);
                DetermineSalesAndServicePrice(itemDataByLevel);

                ModelInstance.IsLotControlled = itemEntity.IsLotControlled;
                // The rounding factor of the item's inventory unit drives
                // QuantityInputFormatString.
                ModelInstance.RoundingFactor = UnitModel.GetUnit(itemEntity.InventoryUnitCode).RoundingFactor;

                SetLots(itemEntity);

                ModelInstance.IsRepairable = itemEntity.IsRepairable.GetValueOrDefault();
                ModelInstance.ItemType = Utils.ParseLnEnum(itemEntity.ItemType, ItemType.Undetermined);

                // Hook for subclasses to adjust quantities once the item fields are set.
                ItemChangedSetQuantities();

                // A serialized ordered item is always ordered one at a time. Otherwise an unset
                // quantity becomes 0 and an existing one is kept; for example, 5 stays 5.
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered)
                {
                    if (ModelInstance.IsSerialized)
                        ModelInstance.ToBeDeliveredQuantityValue = 1;
                    else if (!ModelInstance.ToBeDeliveredQuantityValue.HasValue)
                        ModelInstance.ToBeDeliveredQuantityValue = 0;
                }

                // Existing lines keep their stored ownership and warehouse; only new lines take
                // the item defaults.
                if (ModelInstance.EntityState == EntityState.New)
                {
                    DetermineOwnership(itemDataByLevel);

                    if (string.IsNullOrEmpty(ModelInstance.WarehouseCode) && ModelInstance.SourceGroup == MaterialCostSourceGroup.Returned)
                    {
                        // The default return warehouse is used only when it appears in the current
                        // warehouse list.
                        var warehouseCode = MaterialCostBusinessRules.GetDefaultWarehouseCode(itemDataByLevel, serviceOrderEntity);

                        if (Warehouses.Exists(x => x.Code == warehouseCode))
                            ModelInstance.WarehouseCode = warehouseCode;
                    }
                }

                // Same warehouse text rule as in Refresh, applied after the delivery type above
                // may have changed.
                if (ModelInstance.Source == MaterialCostSource.FromCar && ModelInstance.DeliveryType == DeliveryType.FromServInv)
                {
                    ModelInstance.WarehouseCode = null;
                    WarehouseTextBoxText = Labels[ModelInstance.DeliveryTypeString, "DeliveryType"].LabelText;
                }
                else
                    WarehouseTextBoxText = Model.ComposeReadableIdentifier(typeof(Warehouse).Name, ModelInstance.WarehouseCode, ModelInstance.WarehouseDescription);

                ModelInstance.ClearItemError();
            }
            else
            {
                // Without an item, a serial cannot stand, so it is cleared.
                ModelInstance.SerialNumberCode = "";
                IsSerialNumberInputWithoutItemVisible = true;

                RefreshCachedLists(nameof(Warehouse));
            }

            Refresh();
        }

        protected virtual void ItemChangedSetQuantities()
        {
        }

        /// <summary>
        /// With item data, ownership comes from the business partner, then the office, then the
        /// item. The source then overrides it: local purchase is company-owned and customer
        /// inventory is customer-owned. Called without item data, any other source keeps the
        /// current ownership.
        /// </summary>
        private void DetermineOwnership(ItemDataByLevel itemDataByLevel = null)
        {
            if (itemDataByLevel != null)
            {
                if (itemDataByLevel.BusinessPartner != null)
                    ModelInstance.Ownership = itemDataByLevel.BusinessPartner.Ownership;
                else if (itemDataByLevel.Office != null)
                    ModelInstance.Ownership = itemDataByLevel.Office.Ownership;
                else
                    ModelInstance.Ownership = itemDataByLevel.Item.Ownership;
            }

            if (ModelInstance.Source == MaterialCostSource.LocalPurchase)
                ModelInstance.Ownership = ItemOwnership.CompOwned;
            if (ModelInstance.Source == MaterialCostSource.FromCustInv)
                ModelInstance.Ownership = ItemOwnership.CustOwned;
        }

        /// <summary>
        /// Precedence is business partner by office, then business partner, then office, then item;
        /// the chosen value becomes both the default and the current delivery type.
        /// </summary>
        void DetermineDeliveryType(ItemDataByLevel itemDataByLevel)
        {
            if (itemDataByLevel.BusinessPartnerByOffice != null)
            { 
                ModelInstance.DefaultDeliveryType = itemDataByLevel.BusinessPartnerByOffice.DeliveryType;
                ModelInstance.DeliveryType = itemDataByLevel.BusinessPartnerByOffice.DeliveryType;
            }
            else if (itemDataByLevel.BusinessPartner != null)
            {
                ModelInstance.DefaultDeliveryType = itemDataByLevel.BusinessPartner.DeliveryType;
                ModelInstance.DeliveryType = itemDataByLevel.BusinessPartner.DeliveryType;
            }
            else if (itemDataByLevel.Office != null)
            {
                ModelInstance.DefaultDeliveryType = itemDataByLevel.Office.DeliveryType;
                ModelInstance.DeliveryType = itemDataByLevel.Office.DeliveryType;
            }
            else
            {
                ModelInstance.DefaultDeliveryType = itemDataByLevel.Item.DeliveryType;
                ModelInstance.DeliveryType = itemDataByLevel.Item.DeliveryType;
            }
        }

        /// <summary>
        /// Office-level prices win over item-level prices; business partner levels are not
        /// consulted for prices.
        /// </summary>
        private void DetermineSalesAndServicePrice(ItemDataByLevel itemDataByLevel)
        {
            if (itemDataByLevel.Office != null)
            {
                ModelInstance.SalesPriceValue = itemDataByLevel.Office.SalesPriceValue;
                ModelInstance.SalesPriceCurrencyCode = itemDataByLevel.Office.SalesPriceCurrencyCode;
                ModelInstance.SalesPriceDisplayFormat = itemDataByLevel.Office.SalesPriceDisplayFormat;
                ModelInstance.SalesPriceUnitCode = itemDataByLevel.Office.SalesPriceUnitCode;
                ModelInstance.ServicePriceValue = itemDataByLevel.Office.ServicePriceValue;
                ModelInstance.ServicePriceCurrencyCode = itemDataByLevel.Office.ServicePriceCurrencyCode;
                ModelInstance.ServicePriceDisplayFormat = itemDataByLevel.Office.ServicePriceDisplayFormat;
                ModelInstance.ServicePriceUnitCode = itemDataByLevel.Office.ServicePriceUnitCode;
            }
            else
            {
                ModelInstance.SalesPriceValue = itemDataByLevel.Item.SalesPriceValue;
                ModelInstance.SalesPriceCurrencyCode = itemDataByLevel.Item.SalesPriceCurrencyCode;
                ModelInstance.SalesPriceDisplayFormat = itemDataByLevel.Item.SalesPriceDisplayFormat;
                ModelInstance.SalesPriceUnitCode = itemDataByLevel.Item.SalesPriceUnitCode;
                ModelInstance.ServicePriceValue = itemDataByLevel.Item.ServicePriceValue;
                ModelInstance.ServicePriceCurrencyCode = itemDataByLevel.Item.ServicePriceCurrencyCode;
                ModelInstance.ServicePriceDisplayFormat = itemDataByLevel.Item.ServicePriceDisplayFormat;
                ModelInstance.ServicePriceUnitCode = itemDataByLevel.Item.ServicePriceUnitCode;
            }
        }

        /// <summary>
        /// Applies a chosen serial. For lot-controlled items, the lot is copied from the serialized
        /// item, or cleared when it has none. The service-item flag and status fall back to false
        /// and Nota when the serial is not found. The parent details are then re-derived.
        /// </summary>
        public void SerialChanged()
        {
            if (!_isRefreshing)
            {
                var serializedItem = SerializedItem.GetSerializedItem(CommonAppCore.DataConnection, ModelInstance.ItemCode, ModelInstance.SerialNumberCode);
                if (ModelInstance.IsLotControlled)
                {
                    if (serializedItem != null && !string.IsNullOrWhiteSpace(serializedItem.LotCode))
                    {
                        ModelInstance.LotCode = serializedItem.LotCode;
                        ModelInstance.SerializedItemLotCode = serializedItem.LotCode;
                    }
                    else
                    {
                        ModelInstance.LotCode = null;
                        ModelInstance.SerializedItemLotCode = null;
                    }
                }

                if (serializedItem != null)
                {
                    ModelInstance.SerializedItemIsServiceItem = serializedItem.IsServiceItem;
                    ModelInstance.SerializedItemStatus = serializedItem.Status;
                }
                else
                {
                    ModelInstance.SerializedItemIsServiceItem = false;
                    ModelInstance.SerializedItemStatus = SerializedItemStatus.Nota;
                }
				
				DefaultParentDetailsOnItem();

                RefreshDerivedProperties();
            }

        }

        /// <summary>
        /// Code3 carries the item code and Code2 the serial, as TrySetSerializedItemBarcode fills
        /// them. The serial is applied only when its item differs from the current one, is a
        /// service item and has type Purchase, Manufacture or Product. Any other case changes
        /// nothing.
        /// </summary>
        public void OnSerialWithoutItemSelected(CodeDescriptionEntity codeDescriptionEntity)
        {
            if (ModelInstance.ItemCode != codeDescriptionEntity.Code3 && !string.IsNullOrWhiteSpace(codeDescriptionEntity.Code3))
            {
                Item itemEntity = Item.GetItemByCode(codeDescriptionEntity.Code3);
                if (itemEntity != null && itemEntity.IsServiceItem)
                {
                    if (itemEntity.ItemType == Utils.EnumToLnString(ItemType.Purchase)
                        || itemEntity.ItemType == Utils.EnumToLnString(ItemType.Manufacture)
                        || itemEntity.ItemType == Utils.EnumToLnString(ItemType.Product))
                    {
                        ModelInstance.ItemCode = codeDescriptionEntity.Code3;
                        ModelInstance.SerialNumberCode = codeDescriptionEntity.Code2;
                        // The item is applied first without clearing the serial, so SerialChanged
                        // then reads the serialized item for the new item and serial pair.
                        ItemChanged(false);
                        SerialChanged();
                    }
                }
            }
        }

        /// <summary>
        /// An empty serial number returns without queueing anything.
        /// </summary>
        public void UseNewSerial(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
                return;

            CommonAppCore.JobQueue.AddJob("UseSerialNumber",
                s => BeginUseNewSerial(s, serialNumber),
                r =>
                {
                    RefreshDerivedProperties();
                },
                "SerializedItem");
        }
        /// <summary>
        /// Re-runs ItemChanged without clearing the serial, so the serial list is re-read before
        /// the lookup. The serial is then applied only if the serial field is editable and the list
        /// contains it.
        /// </summary>
        public JobResult BeginUseNewSerial(JobResult jobResult, string serialNumber)
        {
            ItemChanged(false);

            if (IsSerialNumberEnabled && SerializedItems != null && SerializedItems.Count > 0)
            {
                CodeDescriptionEntity codeDescriptionEntity = SerializedItems.Where(x => x.Code == serialNumber).FirstOrDefault();
                if (codeDescriptionEntity != null)
                {
                    ModelInstance.SerialNumberCode = serialNumber;
                    SerialChanged();
                }
            }

            return jobResult;
        }
        /// <summary>
        /// Assigns an item only when the barcode matches exactly one item under the item filter. A
        /// null model or empty barcode returns without calling the callback; otherwise the callback
        /// receives the barcode and whether the item was set.
        /// </summary>
        public void TrySetItemBarcode(string barcode, Action<string, bool> callBack)
        {
            if (ModelInstance == null)
                return;

            if (string.IsNullOrEmpty(barcode))
                return;

            bool AssigmentItemSucces = false;
            var items = Item.SearchItemCode(CommonAppCore.DataConnection, barcode, GetItemFilterSql);
            if (items != null && items.Count() == 1)
            {
                ModelInstance.ItemCode = items.First().Code;
                ItemChanged(true);
                AssigmentItemSucces = true;
            }


            if (callBack != null)
                callBack(barcode, AssigmentItemSucces);
        }

        /// <summary>
        /// Without an item, the barcode is searched across all service-item serials, and a single
        /// match selects both item and serial. With an item, the barcode must match exactly one
        /// entry of that item's serial list. A null model or empty barcode returns without calling
        /// the callback.
        /// </summary>
        public void TrySetSerializedItemBarcode(string barcode, Action<string, bool> callBack)
        {
            if (ModelInstance == null)
                return;

            if (string.IsNullOrEmpty(barcode))
                return;

            bool AssigmentSerialSucces = false;
            if (IsSerialNumberInputWithoutItemVisible)
            {

                var serialItems = SerializedItem.SearchSerialNumber(CommonAppCore.DataConnection, barcode, null, "SRI.IsServiceItem = 1");
                if (serialItems != null && serialItems.Count() == 1)
                {
                    var serialItem = serialItems.First();
                    OnSerialWithoutItemSelected(new CodeDescriptionEntity() { Code = serialItem.Pk, Code2 = serialItem.SerialNumber, Code3 = serialItem.ItemCode });
                    AssigmentSerialSucces = true;
                }
            }
            else if (SerializedItems != null)
            {

                // Matching ignores case and stores the list's code. For example, a scanned "abc"
                // matching "ABC" sets the serial to "ABC".
                var serializedItemCodeDescription = SerializedItems.Where(x => x.Code.Equals(barcode, StringComparison.OrdinalIgnoreCase));
                if (serializedItemCodeDescription != null && serializedItemCodeDescription.Count() == 1)
                {
                    ModelInstance.SerialNumberCode = serializedItemCodeDescription.First().Code;
                    SerialChanged();
                    AssigmentSerialSucces = true;
                }
            }
            if (callBack != null)
                callBack(barcode, AssigmentSerialSucces);
        }

        /// <summary>
        /// A service car target fills the car's warehouse only for on-order lines whose warehouse
        /// is empty and when that warehouse is listed. A location target clears the warehouse. Any
        /// other target leaves the warehouse as it is.
        /// </summary>
        public void DeliverToChanged()
        {
            if (ModelInstance.DeliverOrderedMaterialTo == DeliverTo.ServiceCar)
            {
                string serviceCarWarehouseCode = ServiceEmployeeModel.GetServiceEmployee(CommonAppCore.DataConnection, AppCore.CompanyPreferences.ServiceEngineerId).ServiceCarWarehouseCode;

                if (ModelInstance.Source == MaterialCostSource.OnOrder && Warehouses.Exists(x => x.Code == serviceCarWarehouseCode) && string.IsNullOrEmpty(ModelInstance.WarehouseCode))
                    ModelInstance.WarehouseCode = serviceCarWarehouseCode;
            }
            else if (ModelInstance.DeliverOrderedMaterialTo == DeliverTo.Location)
                ModelInstance.WarehouseCode = null;

            Refresh();
        }

        /// <summary>
        /// Copies the parent item, parent serial and position from the replaced line of the
        /// assignment's service order, found by line number. A zero line number or a line that is
        /// not found clears them.
        /// </summary>
        public void ReplacementForChanged()
        {
            if (ModelInstance.ReplacementFor > 0)
            {
                var materialCost = MaterialCost.GetMaterialCostServiceOrderByLineNumber(CommonAppCore.DataConnection, _assignment.ServiceOrderCode, ModelInstance.ReplacementFor);
                if (materialCost != null)
                    SetParentDetailsFields(materialCost.ParentItem, materialCost.ParentSerialNumber, materialCost.Position);
                else
                    SetParentDetailsFields(null, null, 0);
            }
            else
                SetParentDetailsFields(null, null, 0);

            RefreshDerivedProperties();
        }

        /// <summary>
        /// Lots are loaded only for lot-controlled items; otherwise the list is empty rather than
        /// null.
        /// </summary>
        private void SetLots(Item itemEntity)
        {
            if (itemEntity != null && itemEntity.IsLotControlled)
                Lots = Lot.GetLots(CommonAppCore.DataConnection, itemEntity.Code);
            else
                Lots = new List<Lot>();
        }

        /// <summary>
        /// Builds the position choices for the line. There are none without a parent serial. A used
        /// replacement offers just the replaced line's position. Booked used quantity offers one
        /// fixed entry. Otherwise used material gets an install entry plus the parent's breakdown
        /// positions, and returned or scrapped material gets just the breakdown positions. Other
        /// groups leave the list unchanged.
        /// </summary>
        private void PopulatePositionLines(ActivityNewMaterialCostModel materialCostItem)
        {
            if (string.IsNullOrEmpty(materialCostItem.ParentSerialNumber))
            {
                PositionLines = new List<ActivityMaterialCostPositionItemModel>();
                return;
            }

            if (materialCostItem.SourceGroup == MaterialCostSourceGroup.Used)
            {
                // If the replaced line is not found, the method returns and leaves PositionLines
                // as it was.
                if (materialCostItem.ReplacementFor > 0)
                {
                    var parentMaterialCost = MaterialCost.GetMaterialCostServiceOrderByLineNumber(CommonAppCore.DataConnection, materialCostItem.ServiceOrderCode, materialCostItem.ReplacementFor);
                    if (parentMaterialCost != null)
                    {
                        PositionLines = new List<ActivityMaterialCostPositionItemModel>()
                        {
                            ActivityMaterialCostPositionItemModel.CreatePositionLineFromMaterialCost(CommonAppCore.DataConnection, parentMaterialCost)
                        };
                    }
                    return;
                }

                // With quantity booked, the position can no longer change, so only the install
                // entry or the line's own position is offered.
                if (MaterialCostBusinessRules.CalculateActualQuantity(ModelInstance) != 0)
                { 
                    if (ModelInstance.Position == 0)
                    {
                        PositionLines = new List<ActivityMaterialCostPositionItemModel>()
                        {
                            ActivityMaterialCostPositionItemModel.CreateInstallPositionLine()
                        };
                    }
                    else
                    {
                        PositionLines = new List<ActivityMaterialCostPositionItemModel>()
                        {
                            ActivityMaterialCostPositionItemModel.CreatePositionLineFromMaterialCost(CommonAppCore.DataConnection, materialCostItem)
                        };
                    }
                    return;
                }

                var positionLines = new List<ActivityMaterialCostPositionItemModel>()
                {
                    ActivityMaterialCostPositionItemModel.CreateInstallPositionLine()
                };
                // Breakdown positions are narrowed to the line's item when it has one; an empty
                // item code is passed as null.
                positionLines.AddRange(ActivityMaterialCostPositionItemModel.GetPositionLines(CommonAppCore.DataConnection, materialCostItem.ParentItem, materialCostItem.ParentSerialNumber,
                    !string.IsNullOrEmpty(materialCostItem.ItemCode) ? materialCostItem.ItemCode : null));
                // A stored position missing from the breakdown is appended so it stays selectable.
                // For example, Position 7 with values "0", "3" and "5" appends a line built from
                // this material cost.
                if (materialCostItem.Position > 0 && !positionLines.Any(x =>
                {
                    int position;
                    return (int.TryParse(x.Value, out position) && position == materialCostItem.Position);
                }))
                {
                    positionLines.Add(ActivityMaterialCostPositionItemModel.CreatePositionLineFromMaterialCost(CommonAppCore.DataConnection, materialCostItem));
                }

                PositionLines = positionLines;
            }
            else if (materialCostItem.SourceGroup == MaterialCostSourceGroup.Returned || materialCostItem.SourceGroup == MaterialCostSourceGroup.Scrapped)
            {
                if (MaterialCostBusinessRules.CalculateActualQuantity(ModelInstance) != 0)
                {
                    PositionLines = new List<ActivityMaterialCostPositionItemModel>()
                    {
                        ActivityMaterialCostPositionItemModel.CreatePositionLineFromMaterialCost(CommonAppCore.DataConnection, materialCostItem)
                    };
                    return;
                }

                var positionLines = ActivityMaterialCostPositionItemModel.GetPositionLines(CommonAppCore.DataConnection, materialCostItem.ParentItem, materialCostItem.ParentSerialNumber,
                    !string.IsNullOrEmpty(materialCostItem.ItemCode) ? materialCostItem.ItemCode : null);
                if (materialCostItem.Position > 0 && !positionLines.Any(x => 
                {
                    int position;
                    return (int.TryParse(x.Value, out position) && position == materialCostItem.Position);
                }))
                {
                    positionLines.Add(ActivityMaterialCostPositionItemModel.CreatePositionLineFromMaterialCost(CommonAppCore.DataConnection, materialCostItem));
                }
                PositionLines = positionLines;
                return;
            }
        }

        /// <summary>
        /// Returned or scrapped material with a serial takes its parent and position from the
        /// physical breakdown, and clears them when no breakdown is found. Used material that
        /// replaces nothing has its position reset and the position choices rebuilt.
        /// </summary>
        private void DefaultParentDetailsOnItem()
        {
            if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Returned || ModelInstance.SourceGroup == MaterialCostSourceGroup.Scrapped)
            {
                if (!string.IsNullOrEmpty(ModelInstance.SerialNumberCode))
                {
                    var physicalBreakdown = PhysicalBreakdown.GetPhysicalBreakdownViaSerial(CommonAppCore.DataConnection, ModelInstance.ItemCode, ModelInstance.SerialNumberCode);
                    if (physicalBreakdown != null)
                        SetParentDetailsFields(physicalBreakdown.ParentItem, physicalBreakdown.ParentSerialNumber, physicalBreakdown.Position);
                    else
                        SetParentDetailsFields(null, null, 0);
                    return;
                }
            }
            else if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Used && ModelInstance.ReplacementFor == 0)
            {
                ModelInstance.Position = 0;
                PopulatePositionLines(ModelInstance);
            }
        }

        /// <summary>
        /// Writes only when a value differs, so an unchanged parent does not trigger the serial and
        /// position reloads.
        /// </summary>
        private void SetParentDetailsFields(string parentItem, string parentSerialNumber, int position)
        {
            if (ModelInstance.ParentItem != parentItem || ModelInstance.ParentSerialNumber != parentSerialNumber || ModelInstance.Position != position)
            {
                ModelInstance.ParentItem = parentItem;
                ModelInstance.ParentSerialNumber = parentSerialNumber;
                ModelInstance.Position = position;

                ParentItemEntry.RefreshSerializedItems();
                PopulatePositionLines(ModelInstance);
            }
        }

        /// <summary>
        /// Builds an item WHERE fragment for the given table alias: service items of type Purchase,
        /// Manufacture or Product, plus Equipment when RentalAgreements is active. For example,
        /// alias "ITM" yields "ITM.IsServiceItem = 1 AND (ITM.ItemType = ... OR ...)".
        /// </summary>
        private string GetItemFilterSql(string alias)
        {
            if (FeatureActive.Instance.IsActive("RentalAgreements"))
            {
                return alias + ".IsServiceItem = 1"
                    + $" AND ({alias}.ItemType = '{Utils.EnumToLnString(ItemType.Purchase)}'"
                    + $" OR {alias}.ItemType = '{Utils.EnumToLnString(ItemType.Manufacture)}'"
                    + $" OR {alias}.ItemType = '{Utils.EnumToLnString(ItemType.Product)}'"
                    + $" OR {alias}.ItemType = '{Utils.EnumToLnString(ItemType.Equipment)}')";
            }

            return alias + ".IsServiceItem = 1"
                + $" AND ({alias}.ItemType = '{Utils.EnumToLnString(ItemType.Purchase)}'"
                + $" OR {alias}.ItemType = '{Utils.EnumToLnString(ItemType.Manufacture)}'"
                + $" OR {alias}.ItemType = '{Utils.EnumToLnString(ItemType.Product)}')";
        }
        #endregion

        #region methods
        /// <summary>
        /// After a parent is picked, an empty parent serial resets the position. The choices are
        /// then rebuilt, and a position that is no longer among them, compared as text, is reset to
        /// 0.
        /// </summary>
        public void OnParentItemSelected()
        {
            if (string.IsNullOrEmpty(ModelInstance.ParentSerialNumber))
                ModelInstance.Position = 0;
            PopulatePositionLines(ModelInstance);
            if (ModelInstance.Position > 0 && !PositionLines.Any(x => x.Value == ModelInstance.Position.ToString()))
                ModelInstance.Position = 0;

            RefreshDerivedProperties();
        }

        /// <summary>
        /// Ignored while an insert is queued. A line with no changes calls back at once with a new
        /// WriteResult instead of queueing a job.
        /// </summary>
        public void Insert(Action<WriteResult> callBack = null)
        {
            if (_saving)
                return;

            if (ModelInstance.IsDirty())
            {
                _saving = true;

                CommonAppCore.JobQueue.AddJob<WriteResult>("InsertActivityNewMaterialCost",
                    s => BeginInsert(s),
                    r =>
                    {
                        if (callBack != null)
                            callBack(r.Value);

                        _saving = false;
                    }, "MaterialCost");
                return;
            }

            if (callBack != null)
                callBack(new WriteResult());
        }
        /// <summary>
        /// Raises alerts, validates and then writes. A failed validation returns that result
        /// without writing. An inconsistent-database error is reported to the user as a message.
        /// </summary>
        public JobResult<WriteResult> BeginInsert(JobResult<WriteResult> jobResult)
        {
            SetWarnings(CommonAppCore.DataConnection, ModelInstance);

            var writeResult = ValidateView(ModelInstance);
            if (!writeResult.IsSuccessful)
            {
                jobResult.Value = writeResult;
                return jobResult;
            }

            // Only a new ordered serialized line with more than one unit is split, because each
            // serialized unit needs its own record.
            if(ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered &&
                ModelInstance.IsSerialized &&
                ModelInstance.ToBeDeliveredQuantityValue > 1 &&
                !IsInEditMode)
            {
                // For example, a quantity of 3 inserts three lines of quantity 1. The first keeps
                // the line number and serial; the others get a new local key and an empty serial.
                // jobResult.Value holds the result of the last insert.
                for (int i = 0; i < ModelInstance.ToBeDeliveredQuantityValue; i++)
                {
                    ActivityNewMaterialCostModel tempModelInstance = new ActivityNewMaterialCostModel();
                    tempModelInstance.Fill(ModelInstance);
                    tempModelInstance.ToBeDeliveredQuantityValue = 1;
                    if (i > 0)
                    {
                        tempModelInstance.MaterialCostLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(DataConnection);
                        tempModelInstance.SerialNumberCode = "";
                    }
                    // This is to ensure that the server receives the ToBeDeliveredQuantity field, even if the value is the same as the default of 1
                    Property toBeDeliveredQuantityProperty = tempModelInstance.PropertyBag.Properties["ToBeDeliveredQuantity"];
                    if (!toBeDeliveredQuantityProperty.IsDirty())
                        toBeDeliveredQuantityProperty.IsForcedDirty = true;
                    jobResult.Value = tempModelInstance.Insert();
                }
            }
            else
            {
                jobResult.Value = ModelInstance.Insert();
            }

            if (!jobResult.Value.IsSuccessful && jobResult.Value.WriteState == WriteState.InconsistentDBError)
                CommonAppCore.EventBus.Publish(new ShowMessage(this,
                    CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText,
                    CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
                    
            return jobResult;
        }

        /// <summary>
        /// Writes only when the line has changes; otherwise the callback gets a new WriteResult
        /// right away.
        /// </summary>
        public void Update(Action<WriteResult> callBack = null)
        {
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("UpdateActivityNewMaterialCost",
                    s => BeginUpdate(s),
                    r =>
                    {
                        if (callBack != null)
                            callBack(r.Value);
                    }, "MaterialCost");
                return;
            }

            if (callBack != null)
                callBack(new WriteResult());
        }
        /// <summary>
        /// Same warning and validation steps as BeginInsert. An ordered line loses its checked flag
        /// before writing. Success re-raises the computed properties, and a concurrency error is
        /// reported with the database-inconsistency message.
        /// </summary>
        public JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            SetWarnings(CommonAppCore.DataConnection, ModelInstance);

            var writeResult = ValidateView(ModelInstance);
            if (!writeResult.IsSuccessful)
            {
                jobResult.Value = writeResult;
                return jobResult;
            }

            if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered && ModelInstance.IsChecked)
                ModelInstance.IsChecked = false;

            var response = ModelInstance.Update();
            if (response.IsSuccessful)
                Refresh();
            else if (response.WriteState == WriteState.ConcurrencyError)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this,
                    CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText,
                    CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
            }

            jobResult.Value = response;

            return jobResult;
        }

        /// <summary>
        /// With ItemSignals active, a new line or a changed item code raises an alert for an item
        /// signal whose use in service is Free. Lines read from storage are also checked for
        /// missing inventory.
        /// </summary>
        private void SetWarnings(IDataConnection connection, IValidatableMaterialCostModel validatableModel)
        {
            if (FeatureActive.Instance.IsActive("ItemSignals"))
            {
                if (validatableModel.IsDirty(nameof(validatableModel.ItemCode)) || validatableModel.EntityState == EntityState.New)
                {
                    if (!string.IsNullOrEmpty(validatableModel.ItemSignalCode))
                    {
                        var itemSignalEntity = ItemSignal.GetItemSignalByCode(connection, validatableModel.ItemSignalCode);
                        if (itemSignalEntity != null && itemSignalEntity.UseInService == UseInService.Free)
                            CommonAppCore.EventBus.Publish(new Alert(this, itemSignalEntity.Description));
                    }
                }
            }

            if (validatableModel.EntityState == EntityState.Read)
                MaterialCostBusinessRules.AlertIfNoInventory(validatableModel);
        }

        /// <summary>
        /// After ClearErrors(""), any errors the model still reports make the result NotValid;
        /// otherwise the WriteState of a new WriteResult is kept. Subclasses can override this to
        /// add checks.
        /// </summary>
        protected virtual WriteResult ValidateView(IValidatableMaterialCostModel validatableModel)
        {
            WriteResult writeResult = new WriteResult();

            validatableModel.ClearErrors("");

            writeResult.WriteState = validatableModel.HasErrors ? WriteState.NotValid : writeResult.WriteState;

            return writeResult;
        }
        /// <summary>
        /// Supplies defaults for creating a serial. Used and ordered material gets no owner or
        /// address, and neither may be chosen. Other groups get the sold-to partner as owner and
        /// the activity address, falling back to the service order address when the activity has
        /// none.
        /// </summary>
        public void GetAddSerialFields(out DateTime? createTime, out string owner, out string locationAddress, out bool allowBusinessPartner, out bool allowAddress)
        {
            if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Used || ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered)
            {
                createTime = null;
                owner = null;
                locationAddress = null;
                allowBusinessPartner = false;
                allowAddress = false;
            }
            else
            {
                createTime = null;
                owner = ModelInstance.SoldToBusinessPartner;
                locationAddress = !string.IsNullOrEmpty(ModelInstance.ActivityLocationAddressCode) ? ModelInstance.ActivityLocationAddressCode : ModelInstance.ServiceOrderLocationAddressCode;
                allowBusinessPartner = true;
                allowAddress = true;
            }
        }
        #endregion
    }
}
