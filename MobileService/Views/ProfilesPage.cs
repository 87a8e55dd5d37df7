using System.Linq;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The profiles (ProfilesListViewModel); a profile's row opens its environments or deletes it.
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
            list.ItemTapped += (sender, e) => ShowProfileMenu((ProfileListItemViewModel)e.Item);

            Content = list;
            ToolbarItems.Add(new ToolbarItem(Text("Add"), null, () => Navigation.PushAsync(new AddProfilePage())));
        }

        private async void ShowProfileMenu(ProfileListItemViewModel item)
        {
            var profileCode = item.ModelInstance.ProfileCode;
            var delete = item.ProfileContextualMenuItems.First(x => x.Value == ProfileContextualMenuItemValue.Delete);
            var answer = await DisplayActionSheet(profileCode, Text("Cancel"), delete.DisplayValue, Text("Environments"));
            if (answer == Text("Environments"))
            {
                await Navigation.PushAsync(new EnvironmentsPage(profileCode));
            }
            else if (answer == delete.DisplayValue)
            {
                _viewModel.DeleteProfile(profileCode, result => _viewModel.Refresh());
            }
        }
    }
}
