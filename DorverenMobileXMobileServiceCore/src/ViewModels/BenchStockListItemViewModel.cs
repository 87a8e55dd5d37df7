/*
 * View model for one bench stock row. It wraps a BenchStockListItemModel, exposes display values
 * derived from it (formatted total, unit, decimal digits, step size, on-order flags), and writes
 * quantity edits back to storage. Refresh and Update each queue a job on AppCore.JobQueue tagged
 * ServiceInventoryOrder, and the job bodies reload or write the model through
 * AppCore.DataConnection. An edit flows QuantityChanged → Update → BeginUpdate, which inserts,
 * deletes or updates the stored order line and then raises derived bindings or publishes a
 * conflict message. ModelInstance must be set through Initialize first, because several getters
 * dereference it directly.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public partial class BenchStockListItemViewModel : ListItemViewModel
    {
        public void Refresh()
        {
            // The reload runs as a queued job rather than inline, under the same
            // ServiceInventoryOrder tag that Update and the list view model's jobs use.
            AppCore.JobQueue.AddJob("RefreshBenchStockItem",
                s => BeginRefresh(s), new String[1] { nameof(ServiceInventoryOrder) });
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            // With no model there is nothing to look up, so the job result passes through
            // unchanged.
            if (ModelInstance == null)
                return jobResult;

            // Reloads by warehouse and item code; if no row comes back, the current model and
            // total are left as they are.
            var benchStockModel = GetBenchStockModel(AppCore.DataConnection, ModelInstance.WarehouseCode, ModelInstance.ItemCode);

            if (benchStockModel != null)
            {
                Initialize(benchStockModel);

                // The total is recomputed after Initialize so it reflects the reloaded model; its
                // setter also notifies FormattedTotalOrderedQuantityValue.
                TotalOrderedQuantityValue = InventoryBusinessRules.CalculateTotalOrderedQuantityValue(benchStockModel);

                // An empty property name conventionally signals that every property changed, so
                // bindings on computed getters such as QuantityUnit and ShowDirtyIndicator
                // re-read.
                RaisePropertyChanged(String.Empty);
            }

            return jobResult;
        }

        /// <summary>
        /// Returns this so that construction and initialization can be chained, as
        /// GetBenchStockViewModels does.
        /// </summary>
        public BenchStockListItemViewModel Initialize(BenchStockListItemModel modelInstance)
        {
            ModelInstance = modelInstance;

            return this;
        }

        public BenchStockListItemModel ModelInstance
        {
            get { return GetValue<BenchStockListItemModel>(); }
            set { SetValue(value); }
        }

        public Double TotalOrderedQuantityValue
        {
            get { return GetValue<Double>(); }
            // The extra property name makes every change of the raw total also notify the
            // formatted text bound to it.
            set { SetValue(nameof(TotalOrderedQuantityValue), value, nameof(FormattedTotalOrderedQuantityValue)); }
        }

        public String FormattedTotalOrderedQuantityValue
        {
            // A null RoundingFactor falls back to 0.01.
            get { return Utils.GetFormattedValueString(TotalOrderedQuantityValue, ModelInstance.RoundingFactor ?? 0.01); }
            set { }
        }

        public Boolean ShowDirtyIndicator
        {
            get
            {
                // BeginUpdate clears HasLock when the local quantity reaches zero or the line is
                // deleted, which turns this indicator off.
                return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && ModelInstance.HasLock;
            }
            set { }
        }

        public Boolean HasQuantityOnOrder
        {
            get
            {
                var hasQuantityOnOrder = false;

                // Both on-order flags are false while the OrderedMaterials feature is off; while
                // it is on, exactly one of them is true.
                if (FeatureActive.Instance.IsActive("OrderedMaterials"))
                {
                    if (ModelInstance?.OnOrderQuantityValue != null && ModelInstance.OnOrderQuantityValue != 0)
                    {
                        hasQuantityOnOrder = true;
                    }
                }

                return hasQuantityOnOrder;
            }
            set { }
        }

        public Boolean IsQuantityOnOrderApplicableButZero
        {
            get
            {
                var isNotAvailableButZero = false;

                if (FeatureActive.Instance.IsActive("OrderedMaterials"))
                {
                    // A null ModelInstance also counts as zero here, because the null-conditional
                    // access yields null.
                    if (ModelInstance?.OnOrderQuantityValue == null || ModelInstance.OnOrderQuantityValue == 0)
                    {
                        isNotAvailableButZero = true;
                    }
                }

                return isNotAvailableButZero;
            }
            set { }
        }

        public String QuantityUnit
        {
            get
            {
                // The unit is chosen in order: with no WarehouseCode it is InventoryUnitCode; for
                // a New entity it is OrderedQuantityUnitCode; otherwise it is
                // OnOrderQuantityUnitCode. BeginUpdate sets WarehouseCode on insert and clears it
                // after a delete, so the shown unit follows those transitions.
                var quantityUnitCode = ModelInstance.OnOrderQuantityUnitCode;

                if (ModelInstance.WarehouseCode == null)
                {
                    quantityUnitCode = ModelInstance.InventoryUnitCode;
                }
                else if (ModelInstance.State == UpdatableEntityState.New)
                {
                    return ModelInstance.OrderedQuantityUnitCode;
                }

                return quantityUnitCode;
            }
            set { }
        }

        /// <summary>
        /// Fire events of various properties. This can be useful so that the UI updates itself inside the job queue.
        /// </summary>
        public void RefreshDerivedBindings()
        {
            // BeginUpdate calls this after a successful write, because the lock, quantity and unit
            // fields it changes feed these three getters.
            this.RaisePropertyChanged(nameof(ShowDirtyIndicator));
            this.RaisePropertyChanged(nameof(HasQuantityOnOrder));
            this.RaisePropertyChanged(nameof(QuantityUnit));
        }

        public String ItemDisplayText
        {
            get
            {
                var itemDisplayText = "";

                if (ModelInstance != null)
                {
                    // Uses WarehouseItemItemCode rather than ItemCode, so the text is available
                    // even while ItemCode is still null before an insert.
                    itemDisplayText = Model.ComposeReadableIdentifier(typeof(Item).Name,
                        ModelInstance.WarehouseItemItemCode,
                        ModelInstance.ItemDescription);
                }

                return itemDisplayText;
            }
            set { }
        }

        public Int32 NumberDecimalDigits
        {
            // A null RoundingFactor falls back to 0.01, matching the formatted total.
            get { return Utils.GetNumberOfDecimals(ModelInstance.RoundingFactor ?? 0.01); }
            set { }
        }

        public Double QuantityChangeStepSize
        {
            get
            {
                // Precedence: a positive profile step size when the ConfigurablePlusMinusStepSize
                // feature is on; otherwise a positive rounding factor; otherwise one unit of the
                // last decimal place.
                if (FeatureActive.Instance.IsActive("ConfigurablePlusMinusStepSize") &&
                    AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize != null &&
                    AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize > 0)
                    return AppCore.ProfileEnvironmentSettings.QuantityChangeStepSize.Value;

                // A rounding factor of zero or below falls through to the decimal-based step.
                if (ModelInstance.RoundingFactor != null && ModelInstance.RoundingFactor > 0)
                    return ModelInstance.RoundingFactor.Value;

                // Example: with RoundingFactor null, the digits come from 0.01; if that yields 2,
                // the step is 1 / 10^2 = 0.01. A non-positive factor is passed on as it is, and
                // only null is replaced.
                return 1 / Math.Pow(10, Utils.GetNumberOfDecimals(ModelInstance.RoundingFactor ?? 0.01));
            }
            set { }
        }

        #region Update

        /// <summary>
        /// May return null; BeginRefresh checks for that before using the result.
        /// </summary>
        internal static BenchStockListItemModel GetBenchStockModel(IDataConnection connection, String warehouseCode,
            String itemCode)
        {
            return BenchStockListItemModel.GetSingleBenchStock(connection, warehouseCode, itemCode);
        }

        /// <summary>
        /// Each row gets its total computed up front, so the formatted total is ready both for
        /// display and for the list's search matching.
        /// </summary>
        internal static ObservableCollection<BenchStockListItemViewModel> GetBenchStockViewModels(
            IDataConnection connection, String warehouseCode)
        {
            var benchStockViewModels = new ObservableCollection<BenchStockListItemViewModel>();

            foreach (var benchStockItemModel in BenchStockListItemModel.GetBenchStock(connection, warehouseCode))
            {
                var benchStockItemViewModel = new BenchStockListItemViewModel().Initialize(benchStockItemModel);

                benchStockItemViewModel.TotalOrderedQuantityValue =
                    InventoryBusinessRules.CalculateTotalOrderedQuantityValue(benchStockItemModel);

                benchStockViewModels.Add(benchStockItemViewModel);
            }

            return benchStockViewModels;
        }

        /// This method should be used to update this model instance in response to the user changing the
        /// Quantity UI control.
        public void QuantityChanged(Double? quantity, Action<WriteResult, BenchStockListItemViewModel> callBack = null)
        {
            // The new value is written onto the model before Update checks IsDirty, so a changed
            // quantity leads to a write.
            ModelInstance.ToOrderQuantityValue = quantity;
            Update(callBack);
        }
                
        public void Update(Action<WriteResult, BenchStockListItemViewModel> callBack = null)
        {
            // ClearErrors runs before the dirty check, so it happens on both paths.
            ModelInstance.ClearErrors("");

            if (ModelInstance.IsDirty())
            {
                // A dirty model is written in a queued job, and the callback runs from the
                // completion handler with the job's WriteResult and this view model.
                AppCore.JobQueue.AddJob<WriteResult>("UpdateServiceInventoryOrder",
                    (s) => BeginUpdate(s), (r) =>
                    {
                        if (callBack != null)
                            callBack(r.Value, this);
                    }, new String[1] { nameof(ServiceInventoryOrder) });
            }
            else
            {
                // When nothing is dirty, the callback runs immediately with a new WriteResult, so
                // callers receive a callback on both paths.
                if (callBack != null)
                    callBack(new WriteResult(), this);
            }
        }

        private JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            try
            {
                /// Insert or Update based on whether there was an in-memory item in
                /// advance of updating.
                WriteResult updateResult = null;

                // A null ItemCode selects the insert path; otherwise the existing line is deleted
                // or updated.
                if (ModelInstance.ItemCode == null)
                {
                    // A zero local quantity skips storage entirely and reports NotDirty.
                    if (InventoryBusinessRules.CalculateLocalQuantityValue(ModelInstance) != 0)
                    {
                        // Keys are copied from the warehouse item and the selected warehouse, and
                        // the ordered unit is set to the inventory unit, before the insert.
                        ModelInstance.ItemCode = ModelInstance.WarehouseItemItemCode;
                        ModelInstance.WarehouseCode = ModelInstance.SelectedWarehouseCode;
                        ModelInstance.OrderedQuantityUnitCode = ModelInstance.InventoryUnitCode;

                        updateResult = ServiceInventoryOrderModel.Insert(AppCore.DataConnection, ModelInstance,
                            UpdateAction.Increment, false);

                        if (!updateResult.IsSuccessful)
                        {
                            // On failure ItemCode is reset so the next attempt takes the insert
                            // path again; WarehouseCode and the unit stay set.
                            ModelInstance.ItemCode = null;
                        }
                    }
                    else
                    {
                        updateResult = new WriteResult(WriteState.NotDirty);
                    }
                }
                else
                {
                    // For an existing line, the ordered unit is aligned to the on-order unit
                    // before the delete or update.
                    ModelInstance.OrderedQuantityUnitCode = ModelInstance.OnOrderQuantityUnitCode;
                    DeleteResult deleteResult = null;

                    // Just delete if future possible value will be zero.
                    if (InventoryBusinessRules.CalculateFuturePossibleBackendQuantityValue(ModelInstance) == 0)
                    {
                        // A successful delete clears the keys, change time and lock, so the next
                        // edit takes the insert path and QuantityUnit falls back to the inventory
                        // unit.
                        deleteResult = ServiceInventoryOrder.Delete(AppCore.DataConnection, ModelInstance);

                        if (deleteResult != null && deleteResult.IsSuccessful)
                        {
                            updateResult = new WriteResult(WriteState.Deleted);
                            ModelInstance.ItemCode = null;
                            ModelInstance.WarehouseCode = null;
                            ModelInstance.OrderedQuantityUnitCode = null;
                            ModelInstance.LocalChangeTime = null;
                            ModelInstance.HasLock = false;
                        }
                    }

                    // The update still runs when no delete was tried, or when the delete result
                    // reports DeleteState.ToDelete (a line already queued for upload is kept and
                    // updated); any other delete state skips it.
                    if (deleteResult == null || deleteResult.DeleteState == DeleteState.ToDelete)
                    {
                        var releaseLock = false;

                        // With a zero local quantity, the change time and lock are cleared and
                        // releaseLock is passed to the update.
                        if (InventoryBusinessRules.CalculateLocalQuantityValue(ModelInstance) == 0)
                        {
                            ModelInstance.LocalChangeTime = null;
                            ModelInstance.HasLock = false;
                            releaseLock = true;
                        }

                        updateResult = ServiceInventoryOrderModel.Update(AppCore.DataConnection, ModelInstance, null,
                            UpdateAction.Increment, false, true, releaseLock);

                        // After a successful update that leaves the local quantity at zero, the
                        // lock indicator row for this Pk is removed as well.
                        if (updateResult.IsSuccessful &&
                            InventoryBusinessRules.CalculateLocalQuantityValue(ModelInstance) == 0)
                        {
                            LockIndicator.DeleteByObject(AppCore.DataConnection, nameof(ServiceInventoryOrder),
                                ModelInstance.Pk);
                        }
                    }
                }

                // A success refreshes the derived bindings and a conflict publishes an error
                // message built from label texts; any other failure is only returned in the job
                // result.
                if (updateResult.IsSuccessful)
                {
                    RefreshDerivedBindings();
                }
                else if (updateResult.WriteState == WriteState.Conflict)
                {
                    AppCore.EventBus.Publish(new Common.Lib.ShowMessage(this,
                        AppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText,
                        AppCore.LabelDictionary["RecordNotSaved"].LabelText,
                        null, null, null, Common.Lib.ShowMessage.Type.Error));
                }

                // Stored on the job result so that Update's completion handler can pass it to the
                // callback.
                jobResult.Value = updateResult;
            }
            catch (Exception)
            {
                throw;
            }

            return jobResult;
        }

        #endregion
    }
}
