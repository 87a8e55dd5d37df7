/*
 * Binds one inspection line of a service order activity to the UI. It wraps an
 * ActivityInspectionItemModel and turns it into display texts, state flags and measured values.
 * Assigning ModelInstance also loads the measurement's code/description list, and the alphanumeric
 * properties and the default pick depend on that list. Refresh, Update and Confirm queue their
 * work on the shared job queue under "Inspection". After a successful write,
 * RefreshDerivedBindings notifies the bound views. The default alphanumeric code is cached only
 * when DefaultValueAlphaNumericDescription is read, and it is used only when the line is later set
 * checked.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Properties with an empty setter ignore any value assigned to them. Their getters derive
    /// everything from ModelInstance and MeasurementValues.
    /// </summary>
    public class ActivityInspectionItemViewModel : ListItemViewModel
    {
        /// <summary>
        /// Code of the default alphanumeric pick. The DefaultValueAlphaNumericDescription getter
        /// sets it, and the IsInspectionChecked setter copies it into the model. It stays 0 until
        /// that getter finds a default item.
        /// </summary>
        int _defaultValueAlphanumericCode;
        #region //=== Updating ===
        //=====================================================================================================
        public void Refresh()
        {
            // The refresh runs later as a queued job, not inline. BeginRefresh does the work
            // inside that job.
            CommonAppCore.JobQueue.AddJob("RefreshActivityInspectionItem", s => BeginRefresh(s), "Inspection");
        }

        /// <summary>
        /// Reloads the model by service order, activity line and inspection guid, then returns
        /// jobResult untouched. If no model is found, the current one is kept and nothing is
        /// notified.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            if (ModelInstance == null)
                return jobResult;

            ActivityInspectionItemModel newModel = GetInspectionItemModel(ModelInstance.ServiceOrderCode, ModelInstance.ActivityLineNumber, ModelInstance.InspectionGuid);
            if (newModel != null)
            {
                ModelInstance = newModel;
                // An empty property name notifies bindings that every property changed, because a
                // new model can change any derived value.
                RaisePropertyChanged(string.Empty, null);
            }
            return jobResult;
        }
        #endregion
        #region  //=== Properties ===
        //=====================================================================================================
        public ActivityInspectionItemModel ModelInstance
        {
            get { return GetValue<ActivityInspectionItemModel>(); }
            set
            {
                SetValue(value);
                // The list is reloaded on every assignment, so it follows the current measurement
                // code. The value must not be null, because its MeasurementCode is read here.
                MeasurementValues = AppCore.GetCodeDescriptions<MeasurementValue>(value.MeasurementCode);
            }
        }
        public List<CodeDescriptionEntity> MeasurementValues
        {
            get { return GetValue<List<CodeDescriptionEntity>>(); }
            set { SetValue(value); }
        }
        public string DefaultValueAlphaNumericDescription
        {
            get
            {
                string returnValue = null;

                // An entry whose Filter2 is "yes" is the default; failing that, a single entry
                // becomes the default. Example: [A, B with "yes"] picks B; [A] picks A; [A, B]
                // with neither marked gives null and leaves the cached code unchanged.
                CodeDescriptionEntity item = MeasurementValues.FirstOrDefault(x => x.Filter2 == "yes");
                if (item == null && MeasurementValues.Count == 1)
                {
                    item = MeasurementValues[0];
                }

                if (item != null)
                {
                    returnValue = item.Description;
                    // With no pick stored yet (0), the default's code is cached for when the line
                    // is checked. With a pick already stored, the cache is cleared so checking
                    // keeps that pick. item.Code must hold an integer, since int.Parse reads it.
                    if (ModelInstance.MeasuredValueAlphaNumeric == 0)
                    {
                        _defaultValueAlphanumericCode = int.Parse(item.Code);
                    }
                    else
                    {
                        _defaultValueAlphanumericCode = 0;
                    }
                }
                return returnValue;
            }
            set { }
        }
        public bool IsAlphaNumeric
        {
            get
            {
                // A picklist is shown only when there are at least two values. An alphanumeric
                // line with one value gets false from both this and IsNumeric; its description
                // comes from DefaultValueAlphaNumericDescription instead.
                return ModelInstance.Type.Equals(MeasuredValueType.Alphanumeric) && MeasurementValues.Count > 1;
            }
        }
        public bool IsNumeric
        {
            get
            {
                return !ModelInstance.Type.Equals(MeasuredValueType.Alphanumeric);
            }
        }
        public bool IsAlphaNumericValueChecked
        {
            get
            {
                // The value 0 stands for "no pick made".
                if (ModelInstance.MeasuredValueAlphaNumeric != 0)
                    return true;
                else
                    return false;
            }
            set { }
        }
        public bool IsInspectionChecked
        {
            get
            {
                bool anwser = ModelInstance.IsChecked;
                // A line that was not created locally and has been measured (Measured or NotMeasured) counts as checked,
                // even when its own flag is false.
                if (!anwser && !Model.IsLocallyCreated(ModelInstance.SortLineNumber) && ModelInstance.InspectionStatus >= Inspection.Status.Measured)
                {
                    anwser = true;
                }
                return anwser;
            }
            set
            {
                // The flag is stored first, whatever the value. Clearing it leaves the measured
                // values as they are.
                ModelInstance.IsChecked = value;
                if (value)
                {
                    if (IsNumeric)
                    {
                        // A numeric line checked without a value gets 0 and returns early, so the
                        // alphanumeric default below is skipped for it.
                        if (!ModelInstance.MeasuredValueNumeric.HasValue)
                        {
                            ModelInstance.MeasuredValueNumeric = 0;
                            return;
                        }
                    }
                    // This also runs for a numeric line that already has a value. It copies the
                    // cached default, which is 0 if DefaultValueAlphaNumericDescription never
                    // found a default item. In that case the pick stays 0.
                    if (ModelInstance.MeasuredValueAlphaNumeric == 0 && MeasurementValues.Count > 0)
                        ModelInstance.MeasuredValueAlphaNumeric = _defaultValueAlphanumericCode;
                }
            }
        }
        public bool IsEnabled
        {
            get
            {
                bool answer = true;
                // The line can be edited only when it is unlocked, not yet checked and
                // IsChangingAllowed holds.
                if (IsLocked || IsInspectionChecked || !IsChangingAllowed)
                {
                    answer = false;
                }
                return answer;
            }
            set { }
        }
        public bool IsConfirmAllowed
        {
            // The checked state is not considered here; IsCompleteEnabled adds that condition.
            get { return IsUpdateAllowed && !IsLocked; }
            set { }
        }
        public bool IsLocked
        {
            get
            {
                bool answer = false;
                // && binds tighter than ||. The line is locked when it is queued for upload and
                // unchanged since it was queued (both change times equal). It is also locked when
                // it was not created locally and has been measured (Measured or NotMeasured).
                if (ModelInstance.UpSyncQueueId != null && ModelInstance.LocalChangeTime == ModelInstance.UpSyncQueueLocalChangeTime ||
                        !Model.IsLocallyCreated(ModelInstance.SortLineNumber) && ModelInstance.InspectionStatus >= Inspection.Status.Measured)
                {
                    answer = true;
                }
                return answer;
            }
            set { }
        }
        public bool IsUnlocked
        {
            // Inverse of IsLocked, for bindings that need the opposite flag.
            get { return !IsLocked; }
            set { }
        }
        public string InspectionDisplayText
        {
            get
            {
                string answer = "";
                if (ModelInstance != null)
                {
                    // Composed from the measurement code and description as a code-style
                    // identifier. Without a model the text is empty.
                    answer = Model.ComposeReadableIdentifier(typeof(Inspection).Name, ModelInstance.MeasurementCode, ModelInstance.Description, ReadableIdentifierType.Code);
                }
                return answer;
            }
            set { }
        }
        public string PositionDisplayText
        {
            get
            {
                string answer = "";
                if (ModelInstance != null)
                {
                    // Same composition, applied to the position code and its description.
                    answer = Model.ComposeReadableIdentifier(typeof(MeasurementPosition).Name, ModelInstance.PositionCode, ModelInstance.PositionDescription, ReadableIdentifierType.Code);
                }
                return answer;
            }
            set { }
        }
        public string ItemSerialDisplayText
        {
            get
            {
                string answer = "";
                if (ModelInstance != null)
                {
                    // Unlike ItemDisplayText, this identifier includes the serial number next to
                    // the item code and description.
                    answer = Model.ComposeReadableIdentifier(typeof(Item).Name, ModelInstance.ItemCode, ModelInstance.SerialNumber, ModelInstance.ItemDescription, ReadableIdentifierType.Code);
                }
                return answer;
            }
            set { }
        }
        public bool HasSerial
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                // Both the item code and the serial number must be non-empty; either being null or
                // "" gives false.
                return (!string.IsNullOrEmpty(ModelInstance.ItemCode) && !string.IsNullOrEmpty(ModelInstance.SerialNumber));
            }
        }
        public bool IsPhysicalBreakdownApplicable
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                // Needs both the "PhysicalBreakdown" feature flag and a serialized item.
                return FeatureActive.Instance.IsActive("PhysicalBreakdown") && HasSerial;
            }
        }
        public string UnitDisplayText
        {
            get
            {
                string answer = "";
                if (ModelInstance != null)
                {
                    // The unit code is shown as-is, without composing an identifier.
                    answer = ModelInstance.UnitCode;
                }
                return answer;
            }
            set { }
        }
        public string ItemDisplayText
        {
            get
            {
                string answer = "";
                if (ModelInstance != null)
                {
                    answer = Model.ComposeReadableIdentifier(typeof(Item).Name, ModelInstance.ItemCode, ModelInstance.ItemDescription, ReadableIdentifierType.Code);
                }
                return answer;
            }
            set { }
        }
        public string ItemCodeDisplayText
        {
            get
            {
                string answer = "";
                if (ModelInstance != null)
                {
                    // ItemCode is trimmed here, so it must not be null when a model is present.
                    answer = ModelInstance.ItemCode.Trim();
                }
                return answer;
            }
            set { }
        }
        public bool IsItemEqualToActivityItem
        {
            get
            {
                bool answer = false;
                if (ModelInstance != null)
                {
                    // String == compares ordinally, so case or trailing spaces make codes differ.
                    // Two null codes count as equal.
                    if (ModelInstance.ItemCode == ModelInstance.ActivityItemCode)
                    {
                        answer = true;
                    }
                }
                return answer;
            }
        }
        public bool IsSerialNumberUnequalToActivitySerialNumber
        {
            get
            {
                bool answer = false;
                if (ModelInstance != null)
                {
                    // Ordinal comparison here as well, so a null serial and an empty serial count
                    // as different.
                    if (ModelInstance.SerialNumber != ModelInstance.ActivitySerialNumber)
                    {
                        answer = true;
                    }
                }
                return answer;
            }
        }
        public bool IsUpdateAllowed
        {
            // Updates need IsChangingAllowed and the company preference for inspections to both be
            // on.
            get { return IsChangingAllowed && AppCore.CompanyPreferences.IsUsingInspectonsAllowed; }
            set { }
        }
        public bool ShowDirtyIndicator
        {
            // BeginUpdate sets HasLock after a successful save. So the indicator appears after a
            // local save when the profile setting enables it.
            get { return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && ModelInstance.HasLock; }
            set { }
        }
        public double? MeasuredValueNumeric
        {
            get
            {
                double? result = null;
                if (ModelInstance.MeasuredValueNumeric.HasValue)
                {
                    double tempValue;
                    // The stored value is formatted through LnQuantity with the company display
                    // format and parsed back, so the bound number matches the shown decimals. If
                    // parsing fails, tempValue stays 0 and 0 is returned.
                    LnQuantity lnQuantity = new LnQuantity(ModelInstance.MeasuredValueNumeric, null, AppCore.CompanyPreferences.MeasuredValueDisplayFormat);
                    double.TryParse(lnQuantity.DisplayValue, out tempValue);
                    result = tempValue;
                }
                else
                {
                    result = null;
                }
                return result;
            }
            set
            {
                // The setter stores the raw value; rounding to the display format happens only on
                // read.
                ModelInstance.MeasuredValueNumeric = value;
            }
        }
        public string NumericInputFormatString
        {
            get
            {
                // Only the display format matters here, so no quantity is passed. For example, a
                // format with 2 decimals yields "n2".
                LnQuantity lnQuantity = new LnQuantity(null, null, AppCore.CompanyPreferences.MeasuredValueDisplayFormat);
                var numberOfDecimals = lnQuantity.GetNumberOfDecimalsFromDisplayFormat();
                return "n" + numberOfDecimals.ToString();
            }
            set { }
        }
        public string MeasuredValueAlphaNumeric
        {
            get
            {
                // No pick is returned as the text "0".
                return ModelInstance.MeasuredValueAlphaNumeric.ToString();
            }
            set
            {
                int temp = 0;
                // Empty or non-numeric text is stored as 0, the same as no pick.
                int.TryParse(value, out temp);
                ModelInstance.MeasuredValueAlphaNumeric = temp;
            }
        }
        public string TranslatedStatus
        {
            get
            {
                // The text reads IsInspectionChecked, not the model flag. So a measured line that
                // was not created locally shows as completed.
                if (IsInspectionChecked)
                    return CommonAppCore.LabelDictionary["Completed"].LabelText;
                else
                    return CommonAppCore.LabelDictionary["StatusOpen"].LabelText;
            }
        }
        public bool IsCompleteEnabled
        {
            // Complete and Continue exclude each other on the checked state: Complete applies to
            // an open line, Continue to a checked one.
            get { return IsConfirmAllowed && !IsInspectionChecked; }
        }
        public bool IsContinueEnabled
        {
            // Continue needs only update permission, not an unlocked line, unlike Complete.
            get{ return IsUpdateAllowed && IsInspectionChecked; }
        }
        #endregion
        #region  //=== Get (single) Model Instance ===
        //=====================================================================================================
        public ActivityInspectionItemModel GetInspectionItemModel(string serviceOrderCode, int activityLineNumber, string inspectionGuid)
        {
            // Loads one line by its key. It returns null when nothing is found, which BeginRefresh
            // relies on.
            return ActivityInspectionItemModel.GetInspectionItem(serviceOrderCode, activityLineNumber, inspectionGuid);
        }
        #endregion
        #region  //=== Get (many) ViewModelInstances ===
        //=====================================================================================================
        public static List<ActivityInspectionItemViewModel> GetInspectionItemViewModels(ActivityInspectionViewModel parent, ActivityModel activityModel)
        {
            // Builds one view model per stored line, in the order returned, and all of them share
            // the given parent. An activity without lines gives an empty list.
            List<ActivityInspectionItemModel> inspectionItems = ActivityInspectionItemModel.GetInspectionItems(activityModel.ServiceOrderCode, activityModel.ActivityLineNumber);

            List<ActivityInspectionItemViewModel> viewModelList = new List<ActivityInspectionItemViewModel>();
            foreach (ActivityInspectionItemModel item in inspectionItems)
            {
                // Setting ModelInstance in the initializer loads each line's measurement values,
                // so DefaultValueAlphaNumericDescription and the flags work right away.
                ActivityInspectionItemViewModel viewmodel = new ActivityInspectionItemViewModel { ModelInstance = item, Parent = parent };
                viewModelList.Add(viewmodel);
            }
            return viewModelList;
        }
        #endregion
        #region  //=== Start editing Instance ===
        //=====================================================================================================
        public void StartEditInspection(ActivityInspectionItemViewModel _inspectionItemViewModel)
        {
            // Publishes this view model as the sender and the given line as the one to edit.
            CommonAppCore.EventBus.Publish(new InspectionEditCommand(this, _inspectionItemViewModel));
        }
        #endregion
        #region //=== Update model instance ===
        //=====================================================================================================
        public void Update(System.Action<WriteResult, ActivityInspectionItemViewModel> callBack = null)
        {
            // A write is queued only for a dirty model. A clean model gets the callback at once,
            // on the calling thread, with a new WriteResult.
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("UpdateInspectionValue", s => BeginUpdate(s), r =>
                {
                    if (callBack != null)
                        callBack(r.Value, this);
                }, "Inspection");
            }
            else
            {
                if (callBack != null)
                    callBack(new WriteResult(), this);
            }
        }

        JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            // On success, HasLock is set and derived bindings are refreshed. A concurrency failure
            // publishes a message. Any other failure is only passed back through jobResult.
            WriteResult result = InspectionModel.Update(CommonAppCore.DataConnection, ModelInstance);

            if (result.IsSuccessful)
            {
                ModelInstance.HasLock = true;
                RefreshDerivedBindings();
            }
            else if (result.WriteState == WriteState.Concurrency)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
            }

            jobResult.Value = result;

            return jobResult;
        }

        public void Confirm(System.Action<WriteResult, ActivityInspectionItemViewModel> callBack = null)
        {
            // Unlike Update, Confirm skips the dirty check and always queues a write.
            CommonAppCore.JobQueue.AddJob<WriteResult>("ConfirmInspection", s => BeginConfirm(s), r =>
            {
                if (callBack != null)
                    callBack(r.Value, this);
            }, "Inspection");
        }

        JobResult<WriteResult> BeginConfirm(JobResult<WriteResult> jobResult)
        {
            // Flips the checked state before the write so the confirm update stores it. Setting it
            // to true can also fill in a default measured value (0 for a numeric line, or the
            // default pick). The flip reads the getter, which reports true for a completed line
            // that was not created locally, even when the model's flag is false. The flag is marked
            // dirty: one read as true counts as clean once cleared.
            IsInspectionChecked = !IsInspectionChecked;
            ModelInstance.PropertyBag.SetDirty(new List<string> { nameof(ModelInstance.IsChecked) });
            // Writes through the same InspectionModel.Update as BeginUpdate, passing
            // UpdateAction.Confirm and null for the argument in between.
            WriteResult result = InspectionModel.Update(CommonAppCore.DataConnection, ModelInstance, null, UpdateAction.Confirm);
            if (result.IsSuccessful)
            {
                // HasLock is not set here, unlike BeginUpdate.
                RefreshDerivedBindings();
            }
            else
            {
                // A failed write flips the flag back. A default that was filled in when the line
                // was set checked stays in the model; for example, a numeric value of 0 remains.
                IsInspectionChecked = !IsInspectionChecked;
                if (result.WriteState == WriteState.Concurrency)
                {
                    CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
                }
            }

            jobResult.Value = result;
            return jobResult;
        }

        //=====================================================================================================
        //=====================================================================================================
        public void RefreshDerivedBindings()
        {
            // Re-notifies properties that depend on the model state after a write. BeginRefresh
            // instead notifies all properties at once with an empty name.
            RaisePropertyChanged("IsAlphaNumeric");
            RaisePropertyChanged("IsNumeric");
            RaisePropertyChanged("IsAlphaNumericValueChecked");
            RaisePropertyChanged("IsCompleteEnabled");
            RaisePropertyChanged("IsContinueEnabled");
            RaisePropertyChanged("TranslatedStatus");
            RaisePropertyChanged("IsEnabled");
            RaisePropertyChanged("IsLocked");
            RaisePropertyChanged("IsUnlocked");
            RaisePropertyChanged("IsSerialNumberUnequalToActivitySerialNumber");
            RaisePropertyChanged("InspectionDisplayText");
            RaisePropertyChanged("PositionDisplayText");
            RaisePropertyChanged("ItemSerialDisplayText");
            RaisePropertyChanged("UnitDisplayText");
            RaisePropertyChanged("ShowDirtyIndicator");
            RaisePropertyChanged("MeasuredValueNumeric");
            RaisePropertyChanged("MeasuredValueAlphaNumeric");
        }
        #endregion        
    }
}
