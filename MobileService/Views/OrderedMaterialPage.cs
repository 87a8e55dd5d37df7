using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A material ordered on a service order (OrderedMaterialInfoViewModel): the item, where it
    /// ships from and to, the quantities, the carrier, the planned receipt and the status.
    /// </summary>
    public class OrderedMaterialPage : ContentPage
    {
        public OrderedMaterialPage(IOrderedMaterialServiceOrderKey orderedMaterial)
        {
            var viewModel = new OrderedMaterialInfoViewModel(orderedMaterial);
            this.SetBinding(TitleProperty, nameof(OrderedMaterialInfoViewModel.HeaderText));
            BindingContext = viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(OrderedMaterialInfoViewModel.ItemDisplayText)),
                    Field("Customer", nameof(OrderedMaterialInfoViewModel.SoldToBusinessPartnerDisplayText)),
                    Field("Order", nameof(OrderedMaterialInfoViewModel.RelatedOrderDisplayText)),
                    Value(nameof(OrderedMaterialInfoViewModel.ShipFromLabelText)),
                    Value(nameof(OrderedMaterialInfoViewModel.ShipFromDisplayText)),
                    Value(nameof(OrderedMaterialInfoViewModel.ShipToLabelText)),
                    Value(nameof(OrderedMaterialInfoViewModel.ShipToDisplayText)),
                    Field("OrderedQuantity", nameof(OrderedMaterialInfoViewModel.OrderedQuantityDisplayValue)),
                    Field("ShippedQuantity", nameof(OrderedMaterialInfoViewModel.ShippedQuantityDisplayValue)).VisibleWhen(nameof(OrderedMaterialInfoViewModel.IsShippedQuantityApplicable)),
                    Field("ReceivedQuantity", nameof(OrderedMaterialInfoViewModel.ReceivedQuantityDisplayValue)).VisibleWhen(nameof(OrderedMaterialInfoViewModel.IsReceivedQuantityApplicable)),
                    Field("Carrier", nameof(OrderedMaterialInfoViewModel.CarrierDisplayText)),
                    Field("PlannedReceiptDate", nameof(OrderedMaterialInfoViewModel.PlannedReceiptDateTimeDisplayText)),
                    Field("Status", nameof(OrderedMaterialInfoViewModel.ComposedStatusTranslatedDisplayText))
                }
            };
        }
    }
}
