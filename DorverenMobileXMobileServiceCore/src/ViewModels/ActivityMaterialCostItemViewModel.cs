/*
 * Presents one material cost line of a service order activity, wrapping an
 * ActivityMaterialCostItemModel held in ModelInstance and working out its labels, visibility and
 * enabled flags from that model, two private change flags and company and profile settings each
 * time a property is read. Edits go through QuantityChanged or UpdateQuantity, ConfirmPick and
 * ConfirmOrder, which queue jobs tagged "MaterialCost" on the common job queue. Each job body
 * saves through MaterialCostModel.Update and publishes an error message on a high logical
 * conflict, and the completion callback hands the WriteResult back to the caller. Static factories
 * load models, fill in the engineer's service car warehouse through FillWareHouseModelItem and
 * wrap them. After a write, RefreshDerivedBindings raises change notifications so bound views read
 * the derived properties again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Enumerating an item yields its ActivityMaterialCostItems children, so an item can also act
    /// as a group of rows.
    /// </summary>
    public class ActivityMaterialCostItemViewModel : ListItemViewModel, IEnumerable
    {
        /// <summary>
        /// Read by IsEstimatedValue and passed to
        /// MaterialCostBusinessRules.IsUnconfirmedUsedMaterial; while it is false, an untouched
        /// line can show its estimate as the used quantity.
        /// </summary>
        private bool _usedQuantityChangedAlready;
        /// <summary>
        /// Set once the to-be-delivered quantity setter receives a new non-null value, and never
        /// reset in this class; from then on, IsChecked skips its handled-by rule and IsLocked
        /// returns false for lines not created locally.
        /// </summary>
        private bool _toBeDeliveredQuantityChangedAlready;

        /// <summary>
        /// Builds the label lookups that SourceText, SourceGroupText and TotalQuantityLabelText
        /// index by the model's enum values; the third lookup takes the "total" variant of each
        /// source group label.
        /// </summary>
        public ActivityMaterialCostItemViewModel()
        {
            Sources = Utils.GetEnumDictionary<MaterialCostSource, MaterialCostSourceGroup>(CommonAppCore.LabelDictionary);
            SourceGroups = Utils.GetEnumDictionary<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary);
            SourceGroupsTotalLabelText = Utils.GetEnumDictionary<MaterialCostSourceGroup>(CommonAppCore.LabelDictionary, "total");
        }

        /// <summary>
        /// Runs the parameterless constructor first so the label lookups exist, then raises the
        /// derived notifications so any bindings pick up the new model.
        /// </summary>
        public ActivityMaterialCostItemViewModel(ActivityMaterialCostItemModel materialCostsItemModel = null)
            : this()
        {
            ModelInstance = materialCostsItemModel;
            RefreshDerivedBindings();
        }

        public void Refresh()
        {
            // The refresh runs later on the job queue under the "MaterialCost" tag rather than on
            // the caller's thread.
            CommonAppCore.JobQueue.AddJob("RefreshActivityMaterialCostItem", s => BeginRefresh(s),
                new[] { "MaterialCost" });
        }

        /// <summary>
        /// Reloads the same line by its service order code, activity line number and material cost
        /// line number, and returns the job result unchanged.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            if (ModelInstance == null)
                return jobResult;

            var updatedModelInstance = GetMaterialCostItemModel(ModelInstance.ServiceOrderCode, ModelInstance.ActivityLineNumber, ModelInstance.MaterialCostLineNumber);
            // When the line is no longer found, the old model stays in place and nothing is
            // notified.
            if (updatedModelInstance != null)
            {
                ModelInstance = updatedModelInstance;
                // An empty property name tells INotifyPropertyChanged listeners that every
                // property may have changed, which also covers properties that
                // RefreshDerivedBindings does not list.
                RaisePropertyChanged(string.Empty);
            }

            return jobResult;
        }


        public IEnumerator GetEnumerator()
        {
            if (ActivityMaterialCostItems != null)
                return ActivityMaterialCostItems.GetEnumerator();
            // An item without a child list enumerates as empty instead of failing, so a foreach
            // over it just does nothing.
            return new object[0].GetEnumerator();
        }

        public ActivityMaterialCostItemModel TopItem { get; set; }
        public List<ActivityMaterialCostItemViewModel> ActivityMaterialCostItems { get; set; }

        /// <summary>
        /// Stored through the base class's named value store; almost every getter below reads this
        /// model.
        /// </summary>
        public ActivityMaterialCostItemModel ModelInstance
        {
            get { return GetValue<ActivityMaterialCostItemModel>("ModelInstance"); }
            set { SetValue("ModelInstance", value); }
        }

        public EnumDictionary<MaterialCostSource> Sources
        {
            get { return GetValue<EnumDictionary<MaterialCostSource>>("Sources"); }
            private set { SetValue("Sources", value); }
        }

        public EnumDictionary<MaterialCostSourceGroup> SourceGroups
        {
            get { return GetValue<EnumDictionary<MaterialCostSourceGroup>>("SourceGroups"); }
            private set { SetValue("SourceGroups", value); }
        }

        public EnumDictionary<MaterialCostSourceGroup> SourceGroupsTotalLabelText
        {
            get { return GetValue<EnumDictionary<MaterialCostSourceGroup>>("SourceGroupsTotalLabelText"); }
            private set { SetValue("SourceGroupsTotalLabelText", value); }
        }


        /// <summary>
        /// The empty setters here and on the other derived properties let a two-way binding assign
        /// a value without effect; the getter always recomputes from the model.
        /// </summary>
        public string SourceText
        {
            get { return Sources[ModelInstance.Source].Label.LabelText; }
            set { }
        }

        public string SourceGroupText
        {
            get { return SourceGroups[ModelInstance.SourceGroup].Label.LabelText; }
            set { }
        }


        /// <summary>
        /// Computed by the business rules from the model on each read, not stored; zero means
        /// nothing has been used yet, which several checks below depend on.
        /// </summary>
        public double  TotalUsedValue
        {
            get { return MaterialCostBusinessRules.CalculateTotalUsedQuantity(ModelInstance); }
            set { }
        }

        /// <summary>
        /// Ordered lines show the to-be-delivered quantity with its unit, or "0" while the order is
        /// not checked; all other groups show the total used quantity with the to-change unit. A
        /// null rounding factor formats as 0.01, so a used line with total 2.5 and no factor is
        /// formatted from (2.5, 0.01) followed by a space and the unit code.
        /// </summary>
        public string TotalQuantityValueDisplayText
        {
            get
            {
                var result = "";

                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered)
                {
                    result = (IsChecked ? Utils.GetFormattedValueString(ToBeDeliveredQuantityValue, ModelInstance.RoundingFactor ?? 0.01) : "0") +
                        " " + ModelInstance.ToBeDeliveredQuantityUnitCode;
                }
                else
                    result = Utils.GetFormattedValueString(TotalUsedValue, ModelInstance.RoundingFactor ?? 0.01) + " " + ModelInstance.ToChangeQuantityUnitCode;

                return result;
            }
            set { }
        }

        /// <summary>
        /// True only for an untouched line, meaning nothing used in total and no non-zero used
        /// quantity entered. In that case UsedQuantityValue shows the estimate and ConfirmPick
        /// copies it into the used quantity.
        /// </summary>
        public bool IsEstimatedValue
        {
            get
            {
                return TotalUsedValue == 0d
                       && ModelInstance.UsedQuantityValue.GetValueOrDefault() == default(double)
                       && !_usedQuantityChangedAlready;
            }
            set { }
        }

        public double RoundingFactor
        {
            // Returns 0 when the model or its factor is null, unlike the formatting properties,
            // which fall back to 0.01.
            get { return ModelInstance?.RoundingFactor ?? 0; }
        }

        /// <summary>
        /// A line is checked in two ways. The first covers a line that was not created locally, has
        /// no local change time and no to-be-delivered edit in this view model, and is handled by
        /// the signed-in service engineer. The second covers the model's own IsChecked flag, or a
        /// line whose current local change is the one already queued for upsync.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                if (!Model.IsLocallyCreated(ModelInstance.MaterialCostLineNumber) &&
                    ModelInstance.LocalChangeTime == null && !_toBeDeliveredQuantityChangedAlready &&
                    ModelInstance.HandledByCode == AppCore.CompanyPreferences.ServiceEngineerId)
                    return true;
                if (ModelInstance.IsChecked ||
                    (ModelInstance.UpSyncQueueId.HasValue &&
                     ModelInstance.LocalChangeTime == ModelInstance.UpSyncQueueLocalChangeTime))
                    return true;
                return false;
            }
            set
            {
                // The setter writes only the model flag and raises only IsChecked; IsEnabled and
                // IsOrderUndoButtonEnabled are refreshed when RefreshDerivedBindings runs after
                // the save.
                ModelInstance.IsChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        public bool IsEnabled
        {
            get
            {
                var enabled = true;
                // Any one of these disables the line: a queued or handled lock, a checked order,
                // or the base class refusing changes.
                if (IsLocked || IsChecked || !IsChangingAllowed)
                    enabled = false;
                return enabled;
            }
        }


        /// <summary>
        /// Locked when the current local change is exactly the one waiting in the upsync queue.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                if (ModelInstance.UpSyncQueueId.HasValue &&
                    ModelInstance.LocalChangeTime == ModelInstance.UpSyncQueueLocalChangeTime)
                    return true;
                // The else pairs with the inner if, so both branches apply only to lines that were
                // not created locally. A pending local change or to-be-delivered edit that is not
                // the queued one unlocks the line. Without one, a to-be-delivered quantity with a
                // handler code locks it. Locally created lines that are not queued never lock.
                if (!Model.IsLocallyCreated(ModelInstance.MaterialCostLineNumber))
                    if ((ModelInstance.LocalChangeTime != null || _toBeDeliveredQuantityChangedAlready) &&
                        (!ModelInstance.UpSyncQueueId.HasValue ||
                         ModelInstance.LocalChangeTime != ModelInstance.UpSyncQueueLocalChangeTime))
                        return false;
                    else if ((ModelInstance.ToBeDeliveredQuantityValue != 0 &&
                              !string.IsNullOrWhiteSpace(ModelInstance.HandledByCode)))
                        return true;
                return false;
            }
            set { }
        }

        /// <summary>
        /// The checks run in order, and the first one that fails disables quantity entry: changes
        /// not allowed, something already used with no authorized warehouse, scrap with a positive
        /// actual quantity, or a source that the active MaterialSourceAuthorization feature does
        /// not allow.
        /// </summary>
        public bool IsQuantityEnabled
        {
            get
            {
                var conditions = true;
                if (!IsChangingAllowed)
                    conditions = false;
                else if (!ModelInstance.HasAuthorizedWarehouse && MaterialCostBusinessRules.CalculateTotalUsedQuantity(ModelInstance) != 0)
                    conditions = false;
                else if (ModelInstance.Source == MaterialCostSource.ToScrap && ModelInstance.ActualQuantity != null && ModelInstance.ActualQuantity.Value > 0)
                    conditions = false;
                else if(FeatureActive.Instance.IsActive("MaterialSourceAuthorization") && !MaterialCostBusinessRules.IsMaterialSourceAllowed(ModelInstance.Source))
                    conditions = false;

                return conditions;
            }
            set { }
        }

        /// <summary>
        /// Uses the "total" variant of the source group labels built in the constructor.
        /// </summary>
        public string TotalQuantityLabelText
        {
            get { return SourceGroupsTotalLabelText[ModelInstance.SourceGroup].Label.LabelText; }
            set { }
        }

        /// <summary>
        /// These four flags each ask the business rules whether their source group is allowed,
        /// independent of this line's own group.
        /// </summary>
        public bool IsMaterialSourceGroupUsedVisible
        {
            get { return MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(MaterialCostSourceGroup.Used); }
        }

        public bool IsMaterialSourceGroupReturnedVisible
        {
            get { return MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(MaterialCostSourceGroup.Returned); }
        }

        public bool IsMaterialSourceGroupScrappedVisible
        {
            get { return MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(MaterialCostSourceGroup.Scrapped); }
        }

        public bool IsMaterialSourceGroupOrderedVisible
        {
            get { return MaterialCostBusinessRules.IsMaterialSourceGroupAllowed(MaterialCostSourceGroup.Ordered); }
        }

        /// <summary>
        /// An unconfirmed used line shows "Confirm", because ConfirmPick will clear it. Otherwise
        /// the label names the action for the line's source group, and groups not listed, such as
        /// Rented, get an empty string.
        /// </summary>
        public string ConfirmButtonText
        {
            get
            {
                var result = "";
                if (MaterialCostBusinessRules.IsUnconfirmedUsedMaterial(ModelInstance, _usedQuantityChangedAlready))
                    result = CommonAppCore.LabelDictionary["Confirm"].LabelText;
                else
                {
                    switch (ModelInstance.SourceGroup)
                    {
                        case MaterialCostSourceGroup.Used:
                            result = CommonAppCore.LabelDictionary["UseMaterial"].LabelText;
                            break;
                        case MaterialCostSourceGroup.Returned:
                            result = CommonAppCore.LabelDictionary["ReturnMaterial"].LabelText;
                            break;
                        case MaterialCostSourceGroup.Scrapped:
                            result = CommonAppCore.LabelDictionary["ScrapMaterial"].LabelText;
                            break;
                        case MaterialCostSourceGroup.Ordered:
                            result = CommonAppCore.LabelDictionary["OrderMaterial"].LabelText;
                            break;
                    }
                }

                return result;
            }
            set { }
        }

        /// <summary>
        /// For an unconfirmed used line the button is enabled so it can be cleared. A serialized
        /// item is enabled only while nothing is used, since ConfirmPick then books exactly 1 or
        /// -1. Any other line needs a non-zero used quantity, or a non-zero estimate shown in its
        /// place.
        /// </summary>
        public bool IsConfirmButtonEnabled
        {
            get
            {
                if (!IsQuantityEnabled)
                    return false;
                var isEnabled = false;
                if (MaterialCostBusinessRules.IsUnconfirmedUsedMaterial(ModelInstance, _usedQuantityChangedAlready))
                    isEnabled = true;
                else if (ModelInstance.IsSerialized)
                    isEnabled = MaterialCostBusinessRules.CalculateTotalUsedQuantity(ModelInstance) == 0;
                else if ((ModelInstance.UsedQuantityValue != null && ModelInstance.UsedQuantityValue != 0) || (IsEstimatedValue && ModelInstance.EstimatedQuantityValue != null && ModelInstance.EstimatedQuantityValue != 0))
                    isEnabled = true;
                else isEnabled = false;

                return isEnabled;
            }
        }

        /// <summary>
        /// Only a serialized item with something already used can be undone here; unconfirmed lines
        /// and non-serialized items stay false.
        /// </summary>
        public bool IsUndoButtonEnabled
        {
            get
            {
                if (!IsQuantityEnabled)
                    return false;
                var isEnabled = false;
                if (MaterialCostBusinessRules.IsUnconfirmedUsedMaterial(ModelInstance, _usedQuantityChangedAlready))
                    isEnabled = false;
                else if (ModelInstance.IsSerialized)
                    isEnabled = MaterialCostBusinessRules.CalculateTotalUsedQuantity(ModelInstance) != 0;

                return isEnabled;
            }
            set { }
        }

        /// <summary>
        /// An order can be undone while it is checked but not yet locked by the upsync queue or a
        /// handled delivery.
        /// </summary>
        public bool IsOrderUndoButtonEnabled
        {
            get
            {
                var isEnabled = false;
                if (IsChecked && !IsLocked)
                    isEnabled = true;
                return isEnabled;
            }
            set { }
        }

        public bool IsOrderVisible
        {
            get { return ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered; }
            set { }
        }

        /// <summary>
        /// Confirm and undo are hidden for ordered lines, which use the order controls, and for
        /// rented lines.
        /// </summary>
        public bool IsConfirmAndUndoVisible
        {
            get
            {
                return !IsOrderVisible && ModelInstance.SourceGroup != MaterialCostSourceGroup.Rented; 
            }
            set { }
        }

        /// <summary>
        /// Returns null when external ownership is not in use, an empty string when the line has no
        /// ownership value, and otherwise the localized label from the "ItemOwnership" category.
        /// </summary>
        public string MaterialOwnershipValue
        {
            get
            {
                if ((AppCore.CompanyPreferences.IsExternalOwnershipImplemented))
                {
                    if (!string.IsNullOrWhiteSpace(ModelInstance.OwnershipString))
                        return Labels[ModelInstance.OwnershipString, "ItemOwnership"].LabelText;
                    return "";
                }
                return null;
            }
            set { }
        }

        public bool IsMaterialOwnershipApplicable
        {
            get { return ModelInstance.SourceGroup != MaterialCostSourceGroup.Rented; }
            set { }
        }

        public bool IsRentalPeriodVisible
        {
            get { return ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented; }
            set { }
        }

        /// <summary>
        /// Rented lines show the actual quantity when it is above zero and otherwise the estimate,
        /// each with its own unit. The value is concatenated as is, without the rounding used
        /// elsewhere; other groups get an empty string.
        /// </summary>
        public string RentalPeriodText
        {
            get
            {
                var result = "";
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                {
                    if (ModelInstance.ActualQuantityValue > 0)
                        result = ModelInstance.ActualQuantityValue + " " + ModelInstance.ActualQuantityUnitCode;
                    else
                        result = ModelInstance.EstimatedQuantityValue +
                                 " " + ModelInstance.EstimatedQuantityUnitCode;
                }
                return result;
            }
            set { }
        }

        public int NumberDecimalDigits
        {
            // Decimal places follow the rounding factor, falling back to 0.01 when none is set.
            get { return Utils.GetNumberOfDecimals(ModelInstance.RoundingFactor ?? 0.01); }
            set { }
        }

        /// <summary>
        /// The first source that applies sets the step: a positive profile step while
        /// ConfigurablePlusMinusStepSize is active, then a positive rounding factor from the model,
        /// then one unit in the last decimal place.
        /// </summary>
        public double QuantityChangeStepSize
        {
            get
            {
                if (FeatureActive.Instance.IsActive("ConfigurablePlusMinusStepSize") &&
                    AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize != null &&
                    AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize > 0)
                    return (double) AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize;

                if (ModelInstance.RoundingFactor != null && ModelInstance.RoundingFactor > 0)
                    return (double)ModelInstance.RoundingFactor;

                // Reached when the rounding factor is null, zero or negative; null falls back to
                // 0.01, and if that yields 2 decimals the step is 1/10^2 = 0.01.
                return 1 / Math.Pow(10, Utils.GetNumberOfDecimals(ModelInstance.RoundingFactor ?? 0.01));
            }
            set { }
        }


        public string ItemDisplayText
        {
            get
            {
                var itemCode = "";
                if (ModelInstance != null)
                {
                    // Serialized items prefer the serialized description and fall back to the
                    // plain item description when it is null.
                    itemCode = Model.ComposeReadableIdentifier(nameof(Item), ModelInstance.ItemCode,
                        ModelInstance.IsSerialized ? (ModelInstance.SerializedItemDescription ?? ModelInstance.ItemDescription) : ModelInstance.ItemDescription);
                }
                return itemCode;
            }
            set { }
        }

        public bool HasSerial
        {
            get
            {
                if (ModelInstance == null)
                    return false;
                // Needs both an item code and a serial number; either one empty or null means no
                // serial.
                return !string.IsNullOrEmpty(ModelInstance.ItemCode) && !string.IsNullOrEmpty(ModelInstance.SerialNumberCode);
            }
        }

        public bool NoSerialNumberEntered
        {
            get
            {
                // Flags a serialized line that has used quantity booked but no serial number. It
                // applies only to confirmed used lines outside the Ordered and Rented groups, and
                // only while the UnconfirmedUsedMaterialsFromAndToWarehouse feature is active.
                return ModelInstance != null &&
                       (ModelInstance.IsSerialized &&
                        string.IsNullOrWhiteSpace(ModelInstance.SerialNumberCode) &&
                        MaterialCostBusinessRules.CalculateTotalUsedQuantity(ModelInstance) != 0 &&
                        !MaterialCostBusinessRules.IsUnconfirmedUsedMaterial(ModelInstance, _usedQuantityChangedAlready)
                        && ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered
                        && ModelInstance.SourceGroup != MaterialCostSourceGroup.Rented
                        && FeatureActive.Instance.IsActive("UnconfirmedUsedMaterialsFromAndToWarehouse"));
            }
            set { }
        }

        public bool IsUndoApplicable
        {
            get
            {
                if (ModelInstance == null)
                    return false;
                // Needs Parent to be an ActivityMaterialCostViewModel, as
                // GetMaterialCostItemViewModels sets it, because its Assignment is passed to the
                // undo rule.
                return MaterialCostBusinessRules.CanMaterialCostBeUndone(CommonAppCore.DataConnection, ModelInstance, ((ActivityMaterialCostViewModel)Parent).Assignment);
            }
        }

        public bool IsPhysicalBreakdownApplicable
        {
            get
            {
                if (ModelInstance == null)
                    return false;
                // Needs the PhysicalBreakdown feature. After that, a serial number is enough on
                // its own; otherwise a parent serial number is required together with the
                // service-order-material update feature and the matching company preference.
                return FeatureActive.Instance.IsActive("PhysicalBreakdown") && 
                    (HasSerial ||
                     (FeatureActive.Instance.IsActive("UpdatePhysicalBreakdownByServiceOrderMaterial") && 
                      AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownFromServiceOrderMaterialAllowed && 
                      !string.IsNullOrEmpty(ModelInstance.ParentSerialNumber)));
            }
        }

        public string WarehouseOrDeliveryTypeDisplayText
        {
            get
            {
                var result = "";

                if (ModelInstance != null)
                {
                    // Deliveries from service inventory show the localized delivery type, except
                    // on scrapped lines, which get an empty string. Every other delivery type
                    // shows the warehouse code and description.
                    if (ModelInstance.DeliveryType == DeliveryType.FromServInv)
                    {
                        if (ModelInstance.SourceGroup != MaterialCostSourceGroup.Scrapped)
                            result = Labels[ModelInstance.DeliveryTypeString, "DeliveryType"].LabelText;
                    }
                    else
                    {
                        result = Model.ComposeReadableIdentifier(nameof(Warehouse), ModelInstance.WarehouseCode, ModelInstance.WarehouseDescription);
                    }
                }

                return result;
            }
            set { }
        }

        public bool IsWarehouseOrDeliveryTypeApplicable
        {
            // Hides the row whenever the text above is empty, for example on a scrapped line
            // delivered from service inventory.
            get { return !string.IsNullOrWhiteSpace(WarehouseOrDeliveryTypeDisplayText); }
            set { }
        }

        public bool IsUserDirectlyEnteringUsedQuantity { get; set; }

        /// <summary>
        /// Shows a non-zero entered quantity first, then a non-zero estimate while the line is
        /// untouched, and otherwise the raw value, which is null or 0. For example, used null with
        /// estimate 3 and nothing used displays 3. Input reaches the model through QuantityChanged,
        /// not this setter.
        /// </summary>
        public double? UsedQuantityValue
        {
            get
            {
                double? result;
                if (ModelInstance.UsedQuantityValue != null && ModelInstance.UsedQuantityValue != default(double))
                    result = ModelInstance.UsedQuantityValue;
                else if (IsEstimatedValue && ModelInstance.EstimatedQuantityValue != null && ModelInstance.EstimatedQuantityValue != default(double))
                    result = ModelInstance.EstimatedQuantityValue;
                else
                    result = ModelInstance.UsedQuantityValue;
                return result;
            }
            set { }
        }

        public double? ToBeDeliveredQuantityValue
        {
            get { return ModelInstance.ToBeDeliveredQuantityValue; }

            set
            {
                // Null and unchanged values are ignored, so re-binding the same value does not set
                // the change flag. The new value is not saved here; it stays on ModelInstance
                // until an update or order job writes it.
                if (value != null && !value.Equals(ModelInstance.ToBeDeliveredQuantityValue))
                {
                    ModelInstance.ToBeDeliveredQuantityValue = value;
                    _toBeDeliveredQuantityChangedAlready = true;
                    RefreshDerivedBindings();
                }
            }
        }

        public bool ShowDirtyIndicator
        {
            get
            {
                // HasLock is set by BeginUpdateQuantity after a successful save, so the indicator
                // appears once a local edit is stored.
                return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && ModelInstance.HasLock;
            }
            set { }
        }

        public bool IsLotApplicable
        {
            get { return AppCore.CompanyPreferences.IsLotControlInUse && ModelInstance.IsLotControlled && !string.IsNullOrWhiteSpace(ModelInstance.LotCode); }
            set { }
        }

        public bool IsUsedQuantityValueVisible
        {
            get
            {
                var isvisible = true;
                // Serialized items are booked through the confirm button rather than a quantity
                // field, and ordered lines use the to-be-delivered field instead.
                if (ModelInstance.IsSerialized || ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered)
                    return false;
                return isvisible;
            }
            set { }
        }

        public bool IsTotalQuantityValueVisible
        {
            get
            {
                var isvisible = true;
                if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Rented)
                    return false;
                return isvisible;
            }
            set { }
        }

        public bool IsToBeDeliveredQuantityValueVisible
        {
            get
            {
                var isvisible = true;
                // Only non-serialized ordered lines get the to-be-delivered field.
                if (ModelInstance.IsSerialized || ModelInstance.SourceGroup != MaterialCostSourceGroup.Ordered)
                    return false;
                return isvisible;
            }
            set { }
        }

        public void QuantityChanged(double? quantity, Action<WriteResult, ActivityMaterialCostItemViewModel> callBack = null)
        {
            // The new quantity goes straight into the model before the save is queued, so bindings
            // that read the model see it at once.
            ModelInstance.UsedQuantityValue = quantity;
            UpdateQuantity(callBack);
        }

        public void UpdateQuantity(Action<WriteResult, ActivityMaterialCostItemViewModel> callBack = null)
        {
            // A save is queued only when the model reports changes. Otherwise the callback runs at
            // once on the caller's thread with a new WriteResult and nothing is written.
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("UpdateMaterialCostUsedQuantity", s => BeginUpdateQuantity(s),
                    r =>
                    {
                        // The callback runs when the job completes and receives the save result
                        // together with this item.
                        callBack?.Invoke(r.Value, this);
                    }, new[] { "MaterialCost" });
            }
            else
                callBack?.Invoke(new WriteResult(), this);
        }

        JobResult<WriteResult> BeginUpdateQuantity(JobResult<WriteResult> jobResult)
        {
            // An edited ordered line has its checked flag cleared before saving, so the saved
            // quantity is stored as not yet ordered.
            if (ModelInstance.SourceGroup == MaterialCostSourceGroup.Ordered && ModelInstance.IsChecked)
                ModelInstance.IsChecked = false;

            var result = MaterialCostModel.Update(CommonAppCore.DataConnection, ModelInstance);
            if (!result.IsSuccessful)
            {
                // Only a high logical conflict shows a message; other failed results reach the
                // caller only through the callback, and the bindings are not refreshed.
                if (result.WriteState == WriteState.ConflictHighLogical)
                    CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText, type: ShowMessage.Type.Error));
            }
            else
            {
                // A successful save marks the line as holding a local lock, which drives
                // ShowDirtyIndicator.
                ModelInstance.HasLock = true;
                RefreshDerivedBindings();
            }

            jobResult.Value = result;
            return jobResult;
        }

        public ActivityMaterialCostItemModel GetMaterialCostItemModel(string serviceOrderCode, int activityLineNumber, int materialCostLineNumber)
        {
            var materialCost = ActivityMaterialCostItemModel.GetMaterialCostItem(serviceOrderCode, activityLineNumber, materialCostLineNumber);
            // The signed-in engineer's service car warehouse is the default that
            // FillWareHouseModelItem may assign.
            var serviceCarWarehouseCode = ServiceEmployeeModel.GetServiceEmployee(CommonAppCore.DataConnection, AppCore.CompanyPreferences.ServiceEngineerId).ServiceCarWarehouseCode;

            if (materialCost != null)
                FillWareHouseModelItem(materialCost, serviceCarWarehouseCode);
            // Returns null when no line matches the three keys.
            return materialCost;
        }

        public static List<ActivityMaterialCostItemViewModel> GetMaterialCostItemViewModels(ActivityMaterialCostViewModel parent, ActivityModel activityModel)
        {
            var materialCostItems =
                ActivityMaterialCostItemModel.GetMaterialCostItems(
                    activityModel.ServiceOrderCode, activityModel.ActivityLineNumber).ToList();
            var serviceCarWarehouseCode = ServiceEmployeeModel.GetServiceEmployee(CommonAppCore.DataConnection, AppCore.CompanyPreferences.ServiceEngineerId).ServiceCarWarehouseCode;

            var materialCostItemViewModels = new List<ActivityMaterialCostItemViewModel>();
            foreach (var materialCost in materialCostItems)
            {
                FillWareHouseModelItem(materialCost, serviceCarWarehouseCode);

                // Parent is set here, which IsUndoApplicable relies on for the activity's
                // assignment.
                var viewModel = new ActivityMaterialCostItemViewModel(materialCost) { Parent = parent };
                materialCostItemViewModels.Add(viewModel);
            }
            return materialCostItemViewModels;
        }

        public static ActivityMaterialCostItemViewModel GetMaterialCostItemViewModel(string serviceOrderCode, int activityLineNumber, int materialCostLineNumber)
        {
            var materialCost = ActivityMaterialCostItemModel.GetMaterialCostItem(serviceOrderCode, activityLineNumber, materialCostLineNumber);
            var serviceCarWarehouseCode = ServiceEmployeeModel.GetServiceEmployee(CommonAppCore.DataConnection, AppCore.CompanyPreferences.ServiceEngineerId).ServiceCarWarehouseCode;
            ActivityMaterialCostItemViewModel viewModel = null;
            if (materialCost != null)
            {
                FillWareHouseModelItem(materialCost, serviceCarWarehouseCode);
                // Parent is not set on an item built by this factory.
                viewModel = new ActivityMaterialCostItemViewModel(materialCost);
            }
            return viewModel;
        }

        public static void FillWareHouseModelItem(ActivityMaterialCostItemModel materialCost, string serviceCarWarehouseCode)
        {
            // Refreshed first because HasAuthorizedWarehouse is checked just below.
            MaterialCostBusinessRules.RefreshHasAuthorizedWarehouse(materialCost);
            // Only material taken from the car, or ordered material delivered to the service car,
            // gets a default warehouse, and only while nothing is used and no authorized warehouse
            // is set. If the engineer's car warehouse is among that source's warehouses, its code
            // and description are copied; if not, both are cleared to empty strings.
            if (materialCost.Source == MaterialCostSource.FromCar ||
                (materialCost.Source == MaterialCostSource.OnOrder &&
                 materialCost.DeliverOrderedMaterialTo == DeliverTo.ServiceCar))
            {
                if (MaterialCostBusinessRules.CalculateTotalUsedQuantity(materialCost) == 0 && !materialCost.HasAuthorizedWarehouse)
                {
                    var warehouse = MaterialCostBusinessRules.GetWarehouses(materialCost.Source)
                        .FirstOrDefault(x => x.Code == serviceCarWarehouseCode);

                    if (warehouse == null)
                    {
                        materialCost.WarehouseCode = "";
                        materialCost.WarehouseDescription = "";
                    }
                    else
                    {
                        materialCost.WarehouseCode = serviceCarWarehouseCode;
                        materialCost.WarehouseDescription = warehouse.Description;
                    }
                }
            }
        }

        /// <summary>
        /// Works out the used quantity to save before queuing anything. A serialized item books 0
        /// when clearing an unconfirmed use, and otherwise -1 for a return or 1 for a use. A
        /// non-serialized unconfirmed line books 0. An untouched line copies its estimate, and any
        /// other line keeps the quantity entered.
        /// </summary>
        public void ConfirmPick(Action<WriteResult, ActivityMaterialCostItemViewModel> callBack = null, bool returnMaterial = false)
        {
            var usedMaterial = MaterialCostBusinessRules.IsUnconfirmedUsedMaterial(ModelInstance, _usedQuantityChangedAlready);
            if(ModelInstance.IsSerialized)
            {
                if(usedMaterial)
                    ModelInstance.UsedQuantityValue = 0;
                else
                    ModelInstance.UsedQuantityValue = returnMaterial ? -1 : 1;
            }
            else if (usedMaterial)
                ModelInstance.UsedQuantityValue = 0;
            else if (ModelInstance.UsedQuantityValue.GetValueOrDefault() == 0 && TotalUsedValue == 0)
                ModelInstance.UsedQuantityValue = ModelInstance.EstimatedQuantityValue;

            // When the result is still null, for example an untouched line without an estimate, no
            // job is queued and the callback is never called.
            if (ModelInstance.UsedQuantityValue != null)
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("ConfirmMaterialCostChange", s => BeginConfirmPick(s),
                    r =>
                    {
                        // The serial number, lot and inventory alerts run only after a successful
                        // save, and the callback runs after them in every case.
                        if (r.Value.IsSuccessful)
                        {
                            MaterialCostBusinessRules.AlertIfNoSerialNumberFilledIfUsedFromCar(ModelInstance,
                                ItemDisplayText, returnMaterial);

                            MaterialCostBusinessRules.AlertIfNoLotFilledIfUsedFromCar(ModelInstance,
                                ItemDisplayText, returnMaterial);

                            MaterialCostBusinessRules.AlertIfNoInventory(ModelInstance);
                        }

                        callBack?.Invoke(r.Value, this);
                    }, new[] { "MaterialCost" });
            }
        }

        JobResult<WriteResult> BeginConfirmPick(JobResult<WriteResult> jobResult)
        {
            // Saved with the ForcedChange action, unlike the plain quantity and order updates: it
            // moves the used quantity into the quantity to change that Submit sends.
            var result = MaterialCostModel.Update(CommonAppCore.DataConnection, ModelInstance, null, UpdateAction.ForcedChange);
            // The conflict message is shown here, but HasLock and the bindings are left unchanged;
            // callers see the outcome through the callback.
            if (result.WriteState == WriteState.ConflictHighLogical)
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText,
                    type: ShowMessage.Type.Error));

            jobResult.Value = result;
            return jobResult;
        }

        public void ConfirmOrder(Action<WriteResult, ActivityMaterialCostItemViewModel> callBack = null)
        {
            // Without a to-be-delivered quantity nothing is queued and the callback is not called.
            if (ModelInstance.ToBeDeliveredQuantityValue != null)
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("ConfirmMaterialCostChange", s => BeginConfirmOrder(s),
                r =>
                {
                    callBack?.Invoke(r.Value, this);
                }, new[] { "MaterialCost" });
            }
        }

        JobResult<WriteResult> BeginConfirmOrder(JobResult<WriteResult> jobResult)
        {
            // The toggle reads the computed IsChecked and stores its negation in the model flag. A
            // line shown as checked through the handled-by or upsync rule is therefore saved with
            // the flag false.
            IsChecked = !IsChecked;

            var result = MaterialCostModel.Update(CommonAppCore.DataConnection, ModelInstance);
            if (!result.IsSuccessful)
            {
                // A failed save toggles back through the same computed property, so the model flag
                // is restored before the caller sees the failure.
                IsChecked = !IsChecked;
                if (result.WriteState == WriteState.ConflictHighLogical)
                    CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText,
                        type: ShowMessage.Type.Error));
            }
            else
                RefreshDerivedBindings();

            jobResult.Value = result;
            return jobResult;
        }

        public void EditMaterialCosts(ActivityMaterialCostItemModel itemModel)
        {

        }

        
        /// <summary>
        /// Notifies only the properties listed here; others, such as TotalQuantityValueDisplayText
        /// and IsQuantityEnabled, are re-read only after the empty-name notification in
        /// BeginRefresh or a change notification raised elsewhere.
        /// </summary>
        public void RefreshDerivedBindings()
        {
            RaisePropertyChanged("ConfirmButtonText");
            RaisePropertyChanged("RoundingFactor");
            RaisePropertyChanged("IsChecked");
            RaisePropertyChanged("IsLocked");
            RaisePropertyChanged("ShowDirtyIndicator");
            RaisePropertyChanged("UsedQuantityValue");
            RaisePropertyChanged("IsUsedQuantityValueVisible");
            RaisePropertyChanged("IsConfirmButtonEnabled");
            RaisePropertyChanged("IsUndoButtonEnabled");
            RaisePropertyChanged("ToBeDeliveredQuantityValue");
            RaisePropertyChanged("IsToBeDeliveredQuantityValueVisible");
            RaisePropertyChanged("IsOrderUndoButtonEnabled");
            RaisePropertyChanged("IsEnabled");
        }
    }
}
