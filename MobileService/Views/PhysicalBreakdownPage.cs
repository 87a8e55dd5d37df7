using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A serialized item's physical breakdown (PhysicalBreakdownPageViewModel with
    /// PhysicalBreakdownViewModel, PhysicalBreakdownParentListViewModel and
    /// PhysicalBreakdownListViewModel): the item, the items it is part of, and its components,
    /// searched by the search text. A parent's row opens that level; a component's row opens its
    /// own breakdown (a level down) or deletes it.
    /// </summary>
    public class PhysicalBreakdownPage : ContentPage
    {
        private readonly PhysicalBreakdownPageViewModel _page;
        private readonly PhysicalBreakdownListViewModel _components = new PhysicalBreakdownListViewModel();

        public PhysicalBreakdownPage(string itemCode, string serialNumber, PhysicalBreakdownPageViewModel page = null)
        {
            _page = page ?? new PhysicalBreakdownPageViewModel();
            _page.Initialize(itemCode, serialNumber, null, null);
            var main = new PhysicalBreakdownViewModel();
            main.Initialize(itemCode, serialNumber, null, _page.NavigationParentList);
            var parents = new PhysicalBreakdownParentListViewModel();
            parents.Initialize(itemCode, serialNumber, _page.NavigationParentList);
            _components.Initialize(itemCode, serialNumber, null);
            Title = Text("PhysicalBreakdown");
            BindingContext = main;

            var parentList = List(nameof(PhysicalBreakdownParentListViewModel.ParentItems), null, x => Open((PhysicalBreakdownListItemViewModel)x, true),
                nameof(PhysicalBreakdownListItemViewModel.ItemDisplayText), nameof(PhysicalBreakdownListItemViewModel.SerialDisplayText));
            parentList.BindingContext = parents;
            // A component's status shows only where its row says (IsStatusVisible: in a service
            // order, with a change action).
            var componentList = List(nameof(PhysicalBreakdownListViewModel.FilteredChildItems), null, Tapped, () => new View[]
            {
                Value(nameof(PhysicalBreakdownListItemViewModel.ItemDisplayText)),
                Value(nameof(PhysicalBreakdownListItemViewModel.SerialDisplayText)),
                Value(nameof(PhysicalBreakdownListItemViewModel.QuantityDisplayText)),
                Value(nameof(PhysicalBreakdownListItemViewModel.InstallationStatusDisplayText)).VisibleWhen(nameof(PhysicalBreakdownListItemViewModel.IsStatusVisible))
            });
            var components = new StackLayout
            {
                BindingContext = _components,
                Children =
                {
                    Search(nameof(PhysicalBreakdownListViewModel.SearchText), _components.SearchTextChanged),
                    componentList
                }
            };

            Content = new StackLayout
            {
                Children =
                {
                    Value("MainItem.ItemDisplayText"),
                    Value("MainItem.SerialDisplayText"),
                    Caption("PartOf"),
                    parentList,
                    Caption("Components"),
                    components
                }
            };
        }

        private void Tapped(object item)
        {
            var component = (PhysicalBreakdownListItemViewModel)item;
            Menu(this, component.ItemDisplayText,
                ("LevelDown", component.IsLevelDownApplicable, () => Open(component, false)),
                ("Delete", component.IsDeleteEnabled, () => _components.Delete(component.ModelInstance, result => Done(this, result, null, _components.Refresh))));
        }

        /// <summary>Opens another level: a parent's (the navigation path cut back to it) or a component's (this level added to the path).</summary>
        private void Open(PhysicalBreakdownListItemViewModel item, bool up)
        {
            var next = new PhysicalBreakdownPageViewModel();
            foreach (var parent in _page.NavigationParentList)
            {
                next.AddToNavigationParentList(parent.ItemCode, parent.SerialNumber);
            }

            if (up)
            {
                next.TruncatedNavigationParentList(item.Item, item.SerialNumber);
            }
            else
            {
                next.AddToNavigationParentList(_page.ItemCode, _page.SerialNumber);
            }

            Navigation.PushAsync(new PhysicalBreakdownPage(item.Item, item.SerialNumber, next));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _components.Refresh();
        }
    }
}
