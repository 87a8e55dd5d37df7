using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// When the app syncs by itself (OverlayView.SyncLockView, SyncLockViewModel): automatic
    /// sync and the down- and up-sync intervals in seconds. Leaving the page stores them and,
    /// where the view model noted a change, tells the sync service, which resets its timer.
    /// </summary>
    public class SyncLockPage : ContentPage
    {
        private readonly SyncLockViewModel _viewModel = new SyncLockViewModel();

        public SyncLockPage()
        {
            Title = Text("SyncSettings");
            BindingContext = AppCore.ProfileEnvironmentSettings;
            var autoSync = (Picker)SettingsPage.SettingView("AutoSync IsAutoSyncSetting");
            var downSync = (Entry)SettingsPage.SettingView("DownSyncInterval DownSyncIntervalSetting");
            var upSync = (Entry)SettingsPage.SettingView("UpSyncInterval UpSyncIntervalSetting");
            Content = new StackLayout { Children = { autoSync, downSync, upSync } };
            // After the bindings have shown the stored values, only the user's changes count.
            autoSync.SelectedIndexChanged += (sender, e) => _viewModel.HasDownSyncSettingChanged = _viewModel.HasUpSyncSettingChanged = true;
            downSync.TextChanged += (sender, e) => _viewModel.HasDownSyncSettingChanged = true;
            upSync.TextChanged += (sender, e) => _viewModel.HasUpSyncSettingChanged = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppCore.ProfileEnvironmentSettings.Write();
            if (_viewModel.HasDownSyncSettingChanged)
            {
                CommonAppCore.EventBus.Publish(new DownSyncIntervalChanged(this));
            }

            if (_viewModel.HasUpSyncSettingChanged)
            {
                CommonAppCore.EventBus.Publish(new UpSyncIntervalChanged(this));
            }
        }
    }
}
