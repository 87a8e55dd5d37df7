/*
 * Links a header view model and a selection view model to each other and binds the selection's
 * TopItems as groups, each listing its assignments with a tick box, description, status and
 * engineer. The tick box writes back to IsActualVisitChecked and is enabled only while the item is
 * selectable. Confirm, enabled by the header's IsSubmitEnabled, hands the choice to the report
 * view model and pops the page once Confirm's callback is posted back to the main thread.
 */
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The assignments a visit report covers (VisitReportAssignmentHeaderViewModel with
    /// VisitReportAssignmentSelectionViewModel): each group's assignments, a completed one ticked
    /// to be reported; confirmed once one is ticked.
    /// </summary>
    public class VisitReportSelectionPage : ContentPage
    {
        public VisitReportSelectionPage(VisitReportViewModel report, VisitModel visit)
        {
            var selection = new VisitReportAssignmentSelectionViewModel();
            var header = new VisitReportAssignmentHeaderViewModel();
            // The header is given the selection and the selection is given the header, so each can
            // reach the other; the header is initialized first.
            header.Initialize(visit, report, selection);
            selection.Initialize(visit, header);
            Title = Text("SelectActivities");
            BindingContext = header;

            // This layout's own binding context replaces the page's header, so the TopItems
            // binding below resolves against the selection.
            var assignments = new StackLayout { BindingContext = selection };
            BindableLayout.SetItemTemplate(assignments, new DataTemplate(() =>
            {
                var group = new StackLayout();
                // Each top item carries its own VisitReportAssignmentSelectionItems, which fill
                // this group's rows.
                group.SetBinding(BindableLayout.ItemsSourceProperty, nameof(VisitReportAssignmentSelectionItemViewModel.VisitReportAssignmentSelectionItems));
                BindableLayout.SetItemTemplate(group, new DataTemplate(() =>
                {
                    var tick = new CheckBox().EnabledWhen(nameof(VisitReportAssignmentSelectionItemViewModel.IsSelectable));
                    // TwoWay, so a tick updates the item's IsActualVisitChecked, and through it
                    // what the header uses for IsSubmitEnabled.
                    tick.SetBinding(CheckBox.IsCheckedProperty, nameof(VisitReportAssignmentSelectionItemViewModel.IsActualVisitChecked), BindingMode.TwoWay);
                    return new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            tick,
                            Value("AssignmentSelectionItemModel.ActivityDescription"),
                            Value("AssignmentSelectionItemModel.AssignmentTranslatedStatus"),
                            Value(nameof(VisitReportAssignmentSelectionItemViewModel.ServiceEngineerDisplayText))
                        }
                    };
                }));
                return group;
            }));
            assignments.SetBinding(BindableLayout.ItemsSourceProperty, nameof(VisitReportAssignmentSelectionViewModel.TopItems));

            // The page pops whatever result Confirm reports.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        assignments,
                        Button("Confirm", () => report.Confirm(result => OnMainThread(() => Navigation.PopAsync())))
                            .EnabledWhen(nameof(VisitReportAssignmentHeaderViewModel.IsSubmitEnabled))
                    }
                }
            };
        }
    }
}
