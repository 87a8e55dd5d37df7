/*
 * Builds the visit report screen around one VisitReportViewModel, which the language, selection
 * and sign-off pages it opens write into. Each time the page appears, the view model refreshes and
 * Render rebuilds the HTML from a fresh VisitReportModel, writes it to a temp file and shows it in
 * the web view. Finalizing runs through the view model, and its result comes back to the main
 * thread, where failures are shown with ShowErrors. When the page leaves the navigation stack,
 * disposal of the view model is queued on the app's job queue rather than run at once.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The visit report (VisitReportViewModel): its language, the assignments it covers (chosen
    /// and confirmed on the selection page), the report itself rendered as HTML from the report
    /// model's document data (there is no report template), the customer's and the engineer's
    /// sign-off, and finalizing it into the visit's report file.
    /// </summary>
    public class VisitReportPage : ContentPage
    {
        /// <summary>
        /// Shared by reference with every page pushed from here, so their changes are picked up by
        /// the next OnAppearing.
        /// </summary>
        private readonly VisitReportViewModel _report;
        /// <summary>
        /// Created once; each render replaces only its Source.
        /// </summary>
        private readonly MXWebView _document = new MXWebView();

        public VisitReportPage(VisitModel visit)
        {
            _report = new VisitReportViewModel(visit);
            Title = Text("VisitReport");
            BindingContext = _report;
            // Both sign-off buttons and Finalize share the IsSignOffButtonVisible flag, and
            // Finalize also needs FinalizeIsAllowed. The Finalize callback is wrapped in
            // OnMainThread before it touches the page.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Value(nameof(VisitReportViewModel.AssignmentStatus)),
                        Value(nameof(VisitReportViewModel.VisitReportLanguageCode)),
                        Button("ChangeLanguage", () => Navigation.PushAsync(new VisitReportLanguagePage(_report))),
                        Button("SelectActivities", () => Navigation.PushAsync(new VisitReportSelectionPage(_report, visit)))
                            .WhenLoaded(model: nameof(VisitReportViewModel.ActualVisit)),
                        _document,
                        Button("CustomerSignOff", SignOffByCustomer).VisibleWhen(nameof(VisitReportViewModel.IsSignOffButtonVisible)),
                        Button("EngineerSignOff", SignOffByEngineer).VisibleWhen(nameof(VisitReportViewModel.IsSignOffButtonVisible)),
                        Button("Finalize", () => _report.Finalize(result => OnMainThread(() => Finalized(result))))
                            .VisibleWhen(nameof(VisitReportViewModel.IsSignOffButtonVisible)).EnabledWhen(nameof(VisitReportViewModel.FinalizeIsAllowed)),
                        Caption("Finalized").VisibleWhen(nameof(VisitReportViewModel.IsFinalized)),
                        Value("ActualVisit.VisitReportLocation")
                    }
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Render is passed as the refresh callback, so it runs after every appearance,
            // including a return from the language, selection or sign-off pages.
            _report.Refresh(Render);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnDisappearing also fires when a child page is pushed on top of this one. Only a
            // page that has been popped is missing from the stack, so the view model is disposed
            // only then.
            if (!Navigation.NavigationStack.Contains(this))
            {
                // After the report's refresh, which may still be queued (it loads the visit that
                // Dispose reads).
                CommonAppCore.JobQueue.AddJob("DisposeVisitReport", s => { _report.Dispose(); return s; }, "Visit");
            }
        }

        /// <summary>
        /// Writes the report of the chosen assignments as an HTML file and shows it; the report
        /// status then offers the sign-offs and finalizing.
        /// </summary>
        private void Render()
        {
            // With no order loaded yet, or once finalized, the shown document, the HTML file and
            // the report status are all left as they were.
            if (_report.VisitOrder == null || _report.IsFinalized)
            {
                return;
            }

            // Built anew on each render from the current assignments and language, so a new
            // selection or language shows up in the next render.
            var content = new VisitReportModel();
            content.Initialize(_report.Assignments, _report.VisitReportLanguageCode);
            var fields = content.GetDocumentData(_report.VisitOrder, _report);
            // Each entry is called with an activity key and the document fields. The two lambdas
            // adapt GetActivities and GetDiagnosis to that shape, and the diagnosis's single
            // dictionary is wrapped in a one-item list.
            var parts = new Dictionary<string, GetCostHandler>
            {
                ["Activities"] = (activity, documentFields, detail) => content.GetActivities(activity, documentFields),
                ["LaborCost"] = content.GetLaborCost,
                ["MaterialCost"] = content.GetMaterialCost,
                ["OtherCost"] = content.GetOtherCost,
                ["Inspection"] = content.GetInspections,
                ["ExternalActivityNote"] = content.GetExternalActivityNotes,
                ["Diagnosis"] = (activity, documentFields, detail) => new List<Dictionary<string, object>> { content.GetDiagnosis(activity) },
                ["TotalHoursPerLabourType"] = content.GetTotalHoursPerLabourType
            };
            var html = "<html><body>" + Table(fields);
            // Called with a null activity to get every activity row; each row then drives the
            // tables under it.
            foreach (var activity in parts["Activities"](null, fields))
            {
                // Skip(1) leaves out the first entry added, Activities, and runs every other part
                // for this activity's ActivityPk, which must be a string for the cast to succeed.
                // For example, an activity with two labour rows and one material row adds its own
                // table, then two labour tables, then one material table, then the tables of the
                // remaining parts in the order they were added.
                html += Table(activity) + string.Concat(parts.Skip(1).SelectMany(part => part.Value((string)activity["ActivityPk"], fields)).Select(Table));
            }

            html += "</body></html>";
            // Receives the same part handlers that produced the document, before the file is
            // written.
            _report.UpdateReportStatus(parts);
            // The file name depends only on the service order code, so each render overwrites the
            // same file.
            _report.HTMLReportPath = Path.Combine(FileSystem.Current.GetTempPath(), "VisitReport_" + _report.VisitOrder.ServiceOrderCode + ".html");
            FileSystem.Current.WriteAllTextToFile(_report.HTMLReportPath, html);
            // The web view gets the HTML string itself rather than the file path; the assignment
            // goes through OnMainThread, so it is made on the main thread.
            OnMainThread(() => _document.Source = new HtmlWebViewSource { Html = html });
        }

        /// <summary>
        /// Drops null or empty values and any enumerable other than a string, and HTML-encodes only
        /// the values, not the keys. For example, {Name: "A&amp;B", Lines: a list, Note: ""} yields
        /// a single row, Name | A&amp;amp;B.
        /// </summary>
        private static string Table(Dictionary<string, object> fields) => "<table>" + string.Concat(fields
            .Where(f => !string.IsNullOrEmpty(f.Value?.ToString()) && !(f.Value is IEnumerable && !(f.Value is string)))
            .Select(f => "<tr><td>" + f.Key + "</td><td>" + WebUtility.HtmlEncode(f.Value.ToString()) + "</td></tr>")) + "</table>";

        private void Finalized(WriteResult result)
        {
            // A successful result does nothing here; the Finalized caption appears through its
            // IsFinalized binding.
            if (!result.IsSuccessful)
            {
                ShowErrors(this, _report);
            }
        }

        /// <summary>
        /// Each tap creates and initializes a new sign-off view model from the report, and the
        /// SignOffPage is given its Save. The signature entry shows only while
        /// IsCustomerSignatureVisible is true.
        /// </summary>
        private void SignOffByCustomer()
        {
            var signOff = new CustomerSignOffViewModel();
            signOff.Initialize(_report);
            Navigation.PushAsync(new SignOffPage("CustomerSignOff", signOff, signOff.Save,
                Entry(Text("CustomerRepresentative"), nameof(CustomerSignOffViewModel.CustomerName)),
                Entry(Text("Comment"), nameof(CustomerSignOffViewModel.CustomerComment)),
                Entry(Text("EnterYourSignature"), nameof(CustomerSignOffViewModel.CustomerSignature))
                    .VisibleWhen(nameof(CustomerSignOffViewModel.IsCustomerSignatureVisible))));
        }

        /// <summary>
        /// The engineer's name is shown read-only; only the comment and signature can be entered.
        /// </summary>
        private void SignOffByEngineer()
        {
            var signOff = new EngineerSignOffViewModel();
            signOff.Initialize(_report);
            Navigation.PushAsync(new SignOffPage("EngineerSignOff", signOff, signOff.Save,
                Value(nameof(EngineerSignOffViewModel.EngineerName)),
                Entry(Text("Comment"), nameof(EngineerSignOffViewModel.EngineerComment)),
                Entry(Text("EnterYourSignature"), nameof(EngineerSignOffViewModel.EngineerSignature))
                    .VisibleWhen(nameof(EngineerSignOffViewModel.IsEngineerSignatureVisible))));
        }
    }
}
