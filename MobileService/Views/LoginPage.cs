using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// Login (LoginViewModel): the profile, its passcode where it has one, the auto-login switch
    /// where it applies, and the login; the profiles page is a toolbar item away. At the app's
    /// start (not after a sign-out) a profile set to log in automatically logs in as (Login) does.
    /// </summary>
    public class LoginPage : ContentPage
    {
        private readonly LoginViewModel _viewModel = new LoginViewModel();
        private readonly Picker _profiles;
        private readonly MXEntry _password;
        private bool _isAppStart = !CommonAppCore.IsSigningOut;

        public LoginPage()
        {
            Title = Text("FieldService");
            BindingContext = _viewModel;

            _profiles = new Picker { Title = Text("Profile"), ItemDisplayBinding = new Binding(nameof(ProfileModel.ProfileCode)) };
            _profiles.SetBinding(Picker.ItemsSourceProperty, nameof(LoginViewModel.Profiles));
            _profiles.SelectedIndexChanged += (sender, e) =>
            {
                if (_profiles.SelectedItem is ProfileModel profile && profile.ProfileCode != _viewModel.SelectedProfileCode)
                {
                    _viewModel.SelectedProfileCode = profile.ProfileCode;
                    _viewModel.ProfileCodeChanged();
                }
            };

            _password = new MXEntry { Placeholder = Text("ProfilePassword"), IsPassword = true }.VisibleWhen(nameof(LoginViewModel.IsPasswordApplicable));

            var autoLogin = Switch("AutoLogin", nameof(LoginViewModel.IsAutoLoginWithThisProfile)).VisibleWhen(nameof(LoginViewModel.IsAutoLoginWithThisProfileApplicable));
            Content = new StackLayout { Children = { _profiles, _password, Button("Login", Login), autoLogin } };
            ToolbarItems.Add(new ToolbarItem(Text("Profiles"), null, () => Navigation.PushAsync(new ProfilesPage())));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Shown again while its login runs (back from the ION API sign-in page): the profile
            // being logged in stays loaded.
            if (_viewModel.Profiles != null && AppCore.Instance.HasLoginInitialized)
            {
                return;
            }

            _viewModel.Refresh();
            _profiles.SelectedItem = _viewModel.Profiles.FirstOrDefault(x => x.ProfileCode == _viewModel.SelectedProfileCode);
            if (_isAppStart && _viewModel.IsAutoLoginWithThisProfile && _viewModel.IsAutoLoginWithThisProfileApplicable)
            {
                Login();
            }

            _isAppStart = false;
        }

        private void Login()
        {
            CommonAppCore.EventBus.Publish(new ManualLoginInitiated(this));
            AppCore.Instance.LoginAsync(_viewModel.SelectedProfileCode, _password.Text, false);
        }
    }
}
