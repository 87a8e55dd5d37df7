/*
 * Lists an assignment's travel lines and adds a new one. A row's duration and start are changed
 * through text prompts: the reply is parsed, and only a reply that parses reaches the row. The
 * row's change, Confirm and Continue results go to Changed with a refresh of the list. Delete
 * refreshes the list directly, and OnAppearing refreshes it again after ActivityNewTravelTimePage
 * pops. The new line's page binds its pickers to a model made by ActivityNewTravelTimeModel.New
 * and passes what Insert returns to Saved.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The travel lines of an activity (ActivityTravelTimeViewModel, rows
    /// ActivityTravelTimeItemViewModel): a row gets its duration or start, is confirmed (or opened
    /// again) or deleted; New adds a line where the rules allow one.
    /// </summary>
    public class ActivityTravelTimesPage : ContentPage
    {
        /// <summary>
        /// A field so every row callback and OnAppearing refresh the same list.
        /// </summary>
        private readonly ActivityTravelTimeViewModel _viewModel = new ActivityTravelTimeViewModel();

        public ActivityTravelTimesPage(AssignmentModel assignment)
        {
            _viewModel.Initialize(assignment);
            Title = Text("TravelTime");
            BindingContext = _viewModel;
            Content = Rows<ActivityTravelTimeItemViewModel>(nameof(ActivityTravelTimeViewModel.TravelTimes), row => Menu(this, row.ServiceTaskDisplayText,
                    ("Duration", row.IsUpdatingOfTravelTimeAllowed, async () =>
                    {
                        // The prompt offers the current duration as hours and minutes, for example
                        // 1 hour 30 minutes as "1:30". A cancelled prompt returns null, which
                        // fails the parse below.
                        var duration = await DisplayPromptAsync(Text("Duration"), "h:mm", Text("OK"), Text("Cancel"), initialValue: row.TravelTimeDuration.ToString("h\\:mm"));
                        // Only a reply that parses reaches DurationChanged. An empty or unreadable
                        // reply changes nothing and shows no message.
                        if (TimeSpan.TryParse(duration, out var changed))
                        {
                            // The result, the row's model and a refresh of the list are all handed
                            // to Changed.
                            row.DurationChanged(changed, (result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()));
                        }
                    }),
                    ("StartTime", row.IsUpdatingOfTravelTimeAllowed, async () =>
                    {
                        // "g" is the current culture's short date and time. A line with no start
                        // yet gives a null initial value and an empty prompt.
                        var start = await DisplayPromptAsync(Text("StartTime"), null, Text("OK"), Text("Cancel"), initialValue: row.TravelStartTime?.ToString("g"));
                        // DateTime.TryParse reads the reply in the current culture, the same
                        // culture that formatted the initial value with "g".
                        if (DateTime.TryParse(start, out var changed))
                        {
                            // The line's start is stored in UTC; the row shows it in display time.
                            row.TravelStartTime = DateTimeUtils.GetUtcDateTime(changed);
                            // Update runs only after the new start has been written to the row, so
                            // it sends the converted UTC value.
                            row.Update((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()));
                        }
                    }),
                    ("Confirm", row.IsCompleteEnabled, () => row.Confirm((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    ("Continue", row.IsContinueEnabled, () => row.Confirm((result, item) => Changed(this, result, row.ModelInstance, () => _viewModel.Refresh()))),
                    ("Delete", true, () => _viewModel.Delete(row.ModelInstance, result => _viewModel.Refresh()))),
                nameof(ActivityTravelTimeItemViewModel.ServiceTaskDisplayText), nameof(ActivityTravelTimeItemViewModel.TravelStartTime),
                nameof(ActivityTravelTimeItemViewModel.TravelTimeDuration), nameof(ActivityTravelTimeItemViewModel.TranslatedStatus));
            // The toolbar item is tied to IsNewTravelTimeAllowed by WhenLoaded. Unlike the Hours
            // page, the tap does not test the flag again.
            ToolbarItems.Add(new ToolbarItem(Text("New"), null, () => Navigation.PushAsync(new ActivityNewTravelTimePage(assignment)))
                .WhenLoaded(nameof(ActivityTravelTimeViewModel.IsNewTravelTimeAllowed)));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.Refresh();
        }
    }

    /// <summary>
    /// A new travel line of an activity (ActivityNewTravelTimeModel: the department's travel task
    /// and labour type): its start and duration; (Save) is refused as its rules refuse it.
    /// </summary>
    public class ActivityNewTravelTimePage : ContentPage
    {
        public ActivityNewTravelTimePage(AssignmentModel assignment)
        {
            // The page binds straight to the model ActivityNewTravelTimeModel.New returns, with no
            // view model in between.
            var travel = ActivityNewTravelTimeModel.New(assignment);
            Title = Text("TravelTime");
            BindingContext = travel;
            var start = new MXDatePicker { Format = "g" };
            // The start picker binds StartDisplayTime and the duration picker binds Duration, both
            // on that model.
            start.SetBinding(MXDatePicker.DateProperty, nameof(ActivityNewTravelTimeModel.StartDisplayTime));
            var duration = new MXTimePicker { Format = "hh\\:mm" };
            duration.SetBinding(MXTimePicker.TimeProperty, nameof(ActivityNewTravelTimeModel.Duration));
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(ActivityNewTravelTimeModel.ServiceTaskCode)),
                    Caption("StartTime"),
                    start,
                    Caption("Duration"),
                    duration,
                    Button("Save", () => Saved(this, travel.Insert(), travel))
                }
            };
        }
    }
}
