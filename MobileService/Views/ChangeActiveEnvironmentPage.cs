/*
 * Lists a profile's environments as switch cells whose state shows IsActive, and a row tap makes
 * that environment the active one through the view model.
 */
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A profile's environments (ChangeActiveEnvironmentViewModel), the active one switched on; a
    /// row's tap makes it the active one.
    /// </summary>
    public class ChangeActiveEnvironmentPage : ContentPage
    {
        public ChangeActiveEnvironmentPage(string profileCode)
        {
            var viewModel = new ChangeActiveEnvironmentViewModel();
            viewModel.Initialize(profileCode);
            Title = Text("ChangeActiveEnvironment");
            BindingContext = viewModel;

            // Each row is a SwitchCell, with text bound to the environment code and On bound to
            // IsActive.
            var list = new ListView { ItemTemplate = new DataTemplate(typeof(SwitchCell)) };
            list.ItemTemplate.SetBinding(SwitchCell.TextProperty, "ModelInstance.EnvironmentCode");
            list.ItemTemplate.SetBinding(SwitchCell.OnProperty, nameof(ChangeActiveEnvironmentViewModel.ChangeActiveEnvironmentListItemViewModel.IsActive));
            list.SetBinding(ListView.ItemsSourceProperty, nameof(ChangeActiveEnvironmentViewModel.Environments));
            // The change is driven by tapping the row, not by the switch; the item is cast to the
            // view model's nested row type.
            list.ItemTapped += (sender, e) => viewModel.ChangeActiveEnvironment((ChangeActiveEnvironmentViewModel.ChangeActiveEnvironmentListItemViewModel)e.Item);
            Content = list;
        }
    }
}
