/*
 * View models for the rows of an inventory-by-item list, one per model returned for the given
 * item. GetInventoryByItem wraps each model, and the getters format the warehouse identifier and
 * the on-hand and on-order quantities, rounding to 0.01 when no rounding factor is set.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Collections.ObjectModel;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public partial class InventoryByItemListItemViewModel : ListItemViewModel
    {
        public InventoryByItemListItemModel ModelInstance
        {
            get { return GetValue<InventoryByItemListItemModel>(); }
            set { SetValue(value); }
        }

        internal static ObservableCollection<InventoryByItemListItemViewModel> GetInventoryByItem(
            IDataConnection dataConnection, string item)
        {
            // A fresh collection is built on every call; an empty query result gives an empty
            // collection.
            var viewModelCollection = new ObservableCollection<InventoryByItemListItemViewModel>();

            foreach (var model in InventoryByItemListItemModel.GetInventoryByItem(dataConnection, item))
            {
                var viewModel = new InventoryByItemListItemViewModel();
                viewModel.ModelInstance = model;
                viewModelCollection.Add(viewModel);
            }

            return viewModelCollection;
        }

        public string WarehouseDisplayText
        {
            get
            {
                var itemDisplayText = "";

                if (ModelInstance != null)
                {
                    // Returns an empty string until ModelInstance is set.
                    itemDisplayText = Model.ComposeReadableIdentifier(typeof(Warehouse).Name,
                        ModelInstance.WarehouseCode,
                        ModelInstance.WarehouseDescription);
                }

                return itemDisplayText;
            }
            set { }
        }

        public string OnHandQuantityDisplayValue
        {
            // Reading .Value requires OnHandQuantity to be non-null; a null quantity throws
            // InvalidOperationException.
            get { return Utils.GetFormattedValueString(ModelInstance.OnHandQuantity.Value, ModelInstance.RoundingFactor ?? 0.01); }
            set { }
        }

        public string OnOrderQuantityDisplayValue
        {
            // The same rule applies to OnOrderQuantity, with the same 0.01 rounding fallback.
            get { return Utils.GetFormattedValueString(ModelInstance.OnOrderQuantity.Value, ModelInstance.RoundingFactor ?? 0.01);   }
            set { }
        }
    }
}
