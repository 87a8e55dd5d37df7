/*
 * Shows a contact through a ContactDisplayViewModel that is bound while still empty and filled
 * later by a job on the shared job queue.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A contact of the visit (ContactDisplayViewModel): name, phone numbers and e-mail.
    /// </summary>
    public class ContactPage : ContentPage
    {
        public ContactPage(string contactCode)
        {
            var viewModel = new ContactDisplayViewModel();
            Title = Text("Contact");
            BindingContext = viewModel;
            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(ContactDisplayViewModel.TitleAndFullName)),
                    Value(nameof(ContactDisplayViewModel.OfficePhone)),
                    Value(nameof(ContactDisplayViewModel.MobilePhone)),
                    Value(nameof(ContactDisplayViewModel.HomePhone)),
                    Value("ModelInstance.Telephone"),
                    Value(nameof(ContactDisplayViewModel.Email)),
                    Caption("DoNotCall").VisibleWhen(nameof(ContactDisplayViewModel.IsDoNotCallVisible))
                }
            };
            // Queued after the bindings exist: BeginShow loads the contact for contactCode, then
            // RefreshFields updates the bound values once the job completes.
            CommonAppCore.JobQueue.AddJob("ShowContact", s => viewModel.BeginShow(s, contactCode), r => viewModel.RefreshFields(), "Contact");
        }
    }
}
