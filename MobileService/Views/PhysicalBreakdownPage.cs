using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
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
    /// own breakdown (a level down), is edited or deleted; Add adds a component. Opened from a service order's activity, it
    /// shows that activity and keeps it for each level it opens.
    /// </summary>
    public class PhysicalBreakdownPage : ContentPage
    {
        private readonly PhysicalBreakdownPageViewModel _page;
        private readonly PhysicalBreakdownListViewModel _components = new PhysicalBreakdownListViewModel();

        public PhysicalBreakdownPage(string itemCode, string serialNumber, IAssignmentKey serviceOrderActivity = null, PhysicalBreakdownPageViewModel page = null)
        {
            _page = page ?? new PhysicalBreakdownPageViewModel();
            var main = new PhysicalBreakdownViewModel();
            // The activity's lists load again with the page's activity when it changes.
            _page.Initialize(itemCode, serialNumber, serviceOrderActivity, () =>
            {
                main.Initialize(itemCode, serialNumber, _page.ServiceOrderActivity, _page.NavigationParentList);
                _components.Initialize(itemCode, serialNumber, _page.ServiceOrderActivity);
            });
            main.Initialize(itemCode, serialNumber, _page.ServiceOrderActivity, _page.NavigationParentList);
            var parents = new PhysicalBreakdownParentListViewModel();
            parents.Initialize(itemCode, serialNumber, _page.NavigationParentList);
            _components.Initialize(itemCode, serialNumber, _page.ServiceOrderActivity);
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

            var activity = Value(nameof(PhysicalBreakdownPageViewModel.ActivityKey)).VisibleWhen(nameof(PhysicalBreakdownPageViewModel.IsServiceOrderActivityVisible));
            activity.BindingContext = _page;
            Content = new StackLayout
            {
                Children =
                {
                    activity,
                    Value("MainItem.ItemDisplayText"),
                    Value("MainItem.SerialDisplayText"),
                    Caption("PartOf"),
                    parentList,
                    Caption("Components"),
                    components
                }
            };
            var add = new ToolbarItem(Text("Add"), null, () => Navigation.PushAsync(new PhysicalBreakdownDetailPage(itemCode, serialNumber, null))) { BindingContext = main };
            ToolbarItems.Add(add.OfferedWhen(nameof(PhysicalBreakdownViewModel.IsAddEnabled)));
        }

        private void Tapped(object item)
        {
            var component = (PhysicalBreakdownListItemViewModel)item;
            // In an order's activity that may be edited, a row is installed, removed (returned or
            // scrapped) or, once removed, replaced as a material line; a change it has is edited.
            var order = _page.ServiceOrderActivity != null && _page.IsEditAssignmentAllowed;
            var removed = component.ChangeActionMaterialCostChange(ChangeAction.Remove);
            var removedGroup = removed == null ? MaterialCostSourceGroup.Returned : MaterialCostBusinessRules.ConvertMaterialCostSource(removed.Source);
            Menu(this, component.ItemDisplayText,
                (MaterialCostBusinessRules.GetPhysicalBreakdownChangeLabel(ChangeAction.Install, MaterialCostSourceGroup.Used, component.IsInstalled), order,
                    () => Change(component, ChangeAction.Install, MaterialCostSourceGroup.Used)),
                (MaterialCostBusinessRules.GetPhysicalBreakdownChangeLabel(ChangeAction.Remove, removedGroup, component.IsRemoved), order && (component.IsRemoved || !component.ModelInstance.IsMaterialCostBased),
                    () => Change(component, ChangeAction.Remove, removedGroup)),
                (MaterialCostBusinessRules.GetPhysicalBreakdownChangeLabel(ChangeAction.Remove, MaterialCostSourceGroup.Scrapped, false), order && !component.IsRemoved && !component.ModelInstance.IsMaterialCostBased,
                    () => Change(component, ChangeAction.Remove, MaterialCostSourceGroup.Scrapped)),
                (MaterialCostBusinessRules.GetPhysicalBreakdownChangeLabel(ChangeAction.Replace, MaterialCostSourceGroup.Used, component.IsReplaced), order && component.IsRemoved,
                    () => Change(component, ChangeAction.Replace, MaterialCostSourceGroup.Used)),
                ("LevelDown", component.IsLevelDownApplicable, () => Open(component, false)),
                // A row an order's material line makes (IsMaterialCostBased) has no stored component to edit.
                ("Edit", component.IsEditEnabled && !component.ModelInstance.IsMaterialCostBased, () => Navigation.PushAsync(new PhysicalBreakdownDetailPage(component.ModelInstance.ParentItem, component.ModelInstance.ParentSerialNumber, component.ModelInstance.Position))),
                ("Delete", component.IsDeleteEnabled, () => _components.Delete(component.ModelInstance, result => Done(this, result, null, _components.Refresh))));
        }

        /// <summary>
        /// A row's change as a material line of the activity: the line the row has for it is
        /// edited, else a new one is preset from the row (PhysicalBreakdownMaterialCostDetailViewModel).
        /// </summary>
        private void Change(PhysicalBreakdownListItemViewModel component, ChangeAction action, MaterialCostSourceGroup group)
        {
            var change = new MaterialCostPhysicalBreakdownChangeArgs
            {
                ChangeAction = action,
                SourceGroup = group,
                ParentItem = component.ModelInstance.ParentItem,
                ParentSerialNumber = component.ModelInstance.ParentSerialNumber,
                Position = component.ModelInstance.Position,
                Item = component.ModelInstance.Item,
                SerialNumber = component.ModelInstance.SerialNumber
            };
            MaterialCostBusinessRules.RetrieveServiceOrderContextModels(_page.ServiceOrderActivity, component, change,
                args => OnMainThread(() => Navigation.PushAsync(new ActivityNewMaterialCostPage(args.Assignment, args.GetItemViewModel(), args))));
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

            Navigation.PushAsync(new PhysicalBreakdownPage(item.Item, item.SerialNumber, _page.ServiceOrderActivity, next));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _components.Refresh();
        }
    }
}
