/*
 * View model for a tooling cost on an assignment. Initialize first runs the base setup, then sets
 * the edit permission from the assignment rule, then gives Refresh a callback. That callback loads
 * the tool items and only those units whose physical quantity is Time. ActualFrequency converts
 * between the bound double and the model's integer. ItemChanged keeps the serial-number data in
 * step with the chosen tool.
 */
using Dorveren.MobileX.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityNewOtherCostToolingViewModel : ActivityNewOtherCostViewModel
    {
        public ActivityNewOtherCostToolingViewModel()
        {
            SelectedCostType = OtherCost.CostType.Tool;
        }

        public override void Initialize(AssignmentModel assignment)
        {
            base.Initialize(assignment);
            SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(assignment));
            Refresh(assignment, () =>
            {
                ToolItems = AppCore.GetCodeDescriptions<ToolItem>();
                Units = AppCore.GetCodeDescriptions<Core.Entities.Unit>(Utils.EnumToLnString(Entities.Unit.PhysicalQuantity.Time));
            });
        }

        public List<CodeDescriptionEntity> ToolItems
        {
            get { return GetValue<List<CodeDescriptionEntity>>("ToolItems"); }
            set { SetValue("ToolItems", value); }
        }

        /// <summary>
        /// The bound double is stored as an int by a cast that truncates, so 2.7 is stored as 2; a
        /// null value always passes the check and clears the model field.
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

        /// <summary>
        /// Clearing the item empties the serialized items. Otherwise it reloads them and applies
        /// the item defaults, then blanks the serial number when no serialized items exist. It
        /// calls base.RefreshDerivedProperties directly, so this class's own two raises are not
        /// sent here.
        /// </summary>
        public void ItemChanged()
        {
            if (string.IsNullOrEmpty(ModelInstance.ItemCode))
            {
                SerializedItems.Clear();
            }
            else
            {
                RefreshSerializeItems();
                OtherCostBusinessRules.SetDefaultOtherValues(ModelInstance.ItemCode, ModelInstance);
                if (this.SerializedItems == null || this.SerializedItems.Count <= 0)
                {
                    ModelInstance.SerialNumberCode = "";
                }
            }
            base.RefreshDerivedProperties();
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Adds the serial-number and unit enable flags to the base refresh.
        /// </summary>
        protected override void RefreshDerivedProperties(bool includeModelInstance = true)
        {
            base.RefreshDerivedProperties(includeModelInstance);
            RaisePropertyChanged("IsSerialNumberEnabled");
            RaisePropertyChanged("IsUnitEnabled");
        }
    }
}
