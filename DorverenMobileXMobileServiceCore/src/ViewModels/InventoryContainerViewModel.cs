/*
 * Holds the shared filter state of the inventory screens: the on-order filter options, the chosen
 * option and the search text. The constructor builds the options, so the defaults exist before any
 * view binds to them.
 */
using System;
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class InventoryContainerViewModel : Common.GeneralViewModel
    {
        public bool IsRefreshing
        {
            get { return GetValue<bool>("IsRefreshing"); }
            set
            {
                SetNewValue(value, "IsRefreshing");
                // Also notifies IsRefreshButtonEnabled, so bindings to it re-read whenever
                // refreshing starts or stops.
                RaisePropertyChanged("IsRefreshButtonEnabled");
            }
        }

        public ObservableCollection<OptionSetItem> OnOrderFilters
        {
            get { return GetValue<ObservableCollection<OptionSetItem>>("OnOrderFilters"); }
            set { SetValue("OnOrderFilters", value); }
        }

        public String SelectedOnOrderFilter
        {
            get { return GetValue<String>("SelectedOnOrderFilter"); }
            set { SetValue("SelectedOnOrderFilter", value); }
        }

        public String SearchText
        {
            get { return GetValue<String>("SearchText"); }
            set { SetValue("SearchText", value); }
        }

        public InventoryContainerViewModel()
        {
            SetOnOrderFilters();
        }
        private void SetOnOrderFilters()
        {
            var dict = CommonAppCore.LabelDictionary;
            // Builds two options keyed All and OnOrder, with captions taken from the label
            // dictionary; All is then selected by default.
            var allAppointments = new ObservableCollection<OptionSetItem>
            {
                new OptionSetItem("All",
                    dict["AllBenchStock"].LabelText),
                new OptionSetItem("OnOrder",
                    dict["OnOrder"].LabelText)
            };

            OnOrderFilters = allAppointments;
            SelectedOnOrderFilter = "All";
        }

        public IViewModel Initialize()
        {
            // Returns the instance itself so the caller can use it as its IViewModel.
            return this;
        }
    }
}
