/*
 * Builds the bench stock screen over a BenchStockListViewModel that the page owns. The view model
 * starts from the container's search text, and the warehouse picker, search box, list and order
 * button bind to it. The on-order picker binds to the container instead, so its change handler
 * copies the container's chosen filter into the view model and filters again. A row tap pushes a
 * page built by Item, where a typed quantity is parsed and saved through the row's view model.
 * Ordering passes the start of a manual sync as the callback to run.
 */
using System.Globalization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The bench stock of a warehouse (BenchStockListViewModel): the items to keep in stock, all or
    /// those on order, searched by the search text; an item's row sets the quantity to order and
    /// shows what is on order for the car (a car order's row opens its order line), and the
    /// quantities set are ordered.
    /// </summary>
    public class BenchStockPage : ContentPage
    {
        /// <summary>
        /// Created by the field initializer, so it already exists when the constructor calls
        /// Initialize.
        /// </summary>
        private readonly BenchStockListViewModel _viewModel = new BenchStockListViewModel();

        public BenchStockPage(InventoryContainerViewModel container)
        {
            // Initialized before it becomes the binding context, so the first binding pass reads
            // the container's search text and not an empty state.
            _viewModel.Initialize(container.SearchText);
            Title = Text("BenchStock");
            BindingContext = _viewModel;

            // The picker's items and selection are read from the container, so the handler reads
            // the filter there and not from any argument.
            var onOrder = CodePicker("OnOrder", nameof(InventoryContainerViewModel.OnOrderFilters), nameof(InventoryContainerViewModel.SelectedOnOrderFilter), x =>
            {
                _viewModel.OnOrderFilter = container.SelectedOnOrderFilter;
                // Filtering runs after the filter is copied; in the other order the list would
                // keep the old filter's rows.
                _viewModel.FilterBenchStockItems();
            });
            // Overrides the inherited page context, so this picker's paths resolve on the
            // container while all the other controls resolve on the page's view model.
            onOrder.BindingContext = container;

            Content = new StackLayout
            {
                Children =
                {
                    CodePicker("Warehouse", nameof(BenchStockListViewModel.Warehouses), nameof(BenchStockListViewModel.SelectedWarehouseCode), x => _viewModel.WarehouseSelected()),
                    onOrder,
                    Search(nameof(BenchStockListViewModel.SearchText), _viewModel.SearchTextChanged),
                    Caption("NotAvailable").VisibleWhen(nameof(BenchStockListViewModel.IsBenchStockDataNotAvailable)),
                    List(nameof(BenchStockListViewModel.FilteredBenchStockItems), null, x => Navigation.PushAsync(Item((BenchStockListItemViewModel)x)),
                        nameof(BenchStockListItemViewModel.ItemDisplayText), "ModelInstance.ToOrderQuantityValue",
                        nameof(BenchStockListItemViewModel.FormattedTotalOrderedQuantityValue), nameof(BenchStockListItemViewModel.QuantityUnit)),
                    Button("OrderItems", () => _viewModel.OrderItems(() => AppCore.SyncService.StartManualSyncAsync(false)))
                        .EnabledWhen(nameof(BenchStockListViewModel.OrderItemsIsApplicable))
                }
            };
        }

        /// <summary>A bench stock item: the quantity to order, and the car's orders of the item.</summary>
        private ContentPage Item(BenchStockListItemViewModel item)
        {
            // A null quantity gives a null Text, so the entry shows its placeholder.
            var quantity = new Entry { Placeholder = Text("ToOrderQuantity"), Text = item.ModelInstance.ToOrderQuantityValue?.ToString() };
            // Bound to ".", so the list's items are its own binding context, which is the
            // collection set two lines below.
            var carOrders = List(".", null, x => Navigation.PushAsync(new OrderedMaterialServiceCarPage(((OrderedMaterialServiceCarListItemViewModel)x).ModelInstance)), nameof(OrderedMaterialServiceCarListItemViewModel.OrderProgressText),
                nameof(OrderedMaterialServiceCarListItemViewModel.ComposedStatusTranslatedDisplayText), nameof(OrderedMaterialServiceCarListItemViewModel.CarrierDisplayText));
            // The car's orders are fetched once, when the page is built, for the warehouse
            // selected at that moment and this item's code.
            carOrders.BindingContext = OrderedMaterialServiceCarListItemViewModel.GetOrderedMaterials(_viewModel.SelectedWarehouseCode, item.ModelInstance.WarehouseItemItemCode);
            // Hidden when the item has nothing on order.
            carOrders.IsVisible = item.HasQuantityOnOrder;
            // Context is the row's view model, so the Value and Field paths below resolve on the
            // item.
            var page = new ContentPage { Title = item.ItemDisplayText, BindingContext = item };
            // Save parses with the current culture: in a comma-decimal culture "12,5" gives 12.5,
            // while empty or unparsable text passes null to QuantityChanged.
            page.Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(BenchStockListItemViewModel.ItemDisplayText)),
                    Field("OnOrder", nameof(BenchStockListItemViewModel.FormattedTotalOrderedQuantityValue)),
                    quantity,
                    Button("Save", () => item.QuantityChanged(double.TryParse(quantity.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : (double?)null,
                        (result, x) => Done(page, result, item.ModelInstance, () =>
                        {
                            // The row is refreshed before popping, so the list shows the new
                            // quantity on return.
                            item.Refresh();
                            Navigation.PopAsync();
                        }))),
                    carOrders
                }
            };
            return page;
        }
    }
}
