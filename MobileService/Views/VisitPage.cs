using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A visit opened from its agenda row (VisitMenuViewModel): order, customer, address, service
    /// type, planned time and engineers; below it the visit's activities
    /// (VisitActivityListViewModel), each row opening its activity page.
    /// </summary>
    public class VisitPage : ContentPage
    {
        private readonly VisitActivityListViewModel _activities = new VisitActivityListViewModel();

        public VisitPage(VisitListItemViewModel row)
        {
            var visit = AppCore.SelectedVisit = VisitModel.GetVisitByAssignment(row.Visit);
            var menu = new VisitMenuViewModel();
            menu.Initialize(visit);
            _activities.Initialize(visit);
            Title = visit.ServiceOrderCode;

            var activityList = new ListView
            {
                BindingContext = _activities,
                ItemTemplate = new DataTemplate(() => new ViewCell
                {
                    View = new StackLayout
                    {
                        Children =
                        {
                            Value("Assignment.ActivityDescription"),
                            Value(nameof(VisitAssignmentItemViewModel.PlannedDisplayTimes)),
                            Value("Assignment.AssignmentTranslatedStatus")
                        }
                    }
                })
            };
            activityList.SetBinding(ListView.ItemsSourceProperty, nameof(VisitActivityListViewModel.VisitAssignments));
            activityList.ItemTapped += (sender, e) => Navigation.PushAsync(new ActivityPage(((VisitAssignmentItemViewModel)e.Item).Assignment));

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        new StackLayout
                        {
                            BindingContext = menu,
                            Children =
                            {
                                Value("ModelInstance.SoldToBusinessPartnerName"),
                                Value("ModelInstance.AddressName"),
                                Value(nameof(VisitMenuViewModel.ConditionalFormattedAddressLine01)),
                                Value(nameof(VisitMenuViewModel.ServiceTypeDisplayText)),
                                Value(nameof(VisitMenuViewModel.AssignmentPlannedStartFormattedLongDisplayDate)),
                                Value(nameof(VisitMenuViewModel.VisitEngineerNames))
                            }
                        },
                        activityList
                    }
                }
            };
        }
    }
}
