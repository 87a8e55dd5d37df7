/*
 * Loads one serialized item by item code and serial number and exposes its fields as display-only,
 * bindable text and visibility flags for a detail screen. Initialize stores the item code, serial
 * number and optional service order, and Show must run after it. Show queues a job whose work
 * delegate calls BeginShow with the stored item code and serial number, and whose second delegate
 * calls RefreshDerivedProperties. BeginShow reads the model, asks each child contact view model to
 * load its own contact when the model holds a code for it, and then assigns ModelInstance. Every
 * derived getter reads ModelInstance and returns null or false while it is unset, so the screen
 * stays blank until the job has run.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    using Dorveren.MobileX.Common;
    using Dorveren.MobileX.Common.Lib;
    using Dorveren.MobileX.MobileService.Core.BusinessRules;
    using Dorveren.MobileX.MobileService.Core.Entities;
    using Dorveren.MobileX.MobileService.Core.Models;


    /// <summary>
    /// Ax View Model that controls the UI for 'SerializedItemDetailDisplay'.
    /// </summary>
    public class SerializedItemDetailDisplayViewModel : DetailViewModel
    {
        /// <summary>
        /// Item code stored by Initialize and passed to BeginShow when Show's job runs.
        /// </summary>
        private string _item;

        /// <summary>
        /// Serial number stored by Initialize; together with _item it identifies the record that
        /// BeginShow reads.
        /// </summary>
        private string _serialNumber;

        /// <summary>
        /// Optional service order from Initialize; BeginShow never reads it, and it is returned
        /// only by GetServiceOrder.
        /// </summary>
        public string _serviceOrder;

        /// <summary>
        /// Initializes all required class sub-objects for the 'SerializedItemDetailDisplayViewModel.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="serviceOrder">The service order.</param>
        public void Initialize(string item, string serialNumber, string serviceOrder = null)
        {
            // Only stores the values, with no reading or validation, so calling Initialize again
            // before Show changes which record the next Show loads.
            _item = item;
            _serialNumber = serialNumber;
            _serviceOrder = serviceOrder;
        }

        /// <summary>
        /// Runs all steps required for the 'SerializedItemDetailDisplay' screen Show. Queues job to fetch and show 'SerializedItem'.
        /// </summary>
        public void Show()
        {
            // The job reads _item and _serialNumber when it runs, not when it is queued, so they
            // must be set by Initialize first. The second delegate raises change notifications for
            // all derived properties so bindings re-read them after BeginShow has assigned
            // ModelInstance.
            CommonAppCore.JobQueue.AddJob("ShowSerialNumber", ((jobResult) =>
            {
                return BeginShow(jobResult, _item, _serialNumber);
            }), ((jobResult) =>
           {
               RefreshDerivedProperties();
           }), "SerializedItem");
        }

        /// <summary>
        /// Public so it can also be called directly with explicit codes instead of the stored
        /// fields. It passes the same jobResult to each contact lookup it starts, ignores their
        /// return values, and returns that same jobResult to the caller.
        /// </summary>
        public JobResult BeginShow(JobResult jobResult, string itemCode, string serialNumber)
        {
            SerializedItemDetailDisplayModel serializedItemDetailDisplayModel = SerializedItemDetailDisplayModel.Read(CommonAppCore.DataConnection, itemCode, serialNumber);

            // Each of the four contact codes is checked on its own, so a record with only an
            // operator contact loads one child view model and leaves the other three untouched.
            // Null and empty codes are both skipped.
            if (!string.IsNullOrEmpty(serializedItemDetailDisplayModel.SoldToContactCode))
            {
                // Calls the instance held in SoldToContactViewModel; if that property were set to
                // null, this line would throw whenever the code is non-empty.
                SoldToContactViewModel.BeginShow(jobResult, serializedItemDetailDisplayModel.SoldToContactCode);
            }

            if (!string.IsNullOrEmpty(serializedItemDetailDisplayModel.TechnicalContactCode))
            {
                TechnicalContactViewModel.BeginShow(jobResult, serializedItemDetailDisplayModel.TechnicalContactCode);
            }

            if (!string.IsNullOrEmpty(serializedItemDetailDisplayModel.InUseByContactCode))
            {
                InUseByContactViewModel.BeginShow(jobResult, serializedItemDetailDisplayModel.InUseByContactCode);
            }

            if (!string.IsNullOrEmpty(serializedItemDetailDisplayModel.OperatorContactCode))
            {
                OperatorContactViewModel.BeginShow(jobResult, serializedItemDetailDisplayModel.OperatorContactCode);
            }

            // Passes false to SetIsChangingAllowed before the model is assigned.
            SetIsChangingAllowed(false);
            // Assigned last, so the derived getters, which all return null or false while
            // ModelInstance is null, switch to real values only after the contact lookups above
            // have run.
            ModelInstance = serializedItemDetailDisplayModel;
            return jobResult;
        }

        /// <summary>
        /// Get/set property for a 'SerializedItemDetailDisplayModel'.
        /// </summary>
        public SerializedItemDetailDisplayModel ModelInstance
        {
            // Backed by the base class GetValue/SetValue store rather than a field. The derived
            // properties below are not notified from this setter; RefreshDerivedProperties raises
            // them instead.
            get { return GetValue<SerializedItemDetailDisplayModel>(); }
            set { SetValue(value); }
        }

        #region DerivedProperties

        #region Read Only

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.Item'.
        /// </summary>
        public string ItemText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Builds the display identifier from the Item type name, the item code and its
                // description.
                return Model.ComposeReadableIdentifier(typeof(Item).Name, ModelInstance.ItemCode, ModelInstance.ItemDescription);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.Status'.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Turns the status enum into a string key with EnumToLnString, then looks that key
                // up in the "SerializedItemStatus" label group of the shared label dictionary and
                // returns its label text.
                return CommonAppCore.LabelDictionary[Utils.EnumToLnString<SerializedItemStatus>(ModelInstance.Status), "SerializedItemStatus"].LabelText;
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.TopItem'.
        /// </summary>
        public string TopItemText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // An item that is its own top item shows no top item text; for example, ItemCode
                // "A" and TopItem "A" give null, while TopItem "B" gives B's identifier. An empty
                // TopItem is not filtered here, but IsTopItemVisible hides the field in that case.
                if (ModelInstance.ItemCode == ModelInstance.TopItem)
                {
                    return null;
                }

                return Model.ComposeReadableIdentifier(typeof(Item).Name, ModelInstance.TopItem, ModelInstance.TopItemDescription);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.ImageStandard'.
        /// </summary>
        public string ImageStandardUUId
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Falls back to the item's standard image when the serialized item has no image of
                // its own; a null or empty own value both trigger the fallback.
                if (string.IsNullOrEmpty(ModelInstance.ImageStandardUUId))
                {
                    return ModelInstance.ItemImageStandardUUId;
                }

                return ModelInstance.ImageStandardUUId;
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.SoldToContact'.
        /// </summary>
        public string SoldToContact
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Contacts are composed from the code alone, passing no description.
                return Model.ComposeReadableIdentifier(typeof(Contact).Name, ModelInstance.SoldToContactCode, null);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.TechnicalContact'.
        /// </summary>
        public string TechnicalContact
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                return Model.ComposeReadableIdentifier(typeof(Contact).Name, ModelInstance.TechnicalContactCode, null);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.OperatorContact'.
        /// </summary>
        public string OperatorContact
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                return Model.ComposeReadableIdentifier(typeof(Contact).Name, ModelInstance.OperatorContactCode, null);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.AddressName'.
        /// </summary>
        public string ConditionalAddressName
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Hides the address name when it is blank or whitespace, or when it repeats a name
                // already shown as owner or in-use-by partner. For example, AddressName "North
                // Site" with OwnerName "North Site" gives null. The string == comparison is
                // ordinal and case-sensitive, so "north site" would still be shown.
                if (string.IsNullOrWhiteSpace(ModelInstance.AddressName)
                    || ModelInstance.AddressName == ModelInstance.OwnerName
                    || ModelInstance.AddressName == ModelInstance.InUseByBusinessPartnerName)
                {
                    return null;
                }

                return ModelInstance.AddressName;
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.FormattedAddressLine01-10'.
        /// </summary>
        public string CompleteFormattedAddressLine
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Hands the address name and all ten formatted address lines to
                // AddressBusinessRules, which combines them into the single text returned here.
                return AddressBusinessRules.CompleteFormattedAddressLine(ModelInstance.AddressName, ModelInstance.FormattedAddressLine01,
                        ModelInstance.FormattedAddressLine02, ModelInstance.FormattedAddressLine03, ModelInstance.FormattedAddressLine04, ModelInstance.FormattedAddressLine05,
                            ModelInstance.FormattedAddressLine06, ModelInstance.FormattedAddressLine07, ModelInstance.FormattedAddressLine08, ModelInstance.FormattedAddressLine09, ModelInstance.FormattedAddressLine10);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.Owner'.
        /// </summary>
        public string Owner
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Owner and in-use-by partner use the BusinessPartner type name together with
                // their code and name.
                return Model.ComposeReadableIdentifier(typeof(BusinessPartner).Name, ModelInstance.OwnerCode, ModelInstance.OwnerName);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.InUseByBusinessPartner'.
        /// </summary>
        public string InUseByBusinessPartner
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // InUseByBusinessPartner on the model holds the partner code, paired here with
                // InUseByBusinessPartnerName.
                return Model.ComposeReadableIdentifier(typeof(BusinessPartner).Name, ModelInstance.InUseByBusinessPartner, ModelInstance.InUseByBusinessPartnerName);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.InstallationGroup'.
        /// </summary>
        public string InstallationGroup
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                // Entities.InstallationGroup is qualified because this property's own name is
                // InstallationGroup.
                return Model.ComposeReadableIdentifier(typeof(Entities.InstallationGroup).Name, ModelInstance.InstallationGroupCode, ModelInstance.InstallationGroupDescription);
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.ActualLocationType'.
        /// </summary>
        public string ActualLocationTypeText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                string typeText = string.Empty;
                // Only the Warehouse location type gets the "Warehouse" label; every other
                // SerializedItemLocationType value falls to the "Department" label from this view
                // model's Labels.
                if (ModelInstance.ActualLocationType == SerializedItemLocationType.Warehouse)
                {
                    typeText = Labels["Warehouse"].LabelText;
                }
                else
                {
                    typeText = Labels["Department"].LabelText;
                }
                return typeText;
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.ActualLocation'.
        /// </summary>
        public string ActualLocationText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                string locationText = string.Empty;

                // Both branches compose with the Warehouse type name and the same
                // ActualLocationCode; only the description changes, the warehouse description for
                // warehouse locations and the department description otherwise.
                if (ModelInstance.ActualLocationType == SerializedItemLocationType.Warehouse)
                {
                    locationText = Model.ComposeReadableIdentifier(typeof(Warehouse).Name, ModelInstance.ActualLocationCode, ModelInstance.WarehouseDescription);
                }
                else
                {
                    locationText = Model.ComposeReadableIdentifier(typeof(Warehouse).Name, ModelInstance.ActualLocationCode, ModelInstance.DepartmentDescription);
                }

                return locationText;
            }

            set { /* Read-only */ }
        }

        /// <summary>
        /// Get/set property for display-only field for 'SerializedItemDetailDisplay.InstallationTime'.
        /// </summary>
        public string InstallationTimeText
        {
            get
            {
                // The null-conditional yields null when ModelInstance is missing, and ?? false
                // turns that into false, so both a missing model and a missing installation time
                // return null.
                if (ModelInstance?.InstallationTime.HasValue ?? false)
                {
                    // Converts the stored time with GetDisplayDateTime before formatting it as a
                    // short date-time.
                    return DateTimeUtils.FormatDateTime(DateTimeUtils.GetDisplayDateTime(ModelInstance.InstallationTime.Value), DateTimeUtils.DateTimeFormat.ShortDateTime);
                }

                return null;
            }

            set { /* Read-only */ }
        }

        #endregion

        #region Visibility

        /// <summary>
        /// Get property for whether the 'SerializedItemDetailDisplay.Item' hyperlink is active.
        /// </summary>
        public bool IsItemHyperlinkActive
        {
            // Reads the "EasyNavigationToItemSerialInformation" feature on every get. It does not
            // depend on the model, and RefreshDerivedProperties raises no notification for it.
            get { return FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation"); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.Item' visibility.
        /// </summary>
        public bool IsItemCodeVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.ItemCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.Description' visibility.
        /// </summary>
        public bool IsDescriptionVisible
        {
            // Shown only when the serialized item's description differs from the item description.
            // Both null counts as equal and hides it, while one null and the other set shows it.
            get { return ModelInstance != null && ModelInstance.Description != ModelInstance.ItemDescription; }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.AlternateSerialNumber' visibility.
        /// </summary>
        public bool IsAlternateSerialNumberVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.AlternateSerialNumber); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.TopItem' visibility.
        /// </summary>
        public bool IsTopItemVisible
        {
            // Requires a non-empty top item that differs from the item code, matching the null
            // case in TopItemText.
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.TopItem) && ModelInstance.ItemCode != ModelInstance.TopItem; }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.TopSerialNumber' visibility.
        /// </summary>
        public bool IsTopSerialNumberVisible
        {
            // Same rule as the top item: hidden when empty or when the serial number is its own
            // top serial number.
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.TopSerialNumber) && ModelInstance.SerialNumber != ModelInstance.TopSerialNumber; }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.Lot' visibility.
        /// </summary>
        public bool IsLotVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.LotCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.SoldToContact' visibility.
        /// </summary>
        public bool IsSoldToContactVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.SoldToContactCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.TechnicalContact' visibility.
        /// </summary>
        public bool IsTechnicalContactVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.TechnicalContactCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.OperatorContact' visibility.
        /// </summary>
        public bool IsOperatorContactVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.OperatorContactCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.LocationAddress' visibility.
        /// </summary>
        public bool IsLocationAddressVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.LocationAddressCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.LocationInformation' visibility.
        /// </summary>
        public bool IsLocationInformationVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.LocationInformation); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.Owner' visibility.
        /// </summary>
        public bool IsOwnerVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.OwnerCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.InUseByBusinessPartner' visibility.
        /// </summary>
        public bool IsInUseByBusinessPartnerVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.InUseByBusinessPartner); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.InstallationGroup' visibility.
        /// </summary>
        public bool IsInstallationGroupVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.InstallationGroupCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.ActualLocationType' visibility.
        /// </summary>
        public bool IsActualLocationTypeVisible
        {
            // Uses ActualLocationCode rather than the location type, so the type label and the
            // location text appear or disappear together.
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.ActualLocationCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.ActualLocation' visibility.
        /// </summary>
        public bool IsActualLocationVisible
        {
            get { return ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.ActualLocationCode); }
        }

        /// <summary>
        /// Get/set property for 'SerializedItemDetailDisplay.InstallationTime' visibility.
        /// </summary>
        public bool IsInstallationTimeVisible
        {
            // Tied to InstallationTime having a value, which is the same condition under which
            // InstallationTimeText returns a non-null string.
            get { return ModelInstance != null && ModelInstance.InstallationTime.HasValue; }
        }

        #endregion

        #region Refresh Supporting Code

        /// <summary>
        /// Raises a change notification for each derived text and visibility property so bound
        /// controls re-read them after ModelInstance changes. The names are plain strings, so
        /// renaming or adding a derived property means updating this list, or its binding will not
        /// refresh after Show.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("IsItemCodeVisible");
            RaisePropertyChanged("IsDescriptionVisible");
            RaisePropertyChanged("IsAlternateSerialNumberVisible");
            RaisePropertyChanged("IsTopItemVisible");
            RaisePropertyChanged("IsTopSerialNumberVisible");
            RaisePropertyChanged("IsLotVisible");
            RaisePropertyChanged("IsSoldToContactVisible");
            RaisePropertyChanged("IsTechnicalContactVisible");
            RaisePropertyChanged("IsOperatorContactVisible");
            RaisePropertyChanged("IsLocationAddressVisible");
            RaisePropertyChanged("IsLocationInformationVisible");
            RaisePropertyChanged("IsOwnerVisible");
            RaisePropertyChanged("IsInUseByBusinessPartnerVisible");
            RaisePropertyChanged("IsInstallationGroupVisible");
            RaisePropertyChanged("IsActualLocationTypeVisible");
            RaisePropertyChanged("IsActualLocationVisible");
            RaisePropertyChanged("IsInstallationTimeVisible");
            RaisePropertyChanged("ItemText");
            RaisePropertyChanged("StatusText");
            RaisePropertyChanged("TopItemText");
            RaisePropertyChanged("ImageStandardUUId");
            RaisePropertyChanged("ConditionalAddressName");
            RaisePropertyChanged("CompleteFormattedAddressLine");
            RaisePropertyChanged("Owner");
            RaisePropertyChanged("InUseByBusinessPartner");
            RaisePropertyChanged("InstallationGroup");
            RaisePropertyChanged("ActualLocationTypeText");
            RaisePropertyChanged("ActualLocationText");
            RaisePropertyChanged("InstallationTimeText");
            RaisePropertyChanged("SoldToContact");
            RaisePropertyChanged("TechnicalContact");
            RaisePropertyChanged("OperatorContact");
        }

        #endregion

        #endregion

        public string GetServiceOrder()
        {
            // Returns the service order given to Initialize, or null when Initialize was called
            // without one or not at all.
            return _serviceOrder;
        }

        #region Child View Models

        /// <summary>
        /// Created when the view model is constructed, so BeginShow can call the child view models
        /// without creating them first. Each handles one contact role and receives only that role's
        /// contact code.
        /// </summary>
        public ContactDisplayViewModel SoldToContactViewModel { get; set; } = new ContactDisplayViewModel();

        public ContactDisplayViewModel TechnicalContactViewModel { get; set; } = new ContactDisplayViewModel();

        /// <summary>
        /// Loaded by BeginShow when the model has an in-use-by contact code.
        /// </summary>
        public ContactDisplayViewModel InUseByContactViewModel { get; set; } = new ContactDisplayViewModel();

        public ContactDisplayViewModel OperatorContactViewModel { get; set; } = new ContactDisplayViewModel();

        #endregion
    }
}
