/*
 * Shows a timesheet week with two view models. The header view model holds the selected date and
 * period and is the page's binding context. The list view model is given that header and is bound
 * only to the day list. Previous, Next and the date picker all move the week through the header's
 * ChangePeriod. The list is refreshed each time the page appears. Tapping a row that allows
 * entering hours offers to edit it on HoursDetailPage or to delete it.
 */
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The timesheet (HoursHeaderViewModel with HoursListViewModel): a week's hours by day and its
    /// totals, the weeks before and after or one picked by date; general hours are added, and a row of general hours is
    /// edited or deleted.
    /// </summary>
    public class HoursPage : ContentPage
    {
        private readonly HoursHeaderViewModel _week = new HoursHeaderViewModel();
        private readonly HoursListViewModel _list = new HoursListViewModel();

        public HoursPage()
        {
            _week.Initialize();
            // The list gets the same header instance that Add and Edit later pass to
            // HoursDetailPage, so all three work on one week.
            _list.Initialize(_week);
            Title = Text("Hours");
            BindingContext = _week;

            var days = List(nameof(HoursListViewModel.DaysItems), nameof(HoursListItemViewModel.LocalDate), Tapped,
                nameof(HoursListItemViewModel.TaskDisplayText), nameof(HoursListItemViewModel.LaborTypeDisplayText),
                "ModelInstance.Duration", nameof(HoursListItemViewModel.StatusDisplayText));
            // D is the .NET long-date format, so each group header shows a full date in the
            // current culture.
            days.GroupDisplayBinding.StringFormat = "{0:D}";
            days.BindingContext = _list;

            // A week picked by one of its dates, in the weeks the hours may be viewed.
            var week = new DatePicker { MinimumDate = HoursBusinessRules.GetViewingPeriodStartDate(_week.SelectedLocalDate), MaximumDate = HoursBusinessRules.GetViewingPeriodEndDate(_week.SelectedLocalDate) };
            week.SetBinding(DatePicker.DateProperty, nameof(HoursHeaderViewModel.SelectedLocalDate));
            // The date binding has already stored the picked date, so ChangePeriod gets a step of
            // 0, where Previous passes -1 and Next passes 1.
            week.DateSelected += (sender, e) => _week.ChangePeriod(0);

            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(HoursHeaderViewModel.PeriodDisplayText)),
                    week,
                    Button("Previous", () => _week.ChangePeriod(-1)).EnabledWhen(nameof(HoursHeaderViewModel.IsPreviousPeriodEnabled)),
                    Button("Next", () => _week.ChangePeriod(1)).EnabledWhen(nameof(HoursHeaderViewModel.IsNextPeriodEnabled)),
                    Field("Total", nameof(HoursHeaderViewModel.TotalHoursPerWeekDisplayText)),
                    Field("HoursPerWeek", nameof(HoursHeaderViewModel.EmploymentHoursPerWeekDisplayText)),
                    days
                }
            };
            // A null key makes the detail page one for new general hours in the shown week.
            ToolbarItems.Add(new ToolbarItem(Text("Add"), null, () => Navigation.PushAsync(new HoursDetailPage(_week, null))));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Refreshing on every appearance also covers the return from HoursDetailPage, so rows
            // saved or changed there show up.
            _list.Refresh();
        }

        private void Tapped(object item)
        {
            var hours = (HoursListItemViewModel)item;
            // Rows that do not allow entering hours get no menu, so the tap does nothing.
            if (hours.CanEnterHours)
            {
                Menu(this, hours.TaskDisplayText,
                    ("Edit", true, () => Navigation.PushAsync(new HoursDetailPage(_week, hours.ModelInstance.Pk))),
                    ("Delete", true, () => _list.Delete(hours.ModelInstance, result => Done(this, result, null, _list.Refresh))));
            }
        }
    }
}
