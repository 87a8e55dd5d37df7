using System;

using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// This view model contains logic to support the SerialHistoryContainerView
    /// </summary>
    public class SerialHistoryContainerViewModel : Common.GeneralViewModel, ISerialHistoryInfoLogicalKeys
    {

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public SerialHistoryContainerViewModel(string itemCode = null, string serialNumberCode = null)
            : base()
        {
            // The filters are assigned through their setters, so each one also raises the change
            // notice for IsRefreshButtonEnabled. Leaving either filter null keeps refresh
            // disabled.
            ItemCodeFilter = itemCode;
            SerialNumberCodeFilter = serialNumberCode;
        }

        #endregion


        #region Read-Only Properties

        #region PeriodDisplayValue

        /// <summary>
        /// Gets the display value for the unit and value of the serial history period specified in the profile
        /// </summary>
        public string PeriodDisplayValue
        {
            get
            {
                // The label is looked up by the enum's name in the "SerialHistoryPeriodUnit"
                // group.
                String value = Labels[Dorveren.MobileX.Common.Utils.EnumToLnString(AppCore.ProfileEnvironmentSettings.SerialHistoryPeriodUnit), "SerialHistoryPeriodUnit"].LabelText;
                int? count = AppCore.ProfileEnvironmentSettings.SerialHistoryPeriodValue;
                // With value 3 and a label "Months" this gives "(3 Months)". A null count formats
                // as empty, giving "( Months)".
                return string.Format("({0} {1})", count, value);
            }
            set { }
        }

        #endregion

        #endregion

        #region Overrides

        /// <summary>
        /// Implements the Dispose() method from the IDisposable interface.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion


        #region Observable Properties

        /// <summary>
        /// Gets or sets a filter of the item code value to utilize for building the search criteria
        /// </summary>
        public String ItemCodeFilter
        {
            get { return GetValue<String>(); }
            set
            {
                SetNewValue<String>(value);
                // IsRefreshButtonEnabled is computed, not stored, so every input it reads must
                // raise its change notice for bound controls to re-evaluate.
                RaisePropertyChanged("IsRefreshButtonEnabled");
            }
        }

        /// <summary>
        /// Gets or sets a filter of the serial number code value to utilize for building the search criteria
        /// </summary>
        public String SerialNumberCodeFilter
        {
            get { return GetValue<String>(); }
            set
            {
                SetNewValue<String>(value);
                // The refresh state depends on this filter too, so the change notice is raised
                // here as well.
                RaisePropertyChanged("IsRefreshButtonEnabled");
            }
        }

        /// <summary>
        /// Gets or sets a flag that identifies whether a refresh of the service data is in progress.
        /// This flag is also used to disable the view Refresh toolbar button to ensure only one refresh
        /// can be active at a time.
        /// </summary>
        public bool IsRefreshing
        {
            get { return GetValue<bool>(); }
            set
            {
                SetNewValue<bool>(value);
                // Raising the notice here disables the button while a refresh runs and enables it
                // again afterwards.
                RaisePropertyChanged("IsRefreshButtonEnabled");
            }
        }

        /// <summary>
        /// Gets or sets the level at which the user has selected
        /// </summary>
        public SerialHistorySelectionLevel SelectionLevel
        {
            get { return GetValue<SerialHistorySelectionLevel>(); }
            set { SetNewValue<SerialHistorySelectionLevel>(value); }
        }

        /// <summary>
        /// Gets or sets the SubItemType for the currently selected instance
        /// </summary>
        public SerialHistorySubItemType SubItemType
        {
            get { return GetValue<SerialHistorySubItemType>(); }
            set { SetNewValue<SerialHistorySubItemType>(value); }
        }

        /// <summary>
        /// Gets or sets the Pk of the currently selected instance
        /// <remarks>This is utilized to preserve selection (if possible) between refresh calls</remarks>
        /// </summary>
        public String SelectedPk
        {
            get { return GetValue<String>(); }
            set { SetNewValue<String>(value); }
        }

        /// <summary>
        /// Gets a value indicating whether the refresh toolbar button is enabled.
        /// This property exists instead of utilizing SetToolbarItemStatus() method because the
        /// SetToolbarItemStatus() method adds biz logic to the presenter that modifies the toolbar
        /// item visibility (in addition to the enabled state) when the status is set to false.
        /// </summary>
        public bool IsRefreshButtonEnabled
        {
            get
            {
                // The checks short-circuit in this order, so the database lookup in Exists runs
                // only when both filters are non-empty and no refresh is active. Every read of
                // this property that gets that far queries the data connection.
                if (String.IsNullOrEmpty(ItemCodeFilter)
                    || String.IsNullOrEmpty(SerialNumberCodeFilter)
                    || IsRefreshing
                    || !SerializedItem.Exists(CommonAppCore.DataConnection, ItemCodeFilter, SerialNumberCodeFilter))
                {
                    return false;
                }
                return true;
            }
        }

        #endregion

    }
}
