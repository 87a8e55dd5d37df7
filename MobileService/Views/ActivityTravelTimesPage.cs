using System;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The travel lines of an activity (ActivityTravelTimeViewModel, rows
    /// ActivityTravelTimeItemViewModel): a row gets its duration, is confirmed (or opened again)
    /// or deleted.
    /// </summary>
    public class ActivityTravelTimesPage : ContentPage
    {
        private readonly ActivityTravelTimeViewModel _viewModel = new ActivityTravelTimeViewModel();

        public ActivityTravelTimesPage(AssignmentModel assignment)
        {
            _viewModel.Initialize(assignment);
            Title = Text("TravelTime");
            BindingContext = _viewModel;
            Content = Rows<ActivityTravelTimeItemViewModel>(nameof(ActivityTravelTimeViewModel.TravelTimes), row => Menu(this, row.ServiceTaskDisplayText,
                    ("Duration", row.IsUpdatingOfTravelTimeAllowed, async () =>
                    {
                        var duration = await DisplayPromptAsync(Text("Duration"), "h:mm", Text("OK"), Text("Cancel"), initialValue: row.TravelTimeDuration.ToString("h\\:mm"));
                        if (TimeSpan.TryParse(duration, out var changed))
                        {
                            row.DurationChanged(changed, (result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()));
                        }
                    }),
                    ("Confirm", row.IsCompleteEnabled, () => row.Confirm((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    ("Continue", row.IsContinueEnabled, () => row.Confirm((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    ("Delete", true, () => _viewModel.Delete(row.ModelInstance, result => _viewModel.Refresh()))),
                nameof(ActivityTravelTimeItemViewModel.ServiceTaskDisplayText), nameof(ActivityTravelTimeItemViewModel.TravelStartTime),
                nameof(ActivityTravelTimeItemViewModel.TravelTimeDuration), nameof(ActivityTravelTimeItemViewModel.TranslatedStatus));
        }
    }
}
