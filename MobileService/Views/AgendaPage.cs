using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The agenda as a list (VisitListViewModel in list mode) under its header: the visits by
    /// day, each with its time, customer, order, status and address; a visit's row opens it. A
    /// new service order is made here where it is allowed. Below the list: its day, week or month
    /// view (AgendaHeaderViewModel), paged back and forth (none picked: all its visits), and the
    /// search and status filter (ScheduleHeaderViewModel) of its visits.
    /// </summary>
    public class AgendaPage : ContentPage
    {
        private readonly VisitListViewModel _viewModel = new VisitListViewModel(null, true);

        public AgendaPage()
        {
            Title = Text("Agenda");
            BindingContext = _viewModel;

            var list = new ListView
            {
                IsGroupingEnabled = true,
                GroupDisplayBinding = new Binding(nameof(VisitsByDate.LocalDate), stringFormat: "{0:D}"),
                ItemTemplate = new DataTemplate(() => new ViewCell
                {
                    View = new StackLayout
                    {
                        Children =
                        {
                            Value(nameof(VisitListItemViewModel.VisitDisplayTime)),
                            Value(nameof(VisitListItemViewModel.VisitItemHeaderText)),
                            Value("Visit.ServiceOrderCode"),
                            Value(nameof(VisitListItemViewModel.TranslatedVisitStatus)),
                            Value(nameof(VisitListItemViewModel.CompleteFormattedAddressLine))
                        }
                    }
                })
            };
            list.ItemTapped += (sender, e) =>
            {
                var row = (VisitListItemViewModel)e.Item;
                _viewModel.SelectionChanged(row);
                // The visit is read in the job queue's order, after a rebuild of the visit tables and
                // the agenda's refresh queued before: a row shown from before them may name an
                // assignment that is gone (the agenda then shows its rows anew).
                CommonAppCore.JobQueue.AddJob("SelectVisit", s => { AppCore.SelectedVisit = VisitModel.GetVisitByAssignment(row.Visit); return s; },
                    r => OnMainThread(() => { if (AppCore.SelectedVisit != null) Navigation.PushAsync(new VisitPage(_viewModel, row)); }), "Visit");
            };
            // The agenda's header (AgendaHeaderViewModel) names the day the agenda starts from, or its period.
            var header = new Label { BindingContext = new AgendaHeaderViewModel { CurrentPeriodChangeInfo = new PeriodChangeInfo { PeriodType = "Day", CurrentDate = DateTime.Today } } };
            var agenda = (AgendaHeaderViewModel)header.BindingContext;
            var views = new Picker { Title = Text("View"), ItemsSource = agenda.ViewTypes, ItemDisplayBinding = new Binding(nameof(OptionSetItem.ItemText)) };
            list.SetBinding(ListView.ItemsSourceProperty, new MultiBinding
            {
                Bindings = { new Binding(nameof(VisitListViewModel.VisitsByDate)), new Binding(nameof(AgendaHeaderViewModel.CurrentPeriodChangeInfo), source: agenda),
                    new Binding(nameof(Picker.SelectedIndex), source: views) },
                Converter = new InPeriod()
            });
            header.SetBinding(Label.TextProperty, new MultiBinding
            {
                Bindings = { new Binding(nameof(AgendaHeaderViewModel.DayName)), new Binding(nameof(AgendaHeaderViewModel.DateText)) },
                StringFormat = "{0}{1}"
            });
            var paging = new StackLayout
            {
                IsVisible = false,
                Children =
                {
                    Button("Previous", () => agenda.CurrentPeriodChangeInfo = Period(agenda.CurrentPeriodChangeInfo, -1)),
                    Button("Next", () => agenda.CurrentPeriodChangeInfo = Period(agenda.CurrentPeriodChangeInfo, 1))
                }
            };
            views.SelectedIndexChanged += (sender, e) =>
            {
                agenda.CurrentPeriodChangeInfo = Period(((OptionSetItem)views.SelectedItem).Key, agenda.CurrentPeriodChangeInfo.CurrentDate);
                paging.IsVisible = true;
            };
            var schedule = new ScheduleHeaderViewModel { SelectedStatusFilter = _viewModel.StatusFilter };
            var filter = new StackLayout
            {
                BindingContext = schedule,
                Children =
                {
                    Search(nameof(ScheduleHeaderViewModel.SearchText), () => Filter(schedule)),
                    CodePicker("Status", nameof(ScheduleHeaderViewModel.StatusFilters), nameof(ScheduleHeaderViewModel.SelectedStatusFilter), x => Filter(schedule))
                }
            };
            Content = new StackLayout { Children = { header, list, views, paging, filter } };
            var newOrder = new ToolbarItem(Text("NewServiceOrder"), null, () => Navigation.PushAsync(new NewOrderPage())) { BindingContext = _viewModel };
            ToolbarItems.Add(newOrder.OfferedWhen(nameof(VisitListViewModel.IsNewServiceOrderAllowed)));
        }

        /// <summary>The visits that match the search text and have the status picked.</summary>
        private void Filter(ScheduleHeaderViewModel schedule)
        {
            _viewModel.SearchText = schedule.SearchText ?? "";
            _viewModel.StatusFilter = schedule.SelectedStatusFilter;
            _viewModel.FilterVisits(ListItemsRefreshed.ListRefreshType.Filter);
        }

        /// <summary>The day, week (from the culture's first day, as the header counts it) or month of date.</summary>
        private static PeriodChangeInfo Period(string type, DateTime date)
        {
            var start = type == "Day" ? date : type == "Week" ? DateTimeUtils.GetFirstDateOfTheWeek(date)
                : new DateTime(date.Year, date.Month, 1);
            return new PeriodChangeInfo { PeriodType = type, CurrentDate = date, StartOfPeriod = start, EndOfPeriod = type == "Day" ? start.AddDays(1) : type == "Week" ? start.AddDays(7) : start.AddMonths(1) };
        }

        /// <summary>The period steps periods before (negative) or after the one shown.</summary>
        private static PeriodChangeInfo Period(PeriodChangeInfo shown, int steps) => Period(shown.PeriodType,
            shown.PeriodType == "Day" ? shown.CurrentDate.AddDays(steps) : shown.PeriodType == "Week" ? shown.CurrentDate.AddDays(7 * steps) : shown.CurrentDate.AddMonths(steps));

        /// <summary>
        /// The days of visits in the period shown; all of them while no view is picked (the
        /// header's first period is today's: picking Day then leaves it as it is).
        /// </summary>
        private sealed class InPeriod : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                var days = values[0] as IEnumerable<VisitsByDate>;
                if (!(values[1] is PeriodChangeInfo shown) || !(values[2] is int picked) || picked < 0)
                {
                    return days;
                }

                var period = Period(shown.PeriodType, shown.CurrentDate);
                return days?.Where(day => day.LocalDate >= period.StartOfPeriod && day.LocalDate < period.EndOfPeriod).ToList();
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.OnAppearing();
        }
    }
}
