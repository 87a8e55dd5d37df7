using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Timers;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Represents the "slashed" overlay for the document viewer menu
    /// </summary>
    public class ActivityDocumentOverlayMenuViewModel : MenuViewModel
    {
        #region Initilization Methods
        /// <summary>
        /// Method exists for consistency with entity views which may require this method call
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Refreshes a view model with all up-to-date data for an item to be displayed on a view
        /// </summary>
        public void Refresh(string inspectionGuid)
        {
            // The whole model is replaced on each call, so change notifications for the display
            // texts must follow.
            ModelInstance = ActivityDocumentOverlayMenuModel.GetActivityDocumentOverlayMenuModel(inspectionGuid);
            RefreshDerivedProperties();
        }

        /// <summary>
        /// The main data model for this ViewModel
        /// </summary>
        public ActivityDocumentOverlayMenuModel ModelInstance
        {
            get { return GetValue<ActivityDocumentOverlayMenuModel>("ModelInstance"); }
            set { SetNewValue<ActivityDocumentOverlayMenuModel>(value, "ModelInstance"); }
        }

        /// <summary>
        /// Refresh computed fields in this viewModel and data models
        /// </summary>
        private void RefreshDerivedProperties()
        {            
            // The display texts have no stored value of their own, so bindings only update when
            // these names are raised. Any new derived property must be added here.
            RaisePropertyChanged("ItemPicture");
            RaisePropertyChanged("ItemDisplayText");
            RaisePropertyChanged("MeasurementTypeDisplayText");
            RaisePropertyChanged("MeasurementPositionDisplayText");
        }
        #endregion

        #region Properties
        public string MeasurementTypeDisplayText {
            get
            {
                // Empty until Refresh has run, or when no model was found for the given
                // inspection.
                if (ModelInstance == null) return "";
                else return Model.ComposeReadableIdentifier(typeof(MeasurementType).Name, ModelInstance.MeasurementCode, ModelInstance.MeasurementTypeDescription);
            }
            set { }
        }

        public string MeasurementPositionDisplayText
        {
            get {
                if (ModelInstance == null) return "";
                else return Model.ComposeReadableIdentifier(typeof(MeasurementPosition).Name, ModelInstance.PositionCode, ModelInstance.MeasurementPositionDescription);
            }
            set { }
        }

        public string ItemDisplayText
        {
            get
            {
                if (ModelInstance == null) return "";
                else return Model.ComposeReadableIdentifier(typeof(Item).Name, ModelInstance.ItemCode, ModelInstance.ItemDescription);
            }
            set { }
        }        
        #endregion
    }
}
