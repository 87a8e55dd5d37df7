using Dorveren.MobileX.MobileService.Core.Models;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// Moves a visit (VisitDetailModel.MoveVisit): its assignments keep their length and move by
    /// the time between their planned start and the new one.
    /// </summary>
    public class MoveVisitPage : ContentPage
    {
        public MoveVisitPage(VisitModel visit)
        {
            var start = visit.AssignmentPlannedStartDisplayTime.Value;
            var date = new DatePicker { Date = start.Date, Format = "d" };
            var time = new TimePicker { Time = start.TimeOfDay, Format = "HH:mm" };
            Title = Text("MoveVisit");
            Content = new StackLayout
            {
                Children =
                {
                    Caption("PlannedStartDateTime"),
                    date,
                    time,
                    Button("Save", () => Done(this, VisitDetailModel.MoveVisit(visit.ServiceOrderCode, visit.ActivityLineNumber, visit.AssignmentLineNumber,
                        visit.ServiceEngineerId, date.Date.Add(time.Time) - start, visit.ServiceOrderCode), null, () => Navigation.PopToRootAsync()))
                }
            };
        }
    }
}
