/*
 * View model for a travel cost, whose travel type decides which quantity fields the form shows and
 * enables. The constructor loads all units, since the filter is null. Initialize takes the travel
 * type and applies it after base setup, the edit permission and a Refresh with no callback. The
 * quantity is exposed as a separate value and unit. Each setter rebuilds the model's LnQuantity
 * from the old one plus the changed part. Business rules decide whether the distance belongs to
 * another employee, which disables editing and shows the engineer field.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using static Dorveren.MobileX.MobileService.Core.Entities.OtherCost;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityNewOtherCostTravelViewModel : ActivityNewOtherCostViewModel
    {
        public ActivityNewOtherCostTravelViewModel()
        {
            SelectedCostType = OtherCost.CostType.Travel;
            Units = AppCore.GetCodeDescriptions<Core.Entities.Unit>(null);
        }


        /// <summary>
        /// An overload with an extra travel type, not an override. The travel type is set only
        /// after Refresh, in this order.
        /// </summary>
        public void Initialize(AssignmentModel assignment, TravelType travelType)
        {
            base.Initialize(assignment);
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(assignment));
            Refresh(assignment, null);
            SetTravelType(travelType);
        }

        public override void Dispose()
        {
            base.Dispose();
        }
        /// <summary>
        /// The travel-type string is checked first so the typed value is read only when one is
        /// stored; only CoutCharge hides the quantity.
        /// </summary>
        public bool IsQuantityApplicable
        {
            get
            {
                if (ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.OtherCostTravelTypeString))
                {
                    if (ModelInstance.OtherCostTravelType == TravelType.CoutCharge)
                        return false;
                }
                return true;
            }
            set
            {
            }
        }
        /// <summary>
        /// Disabled when changes are not allowed; otherwise only Mileage locks the unit code. A
        /// Mileage cost keeps its quantity but neither shows nor enables the unit code.
        /// </summary>
        public bool IsQuantityUnitCodeEnabled
        {
            get
            {
                if (!IsChangingAllowed)
                    return false;
                if (ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.OtherCostTravelTypeString))
                {
                    if (ModelInstance.OtherCostTravelType == TravelType.Mileage)
                        return false;
                }
                return true;
            }
            set
            {
            }
        }
        
        /// <summary>
        /// Hidden for CoutCharge and Mileage; every other type, or no type, shows the unit code.
        /// </summary>
        public bool IsQuantityUnitCodeApplicable
        {
            get
            {
                if (ModelInstance != null && !string.IsNullOrEmpty(ModelInstance.OtherCostTravelTypeString))
                {
                    if (ModelInstance.OtherCostTravelType == TravelType.CoutCharge ||
                        ModelInstance.OtherCostTravelType == TravelType.Mileage)
                        return false;
                }
                return true;
            }
            set
            {
            }
        }

        /// <summary>
        /// Template filled with the current unit code, which is null when no quantity exists.
        /// </summary>
        public string DistanceAndUnitText
        {
            get { return CommonAppCore.MessageDictionary["DistanceWithUnit", ActualQuantityUnitCode]; }
        }

        /// <summary>
        /// Null when no model or no quantity is loaded, so the bound field shows empty.
        /// </summary>
        public double? ActualQuantityValue
        {
            get
            {
                if (ModelInstance == null || ModelInstance.ActualQuantity == null)
                    return null;
                return ModelInstance.ActualQuantity.Value;
            }
            set
            {
                // The new quantity is built from the existing one with the new value and null for
                // the other parts; a null value always passes the check.
                if (!value.HasValue || ModelInstance.ActualQuantity == null || !value.Equals(ModelInstance.ActualQuantity.Value))
                {
                    ModelInstance.ActualQuantity = new LnQuantity(ModelInstance.ActualQuantity, value, null, null);
                    RaisePropertyChanged("ActualQuantityValue");
                }
            }
        }

        
        public string ActualQuantityUnitCode
        {
            get
            {
                if (ModelInstance == null || ModelInstance.ActualQuantity == null)
                    return null;
                return ModelInstance.ActualQuantity.Unit;
            }
            set
            {
                // Same pattern as the value setter, passing the new unit in the unit position.
                if (value == null || ModelInstance.ActualQuantity == null || !value.Equals(ModelInstance.ActualQuantity.Unit))
                {
                    ModelInstance.ActualQuantity = new LnQuantity(ModelInstance.ActualQuantity, null, value, null);
                    RaisePropertyChanged("ActualQuantityUnitCode");
                }
            }
        }

        /// <summary>
        /// Locked when the rules say the travel distance is for another employee; otherwise it
        /// follows the edit permission.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                if (OtherCostBusinessRules.IsTravelDistanceForOtherEmployee(ModelInstance))
                {
                    return false;
                }
                return IsChangingAllowed;
            }
            
        }
        /// <summary>
        /// Stored as an int by truncation, so 1.9 becomes 1; null clears the model field.
        /// </summary>
        public double? ActualFrequency
        {
            get { return ModelInstance.ActualFrequency; }
            set
            {
                if (!value.HasValue || !value.Equals(ModelInstance.ActualFrequency))
                {
                    if (value.HasValue)
                    {
                        ModelInstance.ActualFrequency = (int)value;
                    }
                    else
                    {
                        ModelInstance.ActualFrequency = null;
                    }

                    RaisePropertyChanged("ActualFrequency");
                }
            }
        }

        private void SetTravelType(TravelType travelType)
        {
            // Sets the cost type again together with the travel type so both agree after
            // Initialize.
            SelectedCostType = OtherCost.CostType.Travel;
            SelectedTravelType = travelType;
        }

        /// <summary>
        /// Acts only when OverwriteDefaults is set; the unit code is re-raised so the binding
        /// rereads it after the defaults are applied.
        /// </summary>
        public void SetTravelTypeDependentItems()
        {
            if (OverwriteDefaults)
            {
                OtherCostBusinessRules.SetDefaultTravelDistanceValues(ModelInstance);
                RaisePropertyChanged("ActualQuantityUnitCode");
            }
        }

        /// <summary>
        /// True exactly when IsEnabled is forced false by the same rule, so the engineer field
        /// appears when the fields lock.
        /// </summary>
        public bool IsServiceEngineerApplicable
        {
            get
            {
                if (OtherCostBusinessRules.IsTravelDistanceForOtherEmployee(ModelInstance))
                {
                    return true;
                }
                return false;

            }
        }
        /// <summary>
        /// After the base refresh, re-raises every travel-dependent flag and quantity field so they
        /// follow a change of model or travel type.
        /// </summary>
        protected override void RefreshDerivedProperties(bool includeModelInstance = true)
        {
            base.RefreshDerivedProperties(includeModelInstance);
            RaisePropertyChanged("IsQuantityEnabled");
            RaisePropertyChanged("IsQuantityApplicable");
            RaisePropertyChanged("IsQuantityUnitCodeEnabled");
            RaisePropertyChanged("IsQuantityUnitCodeApplicable");
            RaisePropertyChanged("ActualQuantityValue");
            RaisePropertyChanged("ActualQuantityUnitCode");
            RaisePropertyChanged("ActualFrequency");
        }
    }
}
