/*
 * View model for the header of a serial number history screen. Refresh loads one menu model for an
 * item code and serial number, then raises change notifications for the display properties
 * computed from it. Those properties return empty text while no model is loaded, and their setters
 * ignore their values.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class SerialHistoryMenuViewModel : MenuViewModel
    {
        public void Initialize()
        {
        }

        /// <summary>
        /// Replaces the model first and then notifies, so bound views read the computed texts from
        /// the new model.
        /// </summary>
        public void Refresh(string itemCode, string serialNumberCode)
        {
            ModelInstance = SerialHistoryMenuModel.GetSerialHistoryMenuModel(itemCode, serialNumberCode);
            RefreshDerivedProperties();
        }

        #region properties
        public SerialHistoryMenuModel ModelInstance { get { return GetValue<SerialHistoryMenuModel>("ModelInstance"); } set { SetNewValue(value, "ModelInstance"); } }

		#endregion properties

		#region Notification methods
		private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("ItemPicture");
            RaisePropertyChanged("ItemDisplayText");
            RaisePropertyChanged("LocationDisplayText");
        }

        /// <summary>
        /// Builds readable text from the item's code and description; it is empty before Refresh
        /// has loaded a model.
        /// </summary>
        public string ItemDisplayText { get { if (ModelInstance != null) { return Model.ComposeReadableIdentifier(typeof(Item).Name, ModelInstance.ItemCode, ModelInstance.ItemDescription); } else { return ""; } } set { } }

        /// <summary>
        /// For a warehouse location type the text uses the warehouse description; for any other
        /// type it uses the department description with the same location code.
        /// </summary>
        public string LocationDisplayText { 
            get 
            { 
                if (ModelInstance != null) 
                {
                    string locationText = "";
                    if (ModelInstance.ActualLocationType == SerializedItemLocationType.Warehouse)
                    {
                        locationText = Model.ComposeReadableIdentifier(typeof(Warehouse).Name, ModelInstance.ActualLocationCode, ModelInstance.WarehouseDescription);
                    } 
                    else
                    {
                        locationText = Model.ComposeReadableIdentifier(typeof(Warehouse).Name, ModelInstance.ActualLocationCode, ModelInstance.DepartmentDescription);
                    }
                    return locationText; 
                } 
                else 
                { 
                    return ""; 
                } 
            }
            set { }
        }

        #endregion
    }
}
