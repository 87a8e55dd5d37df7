using System;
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
    /// new service order is made here where it is allowed.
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
            list.SetBinding(ListView.ItemsSourceProperty, nameof(VisitListViewModel.VisitsByDate));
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
            // The agenda's header (AgendaHeaderViewModel) names the day the agenda starts from.
            var header = new Label { BindingContext = new AgendaHeaderViewModel { CurrentPeriodChangeInfo = new PeriodChangeInfo { PeriodType = "Day", CurrentDate = DateTime.Today } } };
            header.SetBinding(Label.TextProperty, new MultiBinding
            {
                Bindings = { new Binding(nameof(AgendaHeaderViewModel.DayName)), new Binding(nameof(AgendaHeaderViewModel.DateText)) },
                StringFormat = "{0}{1}"
            });
            Content = new StackLayout { Children = { header, list } };
            var newOrder = new ToolbarItem(Text("NewServiceOrder"), null, () => Navigation.PushAsync(new NewOrderPage())) { BindingContext = _viewModel };
            ToolbarItems.Add(newOrder.OfferedWhen(nameof(VisitListViewModel.IsNewServiceOrderAllowed)));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.OnAppearing();
        }
    }
}
