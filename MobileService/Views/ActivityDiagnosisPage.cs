/*
 * Builds the diagnosis screen in code around one ActivityDiagnosisViewModel, which is both the
 * binding context and the target of every button and choice handler. A picked problem or solution
 * is first written to the model's code property and then reported to the view model. Save shows
 * the model's errors only when the update fails, while Submit submits and leaves the page. The
 * notes list is read straight from the data connection and has its own binding context, separate
 * from the view model.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// An activity's diagnosis (ActivityDiagnosisViewModel): the reported and expected problem and
    /// solution, the actual ones picked from the code lists with their texts, saved, undone or
    /// submitted; and the diagnosis notes.
    /// </summary>
    public class ActivityDiagnosisPage : ContentPage
    {
        public ActivityDiagnosisPage(AssignmentModel assignment)
        {
            var viewModel = new ActivityDiagnosisViewModel();
            // The view model is initialized with the assignment before it becomes the binding
            // context that every path below is resolved against.
            viewModel.Initialize(assignment);
            Title = Text("Diagnosis");
            BindingContext = viewModel;

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Value("ModelInstance.ActivityDescription"),
                        Value("ModelInstance.ReportedProblemDisplayText"),
                        Value("ModelInstance.ExpectedProblemDisplayText"),
                        Value("ModelInstance.ExpectedSolutionDisplayText"),
                        Value(nameof(ActivityDiagnosisViewModel.SelectedActualProblemDisplayText)),
                        Choice<CodeDescriptionEntity>("Problem", nameof(ActivityDiagnosisViewModel.ActualProblems), problem =>
                        {
                            // The code is stored on the model before the view model is told of the
                            // selection, so the notification follows the new value.
                            viewModel.ModelInstance.ActualProblemCode = problem.Code;
                            viewModel.OnActualProblemSelected();
                        }, storedPath: "ModelInstance.ActualProblemCode", key: problem => problem.Code).WhenLoaded(nameof(ActivityDiagnosisViewModel.IsChangingAllowed)),
                        Entry(Text("ProblemText"), "ModelInstance.ProblemText").EnabledWhen(nameof(ActivityDiagnosisViewModel.IsChangingAllowed)),
                        Value(nameof(ActivityDiagnosisViewModel.SelectedActualSolutionDisplayText)),
                        Choice<CodeDescriptionEntity>("Solution", nameof(ActivityDiagnosisViewModel.ActualSolutions), solution =>
                        {
                            // Same order as for the problem: the code is stored first, then the
                            // view model is notified.
                            viewModel.ModelInstance.ActualSolutionCode = solution.Code;
                            viewModel.OnActualSolutionSelected();
                        }, storedPath: "ModelInstance.ActualSolutionCode", key: solution => solution.Code).WhenLoaded(nameof(ActivityDiagnosisViewModel.IsChangingAllowed)),
                        Entry(Text("SolutionText"), "ModelInstance.SolutionText").EnabledWhen(nameof(ActivityDiagnosisViewModel.IsChangingAllowed)),
                        Button("Save", () => viewModel.Update(result =>
                        {
                            // Errors are shown only when the update fails; on success the page
                            // stays open with the saved values.
                            if (!result.IsSuccessful)
                            {
                                ShowErrors(this, viewModel.ModelInstance);
                            }
                        })).WhenLoaded(nameof(ActivityDiagnosisViewModel.IsChangingAllowed)),
                        Button("Undo", viewModel.UndoChanges),
                        Button("Submit", () =>
                        {
                            // Unlike Save, Submit takes no result callback, and the page is popped
                            // as soon as SubmitDiagnosis returns.
                            viewModel.SubmitDiagnosis();
                            Navigation.PopAsync();
                        }).WhenLoaded(nameof(ActivityDiagnosisViewModel.IsChangingAllowed)),
                        Value(nameof(ActivityDiagnosisViewModel.NumberOfNotes), Text("Notes") + " {0}"),
                        DiagnosisNotes(assignment)
                    }
                }
            };
        }

        /// <summary>The activity's diagnosis notes, read only (NoteViewModel).</summary>
        private static ListView DiagnosisNotes(AssignmentModel assignment)
        {
            // Each row is a NoteViewModel, so the row paths start at Note; taps do nothing, and
            // the "." path points the rows at the list's own binding context set below.
            var notes = Rows<NoteViewModel>(".", note => { }, "Note.Subject", "Note.Text", "Note.CreatedByName");
            // Notes are read once, when the page is built, by the assignment's order code and
            // activity line number. Because this context is set on the list itself, it replaces
            // the page's view model for these rows.
            notes.BindingContext = ActivityNoteModel.GetNotes(CommonAppCore.DataConnection, assignment.ServiceOrderCode, assignment.ActivityLineNumber, true)
                .Select(note => new NoteViewModel { Note = note }).ToList();
            return notes;
        }
    }
}
