/*
 * Lists the languages of a ChangeVisitReportLanguageViewModel, one row per language with its
 * description and code, and a tap writes the chosen code into both that view model and the calling
 * report before returning to the previous page.
 */
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The visit report's language (ChangeVisitReportLanguageViewModel): a language's row becomes
    /// the report's language.
    /// </summary>
    public class VisitReportLanguagePage : ContentPage
    {
        public VisitReportLanguagePage(VisitReportViewModel report)
        {
            // Seeded with the report's current code, so the label above the list shows the present
            // language before any row is tapped.
            var viewModel = new ChangeVisitReportLanguageViewModel(report.VisitReportLanguageCode);
            Title = Text("VisitReportLanguage");
            BindingContext = viewModel;

            var list = new ListView { ItemTemplate = new DataTemplate(typeof(TextCell)) };
            list.ItemTemplate.SetBinding(TextCell.TextProperty, nameof(Language.Description));
            list.ItemTemplate.SetBinding(TextCell.DetailProperty, nameof(Language.LanguageCode));
            list.SetBinding(ListView.ItemsSourceProperty, nameof(ChangeVisitReportLanguageViewModel.Languages));
            list.ItemTapped += (sender, e) =>
            {
                // The cast holds only while Languages yields Language items. Copying the code
                // straight into the report means VisitReportPage re-renders in the new language
                // when it reappears and refreshes.
                viewModel.SelectedVisitReportLanguageCode = ((Language)e.Item).LanguageCode;
                report.VisitReportLanguageCode = viewModel.SelectedVisitReportLanguageCode;
                // The pop is not awaited, so the handler returns while the page is still leaving.
                Navigation.PopAsync();
            };
            Content = new StackLayout { Children = { Value(nameof(ChangeVisitReportLanguageViewModel.SelectedVisitReportLanguageCode)), list } };
        }
    }
}
