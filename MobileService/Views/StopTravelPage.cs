using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// Stops the travel to a visit (VisitStopTravelViewModel): its start, its duration (up to now,
    /// or as typed), the distance where travel distance lines are allowed; saved while the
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

            var duration = new TimePicker { Format = "HH:mm" };
            duration.SetBinding(TimePicker.TimeProperty, nameof(VisitStopTravelViewModel.TravelTimeDuration));
            var distance = Entry(viewModel.DistanceAndUnitText, nameof(VisitStopTravelViewModel.Distance))
                .VisibleWhen(nameof(VisitStopTravelViewModel.IsDistanceApplicable));
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(VisitStopTravelViewModel.TravelStartTime), "{0:g}"),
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
