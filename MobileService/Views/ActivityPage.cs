using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// An activity (ActivityPageViewModel), opened from a row of the visit's activity list with
    /// that row's assignment.
    /// </summary>
    public class ActivityPage : ContentPage
    {
        public ActivityPage(AssignmentModel assignment)
        {
            var viewModel = new ActivityPageViewModel();
            viewModel.Initialize(assignment);
            Title = Text("Activity");
            BindingContext = viewModel;
            Content = new StackLayout { Children = { Value("Assignment.ActivityDescription") } };
        }
    }
}
