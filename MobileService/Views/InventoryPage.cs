/*
 * Builds the engineer's stock menu. An InventoryMenuViewModel is bound for the department, service
 * car and warehouse fields. An InventoryContainerViewModel supplies the starting search text and
 * is handed to the bench stock page. Each by-item or by-warehouse tap creates and initializes a
 * new list view model and pushes a page built by Stock. Those two buttons show only when the
 * WarehouseItemInventory feature is active, and the bench stock button only when BenchStock is.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The engineer's stock (InventoryContainerViewModel with InventoryMenuViewModel): the
    /// department, service car and car warehouse, and what LN's features offer: the stock of an
    /// item per warehouse (InventoryByItemListViewModel), of a warehouse per item
    /// (InventoryByWarehouseListViewModel) and the bench stock.
    /// </summary>
    public class InventoryPage : ContentPage
    {
        public InventoryPage()
        {
            var container = new InventoryContainerViewModel();
            container.Initialize();
            var menu = new InventoryMenuViewModel();
            menu.Initialize();
            // The same flag picks the title and hides the two stock-list buttons. Without the
            // feature, the title falls back to BenchStock.
            var inventory = FeatureActive.Instance.IsActive("WarehouseItemInventory");
            Title = Text(inventory ? "Inventory" : "BenchStock");
            BindingContext = menu;
            // The container instance is shared, so the bench stock page and the stock lists start
            // from the same container.
            var benchStock = Button("BenchStock", () => Navigation.PushAsync(new BenchStockPage(container)));
            benchStock.IsVisible = FeatureActive.Instance.IsActive("BenchStock");

            Content = new StackLayout
            {
                Children =
                {
                    Field("Department", nameof(InventoryMenuViewModel.DepartmentDisplayCodeDescription)),
                    Field("ServiceCar", nameof(InventoryMenuViewModel.ServiceCarDisplayCodeDescription)),
                    Field("ServiceCarWarehouse", nameof(InventoryMenuViewModel.ServiceCarWarehouseDisplayCodeDescription)),
                    new StackLayout
                    {
                        IsVisible = inventory,
                        Children =
                        {
                            Button("InventoryByItem", () =>
                            {
                                // A new view model per tap means each page starts from the
                                // container's current search text rather than from the previous
                                // page's state.
                                var byItem = new InventoryByItemListViewModel();
                                byItem.Initialize(container.SearchText);
                                // The item choice is a picker plus a scan button, whose visibility
                                // follows IsScanBarcodeItemVisible. The picked value passed to the
                                // callback is ignored, and the picker's binding to
                                // SelectedItemCode carries the choice. Stock binds by name to
                                // SearchText and IsInventoryDataNotAvailable, so any view model
                                // passed to it needs both. Its row taps do nothing.
                                Navigation.PushAsync(Stock("InventoryByItem", byItem,
                                    new StackLayout { Children = { CodePicker("Item", nameof(InventoryByItemListViewModel.PagedItems), nameof(InventoryByItemListViewModel.SelectedItemCode), x => byItem.ItemSelected()),
                                        Scan("ScanItem", byItem.TrySetItemBarcode).VisibleWhen(nameof(InventoryByItemListViewModel.IsScanBarcodeItemVisible)) } },
                                    byItem.SearchTextChanged, nameof(InventoryByItemListViewModel.FilteredInventoryByItem),
                                    nameof(InventoryByItemListItemViewModel.WarehouseDisplayText), nameof(InventoryByItemListItemViewModel.OnHandQuantityDisplayValue),
                                    nameof(InventoryByItemListItemViewModel.OnOrderQuantityDisplayValue)));
                            }),
                            Button("InventoryByWarehouse", () =>
                            {
                                var byWarehouse = new InventoryByWarehouseListViewModel();
                                // As for the item list, with a plain warehouse picker in place of
                                // the item picker and scan button.
                                byWarehouse.Initialize(container.SearchText);
                                Navigation.PushAsync(Stock("InventoryByWarehouse", byWarehouse,
                                    CodePicker("Warehouse", nameof(InventoryByWarehouseListViewModel.Warehouses), nameof(InventoryByWarehouseListViewModel.SelectedWarehouseCode), x => byWarehouse.WarehouseSelected()),
                                    byWarehouse.SearchTextChanged, nameof(InventoryByWarehouseListViewModel.FilteredInventoryByWarehouse),
                                    nameof(InventoryByWarehouseListItemViewModel.ItemDisplayText), nameof(InventoryByWarehouseListItemViewModel.OnHandQuantityDisplayValue),
                                    nameof(InventoryByWarehouseListItemViewModel.OnOrderQuantityDisplayValue)));
                            })
                        }
                    },
                    benchStock
                }
            };
        }

        /// <summary>A stock list: the item or warehouse chosen, the search text, and the stock found (or that there is none).</summary>
        private static ContentPage Stock(string titleKey, object viewModel, View choice, Action searched, string listPath, params string[] rowPaths) => new ContentPage
        {
            Title = Text(titleKey),
            BindingContext = viewModel,
            Content = new StackLayout
            {
                Children =
                {
                    choice,
                    Search("SearchText", searched),
                    Caption("NotAvailable").VisibleWhen("IsInventoryDataNotAvailable"),
                    List(listPath, null, x => { }, rowPaths)
                }
            }
        };
    }
}
