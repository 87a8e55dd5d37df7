/*
 * Lists the profiles bound to the view model's Profiles collection, each row showing its profile
 * code and current environment code. Tapping a row opens an action sheet built from that row's
 * contextual menu items plus an Environments entry. The chosen entry either pushes a page for that
 * profile or deletes it. The list is refreshed on every appearance and again once a delete reports
 * back.
 */
using System.Linq;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The profiles (ProfilesListViewModel); a profile's row opens its environments, its
    /// active environment or its passcode, or deletes it.
    /// </summary>
    public class ProfilesPage : ContentPage
    {
        private readonly ProfilesListViewModel _viewModel = new ProfilesListViewModel();

        public ProfilesPage()
        {
            Title = Text("Profiles");
            BindingContext = _viewModel;

            var list = new ListView { ItemTemplate = new DataTemplate(typeof(TextCell)) };
            list.ItemTemplate.SetBinding(TextCell.TextProperty, "ModelInstance.ProfileCode");
            list.ItemTemplate.SetBinding(TextCell.DetailProperty, "ModelInstance.CurrentEnvironmentCode");
            list.SetBinding(ListView.ItemsSourceProperty, nameof(ProfilesListViewModel.Profiles));
            // Rows must be ProfileListItemViewModel instances, as the cast requires.
            list.ItemTapped += (sender, e) => ShowProfileMenu((ProfileListItemViewModel)e.Item);

            Content = list;
            ToolbarItems.Add(new ToolbarItem(Text("Add"), null, () => Navigation.PushAsync(new AddProfilePage())));
        }

        /// <summary>Back from a profile's pages, the list shows its active environment as changed.</summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.Refresh();
        }

        private async void ShowProfileMenu(ProfileListItemViewModel item)
        {
            var profileCode = item.ModelInstance.ProfileCode;
            var menu = item.ProfileContextualMenuItems;
            // The menu must hold a Delete entry, or First throws; that entry becomes the sheet's
            // destructive button, so it is left out of the other buttons.
            var delete = menu.First(x => x.Value == ProfileContextualMenuItemValue.Delete);
            var answer = await DisplayActionSheet(profileCode, Text("Cancel"), delete.DisplayValue,
                menu.Where(x => x != delete).Select(x => x.DisplayValue).Concat(new[] { Text("Environments") }).ToArray());
            // The answer is matched back to a menu item by its display text; Cancel, a dismissed
            // sheet and Environments match none and give null.
            switch (menu.FirstOrDefault(x => x.DisplayValue == answer)?.Value)
            {
                case ProfileContextualMenuItemValue.ChangeActiveEnvironment:
                    await Navigation.PushAsync(new ChangeActiveEnvironmentPage(profileCode));
                    break;
                case ProfileContextualMenuItemValue.ChangePassword:
                    await Navigation.PushAsync(new ChangeProfilePasswordPage(profileCode));
                    break;
                case ProfileContextualMenuItemValue.Delete:
                    // The list is refreshed in the callback whatever the delete's result.
                    _viewModel.DeleteProfile(profileCode, result => _viewModel.Refresh());
                    break;
                // Environments has no menu value, so it is recognised by its text; a null answer
                // that is not Environments does nothing.
                case null when answer == Text("Environments"):
                    await Navigation.PushAsync(new EnvironmentsPage(profileCode));
                    break;
            }
        }
    }
}
