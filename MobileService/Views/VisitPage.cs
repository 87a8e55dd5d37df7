using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using TinyMessenger;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A visit opened from its agenda row (VisitMenuViewModel with VisitHeaderViewModel): order,
    /// customer, address, service type, item and serial number (with their details), planned time,
    /// engineers and contacts, its texts; what the agenda row offers for it (start or stop travel,
    /// move, edit its order, delete a local visit, its customer's installations, its physical breakdown); its activities
    /// (VisitActivityListViewModel), each row opening its activity page, with accept, decline,
    /// start, stop, complete and delete as the rules allow each row, and a new activity; the
    /// visit report.
    /// </summary>
    public class VisitPage : ContentPage
    {
        private readonly StackLayout _rowActions;
        private readonly VisitListViewModel _agenda;
        private readonly VisitHeaderViewModel _header = new VisitHeaderViewModel();
        private readonly VisitMenuViewModel _menu;
        private readonly VisitActivityListViewModel _activities;
        private readonly ListView _contacts = new ListView();
        private readonly StackLayout _activityActions = new StackLayout();
        private readonly Dictionary<Button, Func<bool>> _offered = new Dictionary<Button, Func<bool>>();
        private readonly WeakSubscription<ReshowAgenda> _reshowAgendaSubscription;

        public VisitPage(VisitListViewModel agenda, VisitListItemViewModel row)
        {
            // The agenda selected the visit in the job queue (AgendaPage).
            var visit = AppCore.SelectedVisit;
            _agenda = agenda;
            _menu = new VisitMenuViewModel(() => OnMainThread(ShowVisit));
            _menu.Initialize(visit);
            _header.Initialize(visit);
            _activities = new VisitActivityListViewModel(() => OnMainThread(ShowVisit));
            _activities.Initialize(visit);
            Title = Text("Visit");
            // A visit gone after its tables were rebuilt (deleted here, or by a sync) leaves the agenda.
            _reshowAgendaSubscription = new WeakSubscription<ReshowAgenda>(m => OnMainThread(() => Navigation.PopToRootAsync()));

            _contacts.ItemTemplate = new DataTemplate(typeof(TextCell));
            _contacts.ItemTemplate.SetBinding(TextCell.TextProperty, nameof(Contact.Description));
            _contacts.ItemTemplate.SetBinding(TextCell.DetailProperty, nameof(Contact.Title));
            _contacts.ItemTapped += (sender, e) => Navigation.PushAsync(new ContactPage(((Contact)e.Item).Code));

            var activityList = new ListView
            {
                BindingContext = _activities,
                ItemTemplate = new DataTemplate(() => new ViewCell
                {
                    View = new StackLayout
                    {
                        Children =
                        {
                            Value("Assignment.ActivityDescription"),
                            Value(nameof(VisitAssignmentItemViewModel.PlannedDisplayTimes)),
                            Value("Assignment.AssignmentTranslatedStatus")
                        }
                    }
                })
            };
            // The activities that the search and status filter keep (FilteredTopItems: all of them without one).
            activityList.SetBinding(ListView.ItemsSourceProperty, nameof(VisitActivityListViewModel.FilteredTopItems),
                converter: new Kept(() => _activities.VisitAssignments));
            var schedule = new ScheduleHeaderViewModel { SelectedStatusFilter = _activities.StatusFilter };
            var filter = new StackLayout
            {
                BindingContext = schedule,
                Children =
                {
                    Search(nameof(ScheduleHeaderViewModel.SearchText), () => _activities.SearchTextChanged(schedule.SearchText ?? "")),
                    CodePicker("Status", nameof(ScheduleHeaderViewModel.StatusFilters), nameof(ScheduleHeaderViewModel.SelectedStatusFilter),
                        x => _activities.StatusFilterChanged(schedule.SelectedStatusFilter))
                }
            };
            activityList.ItemTapped += (sender, e) => Navigation.PushAsync(new ActivityPage(((VisitAssignmentItemViewModel)e.Item).Assignment));

            AddActivityAction("Accept", r => r.CanBeAccepted, r => SetStatus(r, Assignment.Status.Accepted));
            AddActivityAction("Decline", r => r.CanBeDeclined, Decline);
            AddActivityAction("Start", r => r.IsStartButtonEnabled, r => SetStatus(r, Assignment.Status.Started));
            AddActivityAction("Stop", r => r.IsPauseButtonEnabled, r => SetStatus(r, Assignment.Status.Stopped));
            AddActivityAction("Complete", r => r.IsCompleteButtonVisible && r.IsCompleteButtonEnabled, async r =>
            {
                if (await CompletingConfirmed("Complete"))
                {
                    r.CheckUncompletedRecords(p => SetStatus(r, Assignment.Status.Completed), null);
                }
            });
            AddActivityAction("PhysicalBreakdown", r => r.IsPhysicalBreakdownApplicable,
                r => Navigation.PushAsync(new PhysicalBreakdownPage(r.Assignment.Item, r.Assignment.SerialNumber, r.Assignment)));
            AddActivityAction("DeleteActivity", r => r.CanBeDeleted, async r =>
            {
                var deletion = new List<VisitActivityListItemModel> { r.Assignment };
                // An activity with work on it (hours, costs, inspections, notes) is deleted only when the user says so.
                if (!_activities.HasAnyActivityChildren(deletion) || await DisplayAlert(Text("DeleteActivity"), Text("ActivityHasChildren"), Text("Delete"), Text("Cancel")))
                {
                    _activities.DeleteList(deletion, refused => Done(this, new DeleteResult(refused.Count == 0 ? DeleteState.Deleted : DeleteState.NotDeleted), null, null));
                }
            });
            // All activities by one action, where the feature, the setting and the visit's state allow it.
            AddAllActivitiesAction("StartAllActivities", () => _activities.GetActivitiesThatCanBeStarted(), () => _activities.StartAcceptedActivities());
            AddAllActivitiesAction("StopAllActivities", () => _activities.GetActivitiesThatCanBeStopped(), () => _activities.StopStartedActivities(AppCore.SyncService.StartManualUpSyncAsync));
            AddAllActivitiesAction("CompleteAllActivities", () => _activities.GetActivitiesThatCanBeCompleted(), async () =>
            {
                if (await CompletingConfirmed("CompleteAllActivities"))
                {
                    _activities.CompleteStoppedActivities(_activities.GetActivitiesThatCanBeCompleted(), AppCore.SyncService.StartManualUpSyncAsync);
                }
            });

            // The visit moves as the rule that marks a stored visit movable says of its assignments.
            var move = Offered(Button("MoveVisit", () => Navigation.PushAsync(new MoveVisitPage(Visit))), () => VisitBusinessRules.DetermineMoveAllowed(
                _activities.VisitAssignments.Select(r => (AssignmentModel)r.Assignment).ToList(), AppCore.CompanyPreferences.ServiceEngineerId));
            var newActivity = Button("NewActivity", () => Navigation.PushAsync(new NewActivityPage(Visit)))
                .VisibleWhen(nameof(VisitActivityListViewModel.IsNewActivityAllowed));
            newActivity.BindingContext = _activities;
            _rowActions = new StackLayout
            {
                BindingContext = row,
                Children =
                {
                    Button("StartTravel", () => new VisitStartTravelViewModel(Visit).StartTravel(r => OnMainThread(ShowVisit)))
                        .VisibleWhen(nameof(VisitListItemViewModel.IsStartTravelVisible)),
                    // The stop's start, duration and distance are confirmed on their page while the setting asks for it;
                    // else the travel stops now, as the view model reckons it.
                    Button("StopTravel", () =>
                    {
                        if (AppCore.ProfileEnvironmentSettings.ConfirmTravelStopData)
                        {
                            Navigation.PushAsync(new StopTravelPage(Visit));
                            return;
                        }
                        var stop = new VisitStopTravelViewModel();
                        stop.Initialize(Visit);
                        stop.StopTravel(r => OnMainThread(ShowVisit));
                    })
                        .VisibleWhen(nameof(VisitListItemViewModel.IsStopTravelVisible)),
                    Button("Edit", () => Navigation.PushAsync(new NewOrderPage(Visit, agenda.VisitHasAnyActivities(((VisitListItemViewModel)_rowActions.BindingContext).Visit.Id))))
                        .VisibleWhen(nameof(VisitListItemViewModel.IsEditButtonVisible)),
                    move,
                    Button("Installations", () => Navigation.PushAsync(new InstallationsPage(((VisitListItemViewModel)_rowActions.BindingContext).Visit.SoldToBusinessPartner)))
                        .VisibleWhen(nameof(VisitListItemViewModel.IsInstallationsApplicable)),
                    Button("PhysicalBreakdown", () =>
                    {
                        var visit = ((VisitListItemViewModel)_rowActions.BindingContext).Visit;
                        Navigation.PushAsync(new PhysicalBreakdownPage(visit.Item, visit.SerialNumber, visit));
                    })
                        .VisibleWhen(nameof(VisitListItemViewModel.IsPhysicalBreakdownApplicable)),
                    // The visit is read in the job queue's order, after a rebuild of the visit tables queued
                    // before (a new activity's): the row shown from before it has an old id and activities.
                    Button("Delete", () => CommonAppCore.JobQueue.AddJob<int>("VisitHasActivities", s => { s.Value = Visit.Id; return s; }, v => OnMainThread(async () =>
                    {
                        var visitId = v.Value;
                        // A visit with activities is deleted only when the user says so.
                        if (!agenda.VisitHasAnyActivities(visitId) || await DisplayAlert(Text("Delete"), Text("VisitHasActivities"), Text("Delete"), Text("Cancel")))
                        {
                            agenda.Delete(visitId, r => Done(this, r, null, null));
                        }
                    }), "Visit")).VisibleWhen(nameof(VisitListItemViewModel.CanBeDeleted))
                }
            };
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        new StackLayout
                        {
                            BindingContext = _header,
                            Children = { Value("ActivityMaterialCostModel.ServiceOrderCode"), Value("ActivityMaterialCostModel.ActivityDescription") }
                        },
                        new StackLayout
                        {
                            BindingContext = _menu,
                            Children =
                            {
                                Value("ModelInstance.SoldToBusinessPartnerName"),
                                Value("ModelInstance.AddressName"),
                                Value(nameof(VisitMenuViewModel.ConditionalFormattedAddressLine01)),
                                Value(nameof(VisitMenuViewModel.ConditionalFormattedTelephone)),
                                Value(nameof(VisitMenuViewModel.ServiceTypeDisplayText)),
                                Value(nameof(VisitMenuViewModel.ItemSerialDisplayText)).VisibleWhen(nameof(VisitMenuViewModel.IsItemSerialDisplayTextVisible)),
                                new StackLayout { Children = { Button("ItemDetails", () => Navigation.PushAsync(new ItemDetailPage(_menu.ModelInstance.Item, _menu.ModelInstance.ServiceOrderCode)))
                                    .VisibleWhen(nameof(VisitMenuViewModel.IsItemHyperlinkActive)) } }.WhenLoaded(nameof(VisitMenuViewModel.IsItemDisplayTextVisible)),
                                new StackLayout { Children = { Button("SerialNumberDetails", () => Navigation.PushAsync(new SerializedItemDetailPage(_menu.ModelInstance.Item, _menu.ModelInstance.SerialNumber, _menu.ModelInstance.ServiceOrderCode)))
                                    .VisibleWhen(nameof(VisitMenuViewModel.IsSerialNumberHyperlinkActive)) } }.WhenLoaded(nameof(VisitMenuViewModel.HasSerial)),
                                Value(nameof(VisitMenuViewModel.AssignmentPlannedStartFormattedLongDisplayDate)),
                                Value(nameof(VisitMenuViewModel.AssignmentPlannedStartFormattedDisplayTime)),
                                Value(nameof(VisitMenuViewModel.VisitEngineerNames))
                            }
                        },
                        _contacts,
                        Button("Texts", () => Navigation.PushAsync(new VisitTextsPage(Visit))),
                        _rowActions,
                        activityList,
                        _activityActions,
                        newActivity,
                        Button("VisitReport", () => Navigation.PushAsync(new VisitReportPage(Visit))),
                        filter
                    }
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ShowVisit();
        }

        /// <summary>
        /// The visit as its tables now hold it (rebuilt, they renumber the visits; the selected
        /// visit follows).
        /// </summary>
        private static VisitModel Visit => VisitModel.GetVisitByAssignment(AppCore.SelectedVisit);

        /// <summary>
        /// After the visit or its activities changed: the activity now selected, what its agenda
        /// row offers now (the agenda's row of the visit, made anew by the agenda once the visit
        /// tables were rebuilt, reloaded in the job queue), its contacts and the actions its
        /// activities allow.
        /// </summary>
        private void ShowVisit()
        {
            var model = _menu.ModelInstance;
            // Not before the activities' load has given the list its rows (FilteredTopItems, set last):
            // the activities' actions are offered with the rows they act on.
            if (model == null || _activities.FilteredTopItems == null)
            {
                return;
            }

            _header.Initialize(model);
            var row = _agenda.Visits?.FirstOrDefault(r => r.Visit.Id == model.Id);
            if (row != null)
            {
                _rowActions.BindingContext = row;
                row.Refresh();
            }

            _contacts.ItemsSource = new[] { model.SoldToContact, model.ShipToContact, model.SerializedItemContact, model.TechnicalContact, model.InUseByContact, model.OperatorContact }
                .Where(c => c != null).ToList();
            foreach (var action in _offered)
            {
                action.Key.IsVisible = action.Value();
            }
        }

        /// <summary>
        /// An action on one activity: offered while a row allows it; its tap asks which activity.
        /// </summary>
        private void AddActivityAction(string key, Func<VisitAssignmentItemViewModel, bool> allows, Action<VisitAssignmentItemViewModel> act)
        {
            var button = Button(key, async () =>
            {
                var chosen = await Choose(key, _activities.VisitAssignments.Where(allows).ToList(), r => r.Assignment.ActivityDescription);
                if (chosen != null)
                {
                    act(chosen);
                }
            });
            _activityActions.Children.Add(Offered(button, () => _activities.VisitAssignments.Any(allows)));
        }

        private void AddAllActivitiesAction(string key, Func<List<VisitAssignmentItemViewModel>> activities, Action act)
        {
            _activityActions.Children.Add(Offered(Button(key, act), () => _activities.ChangeStatusActivitiesByOneActionIsApplicable && activities().Count > 0));
        }

        // While the setting is on, completing activities asks the user first.
        private async Task<bool> CompletingConfirmed(string key)
        {
            return !AppCore.ProfileEnvironmentSettings.ConfirmCompletingActivities
                || await DisplayAlert(Text(key), Text("ConfirmCompletingActivities"), Text("Yes"), Text("No"));
        }

        private Button Offered(Button button, Func<bool> offered)
        {
            button.IsVisible = false;
            _offered[button] = offered;
            return button;
        }

        private void SetStatus(VisitAssignmentItemViewModel row, Assignment.Status status, string rejectReasonCode = null, string rejectText = null)
        {
            _activities.SetAssignmentStatus(new List<VisitAssignmentItemViewModel> { row }, status, rejectReasonCode, rejectText, AppCore.SyncService.StartManualUpSyncAsync);
        }

        private async void Decline(VisitAssignmentItemViewModel row)
        {
            var reason = await Choose("RejectReason", AppCore.GetCodeDescriptions<Reason>("rejection"), r => r.DisplayText);
            // Then the decline's text (none when left empty); (Cancel) keeps the activity.
            var text = reason == null ? null : await DisplayPromptAsync(Text("RejectText"), reason.DisplayText, Text("OK"), Text("Cancel"));
            if (text != null)
            {
                SetStatus(row, Assignment.Status.Rejected, reason.Code, text);
            }
        }

        /// <summary>The visit's activities (in their order) that the groups kept.</summary>
        private sealed class Kept : IValueConverter
        {
            private readonly Func<List<VisitAssignmentItemViewModel>> _all;

            public Kept(Func<List<VisitAssignmentItemViewModel>> all)
            {
                _all = all;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => (value as List<VisitActivityListItemViewModel>) == null ? null
                    : _all()?.Where(r => ((List<VisitActivityListItemViewModel>)value).Any(g => g.Assignments.Contains(r))).ToList();

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
        }

        /// <summary>The item whose text is picked from a sheet of them; none when cancelled.</summary>
        private async Task<T> Choose<T>(string titleKey, List<T> items, Func<T, string> text) where T : class
        {
            var answer = await DisplayActionSheet(Text(titleKey), Text("Cancel"), null, items.Select(text).ToArray());
            return items.FirstOrDefault(i => text(i) == answer);
        }
    }
}
