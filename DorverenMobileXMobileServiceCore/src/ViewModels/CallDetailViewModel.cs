/*
 * Backs the page that adds or edits a call. New and Edit set the mode and labels at once, then
 * queue a job that fills the lookup lists and puts a new or loaded CallDetailModel into
 * ModelInstance. Insert and Update later queue a write of that same ModelInstance and pass the
 * WriteResult to the caller's callback. The constructor wires ItemEntry to read and write the item
 * code, serial number and serialized flag directly on ModelInstance, so item entry works only once
 * a model is loaded. Changing the activity duration recomputes the latest finish, and
 * RefreshDerivedProperties re-announces computed values after loads and item selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using EntityItem = Dorveren.MobileX.MobileService.Core.Entities.Item;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class CallDetailViewModel : DetailViewModel
    {
        #region FIELDS

        /// <summary>
        /// Holds the call last passed to Edit; New clears it.
        /// </summary>
        private ICall _call;
        /// <summary>
        /// Set just before an insert job is queued and cleared in its completion, after the
        /// caller's callback has run, so a second Insert in between is dropped.
        /// </summary>
        private bool _saving;

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Created at field initialisation, before the constructor body runs, so InitItemEntry can
        /// wire it straight away.
        /// </summary>
        public ItemEntryViewModel ItemEntry { get; set; } = new ItemEntryViewModel();

        #endregion

        #region CONSTRUCTOR

        public CallDetailViewModel()
        {
            InitItemEntry();
        }

        private void InitItemEntry()
        {
            ItemEntry.SetAddSerialNumberEnabled(true);
            ItemEntry.SetScanItemBarcodeEnabled(true);
            ItemEntry.SetScanSerializedItemBarcodeEnabled(true);

            // The getters use null-conditional access and give null or false before a model is
            // loaded, but the setters dereference ModelInstance directly, so they need BeginNew or
            // BeginEdit to have assigned a model first.
            ItemEntry.GetItemCode = () => ModelInstance?.ItemCode;
            ItemEntry.SetItemCode = item => { ModelInstance.ItemCode = item; };

            ItemEntry.GetSerialNumberCode = () => ModelInstance?.SerialNumber;
            ItemEntry.SetSerialNumberCode = serializedItem => { ModelInstance.SerialNumber = serializedItem; };

            ItemEntry.GetIsItemSerialized = () => ModelInstance?.IsItemSerialized ?? false;
            ItemEntry.SetIsItemSerialized = isSerialized => { ModelInstance.IsItemSerialized = isSerialized; };

            // These are read through the properties on every call, so item entry always sees the
            // current IsChangingAllowed rather than a copy taken here.
            ItemEntry.GetIsItemEditable = () => IsItemEditable;
            ItemEntry.GetIsSerializedItemEditable = () => IsSerialNumberEditable;
            ItemEntry.GetIsChangingAllowed = () => IsChangingAllowed;

            // Both are passed as method groups, so ItemEntry calls back into this view model when
            // serial fields are added or an item is picked.
            ItemEntry.GetAddSerialFields = GetAddSerialFields;
            ItemEntry.OnItemSelected = OnItemSelected;

            // Items are limited to service items: GetItemFilterSql gets the query's alias, so an
            // alias "I" yields "I.IsServiceItem = 1". The serialized list uses the fixed alias SRI
            // instead.
            ItemEntry.GetPagedItemList = () => EntityItem.GetPagedList(GetItemFilterSql);
            ItemEntry.GetPagedSerializedItemList = () => SerializedItemCodeDescriptionEntity.GetSerialAndItemPagedList(() => "SRI.IsServiceItem = 1");
            // The lookup key joins "OnItem", the Entity.PKS separator and the item code, and only
            // entries whose Filter1 is "1" are kept.
            ItemEntry.GetSerializedItemFilteredByItemList = item => AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>($"OnItem{Entity.PKS}{item}").Where<CodeDescriptionEntity>(x => x.Filter1 == "1").ToList();

            ItemEntry.GetItemByCode = item => EntityItem.GetItemByCode(item);
            ItemEntry.SearchItemCode = item => EntityItem.SearchItemCode(CommonAppCore.DataConnection, item, GetItemFilterSql);

            ItemEntry.ItemLabel = CommonAppCore.LabelDictionary["Item"].LabelText;
            ItemEntry.SerialNumberLabel = CommonAppCore.LabelDictionary["SerialNumber"].LabelText;
        }

        #endregion

        #region DISPOSE

        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion

        #region NEW

        /// <summary>
        /// The header and labels change immediately, but the model itself is only created later,
        /// when the queued BeginNew job runs.
        /// </summary>
        public void New()
        {
            IsInEditMode = false;
            _call = null;

            HeaderText = Labels["AddCall"].LabelText;
            ConfirmActionText = Labels["ConfirmInsertCall"].LabelText;

            // A new call is always editable; Edit sets this from the business rules instead.
            SetIsChangingAllowed(true);

            // The job is given the table names from GetTablesForNewCall along with the work to
            // run.
            CommonAppCore.JobQueue.AddJob("BeginNewCallDetail", s => BeginNew(s), GetTablesForNewCall());
        }

        public JobResult BeginNew(JobResult jobResult)
        {
            // The defaults are set before the model turns New, so they make it dirty and Insert
            // writes it (values set on a New model are not dirty).
            var jobResultValue = Dorveren.MobileX.Common.Model.New<CallDetailModel>(CallBusinessRules.SetDefaultsForNewCall);

            // The lookup lists are filled before ModelInstance is replaced.
            PopulateLists();

            ModelInstance = jobResultValue;
            // ItemEntry is refreshed against the new model first, and the view model's computed
            // properties are re-raised after it.
            ItemEntry.Refresh();
            RefreshDerivedProperties();

            return jobResult;
        }

        #endregion

        #region INSERT

        /// <summary>
        /// A call made while an insert is pending returns without invoking the callback at all.
        /// </summary>
        public void Insert(Action<WriteResult> callBack = null)
        {
            if (_saving)
            {
                return;
            }

            // A new call is written even when none of its values counts as changed: a new model's
            // values follow their originals, so a refused save, setting its status again, left it clean.
            if (ModelInstance.IsDirty() || ModelInstance.EntityState == EntityState.New)
            {
                _saving = true;
                // The completion hands the callback the WriteResult that BeginInsert stored in the
                // job result, then clears _saving.
                CommonAppCore.JobQueue.AddJob("InsertCall", (JobResult<WriteResult> s) => BeginInsert(s), r =>
                {
                    callBack?.Invoke(r.Value);
                    _saving = false;
                }, "Call");
            }
            else
            {
                // With nothing to write, the callback runs at once, on the caller's thread, with
                // an empty WriteResult.
                callBack?.Invoke(new WriteResult());
            }
        }

        private JobResult<WriteResult> BeginInsert(JobResult<WriteResult> jobResult)
        {
            var writeResult = CallModel.Insert(CommonAppCore.DataConnection, ModelInstance, UpdateAction.Insert, true);

            jobResult.Value = writeResult;

            return jobResult;
        }

        #endregion

        #region EDIT

        /// <summary>
        /// Unlike New, this leaves IsChangingAllowed alone here; BeginEdit sets it once the call is
        /// loaded.
        /// </summary>
        public void Edit(ICall call)
        {
            IsInEditMode = true;
            _call = call;

            HeaderText = Labels["EditCall"].LabelText;
            ConfirmActionText = Labels["ConfirmUpdateCall"].LabelText;

            // The completion re-raises the derived properties after the load job, whichever branch
            // BeginEdit took.
            CommonAppCore.JobQueue.AddJob<CallDetailModel>("EditCall", s => BeginEdit(s, call), r => RefreshDerivedProperties(), GetTablesForEditCall());
        }

        private JobResult<CallDetailModel> BeginEdit(JobResult<CallDetailModel> jobResult, ICall call)
        {
            PopulateLists();

            // The call is reloaded by its Pk rather than taken from the passed ICall.
            var model = CallDetailModel.GetCall(CommonAppCore.DataConnection, call.Pk);

            // When no call is found, an empty model is shown, jobResult.Value is left as received,
            // and neither IsChangingAllowed nor ItemEntry is updated.
            if (model == null)
            {
                ModelInstance = new CallDetailModel();
                return jobResult;
            }

            // The loaded duration is the one a change is told from: the page giving it back moves no finish.
            _ActivityDuration = model.ActivityDuration.GetValueOrDefault();
            ModelInstance = model;

            jobResult.Value = ModelInstance;

            // The business rules decide whether this call may be changed; the item, serial and
            // save-button properties all follow from this.
            SetIsChangingAllowed(CallBusinessRules.IsEditAllowed(ModelInstance));
            ItemEntry.Refresh();

            return jobResult;
        }

        #endregion

        #region UPDATE

        /// <summary>
        /// There is no in-progress guard here as Insert has, and a clean model gives an immediate
        /// empty WriteResult instead of a queued write.
        /// </summary>
        public void Update(Action<WriteResult> callBack = null)
        {
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob("UpdateCall", (JobResult<WriteResult> s) => BeginUpdate(s), r =>
                {
                    callBack?.Invoke(r.Value);
                }, "Call");
            }
            else
            {
                callBack?.Invoke(new WriteResult());
            }
        }

        public JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            var writeResult = CallModel.Update(CommonAppCore.DataConnection, ModelInstance, UpdateAction.Update);

            // On an optimistic lock failure the user is shown a message through the event bus, and
            // the result is still returned so the callback sees the failed WriteState.
            if (writeResult.WriteState == WriteState.OptimisticLockFailure)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
            }

            jobResult.Value = writeResult;

            return jobResult;
        }
        #endregion
        #region AFTER FIELD VALIDATION

        /// <summary>
        /// The job is queued with the "ReferenceActivity" table name.
        /// </summary>
        public void RequiredActivitySelected()
        {
            CommonAppCore.JobQueue.AddJob("SetSelectedReferenceActivityInCallDetail",
                BeginRequiredActivitySelectedActions, "ReferenceActivity");
        }

        public JobResult BeginRequiredActivitySelectedActions(JobResult jobResult)
        {
            // Defaults are written into the model here; no derived properties are re-raised in
            // this job.
            CallBusinessRules.SetDefaultsBasedOnRequiredActivity(ModelInstance);

            return jobResult;
        }

        #endregion

        #region PROPERTY WRAPPERS

        //Model
        public CallDetailModel ModelInstance
        {
            get => GetValue<CallDetailModel>();
            set => SetValue(value);
        }
        //ViewModel
        public string HeaderText
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public ObservableCollection<CodeDescriptionEntity> BusinessPartners
        {
            get => GetValue<ObservableCollection<CodeDescriptionEntity>>();
            set => SetValue(value);
        }

        public ObservableCollection<CodeDescriptionEntity> ReferenceActivities
        {
            get => GetValue<ObservableCollection<CodeDescriptionEntity>>();
            set => SetValue(value);
        }

        public ObservableCollection<CodeDescriptionEntity> ExpectedProblems
        {
            get => GetValue<ObservableCollection<CodeDescriptionEntity>>();
            set => SetValue(value);
        }

        public ObservableCollection<CodeDescriptionEntity> ExpectedSolutions
        {
            get => GetValue<ObservableCollection<CodeDescriptionEntity>>();
            set => SetValue(value);
        }

        public string ConfirmActionText
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public bool IsInEditMode
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// Joins item code, the Entity.PKS separator and serial number, so item "A1" with serial
        /// "S9" gives "A1", PKS, "S9" run together. It is null unless both parts are non-empty. The
        /// setter discards any value.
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
                    return $"{ModelInstance.ItemCode}{Entity.PKS}{ModelInstance.SerialNumber}";
                }

                return null;
            }
            set { }
        }

        /// <summary>
        /// Holds the duration last loaded by BeginEdit or set through ActivityDuration.
        /// </summary>
        private TimeSpan _ActivityDuration;
        public TimeSpan ActivityDuration
        {
            // Gives zero when there is no model or the model has no duration.
            get => ModelInstance?.ActivityDuration ?? default(TimeSpan);
            set
            {
                // A missing duration counts as zero, so setting zero on a call with no duration
                // changes nothing, and nothing happens without a model. A real change updates the
                // model, raises the change and recomputes the latest finish.
                if (ModelInstance != null && value != ModelInstance.ActivityDuration.GetValueOrDefault())
                {
                    ModelInstance.ActivityDuration = value;
                    _ActivityDuration = value;
                    RaisePropertyChanged();
                    SetLatestFinishDate();
                }
            }
        }

        public bool IsItemEditable => IsChangingAllowed;

        public bool IsSerialNumberEditable => IsChangingAllowed;

        /// <summary>
        /// Both the general editability and a business rule on the current model must allow editing
        /// the reported time.
        /// </summary>
        public bool IsReportedTimeEditable => IsChangingAllowed && CallBusinessRules.IsReportedTimeEditable(ModelInstance);

        public bool IsExpectedProblemApplicable => CallBusinessRules.IsExpectedProblemApplicable;

        public bool IsExpectedSolutionApplicable => CallBusinessRules.IsExpectedSolutionApplicable;

        public string TranslatedCallStatus
        {
            get => CallBusinessRules.GetTranslatedCallStatus(ModelInstance);
            set { }
        }

        public string CallDisplayText
        {
            // Shown only when the code is non-blank and at most 9 characters: "12345" is shown,
            // while a 10-character code gives null.
            get { return (ModelInstance != null) && !string.IsNullOrWhiteSpace(ModelInstance.CallCode) && ModelInstance.CallCode.Length <= 9 ? ModelInstance.CallCode : null; }
            set { }
        }

        /// <summary>
        /// Call code and status appear only when editing an existing call.
        /// </summary>
        public bool IsCallCodeVisible => IsInEditMode;
        public bool IsCallStatusVisible => IsInEditMode;
        public bool IsSaveButtonVisible => IsChangingAllowed;

        #endregion

        #region INIT

        private void SetLatestFinishDate()
        {
            // For example, a start of 09:00 with a 1:30 duration gives 10:30. A missing duration
            // adds zero. Without an earliest start the latest finish stays as it is.
            if (ModelInstance.EarliestStartTime == null)
            {
                return;
            }

            ModelInstance.LatestFinishTime = ModelInstance.EarliestStartTime.Value.Add(ModelInstance.ActivityDuration.GetValueOrDefault());
            // nameof yields only the member name, so these changes are raised on this view model
            // under the model's property names.
            RaisePropertyChanged(nameof(ModelInstance.LatestFinishTime));
            RaisePropertyChanged(nameof(ModelInstance.LatestFinishDisplayTime));
        }

        private string[] GetTablesForNewCall()
        {
            return new[] { "Call", "BusinessPartner", "Item", "ReferenceActivity", "Problem", "Solution" };
        }

        private string[] GetTablesForEditCall()
        {
            return new[] { "Call", "BusinessPartner", "Item", "ReferenceActivity", "Problem", "Solution" };
        }

        /// <summary>
        /// Each of the four lookup collections is replaced with a fresh one from the business
        /// rules.
        /// </summary>
        private void PopulateLists()
        {
            BusinessPartners = CallBusinessRules.GetBusinessPartners();
            ReferenceActivities = CallBusinessRules.GetReferenceActivities();
            ExpectedProblems = CallBusinessRules.GetExpectedProblems();
            ExpectedSolutions = CallBusinessRules.GetExpectedSolutions();
        }

        #endregion

        #region ON ITEM SELECTED

        /// <summary>
        /// Called by ItemEntry after an item is chosen; the sold-to default is applied before the
        /// derived properties are re-raised.
        /// </summary>
        public void OnItemSelected()
        {
            DefaultBusinessPartner();
            RefreshDerivedProperties();
        }

        private void DefaultBusinessPartner()
        {
            // Only an empty sold-to partner is defaulted. The serialized item's owner is used when
            // it is non-blank and that partner reads back as Active. An owner that is missing,
            // blank or inactive leaves the field empty.
            if (string.IsNullOrEmpty(ModelInstance.SoldToBusinessPartnerCode))
            {
                var item = SerializedItem.GetSerializedItem(CommonAppCore.DataConnection, ModelInstance.ItemCode,
                    ModelInstance.SerialNumber);
                if (!string.IsNullOrWhiteSpace(item?.OwnerCode))
                {
                    var ownerBusinessPartner =
                        SoldToBusinessPartner.Read(CommonAppCore.DataConnection, item.OwnerCode);

                    if (ownerBusinessPartner?.Status == SoldToBusinessPartnerStatus.Active)
                    {
                        ModelInstance.SoldToBusinessPartnerCode = item.OwnerCode;
                    }
                }
            }
        }

        /// <summary>
        /// Only the owner is filled, from the call's sold-to partner; the create time and location
        /// are null and both permission flags are false.
        /// </summary>
        public void GetAddSerialFields(out DateTime? createTime, out string owner, out string locationAddress,
            out bool allowBusinessPartner,
            out bool allowAddress)
        {
            createTime = null;
            owner = ModelInstance.SoldToBusinessPartnerCode;
            locationAddress = null;
            allowBusinessPartner = false;
            allowAddress = false;
        }

        private string GetItemFilterSql(string alias)
        {
            return $"{alias}.IsServiceItem = 1";
        }

        #endregion

        #region REFRESH DERIVED PROPERTIES

        /// <summary>
        /// Re-raises the model-derived and view-model computed properties together, then has
        /// ItemEntry refresh its own fields last.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged(nameof(ModelInstance.ReportedDisplayTime));
            RaisePropertyChanged(nameof(ModelInstance.ReportedTime));
            RaisePropertyChanged(nameof(ModelInstance.ActivityDuration));
            RaisePropertyChanged(nameof(ModelInstance.EarliestStartDisplayTime));
            RaisePropertyChanged(nameof(ModelInstance.EarliestStartTime));
            RaisePropertyChanged(nameof(ModelInstance.LatestFinishDisplayTime));
            RaisePropertyChanged(nameof(ModelInstance.LatestFinishTime));
            RaisePropertyChanged(nameof(SerializedItemPk));
            RaisePropertyChanged(nameof(IsReportedTimeEditable));
            RaisePropertyChanged(nameof(IsItemEditable));
            RaisePropertyChanged(nameof(IsSerialNumberEditable));
            RaisePropertyChanged(nameof(CallDisplayText));
            RaisePropertyChanged(nameof(TranslatedCallStatus));
            RaisePropertyChanged(nameof(IsSaveButtonVisible));

            ItemEntry.RefreshFields();
        }

        #endregion
    }
}
