using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// Stops the travel to a visit (VisitStopTravelViewModel): its start (as typed), its duration
    /// (up to now, or as typed), the distance where travel distance lines are allowed; saved while the
    /// duration is positive.
    /// </summary>
    public class StopTravelPage : ContentPage
    {
        public StopTravelPage(VisitModel visit)
        {
            var viewModel = new VisitStopTravelViewModel();
            viewModel.Initialize(visit);
            Title = Text("StopTravel");
            BindingContext = viewModel;

            // The start (as the view model holds it) moves the duration up to the finish.
            var start = new MXDatePicker { Format = "g" };
            start.SetBinding(MXDatePicker.DateProperty, nameof(VisitStopTravelViewModel.TravelStartTime));
            var duration = new TimePicker { Format = "HH:mm" };
            duration.SetBinding(TimePicker.TimeProperty, nameof(VisitStopTravelViewModel.TravelTimeDuration));
            var distance = Entry(viewModel.DistanceAndUnitText, nameof(VisitStopTravelViewModel.Distance))
                .VisibleWhen(nameof(VisitStopTravelViewModel.IsDistanceApplicable));
            Content = new StackLayout
            {
                Children =
                {
                    Caption("StartTime"),
                    start,
                    Caption("Duration"),
                    duration,
                    distance,
                    Button("Save", () => viewModel.StopTravel(r => OnMainThread(() => Navigation.PopAsync())))
                        .VisibleWhen(nameof(VisitStopTravelViewModel.IsSaveButtonVisible))
                }
            };
        }
    }
}
