using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The agenda as a list (VisitListViewModel in list mode): the visits by day, each with its
    /// time, customer, order, status and address; a visit's row opens it.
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
                _viewModel.SelectionChanged((VisitListItemViewModel)e.Item);
                Navigation.PushAsync(new VisitPage((VisitListItemViewModel)e.Item));
            };
            Content = list;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.OnAppearing();
        }
    }
}
