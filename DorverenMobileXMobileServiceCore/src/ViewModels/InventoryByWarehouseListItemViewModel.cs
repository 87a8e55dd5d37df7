/*
 * Wraps one warehouse-inventory model row for a list and formats its fields for display.
 * GetInventoryByWarehouse loads the model rows for one warehouse and wraps each one in a new item
 * view model, keeping the model's order.
 */
using System;
using System.Collections.ObjectModel;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class InventoryByWarehouseListItemViewModel : Common.ListItemViewModel
    {
        public Models.InventoryByWarehouseListItemModel ModelInstance
        {
            get { return GetValue<Models.InventoryByWarehouseListItemModel>("ModelInstance"); }
            set { SetNewValue(value, "ModelInstance"); }
        }

        internal static ObservableCollection<InventoryByWarehouseListItemViewModel> GetInventoryByWarehouse(IDataConnection dataConnection, string warehouse)
        {
            var warehouseInventoryList = new ObservableCollection<InventoryByWarehouseListItemViewModel>();
            var inventoryItems = Models.InventoryByWarehouseListItemModel.GetInventoryByWarehouse(dataConnection, warehouse);
            foreach (var inventoryItem in inventoryItems)
            {
                var warehouseInventoryListItem = new InventoryByWarehouseListItemViewModel();
                // The wrapper holds the model itself; every display property below is computed
                // from it on each read.
                warehouseInventoryListItem.ModelInstance = inventoryItem;
                warehouseInventoryList.Add(warehouseInventoryListItem);
            }

            return warehouseInventoryList;
        }

        public String ItemDisplayText
        {
            get
            {
                // Falls back to an empty string while no model is set; otherwise the Item entity
                // type name, the code and the description are combined.
                var itemDisplayText = "";
                if (ModelInstance != null)
                    itemDisplayText = Model.ComposeReadableIdentifier(typeof(Entities.Item).Name, ModelInstance.ItemCode,
                        ModelInstance.ItemDescription);
                return itemDisplayText;
            }
            // The setter discards values, so the text always reflects ModelInstance.
            set { }
        }

        public String OnHandQuantityDisplayValue
        {
            get
            {
                // RoundingFactor defaults to 0.01 when the model has none, and that factor is used
                // to format the quantity.
                return Utils.GetFormattedValueString(ModelInstance.OnHandQuantity.Value,
                    ModelInstance.RoundingFactor ?? 0.01);
            }
            set { }
        }

        public String OnOrderQuantityDisplayValue
        {
            get
            {
                // Uses the same rounding factor and default as the on-hand value, so both
                // quantities are formatted alike.
                return Utils.GetFormattedValueString(ModelInstance.OnOrderQuantity.Value,
                    ModelInstance.RoundingFactor ?? 0.01);
            }
            set { }
        }
    }
}
