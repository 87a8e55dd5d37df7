using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The serialized item whose physical breakdown is shown (PhysicalBreakdownSearchViewModel):
    /// its item, then its serial number; the last ones chosen come back.
    /// </summary>
    public class PhysicalBreakdownSearchPage : ContentPage
    {
        private readonly PhysicalBreakdownSearchViewModel _viewModel = new PhysicalBreakdownSearchViewModel();

        public PhysicalBreakdownSearchPage()
        {
            _viewModel.Initialize();
            Title = Text("PhysicalBreakdown");
            BindingContext = _viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    CodePicker("Item", nameof(PhysicalBreakdownSearchViewModel.PagedItems), "ModelInstance.Item", x => _viewModel.OnItemSelected()).WhenLoaded(),
                    CodePicker("SerialNumber", nameof(PhysicalBreakdownSearchViewModel.SerializedItems), "ModelInstance.SerialNumber", x => _viewModel.OnSerialSelected())
                        .EnabledWhen(nameof(PhysicalBreakdownSearchViewModel.IsSerialNumberEditable)),
                    Button("PhysicalBreakdown", () => Navigation.PushAsync(new PhysicalBreakdownPage(_viewModel.ModelInstance.Item, _viewModel.ModelInstance.SerialNumber))).WhenLoaded()
                }
            };
        }
    }
}
