/*
 * Builds the page of one assignment and its note editor. The constructor makes four view models
 * from the same assignment: the page's own view model, the header, the menu and the notes. Each
 * section is a StackLayout whose BindingContext is one of them, so each section's binding paths
 * resolve against its own view model. The buttons push the work and document pages, handing on the
 * assignment or the page's view model. ActivityNotePage gets the page's notes view model itself,
 * calls Insert or Update on it and pops, and ActivityPage's OnAppearing then refreshes the notes.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// An activity (ActivityPageViewModel), opened from a row of the visit's activity list with
    /// that row's assignment: its header (ActivityHeaderViewModel), its details, contacts,
    /// contract and warranty and engineers (ActivityMenuViewModel), its notes (ActivityNotesViewModel:
    /// a new one, and the user's own edited), and the entries to its work and its documents.
    /// </summary>
    public class ActivityPage : ContentPage
    {
        /// <summary>
        /// Kept as a field, not a local, because OnAppearing refreshes it and every
        /// ActivityNotePage opened from here works on this same instance.
        /// </summary>
        private readonly ActivityNotesViewModel _notes = new ActivityNotesViewModel();

        public ActivityPage(AssignmentModel assignment)
        {
            // The page's own view model backs the document count and the Documents page, and is
            // the one object handed whole to the inspections page.
            var viewModel = new ActivityPageViewModel();
            viewModel.Initialize(assignment);
            // The header and the menu are locals, but the button lambdas below capture the menu,
            // so menu.ModelInstance is read when a button is tapped, not while the page is built.
            var header = new ActivityHeaderViewModel();
            header.Initialize(assignment);
            var menu = new ActivityMenuViewModel();
            menu.Initialize(assignment);
            // Initialized like the others before the layout is built, so its Notes rows can bind
            // as soon as the section is created.
            _notes.Initialize(assignment);
            Title = Text("Activity");
            // This is only the default context: the header, menu and notes sections each set their
            // own, and the remaining buttons and the document count bind here.
            BindingContext = viewModel;

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        new StackLayout
                        {
                            // Because of this override, the header's string paths such as
                            // "ActivityMaterialCostModel.ActivityDescription" are looked up on the
                            // header view model, not on the page's.
                            BindingContext = header,
                            Children =
                            {
                                Value("ActivityMaterialCostModel.ActivityDescription"),
                                Value("ActivityMaterialCostModel.ActivityText"),
                                Value("ActivityMaterialCostModel.AssignmentText")
                            }
                        },
                        new StackLayout
                        {
                            BindingContext = menu,
                            Children =
                            {
                                Value(nameof(ActivityMenuViewModel.ActivityDisplayText)),
                                Value(nameof(ActivityMenuViewModel.ServiceTypeDisplayText)),
                                Value(nameof(ActivityMenuViewModel.CoverageTypeDisplayText)),
                                Value(nameof(ActivityMenuViewModel.AssignmentPlannedStartFormattedLongDisplayDate)),
                                Value(nameof(ActivityMenuViewModel.AssignmentDurationDisplayValue)),
                                Value(nameof(ActivityMenuViewModel.ItemDisplayText)),
                                Value("ModelInstance.SerialNumber"),
                                // A link is the item's (the serial number's) own text: offered where the activity has one, once it is loaded.
                                new StackLayout { Children = { Button("ItemDetails", () => Navigation.PushAsync(new ItemDetailPage(menu.ModelInstance.Item, assignment.ServiceOrderCode)))
                                    .VisibleWhen(nameof(ActivityMenuViewModel.IsItemHyperlinkActive)) } }.WhenLoaded(nameof(ActivityMenuViewModel.IsItemDisplayTextVisible)),
                                new StackLayout { Children = { Button("SerialNumberDetails", () => Navigation.PushAsync(new SerializedItemDetailPage(menu.ModelInstance.Item, menu.ModelInstance.SerialNumber, assignment.ServiceOrderCode)))
                                    .VisibleWhen(nameof(ActivityMenuViewModel.IsSerialNumberHyperlinkActive)) } }.WhenLoaded(nameof(ActivityMenuViewModel.HasSerial)),
                                Button("PhysicalBreakdown", () => Navigation.PushAsync(new PhysicalBreakdownPage(menu.ModelInstance.Item, menu.ModelInstance.SerialNumber, assignment)))
                                    .VisibleWhen(nameof(ActivityMenuViewModel.IsPhysicalBreakdownApplicable)),
                                Value("ModelInstance.SoldToContactTitleAndFullName"),
                                Value("ModelInstance.ShipToContactTitleAndFullName"),
                                Value("ModelInstance.TechnicalContactTitleAndFullName"),
                                Value(nameof(ActivityMenuViewModel.ContractDisplayText)),
                                Value(nameof(ActivityMenuViewModel.WarrantyDisplayText)),
                                Value(nameof(ActivityMenuViewModel.VisitEngineerNames))
                            }
                        },
                        new StackLayout
                        {
                            BindingContext = _notes,
                            Children =
                            {
                                Rows<NoteViewModel>(nameof(NotesViewModel.Notes), note =>
                                {
                                    // SelectedNote is set before IsNoteEditable is read on the
                                    // next line, so that flag is read while this note is the
                                    // selected one.
                                    _notes.SelectedNote = note;
                                    // The flag is read once, when the menu opens. Edit passes the
                                    // shared notes view model and the tapped row, which
                                    // ActivityNotePage treats as an existing note because it is
                                    // not null.
                                    Menu(this, Text("Note"), ("Edit", _notes.IsNoteEditable, () => Navigation.PushAsync(new ActivityNotePage(_notes, note))));
                                }, "Note.Subject", "Note.Text", "Note.CreatedByName"),
                                Button("NewNote", () => Navigation.PushAsync(new ActivityNotePage(_notes, null)))
                            }
                        },
                        Button("Diagnosis", () => Navigation.PushAsync(new ActivityDiagnosisPage(assignment))),
                        Button("Hours", () => Navigation.PushAsync(new ActivityTasksPage(assignment))),
                        Button("Inspections", () => Navigation.PushAsync(new ActivityInspectionsPage(viewModel))),
                        Button("MaterialCosts", () => Navigation.PushAsync(new ActivityMaterialCostsPage(assignment))),
                        Button("OtherCosts", () => Navigation.PushAsync(new ActivityOtherCostsPage(assignment))),
                        Button("TravelTime", () => Navigation.PushAsync(new ActivityTravelTimesPage(assignment))),
                        Value(nameof(ActivityPageViewModel.DocumentCountDisplayText), Text("Documents") + " {0}"),
                        Button("Documents", () => Navigation.PushAsync(new DocumentsPage(viewModel.DocumentViewModel)))
                    }
                }
            };
        }

        /// <summary>
        /// The notes as they are now stored: a sync gives a new note LN's line number, so the row
        /// read before it would edit no note.
        /// </summary>
        protected override void OnAppearing()
        {
            // The base call runs first and the refresh follows on every appearance, including the
            // return from ActivityNotePage after a save.
            base.OnAppearing();
            _notes.Refresh();
        }
    }

    /// <summary>
    /// A new note of an activity, or one of the user's own (ActivityNotesViewModel): its text
    /// and, where LN has external notes, whether it is external.
    /// </summary>
    public class ActivityNotePage : ContentPage
    {
        /// <summary>
        /// A null note means a new note. Any other value is the note to change, and the Save branch
        /// below tests the same null.
        /// </summary>
        public ActivityNotePage(ActivityNotesViewModel notes, NoteViewModel note)
        {
            // The null-conditional leaves the editor empty for a new note; an existing note starts
            // from its stored text.
            var text = new Editor { Placeholder = Text("Note"), Text = note?.Note.Text };
            // The ?? false makes a new note start as not external; an existing note keeps its
            // flag.
            var external = new Switch { IsToggled = note?.Note.IsExternalNote ?? false };
            Title = Text("Note");
            // Set to the notes view model so the External row's VisibleWhen path,
            // IsExternalNoteApplicable, resolves on it.
            BindingContext = notes;
            Content = new StackLayout
            {
                Children =
                {
                    text,
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { Caption("External"), external } }
                        .VisibleWhen(nameof(NotesViewModel.IsExternalNoteApplicable)),
                    Button("Save", () =>
                    {
                        if (note == null)
                        {
                            // The text and the switch are read from the controls at tap time,
                            // because neither control is bound to the view model.
                            notes.Insert(text.Text, external.IsToggled);
                        }
                        else
                        {
                            // The same note object the row was built from is passed, together with
                            // the values the user entered.
                            notes.Update(note, text.Text, external.IsToggled);
                        }

                        // The page pops right after Insert or Update returns, without checking any
                        // result, and ActivityPage's OnAppearing then reloads the notes.
                        Navigation.PopAsync();
                    })
                }
            };
        }
    }
}
