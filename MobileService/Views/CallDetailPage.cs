/*
 * Shows one form over a CallDetailViewModel that is put in New or Edit mode before any bindings
 * are made. Entries and pickers bind either to the view model or to its ModelInstance. The three
 * date pickers bind to the model's display times, and the duration binds to the view model's
 * ActivityDuration. Latest finish is also pushed by hand whenever the view model reports a change
 * to it. Save goes through the shared Save helper, where the edit-mode flag picks Update over
 * Insert.
 */
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A new call (no call given) or an existing one (CallDetailViewModel): its description, the
    /// customer, the required activity, the expected problem and solution, the item and serial
    /// number, the reported time, the window and duration, and a comment.
    /// </summary>
    public class CallDetailPage : ContentPage
    {
        private readonly CallDetailViewModel _viewModel = new CallDetailViewModel();

        public CallDetailPage(ICall call)
        {
            // A null call means a blank new call, and any other call is edited.
            if (call == null)
            {
                _viewModel.New();
            }
            else
            {
                _viewModel.Edit(call);
            }

            // Bound rather than set, so the title follows HeaderText as the mode or the model
            // changes.
            this.SetBinding(TitleProperty, nameof(CallDetailViewModel.HeaderText));
            // "g" is the culture's short date plus short time, so each picker shows both the day
            // and the hour.
            var reported = new MXDatePicker { Format = "g" };
            reported.SetBinding(MXDatePicker.DateProperty, "ModelInstance.ReportedDisplayTime");
            var earliestStart = new MXDatePicker { Format = "g" };
            earliestStart.SetBinding(MXDatePicker.DateProperty, "ModelInstance.EarliestStartDisplayTime");
            var latestFinish = new MXDatePicker { Format = "g" };
            latestFinish.SetBinding(MXDatePicker.DateProperty, "ModelInstance.LatestFinishDisplayTime");
            // The colon is escaped because TimeSpan custom formats need literal characters
            // escaped; a duration of 1 hour 30 minutes shows as 01:30.
            var duration = new MXTimePicker { Format = "hh\\:mm" };
            duration.SetBinding(MXTimePicker.TimeProperty, nameof(CallDetailViewModel.ActivityDuration));
            // A duration moves the latest finish: the view model tells it by the model's property name.
            _viewModel.PropertyChanged += (sender, e) =>
            {
                // Matched against CallModel's property name even though the event comes from the
                // view model, so a duration change raised under that name reaches the picker.
                if (e.PropertyName == nameof(CallModel.LatestFinishDisplayTime))
                {
                    // Marshalled to the main thread because the event may come from elsewhere; a
                    // null ModelInstance sets the date to null.
                    OnMainThread(() => latestFinish.Date = _viewModel.ModelInstance?.LatestFinishDisplayTime);
                }
            };
            BindingContext = _viewModel;
            // The form sits in a ScrollView so fields below the screen can be reached; Save gets
            // the model through a lambda so it is read at save time.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Field("Call", nameof(CallDetailViewModel.CallDisplayText)).VisibleWhen(nameof(CallDetailViewModel.IsCallCodeVisible)),
                        Field("Status", nameof(CallDetailViewModel.TranslatedCallStatus)).VisibleWhen(nameof(CallDetailViewModel.IsCallStatusVisible)),
                        Entry(Text("Description"), "ModelInstance.Description"),
                        CodePicker("BusinessPartner", nameof(CallDetailViewModel.BusinessPartners), "ModelInstance.SoldToBusinessPartnerCode"),
                        CodePicker("RequiredActivity", nameof(CallDetailViewModel.ReferenceActivities), "ModelInstance.RequiredActivityCode", x => _viewModel.RequiredActivitySelected()),
                        CodePicker("ExpectedProblem", nameof(CallDetailViewModel.ExpectedProblems), "ModelInstance.ExpectedProblemCode").VisibleWhen(nameof(CallDetailViewModel.IsExpectedProblemApplicable)),
                        CodePicker("ExpectedSolution", nameof(CallDetailViewModel.ExpectedSolutions), "ModelInstance.ExpectedSolutionCode").VisibleWhen(nameof(CallDetailViewModel.IsExpectedSolutionApplicable)),
                        new StackLayout { Children = { ItemSerialEntry.ForEntry(_viewModel.ItemEntry, Navigation, null) } }.WhenLoaded(),
                        Caption("ReportedTime"),
                        reported.EnabledWhen(nameof(CallDetailViewModel.IsReportedTimeEditable)),
                        Caption("EarliestStartTime"),
                        earliestStart,
                        Caption("LatestFinishTime"),
                        latestFinish,
                        Caption("Duration"),
                        duration,
                        Entry(Text("Comment"), "ModelInstance.Comment"),
                        Button("Save", () => Save(this, _viewModel.IsInEditMode, _viewModel.Insert, _viewModel.Update, () => _viewModel.ModelInstance)).VisibleWhen(nameof(CallDetailViewModel.IsSaveButtonVisible)).WhenLoaded()
                    }
                }
            };
        }
    }
}
