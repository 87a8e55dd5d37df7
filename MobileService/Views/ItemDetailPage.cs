/*
 * Holds two read-only detail pages. Each constructor creates its display view model, initializes
 * it with the keys it was given and calls Show, all before setting the binding context. It then
 * lays out labels whose visibility follows the view model's Is…Visible flags. The serialized-item
 * page scrolls, opens the item's details for the order that GetServiceOrder returns, and makes
 * each contact name tappable to open a ContactPage.
 */
using System;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>An item's details for a service order (ItemDetailDisplayViewModel).</summary>
    public class ItemDetailPage : ContentPage
    {
        /// <summary>
        /// SerializedItemDetailPage and the item entry pass the service order along with the item
        /// code.
        /// </summary>
        public ItemDetailPage(string item, string serviceOrder)
        {
            var viewModel = new ItemDetailDisplayViewModel();
            // Initialize takes the keys and Show follows it; both run before BindingContext is
            // set, so the first binding reads the state they leave.
            viewModel.Initialize(item, serviceOrder);
            viewModel.Show();
            // Every optional field is a Value label with its own visibility flag, so hidden fields
            // take no room in the StackLayout.
            Title = Text("Item");
            BindingContext = viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(ItemDetailDisplayViewModel.ItemText)),
                    Value(nameof(ItemDetailDisplayViewModel.InventoryUnit)).VisibleWhen(nameof(ItemDetailDisplayViewModel.IsInventoryUnitVisible)),
                    Value(nameof(ItemDetailDisplayViewModel.ServiceDepartment)).VisibleWhen(nameof(ItemDetailDisplayViewModel.IsServiceDepartmentVisible)),
                    Value(nameof(ItemDetailDisplayViewModel.SalesPriceDisplayValue)).VisibleWhen(nameof(ItemDetailDisplayViewModel.IsSalesPriceVisible)),
                    Value(nameof(ItemDetailDisplayViewModel.ServicePriceDisplayValue)).VisibleWhen(nameof(ItemDetailDisplayViewModel.IsServicePriceVisible)),
                    Value(nameof(ItemDetailDisplayViewModel.Warehouse)).VisibleWhen(nameof(ItemDetailDisplayViewModel.IsWarehouseVisible)),
                    Value(nameof(ItemDetailDisplayViewModel.Ownership)).VisibleWhen(nameof(ItemDetailDisplayViewModel.IsOwnerVisible))
                }
            };
        }
    }

    /// <summary>A serialized item's details (SerializedItemDetailDisplayViewModel); its item opens the item's details, a contact the contact.</summary>
    public class SerializedItemDetailPage : ContentPage
    {
        /// <summary>
        /// The item code given here is also the one passed on to ItemDetailPage, while the service
        /// order for that page comes from the view model's GetServiceOrder.
        /// </summary>
        public SerializedItemDetailPage(string item, string serialNumber, string serviceOrder)
        {
            var viewModel = new SerializedItemDetailDisplayViewModel();
            // The same order as on ItemDetailPage: Initialize, then Show, then the binding
            // context.
            viewModel.Initialize(item, serialNumber, serviceOrder);
            viewModel.Show();
            Title = Text("SerialNumber");
            BindingContext = viewModel;
            // The layout holds eighteen views, so it is wrapped in a ScrollView, unlike
            // ItemDetailPage.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Value(nameof(SerializedItemDetailDisplayViewModel.ItemText)),
                        Button("ItemDetails", () => Navigation.PushAsync(new ItemDetailPage(item, viewModel.GetServiceOrder())))
                            .VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsItemHyperlinkActive)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.StatusText)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.TopItemText)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsTopItemVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.Owner)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsOwnerVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.InUseByBusinessPartner)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsInUseByBusinessPartnerVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.SoldToContact)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsSoldToContactVisible)),
                        Contact("SoldToContactViewModel.ModelInstance.Description", () => viewModel.ModelInstance.SoldToContactCode).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsSoldToContactVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.TechnicalContact)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsTechnicalContactVisible)),
                        Contact("TechnicalContactViewModel.ModelInstance.Description", () => viewModel.ModelInstance.TechnicalContactCode).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsTechnicalContactVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.OperatorContact)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsOperatorContactVisible)),
                        Contact("OperatorContactViewModel.ModelInstance.Description", () => viewModel.ModelInstance.OperatorContactCode).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsOperatorContactVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.ConditionalAddressName)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsLocationAddressVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.CompleteFormattedAddressLine)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsLocationAddressVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.InstallationGroup)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsInstallationGroupVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.ActualLocationTypeText)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsActualLocationTypeVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.ActualLocationText)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsActualLocationVisible)),
                        Value(nameof(SerializedItemDetailDisplayViewModel.InstallationTimeText)).VisibleWhen(nameof(SerializedItemDetailDisplayViewModel.IsInstallationTimeVisible))
                    }
                }
            };
        }

        /// <summary>A contact's name (its view model's contact); a tap opens the contact, as the visit's contacts do.</summary>
        private Label Contact(string path, Func<string> code)
        {
            // The path runs through the page's view model to a contact view model's description,
            // such as SoldToContactViewModel.ModelInstance.Description.
            var name = Value(path);
            // The code is a Func read at the tap, so ContactPage gets the contact code that
            // ModelInstance holds then, not at construction. Each contact label uses the same
            // visibility flag as the value label above it.
            name.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Navigation.PushAsync(new ContactPage(code()))) });
            // The caller adds VisibleWhen to the returned label, which keeps the tap recognizer.
            return name;
        }
    }
}
