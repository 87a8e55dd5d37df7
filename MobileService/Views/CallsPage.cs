/*
 * Lists the calls of a CallListViewModel and reloads them each time the page appears, so changes
 * made on pushed pages show on return. A row tap opens a menu whose entries each pair a label key
 * with a flag from the row or the list and an action.
 */
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The service calls taken (CallListViewModel), newest first: a new call is added, and a
    /// call's row edits it, deletes it or opens its documents.
    /// </summary>
    public class CallsPage : ContentPage
    {
        private readonly CallListViewModel _viewModel = new CallListViewModel();

        public CallsPage()
        {
            // Initialize runs once, and OnAppearing refreshes on every later return.
            _viewModel.Initialize();
            Title = Text("Calls");
            BindingContext = _viewModel;
            Content = List(nameof(CallListViewModel.Calls), null, Tapped,
                nameof(CallListItemViewModel.CallDisplayText), "ModelInstance.Description",
                nameof(CallListItemViewModel.SoldToBusinessPartnerDisplayText), nameof(CallListItemViewModel.TranslatedCallStatus));
            // A null call opens CallDetailPage in new mode.
            ToolbarItems.Add(new ToolbarItem(Text("Add"), null, () => Navigation.PushAsync(new CallDetailPage(null))));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.Refresh();
        }

        private void Tapped(object item)
        {
            var call = ((CallListItemViewModel)item).ModelInstance;
            // Delete passes its result to Done, which refreshes the list afterwards;
            // PhysicalBreakdown opens with the call's item and serial number.
            Menu(this, call.Description,
                ("Edit", true, () => Navigation.PushAsync(new CallDetailPage(call))),
                ("Delete", ((CallListItemViewModel)item).CanBeDeleted, () => _viewModel.Delete(call, result => Done(this, result, null, _viewModel.Refresh))),
                ("Documents", _viewModel.IsDocumentButtonVisible, () => Navigation.PushAsync(new DocumentsPage(_viewModel.GetCallDocumentViewModel(call)))),
                ("PhysicalBreakdown", ((CallListItemViewModel)item).IsPhysicalBreakdownApplicable, () => Navigation.PushAsync(new PhysicalBreakdownPage(call.ItemCode, call.SerialNumber))));
        }
    }
}
