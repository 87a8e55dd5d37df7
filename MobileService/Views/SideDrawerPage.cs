/*
 * Forms the drawer of a FlyoutPage. Bound to a SideDrawerViewModel, it shows the user, profile and
 * latest sync dates above a column of buttons. Each button except SignOut first closes the drawer
 * and then acts on the flyout's Detail navigation. A module button builds a new page from its
 * factory on every tap. The page's Parent must be a FlyoutPage, or the casts throw.
 */
using System;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The side drawer (SideDrawerViewModel): who is signed in, the last syncs, the agenda, the
    /// modules, the sync view, the settings and sign out.
    /// </summary>
    public class SideDrawerPage : ContentPage
    {
        public SideDrawerPage()
        {
            var viewModel = new SideDrawerViewModel();
            Title = Text("FieldService");
            BindingContext = viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(SideDrawerViewModel.LnUserDescription)),
                    Value("Profile.ProfileCode"),
                    Value(nameof(SideDrawerViewModel.LatestUpSyncDisplayDate), Text("SyncUpSyncHeader") + " {0:g}"),
                    Value(nameof(SideDrawerViewModel.LatestDownSyncDisplayDate), Text("SyncDownSyncHeader") + " {0:g}"),
                    Button("Agenda", () =>
                    {
                        // Popping the Detail to its root returns to the agenda, under whatever
                        // module pages were pushed.
                        CloseMenu();
                        ((FlyoutPage)Parent).Detail.Navigation.PopToRootAsync();
                    }).EnabledWhen(nameof(SideDrawerViewModel.IsNavigationEnabled)),
                    // The modules, each opening its page over the agenda.
                    Module("Hours", () => new HoursPage()),
                    Module("Calls", () => new CallsPage()),
                    Module("Installations", () => new InstallationsPage()).VisibleWhen(nameof(SideDrawerViewModel.IsInstallationsVisible)),
                    Module("PhysicalBreakdown", () => new PhysicalBreakdownSearchPage()).VisibleWhen(nameof(SideDrawerViewModel.IsPhysicalBreakdownVisible)),
                    Module("SerialHistory", () => new SerialHistoryPage(null, null)),
                    Module(null, () => new InventoryPage()).VisibleWhen(nameof(SideDrawerViewModel.IsInventoryVisible)),
                    Module("OrderedMaterials", () => new OrderedMaterialsPage()).VisibleWhen(nameof(SideDrawerViewModel.IsOrderedMaterialsVisible)),
                    Module("EmployeeInformation", () => new EmployeeInformationPage()),
                    Module("About", () => new AboutPage()),
                    Button("Sync", () =>
                    {
                        CloseMenu();
                        // Sync does not navigate; it publishes a command for whichever listener
                        // opens the sync view.
                        CommonAppCore.EventBus.Publish(new OpenSyncViewCommand(this));
                    }),
                    Button("Settings", () =>
                    {
                        CloseMenu();
                        ((FlyoutPage)Parent).Detail.Navigation.PushAsync(new SettingsPage());
                    }),
                    Button("SignOut", () => AppCore.Instance.SignOut()).EnabledWhen(nameof(SideDrawerViewModel.IsSignOutEnabled))
                }
            };
            // Initialize runs once the content and its bindings exist.
            viewModel.Initialize();
        }

        /// <summary>
        /// Clearing IsPresented slides the drawer closed.
        /// </summary>
        private void CloseMenu() => ((FlyoutPage)Parent).IsPresented = false;

        /// <summary>A module's entry (without a label key: the inventory's, named by InventoryLabel), usable once the data are downloaded.</summary>
        private Button Module(string key, Func<Page> page)
        {
            // The Inventory key gives the button its text until the binding set below takes over.
            var button = Button(key ?? "Inventory", () =>
            {
                CloseMenu();
                ((FlyoutPage)Parent).Detail.Navigation.PushAsync(page());
            }).EnabledWhen(nameof(SideDrawerViewModel.IsNavigationEnabled));
            // Only the inventory module passes a null key.
            if (key == null)
            {
                // The text then follows the view model's InventoryLabel.
                button.SetBinding(Xamarin.Forms.Button.TextProperty, nameof(SideDrawerViewModel.InventoryLabel));
            }

            // Callers may chain VisibleWhen on the returned button, as the optional modules do.
            return button;
        }
    }
}
