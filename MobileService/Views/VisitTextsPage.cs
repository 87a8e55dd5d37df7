/*
 * Loads the texts of one visit, identified by its service order code and activity and assignment
 * line numbers, into a VisitTextsViewModel that the page binds to. A VisitTextsDetailViewModel set
 * up with the same keys receives the texts' Refresh as its callback, so each refresh of the detail
 * reloads the texts. The page shows the order's description and text, then one block per activity,
 * and each of the activity's four texts appears only when its visibility flag is set.
 */
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Dorveren.MobileX.MobileService.Core.ViewModels.visit;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The visit's texts (VisitTextsDetailViewModel holding VisitTextsViewModel for the whole
    /// visit): the order text, then each activity's activity, assignment, problem and solution
    /// texts.
    /// </summary>
    public class VisitTextsPage : ContentPage
    {
        /// <summary>
        /// Kept in a field so the detail, which holds the texts' Refresh, lives as long as the
        /// page.
        /// </summary>
        private readonly VisitTextsDetailViewModel _detail;

        public VisitTextsPage(VisitModel visit)
        {
            var texts = new VisitTextsViewModel();
            // Keyed on the same three values that the detail receives below.
            texts.Initialize(visit.ServiceOrderCode, visit.ActivityLineNumber, visit.AssignmentLineNumber, true, false);
            // The detail holds the visit's keys; after it refreshes (a sync of the order too) the texts load again.
            _detail = new VisitTextsDetailViewModel(texts.Refresh);
            _detail.Initialize(visit.ServiceOrderCode, visit.ActivityLineNumber, visit.AssignmentLineNumber);
            Title = Text("Texts");
            BindingContext = texts;

            var activities = new StackLayout();
            // Within each activity block, the description binds to the ActivityTextsViewModel
            // itself, while the four texts bind through its ModelInstance.
            BindableLayout.SetItemTemplate(activities, new DataTemplate(() => new StackLayout
            {
                Children =
                {
                    Value(nameof(ActivityTextsViewModel.ActivityDescription)),
                    Value("ModelInstance.ActivityText").VisibleWhen(nameof(ActivityTextsViewModel.IsActivityTextVisible)),
                    Value("ModelInstance.AssignmentText").VisibleWhen(nameof(ActivityTextsViewModel.IsAssignmentTextVisible)),
                    Value("ModelInstance.ProblemText").VisibleWhen(nameof(ActivityTextsViewModel.IsProblemTextVisible)),
                    Value("ModelInstance.SolutionText").VisibleWhen(nameof(ActivityTextsViewModel.IsSolutionTextVisible))
                }
            }));
            // Each item of ActivityTextsViewModels becomes one block built from the template
            // above.
            activities.SetBinding(BindableLayout.ItemsSourceProperty, nameof(VisitTextsViewModel.ActivityTextsViewModels));

            // The order paths resolve against texts, the page's binding context, through its
            // ServiceOrderTextsViewModel.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Value("ServiceOrderTextsViewModel.ServiceOrderDescription"),
                        Value("ServiceOrderTextsViewModel.ModelInstance.OrderText"),
                        activities
                    }
                }
            };
        }
    }
}
