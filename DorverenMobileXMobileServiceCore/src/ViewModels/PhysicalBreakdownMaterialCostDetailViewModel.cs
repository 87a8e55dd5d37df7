/*
 * Drives the material cost entry form opened from a physical breakdown change. It fills in the
 * parent item, parent serial number, position, item and quantity from the stored breakdown row,
 * according to the change action. Initialize stores the change arguments and then runs the base
 * Initialize, and the overrides here read those arguments. The form shows a total of backend-used
 * plus change quantity, but only the change part is stored. The parent, position and replacement
 * fields stay read-only, and item and serial number are locked for removals and for installs at a
 * position above zero.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels {
    public class PhysicalBreakdownMaterialCostDetailViewModel : ActivityNewMaterialCostViewModel {
        /// <summary>
        /// Null until Initialize runs. Most getters below return a default value while it is null.
        /// </summary>
        private MaterialCostPhysicalBreakdownChangeArgs _physicalBreakdownChange;

        /// <summary>
        /// The change is stored before the base Initialize so that SetModelFields and the getters
        /// can find it if they are called during that step.
        /// </summary>
        public void Initialize(AssignmentModel assignment, MaterialCostPhysicalBreakdownChangeArgs physicalBreakdownChange) {
            _physicalBreakdownChange = physicalBreakdownChange;
            Initialize(assignment);
        }

        protected override void SetModelFields(ActivityNewMaterialCostModel model) {
            // When adding to an item, the changed item and its serial number become the parent.
            // Position, item code and quantity are not set here.
            if (_physicalBreakdownChange.AddTo) {
                model.ParentItem = _physicalBreakdownChange.Item;
                model.ParentSerialNumber = _physicalBreakdownChange.SerialNumber;
            }
            else {
                model.ParentItem = _physicalBreakdownChange.ParentItem;
                model.ParentSerialNumber = _physicalBreakdownChange.ParentSerialNumber;
                model.Position = _physicalBreakdownChange.Position;
                if (_physicalBreakdownChange.ChangeAction == ChangeAction.Remove) {
                    // Removal reads the stored row at the parent item, parent serial number and
                    // position. A serialized row removes exactly 1. Otherwise the stored quantity
                    // is used when it is positive, for example 3 becomes 3.0, and 0.0 is used when
                    // it is not.
                    var physicalBreakdown = CommonAppCore.DataConnection.Read<PhysicalBreakdown>(PhysicalBreakdown.GetPhysicalBreakdownPk(_physicalBreakdownChange.ParentItem, _physicalBreakdownChange.ParentSerialNumber, _physicalBreakdownChange.Position));
                    if (physicalBreakdown != null) {
                        model.ItemCode = physicalBreakdown.Item;
                        model.SerialNumberCode = physicalBreakdown.SerialNumber;
                        if (!string.IsNullOrEmpty(physicalBreakdown.SerialNumber)) {
                            model.IsSerialized = true;
                            model.ToChangeQuantityValue = 1.0;
                        }
                        else {
                            if (physicalBreakdown != null && physicalBreakdown.QuantityValue > 0) {
                                model.ToChangeQuantityValue = (double)physicalBreakdown.QuantityValue;
                            }
                            else {
                                model.ToChangeQuantityValue = 0.0;
                            }
                        }
                    }
                }
                else if (_physicalBreakdownChange.ChangeAction == ChangeAction.Install) {
                    // Install only fills in a non-serialized stored row, using quantity 1 when the
                    // stored quantity is positive and 0 otherwise. For a serialized row the item
                    // fields are left unset.
                    var physicalBreakdown = CommonAppCore.DataConnection.Read<PhysicalBreakdown>(PhysicalBreakdown.GetPhysicalBreakdownPk(_physicalBreakdownChange.ParentItem, _physicalBreakdownChange.ParentSerialNumber, _physicalBreakdownChange.Position));
                    if (physicalBreakdown != null) {
                        if (string.IsNullOrEmpty(physicalBreakdown.SerialNumber)) {
                            model.ItemCode = physicalBreakdown.Item;
                            model.SerialNumberCode = physicalBreakdown.SerialNumber;
                            model.IsSerialized = false;
                            if (physicalBreakdown != null && physicalBreakdown.QuantityValue > 0) {
                                model.ToChangeQuantityValue = 1.0;
                            }
                            else {
                                model.ToChangeQuantityValue = 0.0;
                            }
                        }
                    }
                }
                else if (_physicalBreakdownChange.ChangeAction == ChangeAction.Replace) {
                    // A replacement is linked to the material cost line of the item view model on
                    // the Remove side of the same change.
                    var initialItemViewModel = _physicalBreakdownChange.GetItemViewModel(ChangeAction.Remove);
                    if (initialItemViewModel != null) {
                        model.ReplacementFor = initialItemViewModel.ModelInstance.MaterialCostLineNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the backend-used quantity plus the change quantity, and the setter subtracts that
        /// backend part again. For example, with backend 2, entering 5 stores 3, and reading back
        /// gives 5. Because the change quantity is nullable, a null on either side gives a null
        /// result.
        /// </summary>
        public double? TotalUsedChangeQuantity {
            get {
                if (ModelInstance == null || _physicalBreakdownChange == null) {
                    return null;
                }

                // We don't want to include the quantity already on the backend in the input
                var possibleBackendUsedQuantity = MaterialCostBusinessRules.CalculatePossibleBackendUsedQuantity(ModelInstance);
                return possibleBackendUsedQuantity + ModelInstance.ToChangeQuantityValue;
            }
            set {
                if (ModelInstance == null || _physicalBreakdownChange == null) {
                    return;
                }

                double? toChangeQuantityValue = value;
                // We don't want to include the quantity already on the backend in the input
                var possibleBackendUsedQuantity = MaterialCostBusinessRules.CalculatePossibleBackendUsedQuantity(ModelInstance);
                toChangeQuantityValue = toChangeQuantityValue - possibleBackendUsedQuantity;

                // Property changed is raised only on a real change, which stops the notification
                // from re-entering the setter with the same value.
                if (toChangeQuantityValue != ModelInstance.ToChangeQuantityValue) {
                    ModelInstance.ToChangeQuantityValue = toChangeQuantityValue;
                    RaisePropertyChanged(PropName.TotalUsedChangeQuantity);
                }
            }
        }

        /// <summary>
        /// The item is editable only when the material cost rule allows it, the action is not
        /// Remove, and the action is not an install at a position above zero. Even then the result
        /// follows IsChangingAllowed, and the setter ignores any assignment.
        /// </summary>
        public override bool IsItemEnabled {
            get {
                if (ModelInstance == null || _physicalBreakdownChange == null) {
                    return false;
                }

                if (MaterialCostBusinessRules.IsItemEnabled(ModelInstance) && _physicalBreakdownChange.ChangeAction != ChangeAction.Remove && !(_physicalBreakdownChange.ChangeAction == ChangeAction.Install && _physicalBreakdownChange.Position > 0)) {
                    return IsChangingAllowed;
                }
                return false;
            }
            set { }
        }

        /// <summary>
        /// Uses the same conditions as IsItemEnabled, but with the serial-number rule from
        /// MaterialCostBusinessRules.
        /// </summary>
        public override bool IsSerialNumberEnabled {
            get {
                if (ModelInstance == null || _physicalBreakdownChange == null) {
                    return false;
                }

                if (MaterialCostBusinessRules.IsSerialNumberEnabled(ModelInstance) && _physicalBreakdownChange.ChangeAction != ChangeAction.Remove && !(_physicalBreakdownChange.ChangeAction == ChangeAction.Install && _physicalBreakdownChange.Position > 0)) {
                    return IsChangingAllowed;
                }
                return false;
            }
            set { }
        }

        /// <summary>
        /// The total is editable only for a non-serialized item whose actual quantity works out to
        /// zero. This getter does not look at the change arguments.
        /// </summary>
        public bool IsTotalUsedChangeQuantityEnabled {
            get {
                if (ModelInstance == null) {
                    return false;
                }

                var returnValue = true;
                if (ModelInstance.IsSerialized || MaterialCostBusinessRules.CalculateActualQuantity(ModelInstance) != 0.0) {
                    returnValue = false;
                }
                return returnValue;
            }
            set { }
        }

        /// <summary>
        /// Replacement, parent and position all come from the change arguments, so each of these
        /// four is read-only, and their setters ignore assignments.
        /// </summary>
        public override bool IsReplacementForEnabled {
            get { return false; }
            set { }
        }

        public override bool IsParentItemEnabled {
            get { return false; }
            set { }
        }

        public override bool IsParentSerialNumberEnabled {
            get { return false; }
            set { }
        }

        public override bool IsPositionEnabled {
            get { return false; }
            set { }
        }


        /// <summary>
        /// Visible only when both the feature flag and the company preference are on, and only for
        /// a Replace action.
        /// </summary>
        public override bool IsReplacementForVisible {
            get {
                if (!FeatureActive.Instance.IsActive("UpdatePhysicalBreakdownByServiceOrderMaterial") || !AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownFromServiceOrderMaterialAllowed) {
                    return false;
                }

                if (ModelInstance == null || _physicalBreakdownChange == null) {
                    return false;
                }

                return _physicalBreakdownChange.ChangeAction == ChangeAction.Replace;
            }
            set { }
        }

        /// <summary>
        /// A serialized item gets 1 when nothing is already used on the backend, and 0 otherwise.
        /// Remove and Replace take the stored breakdown quantity when it is positive and nothing is
        /// on the backend, and use 0 in every other case. Other actions leave the quantity as it
        /// is.
        /// </summary>
        protected override void ItemChangedSetQuantities() {
            if (ModelInstance.IsSerialized) {
                if (MaterialCostBusinessRules.CalculatePossibleBackendUsedQuantity(ModelInstance) == 0.0) {
                    ModelInstance.ToChangeQuantityValue = 1.0;
                }
                else {
                    ModelInstance.ToChangeQuantityValue = 0.0;
                }
                return;
            }

            if (_physicalBreakdownChange.ChangeAction == ChangeAction.Remove) {
                var physicalBreakdown = CommonAppCore.DataConnection.Read<PhysicalBreakdown>(PhysicalBreakdown.GetPhysicalBreakdownPk(ModelInstance.ParentItem, ModelInstance.ParentSerialNumber, ModelInstance.Position));
                if (physicalBreakdown != null) {
                    if (physicalBreakdown.QuantityValue > 0) {
                        if (MaterialCostBusinessRules.CalculatePossibleBackendUsedQuantity(ModelInstance) == 0.0) {
                            ModelInstance.ToChangeQuantityValue = (double)physicalBreakdown.QuantityValue;
                        }
                        else {
                            ModelInstance.ToChangeQuantityValue = 0.0;
                        }
                        return;
                    }
                }
                ModelInstance.ToChangeQuantityValue = 0.0;
            }
            else if (_physicalBreakdownChange.ChangeAction == ChangeAction.Replace) {
                // Replace finds the replaced material cost line on this service order, then reads
                // the breakdown row at that line's parent and position.
                var materialCost = MaterialCost.GetMaterialCostServiceOrderByLineNumber(CommonAppCore.DataConnection, _assignment.ServiceOrderCode, ModelInstance.ReplacementFor);
                var physicalBreakdown = CommonAppCore.DataConnection.Read<PhysicalBreakdown>(PhysicalBreakdown.GetPhysicalBreakdownPk(materialCost.ParentItem, materialCost.ParentSerialNumber, materialCost.Position));
                if (physicalBreakdown != null) {
                    if (physicalBreakdown.QuantityValue > 0) {
                        if (MaterialCostBusinessRules.CalculatePossibleBackendUsedQuantity(ModelInstance) == 0.0) {
                            ModelInstance.ToChangeQuantityValue = (double)physicalBreakdown.QuantityValue;
                        }
                        else {
                            ModelInstance.ToChangeQuantityValue = 0.0;
                        }
                        return;
                    }
                }
                ModelInstance.ToChangeQuantityValue = 0.0;
            }
        }

        /// <summary>
        /// Only the change quantity is checked, and only when it is dirty or the model is new; null
        /// or zero adds an error. With errors the result is NotWritten, and without them it keeps
        /// the default state of a new WriteResult.
        /// </summary>
        protected override WriteResult ValidateView(IValidatableMaterialCostModel validatableModel) {
            var writeResult = new WriteResult();
            validatableModel.ClearErrors();

            if (validatableModel.IsDirty("ToChangeQuantity") || validatableModel.EntityState == Common.EntityState.New) {
                if (validatableModel.ToChangeQuantityValue == null || validatableModel.ToChangeQuantityValue == 0) {
                    validatableModel.AddError(PropName.ToChangeQuantityValue, "ValidationFieldCannotBeEmpty", MaterialCostTotalQuantitySourceGroupText);
                }
            }

            writeResult.WriteState = validatableModel.HasErrors ? WriteState.NotWritten : writeResult.WriteState;
            return writeResult;
        }

        /// <summary>
        /// The two quantity properties are raised with the activating name before the base refresh,
        /// which is passed null.
        /// </summary>
        protected override void RefreshDerivedProperties(string activatingPropertyName = null) {
            RaisePropertyChanged(PropName.TotalUsedChangeQuantity, activatingPropertyName);
            RaisePropertyChanged(PropName.IsTotalUsedChangeQuantityEnabled, activatingPropertyName);
            base.RefreshDerivedProperties(null);
        }
    }
}
