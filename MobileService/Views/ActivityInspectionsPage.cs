/*
 * Builds the inspection screens of an activity in Xamarin.Forms code. ActivityInspectionsPage
 * lists the activity's inspections from one ActivityInspectionViewModel that is bound as the
 * page's context. Tapping a row opens a menu of actions, and each action's callback reloads the
 * list. ActivityNewInspectionPage creates its own ActivityNewInspectionViewModel and prepares it
 * for a new or an existing line before binding. Each pick of an item, serial, type, position or
 * value is written into that model, and Save inserts or updates the line. Going back from the
 * detail page reaches the list page's OnAppearing, which is how saved changes show in the list.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The inspections of an activity (ActivityInspectionViewModel, rows
    /// ActivityInspectionItemViewModel): a row is edited, confirmed (or opened again), deleted,
    /// undone or shows its documents; New adds one, Submit sends the confirmed ones.
    /// </summary>
    public class ActivityInspectionsPage : ContentPage
    {
        /// <summary>
        /// Created with the page and kept for its lifetime, so the menu actions, the toolbar items
        /// and OnAppearing all act on the same list state.
        /// </summary>
        private readonly ActivityInspectionViewModel _viewModel = new ActivityInspectionViewModel();

        public ActivityInspectionsPage(ActivityPageViewModel page)
        {
            // Initialize runs before the page binds to the view model, so the list bindings start
            // on a prepared model. The assignment comes from the same activity page model and is
            // handed to the detail and breakdown pages the menu opens.
            _viewModel.Initialize(page);
            var assignment = page.Assignment;
            Title = Text("Inspections");
            BindingContext = _viewModel;
            // A numeric line's value and an alphanumeric line's (the picked value's code) each show only on such a line;
            // an alphanumeric line with nothing picked shows its default value's text (which (Confirm) then stores) instead.
            Content = List(nameof(ActivityInspectionViewModel.ActivityInspectionItems), null, tappedRow =>
            {
                // The tapped item is the row's own view model. Each menu tuple pairs a label key,
                // an enabled flag read now for this row, and the action to run. Confirm and
                // Continue call the same Confirm, and the row's two flags decide which label is
                // enabled. Delete and Undo are offered for every row. Each callback reloads the
                // whole list, so the row's status and flags are read again.
                var row = (ActivityInspectionItemViewModel)tappedRow;
                Menu(this, row.InspectionDisplayText,
                    ("Edit", row.IsEnabled, () => Navigation.PushAsync(new ActivityNewInspectionPage(assignment, row.ModelInstance))),
                    ("Confirm", row.IsCompleteEnabled, () => row.Confirm((result, item) => _viewModel.Refresh())),
                    ("Continue", row.IsContinueEnabled, () => row.Confirm((result, item) => _viewModel.Refresh())),
                    ("Delete", true, () => _viewModel.Delete(row.ModelInstance, result => _viewModel.Refresh())),
                    ("Undo", true, () => _viewModel.Undo(row.ModelInstance, result => _viewModel.Refresh())),
                    ("PhysicalBreakdown", row.IsPhysicalBreakdownApplicable, () => Navigation.PushAsync(new PhysicalBreakdownPage(row.ModelInstance.ItemCode, row.ModelInstance.SerialNumber, assignment))),
                    ("Documents", _viewModel.IsDocumentButtonVisible, () => Navigation.PushAsync(new DocumentsPage(_viewModel.GetInspectionDocumentViewModel(row.ModelInstance), InspectionHeader(row)))));
            }, () => new View[]
            {
                Value(nameof(ActivityInspectionItemViewModel.InspectionDisplayText)),
                Value(nameof(ActivityInspectionItemViewModel.PositionDisplayText)),
                Value(nameof(ActivityInspectionItemViewModel.ItemSerialDisplayText)),
                Value(nameof(ActivityInspectionItemViewModel.MeasuredValueNumeric)).VisibleWhen(nameof(ActivityInspectionItemViewModel.IsNumeric)),
                new StackLayout { Children = { Value(nameof(ActivityInspectionItemViewModel.MeasuredValueAlphaNumeric)).VisibleWhen(nameof(ActivityInspectionItemViewModel.IsAlphaNumericValueChecked)) } }
                    .VisibleWhen(nameof(ActivityInspectionItemViewModel.IsAlphaNumeric)),
                HiddenWhen(Value(nameof(ActivityInspectionItemViewModel.DefaultValueAlphaNumericDescription)), nameof(ActivityInspectionItemViewModel.IsAlphaNumericValueChecked)),
                Value(nameof(ActivityInspectionItemViewModel.UnitDisplayText)),
                Value(nameof(ActivityInspectionItemViewModel.TranslatedStatus))
            });
            ToolbarItems.Add(new ToolbarItem(Text("New"), null, () =>
            {
                // The allowance is checked on each tap, not when the toolbar is built, and a false
                // value makes the tap do nothing. A null inspection tells the detail page to start
                // a new line.
                if (_viewModel.IsNewInspectionAllowed)
                {
                    Navigation.PushAsync(new ActivityNewInspectionPage(assignment, null));
                }
            }));
            // Submit is handed straight to the view model, and no refresh follows here; the list
            // is read again on the next appearance.
            ToolbarItems.Add(new ToolbarItem(Text("Submit"), null, _viewModel.SubmitInspections));
        }

        /// <summary>Shows view only while the value at path is false.</summary>
        private static View HiddenWhen(View view, string path)
        {
            // The trigger applies while the bound value equals true and sets IsVisible to false.
            // When the value is anything else, the setter is withdrawn and the view's own
            // visibility returns. The view's runtime type serves as the trigger's target type, so
            // the helper takes any view. For example, IsAlphaNumericValueChecked true hides the
            // default value's text.
            view.Triggers.Add(new DataTrigger(view.GetType()) { Binding = new Binding(path), Value = true, Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } } });
            return view;
        }

        /// <summary>What the documents of an inspection are about (ActivityDocumentOverlayMenuViewModel).</summary>
        private static View InspectionHeader(ActivityInspectionItemViewModel row)
        {
            // A new overlay view model is made for each documents page. Initialize comes before
            // Refresh, which loads the texts for the inspection with this row's guid.
            var overlay = new ActivityDocumentOverlayMenuViewModel();
            overlay.Initialize();
            overlay.Refresh(row.ModelInstance.InspectionGuid);
            // The stack carries the overlay as its own binding context, so its three values read
            // from the overlay and not from the documents page's context.
            return new StackLayout
            {
                BindingContext = overlay,
                Children =
                {
                    Value(nameof(ActivityDocumentOverlayMenuViewModel.MeasurementTypeDisplayText)),
                    Value(nameof(ActivityDocumentOverlayMenuViewModel.MeasurementPositionDisplayText)),
                    Value(nameof(ActivityDocumentOverlayMenuViewModel.ItemDisplayText))
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Refreshing on every appearance gives the first load, and it also shows lines added
            // or edited on ActivityNewInspectionPage after navigating back.
            _viewModel.Refresh();
        }
    }

    /// <summary>
    /// A new or an existing inspection (ActivityNewInspectionViewModel): the item and serial
    /// number, the measurement type and position, and the measured value.
    /// </summary>
    public class ActivityNewInspectionPage : ContentPage
    {
        public ActivityNewInspectionPage(AssignmentModel assignment, ActivityInspectionItemModel inspection)
        {
            // Initialize with the assignment comes first. Then New starts a blank line for the
            // assignment, or Edit loads the given stored line, and only after that is the view
            // model bound.
            var viewModel = new ActivityNewInspectionViewModel();
            viewModel.Initialize(assignment);
            if (inspection == null)
            {
                viewModel.New(assignment);
            }
            else
            {
                viewModel.Edit(inspection);
            }

            Title = Text("Inspection");
            BindingContext = viewModel;
            // An alphanumeric line's previous value, shown as its measured value is, and not to be picked.
            var previousValue = Choice<CodeDescriptionEntity>("PreviousMeasuredValue", nameof(ActivityNewInspectionViewModel.MeasurementValues), value => { },
                storedPath: "ModelInstance.PreviousMeasuredValueAlphaNumeric", key: value => int.Parse(value.Code));
            // Disabled so that the previous value is only shown; its pick callback does nothing,
            // and what it shows comes from the stored previous value through storedPath.
            previousValue.IsEnabled = false;
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        ItemSerialEntry.Create("ModelInstance.ItemCode", "ModelInstance.SerialNumber",
                            nameof(ActivityNewInspectionViewModel.IsItemEditable), nameof(ActivityNewInspectionViewModel.IsSerialNumberEditable),
                            item =>
                            {
                                // The new code is written into the line before ItemChanged runs,
                                // so the handler reads the chosen item. The serial and measurement
                                // type callbacks keep the same order of writing first and then
                                // notifying.
                                viewModel.ModelInstance.ItemCode = item;
                                viewModel.ItemChanged();
                            },
                            serial =>
                            {
                                viewModel.ModelInstance.SerialNumber = serial;
                                viewModel.SerialNumberSelected();
                            },
                            viewModel.OnSerialWithoutItemSelected, viewModel.TrySetItemBarcode, viewModel.TrySetSerializedItemBarcode,
                            () => Navigation.PushAsync(new AddSerialNumberPage(viewModel.ModelInstance.ItemCode, null, null, null, false, false, viewModel.UseNewSerial)),
                            () => Navigation.PushAsync(new ItemDetailPage(viewModel.ModelInstance.ItemCode, assignment.ServiceOrderCode)),
                            () => Navigation.PushAsync(new SerializedItemDetailPage(viewModel.ModelInstance.ItemCode, viewModel.ModelInstance.SerialNumber, assignment.ServiceOrderCode))),
                        Value(nameof(ActivityNewInspectionViewModel.SelectedMeasurementTypeDisplayText)),
                        Choice<CodeDescriptionEntity>("MeasurementType", nameof(ActivityNewInspectionViewModel.MeasurementTypes), type =>
                        {
                            viewModel.ModelInstance.MeasurementCode = type.Code;
                            viewModel.MeasurementTypeSelected();
                        }, storedPath: "ModelInstance.MeasurementCode", key: type => type.Code).EnabledWhen(nameof(ActivityNewInspectionViewModel.IsMeasurementTypeEditable)),
                        Value(nameof(ActivityNewInspectionViewModel.InstructionText)).VisibleWhen(nameof(ActivityNewInspectionViewModel.IsInstructionTextVisible)),
                        Value("ModelInstance.PositionCode"),
                        Choice<CodeDescriptionEntity>("MeasurementPosition", nameof(ActivityNewInspectionViewModel.MeasurementPositions), position => viewModel.ModelInstance.PositionCode = position.Code,
                            storedPath: "ModelInstance.PositionCode", key: position => position.Code)
                            .EnabledWhen(nameof(ActivityNewInspectionViewModel.IsPositionEditable)),
                        Entry(Text("MeasuredValue"), nameof(ActivityNewInspectionViewModel.MeasuredValueNumeric)).VisibleWhen(nameof(ActivityNewInspectionViewModel.IsNumeric)),
                        Value(nameof(ActivityNewInspectionViewModel.PreviousMeasuredValueLabel)),
                        Value("ModelInstance.PreviousMeasuredValueNumeric").VisibleWhen(nameof(ActivityNewInspectionViewModel.IsNumeric)),
                        previousValue.VisibleWhen(nameof(ActivityNewInspectionViewModel.IsAlphaNumeric)),
                        Choice<CodeDescriptionEntity>("MeasuredValue", nameof(ActivityNewInspectionViewModel.MeasurementValues), value => viewModel.MeasuredValueAlphaNumeric = value.Code,
                            storedPath: nameof(ActivityNewInspectionViewModel.MeasuredValueAlphaNumeric), key: value => value.Code)
                            .VisibleWhen(nameof(ActivityNewInspectionViewModel.IsAlphaNumeric)),
                        Button("Save", () =>
                        {
                            // Edit mode selects Update for a stored line and Insert for a new one.
                            // Both hand the result and the line to Saved, which acts on the
                            // outcome for this page.
                            if (viewModel.IsInEditMode)
                            {
                                viewModel.Update(result => Saved(this, result, viewModel.ModelInstance));
                            }
                            else
                            {
                                viewModel.Insert(result => Saved(this, result, viewModel.ModelInstance));
                            }
                        }).VisibleWhen(nameof(ActivityNewInspectionViewModel.IsSaveButtonVisible))
                    }
                }
            };
        }
    }
}
