/*
 * Holds one other-cost line of a service-order activity for binding, working out lock,
 * confirmation, estimate and display state from the stored model, and sending quantity, frequency
 * and confirmation edits to storage. All reads and writes go through ModelInstance, and many
 * getters use it without a null check, so it must be assigned before they are read. Refresh,
 * Update and Confirm each add a job to CommonAppCore.JobQueue under the same "OtherCost"
 * concurrency key. After a successful write the model gets HasLock and RefreshDerivedBindings
 * re-notifies the computed properties. The _actualValueChangedAlready flag moves the derived rules
 * from server-supplied values to the user's own edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityOtherCostItemViewModel : ListItemViewModel
    {
        /// <summary>
        /// Set to true by QuantityChanged and FrequencyChanged and never reset in this class. Once
        /// true, IsChecked's handler rule no longer applies, IsEstimatedValue returns false, and
        /// IsLocked skips its lock for server lines that have values.
        /// </summary>
        private bool _actualValueChangedAlready;

        /// <summary>
        /// Calls BeginRefresh and is the one that should be typically called when a refresh is requested for this screen
        /// </summary>
        public void Refresh()
        {
            // Uses the same "OtherCost" concurrency key as the update and confirm jobs, so a
            // reload is queued under the same key as pending writes for this kind of record.
            CommonAppCore.JobQueue.AddJob(
                name: "RefreshOtherCostItem",
                action: s => this.BeginRefresh(s),
                concurrencyKeys: new[] { "OtherCost" });
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            // With no model there are no keys to reload by, so the job result is passed back
            // unchanged.
            if (this.ModelInstance == null)
            {
                return jobResult;
            }

            var refreshModel = this.GetOtherCostItemModel(this.ModelInstance.ServiceOrderCode, this.ModelInstance.ActivityLineNumber, this.ModelInstance.OtherCostLineNumber);

            // If the line can no longer be found, the current model is kept rather than cleared.
            if (refreshModel != null)
            {
                this.ModelInstance = refreshModel;
                // An empty property name conventionally means every property changed, so all
                // computed bindings re-read the new model.
                this.RaisePropertyChanged(string.Empty, null);
            }

            return jobResult;
        }

        public ActivityOtherCostItemModel ModelInstance
        {
            get { return this.GetValue<ActivityOtherCostItemModel>(); }

            set { this.SetValue(value); }
        }

        public bool IsChecked
        {
            get
            {
                // First rule: a line that came from the server, has no local change, hasn't been
                // edited in this view and is handled by the current service engineer counts as
                // confirmed, whatever the model flag says.
                if (!Model.IsLocallyCreated(this.ModelInstance.OtherCostLineNumber) &&
                    (this.ModelInstance.LocalChangeTime == null && !_actualValueChangedAlready && this.ModelInstance.HandledByCode == AppCore.CompanyPreferences.ServiceEngineerId))
                {
                    return true;
                }

                // Second rule: the stored flag is set, or the line sits in the up-sync queue with
                // the same local change time that was queued, meaning the queued copy is the
                // current one.
                if (ModelInstance.IsChecked || (this.ModelInstance.UpSyncQueueId != null && this.ModelInstance.LocalChangeTime == this.ModelInstance.UpSyncQueueLocalChangeTime))
                {
                    return true;
                }

                return false;
            }

            set
            {
                // Only the model flag is written, so the getter can still return true through the
                // first rule even after false is set here.
                ModelInstance.IsChecked = value;
            }
        }

        public bool IsEnabled
        {
            get
            {
                var enabled = true;

                // Disabled when locked, already confirmed, or when changes are not allowed by
                // IsChangingAllowed from the base class.
                if (this.IsLocked || this.IsChecked || !this.IsChangingAllowed)
                {
                    enabled = false;
                }

                return enabled;
            }

            set
            {
                // Do nothing
            }
        }

        public bool IsConfirmAllowed
        {
            get
            {
                return this.IsChangingAllowed && !this.IsLocked;
            }
        }

        public bool IsLocked
        {
            get
            {
                // Check if the other cost is in the queue to be update or added
                if (this.ModelInstance.UpSyncQueueId != null && this.ModelInstance.LocalChangeTime == this.ModelInstance.UpSyncQueueLocalChangeTime)
                {
                    return true;
                }

                // Queued only says that an up-sync entry exists; the matching-time case has
                // already returned above.
                var isQueued = this.ModelInstance.UpSyncQueueId != null;

                // Locks a server-originated line unless it has a local edit (stored change time or
                // edited in this view) that is either not queued or newer than the queued copy.
                // For example, LocalChangeTime null and no edit make the inner test false, so the
                // lock then depends on the quantity and handler below.
                if (!Model.IsLocallyCreated(this.ModelInstance.OtherCostLineNumber) &&
                    !((this.ModelInstance.LocalChangeTime != null || this._actualValueChangedAlready) &&
                    (!isQueued || this.ModelInstance.LocalChangeTime != this.ModelInstance.UpSyncQueueLocalChangeTime)))
                {
                    // Because the quantity is nullable, a null value also compares unequal to 0
                    // and counts as filled here.
                    if (this.ModelInstance.ActualQuantityValue != 0 && !string.IsNullOrWhiteSpace(this.ModelInstance.HandledByCode))
                    {
                        return true;
                    }
                }

                if (OtherCostBusinessRules.IsTravelDistanceForOtherEmployee(this.ModelInstance))
                {
                    return true;
                }

                return false;
            }

            set
            {
                // Do nothing
            }
        }

        public bool IsUnlocked
        {
            get
            {
                return this.IsLocked == false;
            }

            set
            {
                // Do nothing
            }
        }

        public int NumberDecimalDigits
        {
            get
            {
                // Falls back to a rounding factor of 0.01 when the model has none.
                return Utils.GetNumberOfDecimals(this.ModelInstance.RoundingFactor ?? 0.01);
            }

            set
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Gets the step size for changing quantity when "+" or "-" buttons are clicked.
        /// </summary>
        /// <value>QuantityChangeStepSize as a double.</value>
        public double QuantityChangeStepSize
        {
            get
            {
                // Priority is: the profile's step size when that feature is active and the value
                // is positive, then a positive rounding factor, then one unit of the last decimal
                // place. For example, if the fallback gives 2 decimals, the step is 1 / 10^2 =
                // 0.01.
                if (FeatureActive.Instance.IsActive("ConfigurablePlusMinusStepSize") && AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize != null && AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize > 0)
                {
                    return (double)AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize;
                }
                else if (this.ModelInstance.RoundingFactor != null && this.ModelInstance.RoundingFactor > 0)
                {
                    return (double)this.ModelInstance.RoundingFactor;
                }

                return 1 / Math.Pow(10, (Utils.GetNumberOfDecimals(this.ModelInstance.RoundingFactor ?? 0.01)));
            }

            set
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether user is directly entering the actual quantity unit string. This is a mutable property.
        /// The value should only be set to true when the user directly enters the actual quantity and not when it is set from code.
        /// </summary>
        /// <value>IsUserDirectlyEnteringActualQuantity as a bool.</value>
        public bool IsUserDirectlyEnteringActualQuantity { get; set; }

        public string Description
        {
            get
            {
                if (this.ModelInstance == null)
                {
                    return null;
                }

                string description;

                // Other-type lines show the item identifier when their description is just the
                // item's, otherwise an Other identifier in the profile's item-specific format;
                // Tool lines always show the item identifier, and every other type shows the raw
                // description.
                if (this.ModelInstance.OtherCostType == OtherCost.CostType.Other)
                {
                    if (this.ModelInstance.Description == this.ModelInstance.ItemDescription)
                    {
                        description = Model.ComposeReadableIdentifier(nameof(Item), this.ModelInstance.ItemCode, this.ModelInstance.ItemDescription);
                    }
                    else
                    {
                        description = Model.ComposeReadableIdentifier(nameof(OtherCost.CostType.Other), this.ModelInstance.ItemCode, this.ModelInstance.Description, AppCore.ProfileEnvironmentSettings.ItemSpecificReadableIdentifier, " ");
                    }
                }
                else if (this.ModelInstance.OtherCostType == OtherCost.CostType.Tool)
                {
                    description = Model.ComposeReadableIdentifier(nameof(Item), this.ModelInstance.ItemCode, this.ModelInstance.ItemDescription);
                }
                else
                {
                    description = this.ModelInstance.Description;
                }

                return description;
            }
        }

        public double? ActualQuantityValue
        {
            get
            {
                // A nonzero actual quantity always wins. Otherwise the estimate is shown while the
                // line still counts as estimated. For example, actual 0, estimate 3, no handler
                // and no edit give 3; after an edit to 0 the result is 0.
                if (this.ModelInstance.ActualQuantityValue != null && this.ModelInstance.ActualQuantityValue != 0)
                {
                    return this.ModelInstance.ActualQuantityValue;
                }

                if (this.IsEstimatedValue)
                {
                    if (this.ModelInstance.EstimatedQuantityValue != null && this.ModelInstance.EstimatedQuantityValue != 0)
                    {
                        return this.ModelInstance.EstimatedQuantityValue;
                    }
                }

                return this.ModelInstance.ActualQuantityValue;
            }

            // Edits go through QuantityChanged, which writes the model and queues the save.
            set
            {
                // Do nothing
            }
        }

        public double RoundingFactor
        {
            get
            {
                // Safe to read before a model is set; returns 0 when either the model or its
                // factor is missing.
                return this.ModelInstance?.RoundingFactor ?? 0;
            }
        }

        public double? ActualFrequency
        {
            get
            {
                if (this.ModelInstance.ActualFrequency != null && this.ModelInstance.ActualFrequency != 0)
                {
                    return (double?)this.ModelInstance.ActualFrequency;
                }
                else if (this.IsEstimatedValue && this.ModelInstance.EstimatedFrequency != 0)
                {
                    return (double?)this.ModelInstance.EstimatedFrequency;
                }

                return (double?)this.ModelInstance.ActualFrequency;
            }
        }

        public string EstimatedValueToDisplay
        {
            get
            {
                // Shown only for server lines with no handler whose actual quantity is exactly 0
                // and whose model is marked estimated; a null actual quantity does not match 0, so
                // nothing is shown then.
                if (!Model.IsLocallyCreated(this.ModelInstance.OtherCostLineNumber) && string.IsNullOrWhiteSpace(this.ModelInstance.HandledByCode))
                {
                    if (this.ModelInstance.ActualQuantityValue == 0 && this.ModelInstance.IsEstimated)
                    {
                        return this.ModelInstance.EstimatedQuantityValue.ToString();
                    }
                }

                return null;
            }

            set
            {
                // Do nothing
            }
        }

        public bool IsEstimatedValue
        {
            get
            {
                // True only while the actual quantity is exactly 0 (not null), nobody handles the
                // line and no edit has been made in this view.
                if (this.ModelInstance.ActualQuantityValue == 0 && this._actualValueChangedAlready == false && string.IsNullOrWhiteSpace(this.ModelInstance.HandledByCode))
                {
                    return true;
                }

                return false;
            }

            set
            {
                // Do nothing
            }
        }

        public bool ShowDirtyIndicator
        {
            get
            {
                // HasLock is set by BeginUpdate and BeginConfirm after a successful write, so the
                // indicator marks lines changed on this device once the profile enables it.
                return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && this.ModelInstance.HasLock;
            }

            set
            {
                // Do nothing
            }
        }

        public bool IsUnitCodeOrFrequencyApplicable
        {
            get
            {
                // Only relevant while quantity is visible, that is for any travel type except
                // CoutCharge.
                return this.IsActualQuantityVisible && (OtherCostBusinessRules.IsFrequencyApplicable(this.ModelInstance) || !string.IsNullOrWhiteSpace(this.ModelInstance.ActualQuantityUnitCode));
            }
        }

        public string TranslatedStatus
        {
            get
            {
                // Text comes from the label dictionary, so the two keys must exist there.
                if (this.IsChecked)
                {
                    return CommonAppCore.LabelDictionary["Confirmed"].LabelText;
                }
                else
                {
                    return CommonAppCore.LabelDictionary["Unconfirmed"].LabelText;
                }
            }
        }

        public bool IsCompleteEnabled
        {
            get
            {
                // Complete and Continue depend on IsChecked in opposite ways, so at most one of
                // them is enabled at a time.
                return this.IsConfirmAllowed && !this.IsChecked;
            }
        }

        public bool IsContinueEnabled
        {
            get
            {
                return this.IsChangingAllowed && this.IsChecked;
            }
        }

        public ActivityOtherCostItemModel GetOtherCostItemModel(string serviceOrderCode, int activityLineNumber, int otherCostLineNumber)
        {
            return ActivityOtherCostItemModel.GetOtherCostItem(serviceOrderCode, activityLineNumber, otherCostLineNumber);
        }

        public static List<ActivityOtherCostItemViewModel> GetOtherCostItemViewModels(ActivityOtherCostViewModel parent, ActivityModel activityModel)
        {
            // Builds one item per stored other-cost line of the activity, each linked to the same
            // parent list view model.
            var otherCostItemModels = ActivityOtherCostItemModel.GetOtherCostItems(activityModel.ServiceOrderCode, activityModel.ActivityLineNumber).ToList();

            var otherCostItems = new List<ActivityOtherCostItemViewModel>();

            foreach (var otherCostItemModel in otherCostItemModels)
            {
                var otherCostItem = new ActivityOtherCostItemViewModel { ModelInstance = otherCostItemModel, Parent = parent };
                otherCostItems.Add(otherCostItem);
            }

            return otherCostItems;
        }

        public void QuantityChanged(double? quantity, Action<WriteResult, ActivityOtherCostItemViewModel> callBack = null)
        {
            // The new quantity is written to the model first so that Update's dirty check sees it.
            this.ModelInstance.ActualQuantityValue = quantity;
            this._actualValueChangedAlready = true;

            this.Update(callBack);
        }

        public void FrequencyChanged(double? frequency, Action<WriteResult, ActivityOtherCostItemViewModel> callBack = null)
        {
            if (frequency.HasValue)
            {
                // The cast drops the fraction, so 2.7 is stored as 2.
                this.ModelInstance.ActualFrequency = (int?)frequency.Value;
            }
            else
            {
                this.ModelInstance.ActualFrequency = null;
            }

            this._actualValueChangedAlready = true;

            this.Update(callBack);
        }

        public void Update(Action<WriteResult, ActivityOtherCostItemViewModel> callBack = null)
        {
            // Nothing is queued when the model has no changes; the callback then runs at once, on
            // the calling thread, with a new WriteResult.
            if (this.ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>(
                    name: "UpdateOtherCostValue",
                    action: s => this.BeginUpdate(s),
                    callBack: (r) =>
                    {
                        if (callBack != null)
                        {
                            callBack(r.Value, this);
                        }
                    },
                    concurrencyKeys: new[] { "OtherCost" });
            }
            else
            {
                if (callBack != null)
                {
                    callBack(new WriteResult(), this);
                }
            }
        }

        private JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            // Runs inside the queued job. Success marks the model HasLock and re-notifies
            // bindings; an inconsistent database also shows a warning; any other failure is only
            // reported through the returned result.
            var result = OtherCostModel.Update(CommonAppCore.DataConnection, this.ModelInstance);

            if (result.IsSuccessful)
            {
                this.ModelInstance.HasLock = true;
                this.RefreshDerivedBindings();
            }
            else if (result.WriteState == WriteState.InconsistentDatabase)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText, null, null, null, ShowMessage.Type.Warning));
            }

            jobResult.Value = result;
            return jobResult;
        }

        public void Confirm(Action<WriteResult, ActivityOtherCostItemViewModel> callBack = null)
        {
            CommonAppCore.JobQueue.AddJob<WriteResult>(
                name: "ConfirmOtherCost",
                action: s => this.BeginConfirm(s),
                callBack: (r) =>
                {
                    if (callBack != null)
                    {
                        callBack(r.Value, this);
                    }
                },
                concurrencyKeys: new[] { "OtherCost" });
        }

        private JobResult<WriteResult> BeginConfirm(JobResult<WriteResult> jobResult)
        {
            // Inverts the derived IsChecked and stores it in the model flag before the write, so
            // the same call both confirms and unconfirms (marked dirty: a flag read as true counts
            // as clean once cleared).
            this.IsChecked = !this.IsChecked;
            ModelInstance.PropertyBag.SetDirty(new List<string> { nameof(ModelInstance.IsChecked) });

            // Saved with the Confirmation update action, unlike the plain value save in
            // BeginUpdate.
            var result = OtherCostModel.Update(CommonAppCore.DataConnection, this.ModelInstance, updateAction: UpdateAction.Confirmation);

            if (result.IsSuccessful)
            {
                this.ModelInstance.HasLock = true;
                this.RefreshDerivedBindings();
            }
            else if (result.WriteState == WriteState.InconsistentDatabase)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText, null, null, null, ShowMessage.Type.Warning));
            }

            jobResult.Value = result;
            return jobResult;
        }

        public string OtherCostTypeTranslated
        {
            get
            {
                var costType = Utils.EnumToLnString(this.ModelInstance.OtherCostType);
                // Travel lines read as "cost type - travel type", with both parts translated and
                // joined by the hyphen label.
                if (this.ModelInstance.OtherCostType == OtherCost.CostType.Travel)
                {
                    return this.Labels["cost.type." + costType, "CostType"].LabelText + " " + this.Labels["Hyphen"].LabelText + " " + this.Labels[this.ModelInstance.OtherCostTravelTypeString, "TravelType"].LabelText;
                }

                return this.Labels["cost.type." + costType, "CostType"].LabelText;
            }
        }

        public bool IsActualQuantityVisible
        {
            get
            {
                // Quantity and frequency visibility are exact opposites: CoutCharge travel lines
                // show only frequency, every other line only quantity.
                return this.ModelInstance.OtherCostTravelType != OtherCost.TravelType.CoutCharge;
            }

            set
            {
                // Do Nothing
            }
        }

        public bool IsActualFrequencyVisible
        {
            get
            {
                return this.ModelInstance.OtherCostTravelType == OtherCost.TravelType.CoutCharge;
            }

            set
            {
                // Do Nothing
            }
        }

        public ActivityOtherCostListItemViewModelSelection StartEditOtherCosts(ActivityOtherCostItemViewModel _otherCostItemViewModel)
        {
            // Wraps the given item with no travel-time item, marking the selection as an
            // other-cost edit.
            var result = new ActivityOtherCostListItemViewModelSelection();
            result.otherCostItemViewModel = _otherCostItemViewModel;
            result.travelTimeListItemViewModel = null;
            return result;
        }

        public void RefreshDerivedBindings()
        {
            // The computed properties keep no values of their own, so after a write each binding
            // has to be told to re-read them; Description and OtherCostTypeTranslated are not in
            // this set.
            this.RaisePropertyChanged(nameof(this.ActualQuantityValue), null);
            this.RaisePropertyChanged(nameof(this.ActualFrequency), null);
            this.RaisePropertyChanged("IsOtherCostChecked", null);
            this.RaisePropertyChanged(nameof(this.IsEnabled), null);
            this.RaisePropertyChanged("IsQuantityEnabled", null);
            this.RaisePropertyChanged("IsQuantityUnitCodeEnabled", null);
            this.RaisePropertyChanged(nameof(this.IsLocked), null);
            this.RaisePropertyChanged(nameof(this.IsUnlocked), null);
            this.RaisePropertyChanged(nameof(this.NumberDecimalDigits), null);
            this.RaisePropertyChanged(nameof(this.ActualQuantityValue), null);
            this.RaisePropertyChanged(nameof(this.EstimatedValueToDisplay), null);
            this.RaisePropertyChanged(nameof(this.IsEstimatedValue), null);
            this.RaisePropertyChanged(nameof(this.ShowDirtyIndicator), null);
            this.RaisePropertyChanged(nameof(this.IsActualQuantityVisible), null);
            this.RaisePropertyChanged(nameof(this.IsActualFrequencyVisible), null);
            this.RaisePropertyChanged(nameof(this.IsCompleteEnabled), null);
            this.RaisePropertyChanged(nameof(this.IsContinueEnabled), null);
            this.RaisePropertyChanged(nameof(this.TranslatedStatus), null);
        }
    }
}
