using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The serialized item whose physical breakdown is shown (PhysicalBreakdownSearchViewModel):
    /// its item (picked or scanned), then its serial number (picked or scanned), or a serial number
    /// without an item; the last ones chosen come back.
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
                    ItemSerialEntry.Create("ModelInstance.Item", "ModelInstance.SerialNumber", null, nameof(PhysicalBreakdownSearchViewModel.IsSerialNumberEditable),
                        item =>
                        {
                            _viewModel.ModelInstance.Item = item;
                            _viewModel.OnItemSelected();
                        },
                        serial =>
                        {
                            _viewModel.ModelInstance.SerialNumber = serial;
                            _viewModel.OnSerialSelected();
                        },
                        _viewModel.OnSerialWithoutItemSelected, _viewModel.TrySetItemBarcode, _viewModel.TrySetSerializedItemBarcode,
                        null, null, null).WhenLoaded(),
                    Button("PhysicalBreakdown", () => Navigation.PushAsync(new PhysicalBreakdownPage(_viewModel.ModelInstance.Item, _viewModel.ModelInstance.SerialNumber))).WhenLoaded()
                }
            };
        }
    }
}
