/*
 * Builds the page for one row of general hours in a timesheet week. The constructor initializes
 * its own HoursDetailViewModel with the week and the row's key before anything is bound to it. The
 * pickers and the duration field then bind to that view model's state. The Save button hands its
 * edit mode, Insert, Update and current instance to the shared Save helper, and reads them only at
 * the time of the tap.
 */
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// New or existing general hours of the timesheet's week (HoursDetailViewModel): the general
    /// task, the labour type, the day and the duration.
    /// </summary>
    public class HoursDetailPage : ContentPage
    {
        private readonly HoursDetailViewModel _viewModel = new HoursDetailViewModel();

        /// <summary>
        /// HoursPage passes a null key from its Add toolbar item and a row's Pk from its Edit menu
        /// entry.
        /// </summary>
        public HoursDetailPage(IHoursControllerViewModel week, string hoursPk)
        {
            _viewModel.Initialize(week, hoursPk);
            Title = Text("Hours");
            BindingContext = _viewModel;

            var duration = new TimePicker { Format = "HH:mm" };
            // The duration binds through ModelInstance rather than to a view-model property, so
            // the picker edits the row's own Duration in 24-hour HH:mm.
            duration.SetBinding(TimePicker.TimeProperty, "ModelInstance.Duration");

            Content = new StackLayout
            {
                Children =
                {
                    CodePicker("GeneralTask", nameof(HoursDetailViewModel.GeneralTasks), nameof(HoursDetailViewModel.GeneralTaskCode)).WhenLoaded(),
                    CodePicker("LaborType", nameof(HoursDetailViewModel.LaborTypes), "ModelInstance.LaborTypeCode").WhenLoaded(),
                    CodePicker("WeekDay", nameof(HoursDetailViewModel.WeekDays), nameof(HoursDetailViewModel.WeekDayDescription)).WhenLoaded(),
                    Caption("Duration"),
                    duration,
                    Button("Save", () => Save(this, _viewModel.IsInEditMode, _viewModel.Insert, _viewModel.Update, () => _viewModel.ModelInstance)).VisibleWhen(nameof(HoursDetailViewModel.IsSaveButtonVisible)).WhenLoaded()
                }
            };
        }
    }
}
