/*
 * Lists ordered materials with two view models. The container holds the search text and the
 * selected status filter and is the page's binding context. The list view model holds the filtered
 * materials and is the list control's own context. The list starts from the container's values,
 * and each change is stored in the container first, then passed from the container to the list, so
 * both hold the same filter and text.
 */
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The materials ordered on service orders (OrderedMaterialsContainerViewModel with
    /// OrderedMaterialListViewModel), by order, filtered by status and search text; a material's
    /// row opens its order line (OrderedMaterialInfoViewModel).
    /// </summary>
    public class OrderedMaterialsPage : ContentPage
    {
        public OrderedMaterialsPage()
        {
            var container = new OrderedMaterialsContainerViewModel();
            var list = new OrderedMaterialListViewModel();
            // Seeds the list with the container's current search text and status filter, so the
            // first list shown matches the container's state.
            list.Initialize(null, container.SearchText, container.SelectedStatusFilter);
            Title = Text("OrderedMaterials");
            BindingContext = container;

            var materials = List(nameof(OrderedMaterialListViewModel.FilteredOrderedMaterials), "ModelInstance.ServiceOrderCode",
                x => Navigation.PushAsync(new OrderedMaterialPage(((OrderedMaterialListItemViewModel)x).ModelInstance)),
                nameof(OrderedMaterialListItemViewModel.ItemDisplayText), nameof(OrderedMaterialListItemViewModel.SoldToBusinessPartnerDisplayText), nameof(OrderedMaterialListItemViewModel.OrderProgressText),
                nameof(OrderedMaterialListItemViewModel.ShipToDisplayText), nameof(OrderedMaterialListItemViewModel.ComposedStatusTranslatedDisplayText));
            // Overrides the inherited container context, so the list's items path resolves on the
            // list view model.
            materials.BindingContext = list;

            var search = new SearchBar { Placeholder = Text("Search") };
            // The search runs only when the search button is pressed, not on each keystroke.
            search.SearchButtonPressed += (sender, e) =>
            {
                container.SetSearchText(search.Text);
                // The list gets the container's stored text, not search.Text, so it filters on
                // whatever SetSearchText kept.
                list.SearchTextChanged(container.SearchText);
            };

            // The status picker binds to the container through the page context; its callback
            // ignores its argument and reads the container's SelectedStatusFilter.
            Content = new StackLayout
            {
                Children =
                {
                    CodePicker("Status", nameof(OrderedMaterialsContainerViewModel.StatusFilters), nameof(OrderedMaterialsContainerViewModel.SelectedStatusFilter),
                        x => list.StatusFilterChanged(container.SelectedStatusFilter)),
                    search,
                    materials
                }
            };
        }
    }
}
