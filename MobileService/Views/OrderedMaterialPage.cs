/*
 * Two read-only detail pages for one ordered material: the first for a line on a service order,
 * the second for a line ordered for the service car. Each builds its view model from the key it is
 * given, makes that view model the binding context, and binds the title and every row to
 * view-model properties by name. The only action is the item-details button, which pushes
 * ItemDetailPage for the view model's item. The service-order page passes the order code along
 * with it; the service-car page passes null. The shipped and received rows are tied to their view
 * model's applicable flags.
 */
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A material ordered on a service order (OrderedMaterialInfoViewModel): the item (with its details), where it
    /// ships from and to, the quantities, the carrier, the planned receipt and the status.
    /// </summary>
    public class OrderedMaterialPage : ContentPage
    {
        /// <summary>
        /// The key only identifies the ordered line; every value the page shows is read through the
        /// view model built from it.
        /// </summary>
        public OrderedMaterialPage(IOrderedMaterialServiceOrderKey orderedMaterial)
        {
            var viewModel = new OrderedMaterialInfoViewModel(orderedMaterial);
            // The title is bound rather than set, so it reads HeaderText through the binding
            // context assigned on the next line; Xamarin resolves the path once BindingContext is
            // set, so this order of the two lines works.
            this.SetBinding(TitleProperty, nameof(OrderedMaterialInfoViewModel.HeaderText));
            BindingContext = viewModel;
            // The children inherit the page's binding context, so the property names given to
            // Value and Field resolve against the view model. The item-details button reads
            // viewModel.ModelInstance when tapped, not when the page is built.
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(OrderedMaterialInfoViewModel.ItemDisplayText)),
                    Button("ItemDetails", () => Navigation.PushAsync(new ItemDetailPage(viewModel.ModelInstance.ItemCode, viewModel.ModelInstance.ServiceOrderCode)))
                        .VisibleWhen(nameof(OrderedMaterialInfoViewModel.IsItemHyperlinkActive)),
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
    /// <summary>
    /// A material ordered for the service car (OrderedMaterialServiceCarInfoViewModel): the item,
    /// the car's warehouse, where it ships from, the order, the quantities, the carrier, the
    /// planned receipt and the status.
    /// </summary>
    public class OrderedMaterialServiceCarPage : ContentPage
    {
        /// <summary>
        /// Unlike the service-order page, this page shows the car's warehouse in place of the
        /// customer and has no ship-to rows.
        /// </summary>
        public OrderedMaterialServiceCarPage(IOrderedMaterialServiceCarKey orderedMaterial)
        {
            var viewModel = new OrderedMaterialServiceCarInfoViewModel(orderedMaterial);
            this.SetBinding(TitleProperty, nameof(OrderedMaterialServiceCarInfoViewModel.HeaderText));
            BindingContext = viewModel;
            // There is no service order here, so ItemDetailPage gets null as its second argument.
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(OrderedMaterialServiceCarInfoViewModel.ItemDisplayText)),
                    Button("ItemDetails", () => Navigation.PushAsync(new ItemDetailPage(viewModel.ModelInstance.ItemCode, null)))
                        .VisibleWhen(nameof(OrderedMaterialServiceCarInfoViewModel.IsItemHyperlinkActive)),
                    Field("ServiceCarWarehouse", nameof(OrderedMaterialServiceCarInfoViewModel.ServiceCarWarehouseDisplayText)),
                    Value(nameof(OrderedMaterialServiceCarInfoViewModel.ShipFromLabelText)),
                    Value(nameof(OrderedMaterialServiceCarInfoViewModel.ShipFromDisplayText)),
                    Field("Order", nameof(OrderedMaterialServiceCarInfoViewModel.OrderDisplayText)),
                    Field("OrderedQuantity", nameof(OrderedMaterialServiceCarInfoViewModel.OrderedQuantityDisplayValue)),
                    Field("ShippedQuantity", nameof(OrderedMaterialServiceCarInfoViewModel.ShippedQuantityDisplayValue)).VisibleWhen(nameof(OrderedMaterialServiceCarInfoViewModel.IsShippedQuantityApplicable)),
                    Field("ReceivedQuantity", nameof(OrderedMaterialServiceCarInfoViewModel.ReceivedQuantityDisplayValue)).VisibleWhen(nameof(OrderedMaterialServiceCarInfoViewModel.IsReceivedQuantityApplicable)),
                    Field("Carrier", nameof(OrderedMaterialServiceCarInfoViewModel.CarrierDisplayText)),
                    Field("PlannedReceiptDate", nameof(OrderedMaterialServiceCarInfoViewModel.PlannedReceiptDateTimeDisplayText)),
                    Field("Status", nameof(OrderedMaterialServiceCarInfoViewModel.ComposedStatusTranslatedDisplayText))
                }
            };
        }
    }
}
