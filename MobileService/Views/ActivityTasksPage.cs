/*
 * Lists an assignment's labour lines and edits one line. Each row's menu pairs Edit, Confirm,
 * Continue and Delete with a flag. Confirm, Continue and Delete call back into the page's view
 * model to refresh it, and OnAppearing refreshes it again when the edit page pops.
 * ActivityNewTaskPage serves both a new line (null task) and an existing one. It initializes its
 * view model before calling New or Edit, and only then binds the controls.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The hours on an activity (ActivityTaskViewModel, rows ActivityTaskItemViewModel): a row is
    /// edited, confirmed (or opened again) or deleted; New adds one.
    /// </summary>
    public class ActivityTasksPage : ContentPage
    {
        /// <summary>
        /// A field so that the row callbacks, the toolbar and OnAppearing all refresh the same
        /// list.
        /// </summary>
        private readonly ActivityTaskViewModel _viewModel = new ActivityTaskViewModel();

        public ActivityTasksPage(AssignmentModel assignment)
        {
            _viewModel.Initialize(assignment);
            Title = Text("Hours");
            BindingContext = _viewModel;
            // Confirm and Continue call the same row.Confirm and differ only in the flag that
            // offers them, IsCompleteEnabled or IsContinueEnabled. Delete is passed true, so it is
            // never gated by a flag, and Edit hands the row's model on as the line to edit.
            Content = Rows<ActivityTaskItemViewModel>(nameof(ActivityTaskViewModel.ActivityTaskItems), row => Menu(this, row.ServiceTaskDisplayText,
                    ("Edit", row.IsEnabled, () => Navigation.PushAsync(new ActivityNewTaskPage(assignment, row.ModelInstance))),
                    ("Confirm", row.IsCompleteEnabled, () => row.Confirm((result, item) => _viewModel.Refresh())),
                    ("Continue", row.IsContinueEnabled, () => row.Confirm((result, item) => _viewModel.Refresh())),
                    ("Delete", true, () => _viewModel.Delete(row.ModelInstance, result => _viewModel.Refresh()))),
                nameof(ActivityTaskItemViewModel.ServiceTaskDisplayText), nameof(ActivityTaskItemViewModel.LaborTypeDisplayText),
                nameof(ActivityTaskItemViewModel.StartDisplayTime), nameof(ActivityTaskItemViewModel.TaskDuration), nameof(ActivityTaskItemViewModel.TranslatedStatus));
            // The toolbar item is tied to IsNewTaskAllowed by WhenLoaded, and the tap checks the
            // flag again, so a tap does nothing while the flag is false.
            ToolbarItems.Add(new ToolbarItem(Text("New"), null, () =>
            {
                if (_viewModel.IsNewTaskAllowed)
                {
                    Navigation.PushAsync(new ActivityNewTaskPage(assignment, null));
                }
            }).WhenLoaded(nameof(ActivityTaskViewModel.IsNewTaskAllowed)));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // ActivityNewTaskPage has no callback to this page, so this refresh is what shows a
            // line saved there.
            _viewModel.Refresh();
        }
    }

    /// <summary>
    /// A new or an existing labour line of an activity (ActivityNewTaskViewModel): task, labour
    /// type, start and duration.
    /// </summary>
    public class ActivityNewTaskPage : ContentPage
    {
        public ActivityNewTaskPage(AssignmentModel assignment, ActivityTaskItemModel task)
        {
            var viewModel = new ActivityNewTaskViewModel();
            // Initialize comes before New or Edit, and the lists the pickers bind to, ServiceTasks
            // and LaborTypes, belong to this view model.
            viewModel.Initialize(assignment);
            // The duration picker is made before the Edit call because the Edit callback captures
            // it. Its binding is only set further down.
            var duration = new MXTimePicker { Format = "hh\\:mm" };
            if (task == null)
            {
                // A null task takes this branch, so the same page serves New from the toolbar and
                // Edit from a row.
                viewModel.New(assignment);
            }
            else
            {
                // The loaded line's duration is not announced, so the page takes it once loaded.
                viewModel.Edit(task, () => OnMainThread(() => duration.Time = viewModel.TaskDuration));
            }

            Title = Text("Hours");
            BindingContext = viewModel;
            // The start picker is bound to TaskStartTime and the duration picker to TaskDuration,
            // both on the view model set as BindingContext just above.
            var start = new MXDatePicker { Format = "g" };
            start.SetBinding(MXDatePicker.DateProperty, nameof(ActivityNewTaskViewModel.TaskStartTime));
            duration.SetBinding(MXTimePicker.TimeProperty, nameof(ActivityNewTaskViewModel.TaskDuration));
            Content = new StackLayout
            {
                Children =
                {
                    Value("ModelInstance.ServiceTaskCode"),
                    Choice<CodeDescriptionEntity>("Task", nameof(ActivityNewTaskViewModel.ServiceTasks), serviceTask =>
                    {
                        // The code is stored before OnServiceTaskCodeChanged is called, so the
                        // handler runs with the newly picked task already in the model.
                        viewModel.ModelInstance.ServiceTaskCode = serviceTask.Code;
                        viewModel.OnServiceTaskCodeChanged();
                    }).EnabledWhen(nameof(ActivityNewTaskViewModel.IsServiceTaskCodeEditable)),
                    Value(nameof(ActivityNewTaskViewModel.TaskText)).VisibleWhen(nameof(ActivityNewTaskViewModel.IsTaskTextVisible)),
                    Value("ModelInstance.LaborTypeCode"),
                    Choice<CodeDescriptionEntity>("LaborType", nameof(ActivityNewTaskViewModel.LaborTypes), laborType => viewModel.ModelInstance.LaborTypeCode = laborType.Code)
                        .EnabledWhen(nameof(ActivityNewTaskViewModel.IsLaborTypeCodeEditable)),
                    start.VisibleWhen(nameof(ActivityNewTaskViewModel.IsStartTimeVisible)),
                    duration,
                    Button("Save", () => viewModel.Update(result => Saved(this, result, viewModel.ModelInstance)))
                        .VisibleWhen(nameof(ActivityNewTaskViewModel.IsSaveButtonVisible))
                }
            };
        }
    }
}
