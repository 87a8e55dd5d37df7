/*
 * Backs a screen that creates or edits one inspection for an assignment. It holds an
 * ActivityNewInspectionModel, lookup lists for items, serialized items, measurement types,
 * positions and values, and many flags that decide which inputs are editable or visible. New and
 * Edit queue background jobs (BeginNew, BeginEdit) that build the model; when those jobs complete,
 * Refresh sets IsChangingAllowed and raises notifications for the derived flags. Insert and Update
 * queue write jobs only when the model is dirty, and hand a WriteResult to the caller's callback.
 * The item, serial and barcode handlers keep ItemCode, SerialNumber and SerializedItems
 * consistent, then re-raise the flags, because the flags are computed on every read rather than
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using static Dorveren.MobileX.Common.Entity;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels;

public class ActivityNewInspectionViewModel : DetailViewModel
{
    /// <summary>
    /// The assignment the inspection belongs to. Initialize sets it, and New sets it only when
    /// passed a non-null value, so otherwise the previous assignment stays. BeginNew uses it to
    /// create the model, and Refresh uses it to decide whether an existing inspection may change.
    /// </summary>
    private AssignmentModel _assignment;

    /// <summary>
    /// Set only by MeasurementTypeSelected. While it is null, IsNumeric and IsAlphaNumeric are both
    /// false, both value labels are null and the display text is empty.
    /// </summary>
    private MeasurementType _selectedMeasurementType;

    /// <summary>
    /// Stops Insert from queuing a second insert job while one is pending. It is set before the job
    /// is queued and cleared only after the callback has run. Update does not read it.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Created in the constructor, where it forwards each CacheCleared message's Content to
    /// RefreshCachedLists. Dispose releases it.
    /// </summary>
    private WeakSubscription<CacheCleared> _cacheClearedSubscription;

    /// <summary>
    /// Plain storage with no change notification.
    /// </summary>
    private string _scannedSerialNumberBarcode;

    /// <summary>
    /// Backing field. PopulateSerializedItems sets it to true when no item code is given and to
    /// false once a serial list has been loaded for an item.
    /// </summary>
    private bool _IsSerialNumberInputWithoutItemVisible;

    public ActivityNewInspectionModel ModelInstance
    {
        get
        {
            return GetValue<ActivityNewInspectionModel>();
        }
        set
        {
            SetValue(value);
        }
    }

    /// <summary>
    /// Loaded by GetLists with the service-item condition from GetItemFilterSql.
    /// </summary>
    public PagedList<CodeDescriptionEntity> PagedItems
    {
        get
        {
            return GetValue<PagedList<CodeDescriptionEntity>>();
        }
        set
        {
            SetNewValue(value);
        }
    }

    /// <summary>
    /// Serial entries for the current ItemCode. It is replaced only when PopulateSerializedItems
    /// receives a non-blank item code; clearing the item leaves the previous collection in place.
    /// </summary>
    public ObservableCollection<CodeDescriptionEntity> SerializedItems
    {
        get
        {
            return GetValue<ObservableCollection<CodeDescriptionEntity>>();
        }
        set
        {
            SetValue(value);
        }
    }

    /// <summary>
    /// Loaded by GetLists, limited by the SRI.IsServiceItem = 1 condition.
    /// </summary>
    public PagedList<CodeDescriptionEntity> PagedSerializedItems
    {
        get
        {
            return GetValue<PagedList<CodeDescriptionEntity>>();
        }
        set
        {
            SetNewValue(value);
        }
    }

    public List<CodeDescriptionEntity> MeasurementTypes
    {
        get
        {
            return GetValue<List<CodeDescriptionEntity>>();
        }
        set
        {
            SetValue(value);
        }
    }

    public List<CodeDescriptionEntity> MeasurementPositions
    {
        get
        {
            return GetValue<List<CodeDescriptionEntity>>();
        }
        set
        {
            SetValue(value);
        }
    }

    /// <summary>
    /// Values for the current measurement code, reloaded by BeginEdit and MeasurementTypeSelected.
    /// IsAlphaNumeric reads its count.
    /// </summary>
    public List<CodeDescriptionEntity> MeasurementValues
    {
        get
        {
            return GetValue<List<CodeDescriptionEntity>>();
        }
        set
        {
            SetValue(value);
        }
    }

    public string InstructionText
    {
        get
        {
            return GetValue<string>();
        }
        set
        {
            SetValue(value);
        }
    }

    public bool IsAlphaNumeric
    {
        get
        {
            bool result = false;
            if (_selectedMeasurementType != null)
            {
                // Needs an alphanumeric type and more than one value. For example, an alphanumeric
                // type with a single value gives false here and also false in IsNumeric, so both
                // value labels come out null.
                result = _selectedMeasurementType.Type.Equals(MeasuredValueType.Alphanumeric) && MeasurementValues.Count > 1;
            }
            return result;
        }
    }

    /// <summary>
    /// Key built as ItemCode, then the PKS separator text, then SerialNumber. It is null unless
    /// both parts are non-empty. The setter discards assigned values, so the key always follows the
    /// model.
    /// </summary>
    public string SerializedItemPk
    {
        get
        {
            if (ModelInstance == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(ModelInstance.ItemCode) && !string.IsNullOrEmpty(ModelInstance.SerialNumber))
            {
                return string.Concat(ModelInstance.ItemCode, PKS.ToString(), ModelInstance.SerialNumber);
            }
            return null;
        }
        set
        {
        }
    }

    public string ScannedSerialNumberBarcode
    {
        get
        {
            return _scannedSerialNumberBarcode;
        }
        set
        {
            _scannedSerialNumberBarcode = value;
        }
    }

    public bool IsNumeric
    {
        get
        {
            bool result = false;
            if (_selectedMeasurementType != null)
            {
                // Every type other than Alphanumeric counts as numeric, whatever MeasurementValues
                // holds.
                result = _selectedMeasurementType.Type != MeasuredValueType.Alphanumeric;
            }
            return result;
        }
    }

    public bool IsItemEditable => InspectionBusinessRules.IsItemEditable(ModelInstance) && IsChangingAllowed;

    public bool IsScanBarcodeItemEnabled
    {
        get
        {
            if (ModelInstance == null)
            {
                return false;
            }
            if (IsItemEditable)
            {
                return true;
            }
            return false;
        }
        set
        {
        }
    }

    /// <summary>
    /// Needs the business rule and IsChangingAllowed. Once an item is chosen, it also needs at
    /// least one entry in SerializedItems, so an item that has no listed serials locks the serial
    /// input.
    /// </summary>
    public bool IsSerialNumberEditable
    {
        get
        {
            if (!InspectionBusinessRules.IsSerialNumberEditable(ModelInstance))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(ModelInstance?.ItemCode))
            {
                ObservableCollection<CodeDescriptionEntity> serializedItems = SerializedItems;
                if (serializedItems == null || serializedItems.Count <= 0)
                {
                    return false;
                }
            }
            return IsChangingAllowed;
        }
    }

    public bool IsNewSerialNumberEnabled
    {
        get
        {
            if (ModelInstance == null)
            {
                return false;
            }
            // Unlike IsScanBarcodeItemEnabled, this also needs a chosen item code.
            if (IsItemEditable && !string.IsNullOrEmpty(ModelInstance.ItemCode) && IsChangingAllowed)
            {
                return true;
            }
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
            {
                return false;
            }
            if (IsSerialNumberEditable)
            {
                return true;
            }
            return false;
        }
        set
        {
        }
    }

    public bool IsItemHyperlinkActive
    {
        get
        {
            if (ModelInstance == null)
            {
                return false;
            }
            // Both hyperlink flags also depend on the EasyNavigationToItemSerialInformation
            // feature, so they stay false when that feature is off, even if the value is filled
            // in.
            return !string.IsNullOrEmpty(ModelInstance.ItemCode) && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
        }
    }

    public bool IsSerialNumberHyperlinkActive
    {
        get
        {
            if (ModelInstance == null)
            {
                return false;
            }
            return !string.IsNullOrEmpty(ModelInstance.SerialNumber) && FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
        }
    }

    public bool IsMeasurementTypeEditable => InspectionBusinessRules.IsMeasurementTypeEditable(ModelInstance) && IsChangingAllowed;

    public bool IsPositionEditable => InspectionBusinessRules.IsPositionEditable(ModelInstance) && IsChangingAllowed;

    public bool IsInstructionTextVisible
    {
        get
        {
            if (ModelInstance == null)
            {
                return false;
            }
            // Needs both a selected measurement code and non-blank instruction text.
            return !string.IsNullOrEmpty(ModelInstance.MeasurementCode) && !string.IsNullOrWhiteSpace(InstructionText);
        }
    }

    /// <summary>
    /// New sets this to false and Edit sets it to true, in each case before the job is queued.
    /// </summary>
    public bool IsInEditMode
    {
        get
        {
            return GetValue<bool>();
        }
        set
        {
            SetValue(value);
        }
    }

    public string MeasuredValueLabel
    {
        get
        {
            string result = null;
            // IsNumeric and IsAlphaNumeric are never both true, so at most one branch assigns. The
            // numeric message is formatted with the type's unit code.
            if (IsNumeric)
            {
                result = Messages["MeasuredValueMessage", _selectedMeasurementType.UnitCode];
            }
            if (IsAlphaNumeric)
            {
                result = Labels["MeasuredValue"].LabelText;
            }
            return result;
        }
        set
        {
        }
    }

    public string PreviousMeasuredValueLabel
    {
        get
        {
            string result = null;
            if (IsNumeric)
            {
                result = Messages["PreviousMeasuredValueMessage", _selectedMeasurementType.UnitCode];
            }
            if (IsAlphaNumeric)
            {
                result = Labels["PreviousMeasuredValue"].LabelText;
            }
            return result;
        }
        set
        {
        }
    }

    public string SelectedMeasurementTypeDisplayText
    {
        get
        {
            string result = "";
            if (_selectedMeasurementType != null)
            {
                result = Model.ComposeReadableIdentifier(typeof(Inspection).Name, _selectedMeasurementType.Code, _selectedMeasurementType.Description);
            }
            return result;
        }
        set
        {
        }
    }

    public double? MeasuredValueNumeric
    {
        get
        {
            double? result = null;
            // Formats the stored value with the company's MeasuredValueDisplayFormat, then parses
            // the text back, so the result is the rounded display value. If parsing fails,
            // TryParse leaves 0, so the result is 0 rather than null.
            if (ModelInstance?.MeasuredValueNumeric.HasValue ?? false)
            {
                double parsedValue;
                _ = double.TryParse(new LnQuantity(ModelInstance.MeasuredValueNumeric, null, AppCore.CompanyPreferences.MeasuredValueDisplayFormat).DisplayValue, out parsedValue);
                result = parsedValue;
            }
            return result;
        }
        set
        {
            // Writes the raw value with no rounding and no change notification.
            ModelInstance.MeasuredValueNumeric = value;
        }
    }

    public string MeasuredValueAlphaNumeric
    {
        get
        {
            if (ModelInstance == null)
            {
                return null;
            }
            return ModelInstance.MeasuredValueAlphaNumeric.ToString();
        }
        set
        {
            // Text that is not an integer stores 0. For example, "12" stores 12 and "12a" stores
            // 0.
            int.TryParse(value, out var parsedValue);
            ModelInstance.MeasuredValueAlphaNumeric = parsedValue;
            RaisePropertyChanged(nameof(MeasuredValueAlphaNumeric));
        }
    }

    public bool IsScanBarcodeItemVisible
    {
        get
        {
            if (ModelInstance == null)
            {
                return false;
            }
            // Needs the BarcodeScanning feature, the profile's item-barcode setting and
            // IsItemEditable. Any one of them false hides the button.
            return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeItemCode && IsItemEditable;
        }
        set
        {
        }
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
            RaisePropertyChanged(nameof(IsSerialNumberInputWithoutItemVisible));
        }
    }

    public bool IsNewSerialButtonVisible
    {
        get
        {
            // Needs the company preference that allows creating serials, as well as
            // IsItemEditable.
            return AppCore.CompanyPreferences.IsCreatingSerialsAllowed && IsItemEditable;
        }
        set
        {
        }
    }

    public bool IsScanBarcodeSerialNumberVisible
    {
        get
        {
            if (ModelInstance == null)
            {
                return false;
            }
            // Same three-way check as IsScanBarcodeItemVisible, but with the profile's
            // serial-number setting.
            return FeatureActive.Instance.IsActive("BarcodeScanning") && AppCore.ProfileEnvironmentSettings.ScanBarcodeSerialNumber && IsItemEditable;
        }
        set
        {
        }
    }

    public bool IsSaveButtonVisible => IsChangingAllowed;

    /// <summary>
    /// Subscribes to cache-cleared messages for the lifetime of the view model.
    /// </summary>
    public ActivityNewInspectionViewModel()
    {
        _cacheClearedSubscription = new WeakSubscription<CacheCleared>(delegate (CacheCleared x)
        {
            RefreshCachedLists(x.Content);
        });
    }

    public void Initialize(AssignmentModel assignment)
    {
        _assignment = assignment;
        // Lists are loaded on the job queue, not on the caller's thread.
        CommonAppCore.JobQueue.AddJob("InitializeActivityNewInspection", (JobResult s) => BeginInitialize(s), "Item", "MeasurementType", "MeasurementPosition");
    }

    /// <summary>
    /// Runs as the queued initialization job and returns the incoming result unchanged.
    /// </summary>
    public JobResult BeginInitialize(JobResult jobResult)
    {
        GetLists();
        RefreshCachedLists();
        return jobResult;
    }

    /// <summary>
    /// A new inspection is always editable. An existing one asks the business rules, given the
    /// model and the assignment. All derived flags are then re-raised, since each reads
    /// IsChangingAllowed.
    /// </summary>
    public void Refresh(bool isNew = false)
    {
        if (isNew)
        {
            SetIsChangingAllowed(isChangingAllowed: true);
        }
        else
        {
            SetIsChangingAllowed(InspectionBusinessRules.CanInspectionBeChanged(ModelInstance, _assignment));
        }
        RefreshDerivedProperties();
    }

    /// <summary>
    /// MeasurementValues is not loaded here, because it depends on the selected measurement code.
    /// </summary>
    public void GetLists()
    {
        PagedItems = Item.GetPagedList(GetItemFilterSql);
        PagedSerializedItems = SerializedItemCodeDescriptionEntity.GetSerialAndItemPagedList(() => "SRI.IsServiceItem = 1");
        MeasurementTypes = AppCore.GetCodeDescriptions<MeasurementType>();
        MeasurementPositions = AppCore.GetCodeDescriptions<MeasurementPosition>();
    }

    public void RefreshCachedLists(string listName = null)
    {
        if (listName != null)
        {
            _ = listName == "Item";
        }
    }

    /// <summary>
    /// Releases the subscription before the base class disposes.
    /// </summary>
    public override void Dispose()
    {
        _cacheClearedSubscription?.Dispose();
        base.Dispose();
    }

    public void New(AssignmentModel assignment = null, Action editCompleted = null)
    {
        IsInEditMode = false;
        if (assignment != null)
        {
            _assignment = assignment;
        }
        // The completion refreshes with isNew set to true, so changes are allowed, and only then
        // invokes editCompleted.
        CommonAppCore.JobQueue.AddJob("NewInspection", (JobResult<ActivityNewInspectionModel> s) => BeginNew(s), delegate (JobResult<ActivityNewInspectionModel> r)
        {
            Refresh(isNew: true);
            editCompleted?.Invoke();
        }, "Inspection");
    }

    public JobResult<ActivityNewInspectionModel> BeginNew(JobResult<ActivityNewInspectionModel> jobResult)
    {
        // The serial list is prepared before ModelInstance is replaced. A model without an item
        // code just switches on serial input without an item.
        ActivityNewInspectionModel activityNewInspectionModel = ActivityNewInspectionModel.New(_assignment);
        if (!string.IsNullOrEmpty(activityNewInspectionModel.ItemCode))
        {
            RefreshSerializedItems(activityNewInspectionModel.ItemCode);
        }
        else
        {
            RefreshSerializedItems();
        }
        ModelInstance = activityNewInspectionModel;
        jobResult.Value = ModelInstance;
        return jobResult;
    }

    public void Insert(Action<WriteResult> callBack = null)
    {
        // Returns silently while a save is pending, so the callback is not invoked for the
        // duplicate call.
        if (_saving)
        {
            return;
        }
        if (ModelInstance.IsDirty())
        {
            _saving = true;
            CommonAppCore.JobQueue.AddJob("InsertInspection", (JobResult<WriteResult> s) => BeginInsert(s), delegate (JobResult<WriteResult> r)
            {
                callBack?.Invoke(r.Value);
                _saving = false;
            }, "Inspection");
        }
        else
        {
            // A model with no changes skips the write and reports a new, unset WriteResult
            // straight away.
            callBack?.Invoke(new WriteResult());
        }
    }

    /// <summary>
    /// Runs as the queued insert job. The write result travels to Insert's completion through
    /// jobResult.Value.
    /// </summary>
    public JobResult<WriteResult> BeginInsert(JobResult<WriteResult> jobResult)
    {
        WriteResult writeResult = ModelInstance.Insert();
        // Only a database inconsistency on insert shows the message, as on update; other failures
        // are left to the caller through the returned result.
        if (!writeResult.IsSuccessful && writeResult.WriteState == WriteState.DatabaseInconsistency)
        {
            CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
        }
        jobResult.Value = writeResult;
        return jobResult;
    }

    public void Edit(ActivityInspectionItemModel activityInspectionItemModel, Action editCompleted = null)
    {
        IsInEditMode = true;
        // The completion calls Refresh without isNew, so the business rules decide whether this
        // inspection can still change.
        CommonAppCore.JobQueue.AddJob("EditInspection", (JobResult<ActivityNewInspectionModel> s) => BeginEdit(s, activityInspectionItemModel), delegate (JobResult<ActivityNewInspectionModel> r)
        {
            Refresh();
            editCompleted?.Invoke();
        }, "Inspection");
    }

    public JobResult<ActivityNewInspectionModel> BeginEdit(JobResult<ActivityNewInspectionModel> jobResult, ActivityInspectionItemModel listItemModel)
    {
        // Reads the stored inspection for the list item. If the read returns null, it falls back
        // to a new entity built from the list item.
        ActivityNewInspectionModel activityNewInspectionModel = ActivityNewInspectionModel.Read(listItemModel) ?? UpdatableEntity.New<ActivityNewInspectionModel>(listItemModel);
        if (!activityNewInspectionModel.MeasuredTime.HasValue)
        {
            // A missing measured time defaults to the current UTC time. This happens before
            // UpdateOriginalValues runs.
            activityNewInspectionModel.MeasuredTime = DateTime.UtcNow;
        }
        activityNewInspectionModel.UpdateOriginalValues();
        MeasurementValues = AppCore.GetCodeDescriptions<MeasurementValue>(activityNewInspectionModel.MeasurementCode);
        RefreshSerializedItems(activityNewInspectionModel.ItemCode);
        ModelInstance = activityNewInspectionModel;
        jobResult.Value = ModelInstance;
        // Called last because it reads ModelInstance.MeasurementCode, which needs ModelInstance to
        // be assigned first.
        MeasurementTypeSelected();
        return jobResult;
    }

    public void Update(Action<WriteResult> callBack = null)
    {
        // Unlike Insert, this has no pending-save guard, and an unchanged model gets a new
        // WriteResult without a write.
        if (ModelInstance.IsDirty())
        {
            CommonAppCore.JobQueue.AddJob("UpdateInspection", (JobResult<WriteResult> s) => BeginUpdate(s), delegate (JobResult<WriteResult> r)
            {
                callBack?.Invoke(r.Value);
            }, "Inspection");
        }
        else
        {
            callBack?.Invoke(new WriteResult());
        }
    }

    /// <summary>
    /// Runs as the queued update job, with the same database-inconsistency message rule as
    /// BeginInsert.
    /// </summary>
    public JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
    {
        WriteResult writeResult = ModelInstance.Update();
        if (!writeResult.IsSuccessful && writeResult.WriteState == WriteState.DatabaseInconsistency)
        {
            CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
        }
        jobResult.Value = writeResult;
        return jobResult;
    }

    public void ItemChanged(bool clearSerial = true)
    {
        // A blank item code clears both item and serial and stops there.
        if (string.IsNullOrEmpty(ModelInstance.ItemCode))
        {
            ClearSelectedItemAndSerial();
            return;
        }
        if (clearSerial)
        {
            // A serial chosen for the previous item is dropped by default. Callers that set item
            // and serial together pass false to keep it.
            ModelInstance.SerialNumber = null;
        }
        RefreshSerializedItems(ModelInstance.ItemCode);
    }

    /// <summary>
    /// Re-raises every flag that depends on ItemCode, SerialNumber or SerializedItems after the
    /// list has been rebuilt.
    /// </summary>
    public void RefreshSerializedItems(string itemCode = null)
    {
        ClearItemError();
        PopulateSerializedItems(itemCode);
        RaisePropertyChanged(nameof(SerializedItemPk));
        RaisePropertyChanged(nameof(IsSerialNumberEditable));
        RaisePropertyChanged(nameof(IsNewSerialNumberEnabled));
        RaisePropertyChanged(nameof(IsScanBarcodeSerialNumberEnabled));
        RaisePropertyChanged(nameof(IsItemHyperlinkActive));
        RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));
    }

    public void ClearSelectedItemAndSerial()
    {
        ModelInstance.ItemCode = null;
        ModelInstance.SerialNumber = null;
        // With no item code, this only turns on serial input without an item; SerializedItems
        // keeps its previous contents.
        PopulateSerializedItems();
        RaisePropertyChanged(nameof(SerializedItemPk));
        RaisePropertyChanged(nameof(IsSerialNumberEditable));
        RaisePropertyChanged(nameof(IsNewSerialNumberEnabled));
        RaisePropertyChanged(nameof(IsScanBarcodeSerialNumberEnabled));
        RaisePropertyChanged(nameof(IsItemHyperlinkActive));
        RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));
    }

    public void PopulateSerializedItems(string itemCode = null)
    {
        if (string.IsNullOrWhiteSpace(itemCode))
        {
            IsSerialNumberInputWithoutItemVisible = true;
            return;
        }
        // Keeps only entries whose Filter1 equals "1". An empty result makes
        // IsSerialNumberEditable false while an item is chosen.
        SerializedItems = new ObservableCollection<CodeDescriptionEntity>((from x in AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(itemCode)
                                                                           where x.Filter1 == "1"
                                                                           select x).ToList());
        IsSerialNumberInputWithoutItemVisible = false;
    }

    public void MeasurementTypeSelected()
    {
        ClearMeasurementTypeError();
        // A null measurement code clears the instruction text.
        SetInstructionText(ModelInstance.MeasurementCode);
        // MeasurementValues must be set before IsAlphaNumeric is raised, because that flag reads
        // its count.
        MeasurementValues = AppCore.GetCodeDescriptions<MeasurementValue>(ModelInstance.MeasurementCode);
        _selectedMeasurementType = ActivityNewInspectionModel.GetMeasurementType(ModelInstance.MeasurementCode);
        RaisePropertyChanged(nameof(IsAlphaNumeric));
        RaisePropertyChanged(nameof(IsNumeric));
        RaisePropertyChanged(nameof(MeasuredValueLabel));
        RaisePropertyChanged(nameof(PreviousMeasuredValueLabel));
        RaisePropertyChanged(nameof(IsInstructionTextVisible));
        RaisePropertyChanged(nameof(SelectedMeasurementTypeDisplayText));
    }

    public void SerialNumberSelected()
    {
        ClearSerialNumberError();
        RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));
    }

    /// <summary>
    /// Code3 carries the item code and Code2 the serial number, as TrySetSerializedItemBarcode
    /// builds them.
    /// </summary>
    public void OnSerialWithoutItemSelected(CodeDescriptionEntity codeDescriptionEntity)
    {
        // The entry is applied only when it names a different, non-blank item that exists and is a
        // service item. If Code3 equals the current ItemCode, SerialNumber is left as it is.
        if (ModelInstance.ItemCode != codeDescriptionEntity.Code3 && !string.IsNullOrWhiteSpace(codeDescriptionEntity.Code3))
        {
            Item itemByCode = Item.GetItemByCode(codeDescriptionEntity.Code3);
            if (itemByCode != null && itemByCode.IsServiceItem)
            {
                ModelInstance.ItemCode = codeDescriptionEntity.Code3;
                ModelInstance.SerialNumber = codeDescriptionEntity.Code2;
                // Passes false so that the serial just assigned survives ItemChanged.
                ItemChanged(clearSerial: false);
            }
        }
        RaisePropertyChanged(nameof(IsItemHyperlinkActive));
        RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));
    }

    /// <summary>
    /// An empty serial number is ignored without queuing a job. The completion re-raises all
    /// derived properties.
    /// </summary>
    public void UseNewSerial(string serialNumber)
    {
        if (!string.IsNullOrEmpty(serialNumber))
        {
            CommonAppCore.JobQueue.AddJob("UseSerialNumber", (JobResult s) => BeginUseNewSerial(s, serialNumber), delegate
            {
                RefreshDerivedProperties();
            }, "SerializedItem");
        }
    }

    public JobResult BeginUseNewSerial(JobResult jobResult, string serialNumber)
    {
        // Reloads the serial list for the current item first, so the check below runs against
        // fresh entries.
        ItemChanged(clearSerial: false);
        // The serial is taken only if it is editable and listed, matching Code exactly with case
        // counted. For example, "s1" does not match an entry "S1", and SerialNumber is left
        // unchanged.
        if (IsSerialNumberEditable && SerializedItems != null && SerializedItems.Count > 0 && SerializedItems.Where((CodeDescriptionEntity x) => x.Code == serialNumber).FirstOrDefault() != null)
        {
            ModelInstance.SerialNumber = serialNumber;
        }
        return jobResult;
    }

    /// <summary>
    /// Does nothing, and does not call back, when there is no model or the barcode is empty.
    /// </summary>
    public void TrySetItemBarcode(string barcode, Action<string, bool> callBack)
    {
        if (ModelInstance == null || string.IsNullOrEmpty(barcode))
        {
            return;
        }
        bool applied = false;
        List<Item> list = Item.SearchItemCode(CommonAppCore.DataConnection, barcode, GetItemFilterSql);
        // Only a single match is applied. A barcode that matches zero items, or two or more,
        // reports false to the callback.
        if (list != null && list.Count() == 1)
        {
            ModelInstance.ItemCode = list[0].Code;
            ItemChanged();
            applied = true;
        }
        callBack?.Invoke(barcode, applied);
    }

    public void TrySetSerializedItemBarcode(string barcode, Action<string, bool> callBack)
    {
        if (ModelInstance == null || string.IsNullOrEmpty(barcode))
        {
            return;
        }
        bool applied = false;
        // Without a chosen item, the barcode is searched across service-item serials. With a
        // chosen item, it is matched only against the loaded SerializedItems.
        if (IsSerialNumberInputWithoutItemVisible)
        {
            List<SerializedItem> list = SerializedItem.SearchSerialNumber(CommonAppCore.DataConnection, barcode, null, "SRI.IsServiceItem = 1");
            if (list != null && list.Count() == 1)
            {
                SerializedItem serializedItem = list[0];
                // Passes Pk, serial number and item code in the Code, Code2 and Code3 slots that
                // OnSerialWithoutItemSelected reads.
                OnSerialWithoutItemSelected(new CodeDescriptionEntity
                {
                    Code = serializedItem.Pk,
                    Code2 = serializedItem.SerialNumber,
                    Code3 = serializedItem.ItemCode
                });
                applied = true;
            }
        }
        else
        {
            IEnumerable<CodeDescriptionEntity> serializedItems = SerializedItems;
            if (serializedItems != null)
            {
                // Matching ignores case. For example, barcode "ab12" matches entry "AB12", and the
                // stored SerialNumber is the entry's "AB12".
                IEnumerable<CodeDescriptionEntity> matchingSerials = serializedItems.Where((CodeDescriptionEntity x) => x.Code.Equals(barcode, StringComparison.OrdinalIgnoreCase));
                if (matchingSerials != null && matchingSerials.Count() == 1)
                {
                    ModelInstance.SerialNumber = matchingSerials.First().Code;
                    SerialNumberSelected();
                    applied = true;
                }
            }
        }
        callBack?.Invoke(barcode, applied);
    }

    private void SetInstructionText(string measurementCode = null)
    {
        if (measurementCode == null)
        {
            InstructionText = null;
        }
        else
        {
            InstructionText = ActivityNewInspectionModel.GetInstructionText(measurementCode);
        }
    }

    /// <summary>
    /// Builds the service-item condition for the given table alias. For example, alias "X" gives
    /// "X.IsServiceItem = 1".
    /// </summary>
    private string GetItemFilterSql(string alias)
    {
        return alias + ".IsServiceItem = 1";
    }

    /// <summary>
    /// These three error clears are no-ops when there is no model.
    /// </summary>
    public void ClearMeasurementTypeError()
    {
        ModelInstance?.ClearMeasurementTypeError();
    }

    public void ClearSerialNumberError()
    {
        ModelInstance?.ClearSerialNumberError();
    }

    public void ClearItemError()
    {
        ModelInstance?.ClearItemError();
    }

    /// <summary>
    /// Property names are given as string literals, so renaming a property means updating this list
    /// too.
    /// </summary>
    private void RefreshDerivedProperties(string activatingPropertyName = null)
    {
        RaisePropertyChanged("MeasuredDate");
        RaisePropertyChanged("MeasuredTime");
        RaisePropertyChanged("SerializedItemPk");
        RaisePropertyChanged("IsItemEditable");
        RaisePropertyChanged("IsScanBarcodeItemEnabled");
        RaisePropertyChanged("IsSerialNumberEditable");
        RaisePropertyChanged("IsMeasurementTypeEditable");
        RaisePropertyChanged("IsNewSerialNumberEnabled");
        RaisePropertyChanged("IsScanBarcodeSerialNumberEnabled");
        RaisePropertyChanged("IsItemHyperlinkActive");
        RaisePropertyChanged("IsSerialNumberHyperlinkActive");
        RaisePropertyChanged("IsPositionEditable");
        RaisePropertyChanged("IsScanBarcodeItemVisible");
        RaisePropertyChanged("IsNewSerialButtonVisible");
        RaisePropertyChanged("IsScanBarcodeSerialNumberVisible");
        RaisePropertyChanged("IsInAddMode");
        RaisePropertyChanged("MeasuredValueNumeric");
        RaisePropertyChanged("MeasuredValueAlphaNumeric");
        RaisePropertyChanged("IsSaveButtonVisible");
        RaisePropertyChanged("IsInstructionTextVisible");
    }
}
