/*
 * Lists an owner's installation groups and serialized items through two view models initialized
 * with the same owner. The groups view model is the page's binding context and holds the owner
 * picker's code and the search text. The serialized-item list binds to its own view model.
 * Choosing an owner or searching copies that state across and refreshes or filters both, so the
 * two lists show one owner and one search. SerialActions is public because InstallationGroupPage
 * adds the same entries to its installation menu.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// An owner's (business partner's or department's) installation groups
    /// (InstallationListViewModel) and serialized items (TopSerializedItemListViewModel), searched
    /// by the search text (an agenda row opens those of its customer); a group's row opens the group, a serialized item's row its physical
    /// breakdown or serial history.
    /// </summary>
    public class InstallationsPage : ContentPage
    {
        private readonly InstallationListViewModel _groups = new InstallationListViewModel();
        private readonly TopSerializedItemListViewModel _serials = new TopSerializedItemListViewModel();

        public InstallationsPage(string owner = null)
        {
            _groups.Initialize(owner);
            _serials.Initialize(owner);
            Title = Text("Installations");
            BindingContext = _groups;

            // Serialized-item rows are InstallationListItemViewModel too, so a tap opens a menu
            // built only from SerialActions.
            var serials = List(nameof(TopSerializedItemListViewModel.FilteredSerializedItems), null, x => Menu(this, ((InstallationListItemViewModel)x).ItemDisplayText, SerialActions(this, (InstallationListItemViewModel)x)),
                nameof(InstallationListItemViewModel.ItemDisplayText), nameof(InstallationListItemViewModel.SerialDisplayText), nameof(InstallationListItemViewModel.SerialStatusDisplayText));
            serials.BindingContext = _serials;

            Content = new StackLayout
            {
                Children =
                {
                    CodePicker("Owner", nameof(InstallationListViewModel.Owners), nameof(InstallationListViewModel.OwnerCode), OwnerChosen),
                    Search(nameof(InstallationListViewModel.SearchText), () =>
                    {
                        // The search field binds only to _groups.SearchText, so the text is copied
                        // into _serials before both are told it changed. Without the copy, the
                        // serialized list would filter on stale text.
                        _serials.SearchText = _groups.SearchText;
                        _groups.SearchTextChanged();
                        _serials.SearchTextChanged();
                    }),
                    Caption("InstallationGroups"),
                    List(nameof(InstallationListViewModel.FilteredInstallationGroups), null, x => Navigation.PushAsync(new InstallationGroupPage((InstallationListItemViewModel)x)),
                        nameof(InstallationListItemViewModel.InstallationGroupText), nameof(InstallationListItemViewModel.NumberOfInstallationsText), nameof(InstallationListItemViewModel.LocationAddressText)),
                    Caption("SerializedItems"),
                    serials
                }
            };
        }

        private void OwnerChosen(object owner)
        {
            // An owner whose Filter1 is "Department" is a department, and any other is taken as a
            // business partner. One assignment sets the flag on both view models.
            _groups.IsDepartment = _serials.IsDepartment = ((CodeDescriptionEntity)owner).Filter1 == "Department";
            // The picker binds only _groups.OwnerCode, so the code is copied to _serials before
            // both refresh.
            _serials.OwnerCode = _groups.OwnerCode;
            _groups.Refresh();
            _serials.Refresh();
        }

        /// <summary>What a serialized item's row offers: its physical breakdown and its serial history.</summary>
        public static (string, bool, Action)[] SerialActions(Page page, InstallationListItemViewModel item) => new (string, bool, Action)[]
        {
            ("PhysicalBreakdown", item.IsPhysicalBreakdownOptionVisible, () => page.Navigation.PushAsync(new PhysicalBreakdownPage(ItemCode(item), item.SerialDisplayText))),
            ("SerialHistory", item.HasSerial, () => page.Navigation.PushAsync(new SerialHistoryPage(ItemCode(item), item.SerialDisplayText)))
        };

        /// <summary>
        /// The code comes from the row's Installation when there is one. When Installation is null,
        /// it falls back to SerializedItem.ItemCode.
        /// </summary>
        private static string ItemCode(InstallationListItemViewModel item) => item.Installation?.Item ?? item.SerializedItem.ItemCode;
    }
}
