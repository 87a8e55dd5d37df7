/*
 * Lists a profile's environments, and a row tap opens an action sheet that opens the settings,
 * restarts with the environment or deletes it. RestartWith is static and is shared with
 * EnvironmentPage: it switches the active environment, signs out, and logs in again once the
 * sign-out has flushed.
 */
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using TinyMessenger;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A profile's environments (ProfileEnvironmentsListViewModel); a row's menu opens its
    /// connection settings, restarts the app with it or deletes it.
    /// </summary>
    public class EnvironmentsPage : ContentPage
    {
        private readonly ProfileEnvironmentsListViewModel _viewModel;
        /// <summary>
        /// Kept for the menu actions, which need the profile with each environment code.
        /// </summary>
        private readonly string _profileCode;

        public EnvironmentsPage(string profileCode)
        {
            _profileCode = profileCode;
            _viewModel = new ProfileEnvironmentsListViewModel(profileCode);
            Title = profileCode;
            BindingContext = _viewModel;

            var list = new ListView { ItemTemplate = new DataTemplate(typeof(TextCell)) };
            list.ItemTemplate.SetBinding(TextCell.TextProperty, "ModelInstance.EnvironmentCode");
            list.SetBinding(ListView.ItemsSourceProperty, nameof(ProfileEnvironmentsListViewModel.Environments));
            list.ItemTapped += (sender, e) => ShowEnvironmentMenu((ProfileEnvironmentListItemViewModel)e.Item);

            Content = list;
            // Add pushes the settings page with an add view model for this profile.
            ToolbarItems.Add(new ToolbarItem(Text("Add"), null, () => Navigation.PushAsync(new EnvironmentPage(new ProfileEnvironmentAddViewModel(profileCode)))));
        }

        private async void ShowEnvironmentMenu(ProfileEnvironmentListItemViewModel item)
        {
            var environmentCode = item.ModelInstance.EnvironmentCode;
            // A restart logs in again without the passcode (Login: the signed-in user has given
            // it), so it is offered to a signed-in user only.
            var menu = item.EnvironmentContextualMenuItems.Where(x => x.Value != EnvironmentContextualMenuItemValue.RestartWithThisEnvironment || AppCore.Instance.HasAfterLoginInitialized).ToList();
            // Cancel or dismissing matches no entry, so the switch gets null and does nothing; a
            // match is found by display text, and the first entry wins on duplicates.
            var answer = await DisplayActionSheet(environmentCode, Text("Cancel"), null, menu.Select(x => x.DisplayValue).ToArray());
            switch (menu.FirstOrDefault(x => x.DisplayValue == answer)?.Value)
            {
                case EnvironmentContextualMenuItemValue.ConnectionSettings:
                    await Navigation.PushAsync(new EnvironmentPage(new ProfileEnvironmentEditViewModel(_profileCode, environmentCode)));
                    break;
                case EnvironmentContextualMenuItemValue.RestartWithThisEnvironment:
                    RestartWith(_profileCode, environmentCode);
                    break;
                case EnvironmentContextualMenuItemValue.Delete:
                    // The list is refreshed after a delete, whatever the result.
                    _viewModel.DeleteEnvironment(_profileCode, environmentCode, result => _viewModel.Refresh());
                    break;
            }
        }

        /// <summary>
        /// Makes the environment the profile's active one, signs out and, once the sign-out is
        /// done, logs in again to it.
        /// </summary>
        internal static void RestartWith(string profileCode, string environmentCode)
        {
            // A fresh view model, independent of any page, is used to make the switch.
            var environments = new ChangeActiveEnvironmentViewModel();
            environments.Initialize(profileCode);
            // Single throws when the code matches no environment or more than one.
            environments.ChangeActiveEnvironment(environments.Environments.Single(x => x.ModelInstance.EnvironmentCode == environmentCode));
            // Declared before subscribing so the handler can dispose its own token, which makes
            // the subscription fire at most once.
            TinyMessageSubscriptionToken signedOut = null;
            // The filter passes the flush only while signing out, so an unrelated flush does not
            // trigger a login.
            signedOut = CommonAppCore.EventBus.Subscribe<JobQueueFlushedAndConnectionsClosed>(m =>
            {
                signedOut.Dispose();
                // The login runs on the main thread, for the same profile.
                OnMainThread(() => AppCore.Instance.LoginAsync(profileCode, null, true));
            }, m => CommonAppCore.IsSigningOut);
            // Sign-out starts only after the subscription is in place, so its flush message cannot
            // be missed.
            AppCore.Instance.SignOut();
        }
    }
}
