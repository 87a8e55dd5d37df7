/*
 * Shows one installation group, taken from a row of the installations list. A fresh detail view
 * model, initialized from the row's InstallationGroup, fills the header fields. The installation
 * list binds to the row itself, so the header and the list have different binding contexts.
 * Tapping an installation opens a menu: Remove and Delete are each gated by an installation
 * business rule, and they are followed by the serialized-item actions shared with
 * InstallationsPage.
 */
using System;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// An installation group (InstallationGroupDetailViewModel) and its installations (the group
    /// row's): an installed one is marked removed, one made here and not yet sent is deleted, one
    /// with a serial number opens its physical breakdown or serial history.
    /// </summary>
    public class InstallationGroupPage : ContentPage
    {
        public InstallationGroupPage(InstallationListItemViewModel group)
        {
            var viewModel = new InstallationGroupDetailViewModel();
            viewModel.Initialize(group.InstallationGroup);
            Title = group.InstallationGroupText;
            BindingContext = viewModel;

            var installations = List(nameof(InstallationListItemViewModel.Installations), null, Tapped,
                nameof(InstallationListItemViewModel.ItemDisplayText), nameof(InstallationListItemViewModel.SerialDisplayText),
                nameof(InstallationListItemViewModel.InstallationStatusDisplayText), nameof(InstallationListItemViewModel.StatusTimeDisplayText));
            // The list reads the row's Installations, not the detail view model's, so each tapped
            // item is an InstallationListItemViewModel.
            installations.BindingContext = group;

            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(InstallationGroupDetailViewModel.InstallationGroupDisplayValue)),
                    Field("Owner", nameof(InstallationGroupDetailViewModel.OwnerDisplayValue)),
                    Field("InUseByBusinessPartner", nameof(InstallationGroupDetailViewModel.InUseByBusinessPartnerDisplayValue)),
                    Field("Department", nameof(InstallationGroupDetailViewModel.DepartmentDisplayValue)),
                    Field("ServiceArea", nameof(InstallationGroupDetailViewModel.ServiceAreaDisplayValue)),
                    Field("PreferredEngineer", nameof(InstallationGroupDetailViewModel.PreferredEngineerName)),
                    Value(nameof(InstallationGroupDetailViewModel.LocationAddressLines)),
                    installations
                }
            };
        }

        private void Tapped(object item)
        {
            var installation = (InstallationListItemViewModel)item;
            // The array is joined with SerialActions, so the menu holds four entries: Remove,
            // Delete, PhysicalBreakdown and SerialHistory, each with its own condition. After a
            // remove, Done gets the installation and installation.Refresh. After a delete, Done
            // gets PopAsync, which leaves the group page.
            Menu(this, installation.ItemDisplayText, new (string, bool, Action)[]
            {
                ("Remove", InstallationBusinessRules.CanInstallationBeRemoved(installation.Installation),
                    () => installation.RemoveInstallation((result, x) => Done(this, result, installation.Installation, installation.Refresh))),
                ("Delete", InstallationBusinessRules.CanInstallationBeDeleted(installation.Installation),
                    () => installation.DeleteInstallation(result => Done(this, result, null, () => Navigation.PopAsync())))
            }.Concat(InstallationsPage.SerialActions(this, installation)).ToArray());
        }
    }
}
