/*
 * Drives a screen that creates a new serialized-item record from an item code and a serial number.
 * New stores the owner, address, creation time and permission flags in fields, then queues
 * BeginNew on the job queue. BeginNew builds an AddSerialNumberModel, fills the pick lists and the
 * serial-number list, and sets ModelInstance. When that job completes, RefreshDerivedProperties
 * raises notifications for every computed property. Confirm hands off to Insert, which queues
 * BeginInsert to write the model as a change request, but only when the model is dirty.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class AddSerialNumberViewModel : DetailViewModel
    {
        /// <summary>
        /// These values are captured by New and read later by BeginNew, BeginInsert and the
        /// visibility getters. They raise no notifications, so the view sees changes to them only
        /// through RefreshDerivedProperties.
        /// </summary>
        private string _businessPartner;
        private string _locationAddress;
        private DateTime? _createTime;
        private bool _allowBusinessPartner;
        private bool _allowAddress;

        public void New(string item, string serialNumber
                            , string businessPartner, string locationAddress, DateTime? createTime
                            , bool allowBusinessPartner, bool allowAddress)
        {
            // New always starts outside edit mode, so a later Confirm goes on to Insert.
            IsInEditMode = false;
            _createTime = createTime;
            _businessPartner = businessPartner;
            _locationAddress = locationAddress;
            _allowBusinessPartner = allowBusinessPartner;
            _allowAddress = allowAddress;

            // The completion callback raises all derived properties because BeginNew sets state
            // that the computed getters read without notifying the view.
            CommonAppCore.JobQueue.AddJob("NewSerialNumber", s =>
                BeginNew(s, item, serialNumber), new Action<JobResult>(r => RefreshDerivedProperties()), "SerializedItem");
        }

        public JobResult BeginNew(JobResult jobResult, string itemCode, string serialNumber)
        {
            var readableItem = Item.GetItemByCode(itemCode);
            // Initialize marks the model new once its values are set.
            var model = new AddSerialNumberModel();
            // The owner and address reach the model only when their allow flag is set; otherwise
            // the model gets null for them. An item code that matches no item gives a null
            // description.
            model.Initialize(itemCode, readableItem == null ? null : readableItem.Description, _allowBusinessPartner ? _businessPartner : null
                            , _allowAddress ? _locationAddress : null);
            // The item can be picked only when none was supplied: an empty item code enables the
            // picker, and a given code locks it.
            IsItemEnabled = string.IsNullOrEmpty(itemCode);
            model.SerialNumber = serialNumber;
            PopulateLists();
            SetIsChangingAllowed(AppCore.CompanyPreferences.IsCreatingSerialsAllowed);
            ModelInstance = model;
            // This must run after ModelInstance is assigned. When the item code matches no item,
            // it sets ModelInstance.SerialNumber to "", overriding the serial number set above.
            // For a known item it loads that item's serial-number list.
            HandleSerialNumbersForChangedItem(model.ItemCode);

            // The formatted lines are computed only when an address code was kept, which requires
            // _allowAddress to be true and an address to be given.
            if (ModelInstance.LocationAddressCode != null)
                FormattedLocationAddress = MobileX.MobileService.Core.Entities.Address.GetFormattedAddressLines(ModelInstance.LocationAddressCode);

            return jobResult;
        }

        /// <summary>
        /// A model with no changes is not written: the callback is invoked at once, on the calling
        /// thread, with a default WriteResult. Otherwise the write is queued and the callback
        /// receives the job's WriteResult.
        /// </summary>
        public void Insert(Action<WriteResult> callBack = null)
        {
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("InsertSerializedItem",
                    s => BeginInsert(s),
                    r =>
                    {
                        if (callBack != null) callBack(r.Value);
                    }, "SerializedItem");
            }
            else
                if (callBack != null) callBack(new WriteResult());
        }

        private JobResult<WriteResult> BeginInsert(JobResult<WriteResult> jobResult)
        {
            // Stamps the creation time that was passed to New onto the model before it is
            // inserted.
            ModelInstance.LocalChangeTime = _createTime;
            // The record is inserted as a change request, and the resulting WriteResult travels
            // back through the job to Insert's callback.
            var insertResult = SerializedItemModel.Insert(CommonAppCore.DataConnection, ModelInstance, UpdateAction.ChangeRequest, false);
            jobResult.Value = insertResult;

            return jobResult;
        }

        public AddSerialNumberModel ModelInstance
        {
            get { return GetValue<AddSerialNumberModel>(); }
            set { SetValue(value); }
        }

        public ObservableCollection<CodeDescriptionEntity> SerializedItems
        {
            get { return GetValue<ObservableCollection<CodeDescriptionEntity>>(); }
            set { SetValue(value); }
        }

        public ObservableCollection<CodeDescriptionEntity> BusinessPartners
        {
            get { return GetValue<ObservableCollection<CodeDescriptionEntity>>(); }
            set { SetValue(value); }
        }

        public List<CodeDescriptionEntity> Addresses
        {
            get { return GetValue<List<CodeDescriptionEntity>>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Passes straight through to ModelInstance and raises its own notification. Until BeginNew
        /// has set a model, the getter returns null and the setter is ignored.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (ModelInstance == null) return null;
                return ModelInstance.SerialNumber;
            }
            set
            {
                if (ModelInstance == null) return;
                ModelInstance.SerialNumber = value;
                RaisePropertyChanged("SerialNumber");
            }
        }

        public string FormattedLocationAddress
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ItemDisplayText
        {
            get
            {
                if (ModelInstance == null) return null;
                // Built from the Item type name plus the model's item code and description. It
                // stays null until a model exists.
                return Model.ComposeReadableIdentifier(typeof(Item).Name, ModelInstance.ItemCode, ModelInstance.Description);
            }
        }

        public bool IsItemEnabled
        {
            get { return GetValue<bool>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// The serial number is editable only once the model has an item code. The empty setter
        /// accepts two-way bindings without effect.
        /// </summary>
        public bool IsSerialNumberEnabled
        {
            get
            {
                if (ModelInstance == null) return false;
                if (!string.IsNullOrEmpty(ModelInstance.ItemCode)) return true;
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
                if (ModelInstance == null) return false;
                // Follows IsSerialNumberEnabled, so scanning is possible only when typing is.
                if (IsSerialNumberEnabled) return true;
                return false;
            }
            set { }
        }

        public bool IsScanBarcodeSerialNumberVisible
        {
            get
            {
                if (ModelInstance == null) return false;
                // Requires both the BarcodeScanning feature and the profile's
                // ScanBarcodeSerialNumber setting.
                return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeSerialNumber;
            }
            set
            {
            }
        }

        public bool IsOwnerEnabled
        {
            get { return FeatureActive.Instance.IsActive("CreateSerialWithLocationAddress"); }
            set { }
        }

        public bool IsOwnerVisible
        {
            // Shown when the location-address feature is on or an owner was supplied, but never
            // when _allowBusinessPartner is false. For example, with the feature off, a partner
            // given and allowed true, it is visible; the same case with allowed false is hidden.
            get { return (FeatureActive.Instance.IsActive("CreateSerialWithLocationAddress") || !string.IsNullOrEmpty(_businessPartner)) && _allowBusinessPartner; }
            set { }
        }

        public bool IsInUseByBusinessPartnerEnabled
        {
            get { return FeatureActive.Instance.IsActive("CreateSerialWithLocationAddress"); }
            set { }
        }

        public bool IsInUseByBusinessPartnerVisible
        {
            get { return FeatureActive.Instance.IsActive("CreateSerialWithLocationAddress") && _allowBusinessPartner; }
            set { }
        }

        public bool IsLocationAddressEnabled
        {
            get { return true; }
            set { }
        }

        public bool IsLocationAddressVisible
        {
            get { return FeatureActive.Instance.IsActive("CreateSerialWithLocationAddress") && _allowAddress; }
            set { }
        }

        public bool IsFormattedLocationAddressVisible
        {
            get
            {
                // Returns true before any model exists. Afterwards it needs both an address code
                // and _allowAddress.
                if (ModelInstance == null) return true;
                return !string.IsNullOrEmpty(ModelInstance.LocationAddressCode) && _allowAddress;
            }
            set { }
        }

        public bool IsInEditMode
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public void OnItemSelected()
        {
            // Reloads the serial-number list for the newly picked item, or blanks the serial
            // number if the item is unknown. IsSerialNumberEnabled is raised because it depends on
            // ItemCode.
            HandleSerialNumbersForChangedItem(ModelInstance.ItemCode, true);
            RaisePropertyChanged("IsSerialNumberEnabled");
        }

        public void OnAddressSelected()
        {
            // Recomputes the address text from the chosen code, or clears it when no code is
            // chosen. It then raises the visibility property that depends on that code.
            if (ModelInstance.LocationAddressCode != null)
            {
                FormattedLocationAddress = MobileX.MobileService.Core.Entities.Address.GetFormattedAddressLines(ModelInstance.LocationAddressCode);
            }
            else
            {
                FormattedLocationAddress = null;
            }
            RaisePropertyChanged("IsFormattedLocationAddressVisible");
        }

        public void Confirm(Action<WriteResult> callBack = null)
        {
            // Writes only outside edit mode. In edit mode nothing happens and callBack is never
            // invoked.
            if (!IsInEditMode)
            {
                Insert(callBack);
            }
        }

        private void PopulateLists()
        {
            // Only business partners whose Filter1 equals the Active status, converted with
            // Utils.EnumToLnString, are offered.
            BusinessPartners = new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<SoldToBusinessPartner>()
                .Where(x => x.Filter1 == Utils.EnumToLnString(SoldToBusinessPartnerStatus.Active)));
            Addresses = AppCore.AddressCache;
        }

        private void HandleSerialNumbersForChangedItem(string itemCode, bool clearSerialNumber = false)
        {
            var itemEntity = Item.GetItemByCode(itemCode);
            if (itemEntity != null)
            {
                PopulateSerialNumbers(itemEntity.Code, itemEntity.IsSerialized);
            }
            else
            {
                if (ModelInstance != null)
                {
                    ModelInstance.SerialNumber = "";
                }
            }
        }

        private void PopulateSerialNumbers(string itemCode, bool isSerializedItem)
        {
            // Non-serialized items get an empty list. Serialized items list only the entries whose
            // Filter1 equals "1".
            if (isSerializedItem)
                SerializedItems = new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(itemCode)
                    .Where(x => x.Filter1 == "1"));
            else
                SerializedItems = new ObservableCollection<CodeDescriptionEntity>();
        }

        /// <summary>
        /// Raises every property whose getter reads ModelInstance or the stored fields, since
        /// BeginNew changes them without raising notifications.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("SerialNumber");
            RaisePropertyChanged("ItemDisplayText");
            RaisePropertyChanged("FormattedLocationAddress");
            RaisePropertyChanged("IsScanBarcodeSerialNumberVisible");
            RaisePropertyChanged("IsOwnerVisible");
            RaisePropertyChanged("IsInUseByBusinessPartnerVisible");
            RaisePropertyChanged("IsLocationAddressVisible");
            RaisePropertyChanged("IsFormattedLocationAddressVisible");
            RaisePropertyChanged("IsItemEnabled");
            RaisePropertyChanged("IsSerialNumberEnabled");
            RaisePropertyChanged("IsScanBarcodeSerialNumberEnabled");
            RaisePropertyChanged("IsOwnerEnabled");
            RaisePropertyChanged("IsInUseByBusinessPartnerEnabled");
            RaisePropertyChanged("IsLocationAddressEnabled");
            RaisePropertyChanged("IsInEditMode");
        }
    }
}
