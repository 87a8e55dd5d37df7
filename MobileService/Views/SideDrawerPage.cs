using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The side drawer (SideDrawerViewModel): who is signed in, the last syncs, the agenda, the
    /// sync view, the settings and sign out.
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
                    Button("Agenda", CloseMenu).EnabledWhen(nameof(SideDrawerViewModel.IsNavigationEnabled)),
                    Button("Sync", () =>
                    {
                        CloseMenu();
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
            viewModel.Initialize();
        }

        private void CloseMenu() => ((FlyoutPage)Parent).IsPresented = false;
    }
}
