/*
 * Backs the activity list of one selected visit. It loads the visit's order header, its
 * assignments, their grouping into top items and its engineers, and it derives a filtered view
 * from a search text and a status filter. Loading, status changes and deletions each run as named
 * jobs on CommonAppCore.JobQueue, and their completion callbacks start a new Refresh or call the
 * caller's callback. Event-bus subscriptions for table rebuilds, service-order syncs and note
 * changes either rerun Refresh or refresh single rows. Initialize must supply a visit before a
 * non-rebuild refresh yields data, and Dispose releases the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// List view model for one visit's assignments. Whenever a search text or a status other than
    /// "All" is set, it uses the filtered lists in place of the full ones.
    /// </summary>
    public class VisitActivityListViewModel : ListViewModel
    {
        /// <summary>
        /// Hides the inherited SearchText with its own property. IsActivityFilterApplicable and
        /// DeriveFilteredActivities read this one, and the empty default means no search.
        /// </summary>
        public new string SearchText { get; set; } = "";
        /// <summary>
        /// The four subscriptions are kept in fields so that Dispose can release each one. Their
        /// lambdas capture this instance.
        /// </summary>
        private WeakSubscription<VirtualTablesRebuild> _virtualTablesRebuildSubscription;
        private WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        private WeakSubscription<AddedNote> _addedNoteSubscription;
        private WeakSubscription<UpdatedNote> _updatedNoteSubscription;

        /// <summary>
        /// Holds the visit given to Initialize. After each BeginRefresh that gets past the Id
        /// check, it is replaced by the visit read back by assignment. Deletion post-processing
        /// uses its service order code and planned times.
        /// </summary>
        private VisitModel _selectedVisit;
        private VisitNewActivityViewModel _visitNewActivityViewModel;

        /// <summary>
        /// Optional callback. It runs after each refresh job completes and is also handed to every
        /// assignment item view model that BeginRefresh builds.
        /// </summary>
        private Action _dataRefreshedCallback;

        /// <summary>
        /// "All" means no status filter. DeriveFilteredActivities also understands "NotCompleted"
        /// or the name of an Assignment.Status value.
        /// </summary>
        private string _statusFilter = "All";

        public VisitActivityListViewModel(Action dataRefreshedCallback = null)
        {
            // A virtual-table rebuild passes its Content as the source. A synced service order
            // forces a reload based on AppCore.SelectedVisit. An added note hands over the whole
            // message because the handler reads its content and keys, and an updated note passes
            // only its content object.
            _virtualTablesRebuildSubscription = new WeakSubscription<VirtualTablesRebuild>(x => OnVirtualTablesRebuild(x.Content));
            _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>(x => Refresh(true));
            _addedNoteSubscription = new WeakSubscription<AddedNote>(x => AddedNoteHandler(x));
            _updatedNoteSubscription = new WeakSubscription<UpdatedNote>(x => UpdatedNoteHandler(x.Content));
            _dataRefreshedCallback = dataRefreshedCallback;
        }

        public void Initialize(VisitModel visit)
        {
            _selectedVisit = visit;
            // Queues a load with areVisitsRebuild false, so BeginRefresh looks up the visit just
            // stored in _selectedVisit.
            Refresh(false, true);
        }

        /// <summary>
        /// Queues BeginRefresh as the "RefreshVisitActivityList" job, tagged with the Visit,
        /// Activity, Assignment and SerializedItem names. Whether to filter is evaluated when the
        /// job is queued, from the SearchText and StatusFilter current at that moment. The
        /// completion callback only invokes _dataRefreshedCallback, if one was given.
        /// </summary>
        public void Refresh(bool areVisitsRebuild = false, bool initializeFiltering = true)
        {
            CommonAppCore.JobQueue.AddJob("RefreshVisitActivityList", s => BeginRefresh(s, areVisitsRebuild, IsActivityFilterApplicable()),
                r =>
                {
                    _dataRefreshedCallback?.Invoke();
                }, "Visit", "Activity", "Assignment", "SerializedItem");
        }

        /// <summary>
        /// Resolves the visit, reloads every list and then raises notifications for the computed
        /// properties. The visit comes from AppCore.SelectedVisit when areVisitsRebuild is true and
        /// from _selectedVisit otherwise. If neither is available, or the lookup returns null, it
        /// returns the job result without changing any state.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult, bool areVisitsRebuild = false, bool filterActivities = false)
        {
            VisitModel visit = null;
            if (areVisitsRebuild)
            {
                visit = VisitModel.GetVisitByAssignment(AppCore.SelectedVisit);
            }
            else if (_selectedVisit == null)
            {
                return jobResult;
            }
            else
            {
                visit = VisitModel.GetVisitByAssignment(_selectedVisit);
            }

            if (visit == null)
            {
                return jobResult;
            }

            // A visit with Id 0 only clears TopItems. It leaves VisitOrder, the assignment lists
            // and _selectedVisit unchanged.
            if (visit.Id == 0)
            {
                this.TopItems = new List<VisitActivityListItemViewModel>();
                return jobResult;
            }

            // The order header is loaded by service order code and then overlaid with visit-level
            // status, time window and priority. The VisitOrder setter also raises change
            // notifications for ItemDisplayText and ItemSerialDisplayText.
            this.VisitOrder = VisitActivityListModel.GetActivityListOrder(visit.ServiceOrderCode);
            this.VisitOrder.VisitStatus = visit.VisitStatusResult;
            this.VisitOrder.TranslatedStatus = visit.TranslatedStatus;
            this.VisitOrder.VisitEarliestStartTime = visit.VisitEarliestStartTime;
            this.VisitOrder.VisitLatestFinishTime = visit.VisitLatestFinishTime;
            this.VisitOrder.VisitPriorityValue = visit.VisitPriorityValue;
            this.VisitOrder.VisitPriorityCode = visit.VisitPriorityCode;
            this.VisitOrder.VisitPriorityDescription = visit.VisitPriorityDescription;
            // Assignment rows are built with the same rebuild flag and callback. TopItems is then
            // grouped from them, and each row gets this instance as its Parent.
            this.VisitAssignments = VisitAssignmentItemViewModel.GetVisitActivityListItemViewModels(visit, areVisitsRebuild, _dataRefreshedCallback);
            this.VisitOrder.ServiceOrderCode = visit.ServiceOrderCode;
            this.VisitOrder.Item = visit.Item;
            this.VisitOrder.ItemDescription = visit.ItemDescription;
            this.VisitOrder.SerialNumber = visit.SerialNumber;
            this.TopItems = VisitBusinessRules.ComposeTopItems(VisitAssignments);
            foreach (var activity in VisitAssignments)
            {
                activity.Parent = this;
            }
            this.VisitEngineers = VisitEngineersModel.GetServiceEngineers(visit);
            // True only when the order text contains something besides whitespace.
            IsAnyTextAvailable = !string.IsNullOrWhiteSpace(VisitOrder.OrderText);

            // DeriveFilteredActivities walks TopItems, so TopItems must be assigned before this
            // point. Without a filter, FilteredTopItems points at the same list instance as
            // TopItems, and FilteredVisitAssignments keeps whatever value it had before.
            if (filterActivities)
            {
                this.DeriveFilteredActivities();
                this.FilteredTopItems = VisitBusinessRules.ComposeTopItems(FilteredVisitAssignments);
                foreach (var activity in FilteredVisitAssignments)
                {
                    activity.Parent = this;
                }
            }
            else
            {
                this.FilteredTopItems = this.TopItems;
            }

            // Must run after VisitAssignments and VisitOrder are set, because the applicability
            // check reads both.
            RefreshChangeActivitiesByOneActionProperties();

            // These computed properties have no stored value that SetValue could notify for, so
            // their change events are raised by hand once the new data is in place.
            RaisePropertyChanged("VisitEngineersString");
            RaisePropertyChanged("EarliestStartLatestFinishTimeLabel");
            RaisePropertyChanged("EarliestStartLatestFinishTimeText");
            RaisePropertyChanged("IsEarliestStartLatestFinishTimeVisible");
            RaisePropertyChanged("VisitPriorityDisplayText");
            RaisePropertyChanged("IsNewActivityAllowed");

            // Later non-rebuild refreshes look up this visit.
            _selectedVisit = visit;

            return jobResult;
        }

        /// <summary>
        /// The view models are turned into AssignmentPk strings inside the job lambda, that is,
        /// when the job runs. The completion callback reloads the list. Afterwards, syncAction runs
        /// only if the profile setting MustAutoUpSyncAfterStateChange equals true and the new
        /// status is Stopped or Completed.
        /// </summary>
        public void SetAssignmentStatus(List<VisitAssignmentItemViewModel> selectedAssignments,
            Assignment.Status assignmentStatus, string rejectReasonCode = null, string assignmentText = null, Func<Task> syncAction = null)
        {
            CommonAppCore.JobQueue.AddJob("SetVisitAssignmentItemStatus", s => BeginSetAssignmentStatus(s,
                selectedAssignments.Select(x => x.Assignment.AssignmentPk).ToList(), assignmentStatus, rejectReasonCode, assignmentText, syncAction),
                r =>
                {
                    Refresh(false, true);

                    if (AppCore.ProfileEnvironmentSettings.MustAutoUpSyncAfterStateChange == true)
                    {
                        if (assignmentStatus == Assignment.Status.Stopped || assignmentStatus == Assignment.Status.Completed)
                        {
                            syncAction?.Invoke();
                        }
                    }
                },
                "Visit", "Assignment");
        }

        /// <summary>
        /// Saves the new status for every given assignment key, together with the optional reject
        /// reason code and text, and returns the job result unchanged.
        /// </summary>
        public JobResult BeginSetAssignmentStatus(JobResult jobResult, List<string> selectedAssignments, Assignment.Status assignmentStatus,
            string rejectReasonCode = null, string assignmentText = null, Func<Task> syncAction = null)
        {
            AssignmentModel.SaveAssignmentStatus(selectedAssignments, assignmentStatus, rejectReasonCode, assignmentText);

            return jobResult;
        }

        /// <summary>
        /// Releases the four event-bus subscriptions before the base disposal runs.
        /// </summary>
        public override void Dispose()
        {
            _virtualTablesRebuildSubscription?.Dispose();
            _selectedServiceOrderSyncedSubscription?.Dispose();
            _addedNoteSubscription?.Dispose();
            _updatedNoteSubscription?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// The unDeletedCalls list is created before the job is queued, filled by the job, and then
        /// handed to afterDeleteCallback. For example, deleting three items where one fails
        /// ActivityBusinessRules.CanDelete passes a list holding just that one; an empty list means
        /// every item was deleted. The job is tagged with the activity table names and their
        /// history counterparts.
        /// </summary>
        public void DeleteList(List<VisitActivityListItemModel> deletionList, Action<List<VisitActivityListItemModel>> afterDeleteCallback)
        {
            List<VisitActivityListItemModel> unDeletedCalls = new List<VisitActivityListItemModel>();
            CommonAppCore.JobQueue.AddJob("DeleteActivityList", s => BeginDeleteList(s, deletionList, unDeletedCalls), r =>
                {
                    afterDeleteCallback.Invoke(unDeletedCalls);
                }, "Visit", "Activity", "Assignment", "HoursAccounting", "HoursAccounting_History",
                "Inspection", "Inspection_History", "MaterialCost", "MaterialCost_History", "OtherCost", "OtherCost_History",
                "Note", "Note_History");
        }

        /// <summary>
        /// For each item that may be deleted, it removes the assignment first, then the activity,
        /// then the activity's child entities. Items that may not be deleted are collected in
        /// unDeletedItems and left untouched.
        /// </summary>
        private JobResult BeginDeleteList(JobResult jobResult, List<VisitActivityListItemModel> deletionList, List<VisitActivityListItemModel> unDeletedItems)
        {
            var dataConnection = CommonAppCore.DataConnection;

            foreach (VisitActivityListItemModel item in deletionList)
            {
                if (ActivityBusinessRules.CanDelete(item))
                {
                    AssignmentModel.Delete(dataConnection, item);

                    // A minimal ActivityModel carrying only the key fields that
                    // ActivityModel.Delete and the child-entity deletion need.
                    var activity = new ActivityModel { Pk = item.ActivityPk, ServiceOrderCode = item.ServiceOrderCode, ActivityLineNumber = item.ActivityLineNumber };
                    ActivityModel.Delete(dataConnection, activity);

                    Activity.DeleteAllActivityChildEntities(dataConnection, activity.ServiceOrderCode, activity.ActivityLineNumber);

                    // If the deleted item is the globally selected assignment, the selection moves
                    // to the first row in VisitAssignments with a greater
                    // VisitAssignmentLineNumber. With rows 10, 20 and 30, deleting 20 selects 30,
                    // and deleting 30 selects nothing (-1). VisitAssignments still holds the list
                    // from before the deletion at this point.
                    if(AppCore.SelectedVisit.ServiceOrderCode == item.ServiceOrderCode &&
                    AppCore.SelectedVisit.ActivityLineNumber == item.ActivityLineNumber &&
                    AppCore.SelectedVisit.AssignmentLineNumber == item.AssignmentLineNumber)
                    {
                        var nextItem = VisitAssignments.Where(x => x.Assignment.VisitAssignmentLineNumber > item.VisitAssignmentLineNumber).FirstOrDefault();

                        if (nextItem != null)
                        {
                            AppCore.SelectedVisit.ActivityLineNumber = nextItem.Assignment.ActivityLineNumber;
                            AppCore.SelectedVisit.AssignmentLineNumber = nextItem.Assignment.AssignmentLineNumber;
                        }
                        else
                        {
                            // Select none
                            AppCore.SelectedVisit.ActivityLineNumber = -1;
                            AppCore.SelectedVisit.AssignmentLineNumber = -1;
                        }
                    }
                }
                else
                {
                    unDeletedItems.Add(item);
                }
            }

            // The service-order follow-ups run once after the loop, for _selectedVisit's order,
            // even when no item was deleted.
            ServiceOrder.HandleNewServiceOrderSubmit(dataConnection, _selectedVisit.ServiceOrderCode);

            ServiceOrderModelBase.HandleUpdateServiceOrderTimesOnActivityDelete(dataConnection, _selectedVisit.ServiceOrderCode,
                        _selectedVisit.AssignmentPlannedStartTime, _selectedVisit.AssignmentPlannedFinishTime);
            ServiceOrderModelBase.HandleActivityAssignmentPlaceHolder(dataConnection, _selectedVisit.ServiceOrderCode);

            // Publishes RebuildVirtualTables with this instance as the sender, after all the data
            // changes are done.
            CommonAppCore.EventBus.Publish(new RebuildVirtualTables(this));

            return jobResult;
        }

        /// <summary>
        /// Runs synchronously on CommonAppCore.DataConnection rather than through the job queue. It
        /// stops at the first activity that has children, and it returns false for an empty list.
        /// </summary>
        public bool HasAnyActivityChildren(List<VisitActivityListItemModel> activityList)
        {
            bool hasAnyActivityChildren = false;
            var dataConnection = CommonAppCore.DataConnection;

            foreach (VisitActivityListItemModel item in activityList)
            {
                if (Activity.HasActivityChildren(dataConnection, item.ServiceOrderCode, item.ActivityLineNumber))
                {
                    hasAnyActivityChildren = true;
                    break;
                }
            }
            return hasAnyActivityChildren;
        }


        /// <summary>
        /// Both sources lead to Refresh(true, true), so a rebuild always reloads from
        /// AppCore.SelectedVisit.
        /// </summary>
        private void OnVirtualTablesRebuild(string source = null)
        {
            if (source == JobQueue.SYNC_FLAG)
            {
                Refresh(true, true);
            }
            else
            {
                Refresh(true, true);
            }
        }

        /// <summary>
        /// Reacts only to notes whose Content is "ServiceOrder". It refreshes just the rows whose
        /// assignment matches the note's service order code and activity line number, skipping rows
        /// without an assignment, and it does not reload the list.
        /// </summary>
        private void AddedNoteHandler(AddedNote addedNote)
        {
            if(addedNote.Content != "ServiceOrder")
            {
                return;
            }

            if (VisitAssignments == null) return;

            foreach (var va in VisitAssignments)
            {
                if (va.Assignment != null)
                {
                    if (va.Assignment.ServiceOrderCode == addedNote.ServiceOrderCode &&
                        va.Assignment.ActivityLineNumber == addedNote.ActivityLineNumber)
                    {
                        va.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// For each row it builds the note business object of the row's activity and compares it
        /// with the updated one using Equals; each matching row refreshes itself.
        /// </summary>
        private void UpdatedNoteHandler(NoteBusinessObject noteBusinessObject)
        {
            if (VisitAssignments == null) return;

            foreach (var va in VisitAssignments)
            {
                if (NoteBusinessObjectInfo.GetNoteBusinessObjectOfActivty("ServiceOrder", va.Assignment)
                        .Equals(noteBusinessObject))
                {
                    va.Refresh();
                }
            }
        }

        /// <summary>
        /// Stores the text before queueing, because Refresh decides whether to filter at queue
        /// time.
        /// </summary>
        public void SearchTextChanged(string searchText)
        {
            this.SearchText = searchText;
            Refresh(false, true);
        }

        /// <summary>
        /// Stores the status before queueing, so the queued refresh filters with the new value.
        /// </summary>
        public void StatusFilterChanged(string status)
        {
            this.StatusFilter = status;
            Refresh(false, true);
        }

        /// <summary>
        /// Storing null as "All" means that the comparisons with "All" never see null.
        /// </summary>
        public string StatusFilter
        {
            get
            {
                return _statusFilter;
            }

            set
            {
                if (value == null)
                {
                    _statusFilter = "All";
                }
                else
                {
                    _statusFilter = value;
                }
            }
        }

        //Checks whether any filter has been applied
        private bool IsActivityFilterApplicable()
        {
            // A search text made only of whitespace does not turn filtering on by itself. When a
            // status filter does turn it on, DeriveFilteredActivities checks with IsNullOrEmpty
            // and so treats those spaces as search text.
            if (!String.IsNullOrWhiteSpace(this.SearchText) || this.StatusFilter != "All")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds FilteredVisitAssignments from TopItems, keeping the group order. The sub-entity
        /// SQL search runs once per call, and only while the search text is non-empty.
        /// </summary>
        public void DeriveFilteredActivities()
        {
            List<VisitAssignmentItemViewModel> derivedVisitAssignments = new List<VisitAssignmentItemViewModel>();
            List<ActivitySubEntitySearchResult> matchingActivitiesBySearchText = new List<ActivitySubEntitySearchResult>();

            // If searching, get matching activities in sub entities (not in the activity itself)
            if (!String.IsNullOrEmpty(this.SearchText))
            {
                matchingActivitiesBySearchText = ActivitySubEntitySearchResult.GetActivitiesMatchingSearchText(SearchText);
            }

            foreach (var topItem in this.TopItems)
            {
                //If header is visible and searching, if a match is found, add the entire header's assignments
                if (topItem.HasVisibleHeader && !String.IsNullOrEmpty(this.SearchText))
                {
                    if (VisibleHeaderMatchesSearchText(topItem, SearchText))
                    {
                        derivedVisitAssignments.AddRange(topItem.Assignments);
                    }
                    //if no topItem visible header does not match search text, find matching header assignments
                    else
                    {
                        foreach (var activity in topItem.Assignments)
                        {
                            // "NotCompleted" drops Completed rows and "All" keeps every row. Any
                            // other value is compared with the status name, so "Started" keeps
                            // only Started rows, and a value that names no status drops them all.
                            switch (this.StatusFilter)
                            {
                                case "NotCompleted":
                                    if (activity.Assignment.AssignmentStatus == Entities.Assignment.Status.Completed)
                                    {
                                        continue;
                                    }

                                    break;
                                case "All":
                                    break;
                                default:
                                    if (activity.Assignment.AssignmentStatus.ToString() != this.StatusFilter)
                                    {
                                        continue;
                                    }

                                    break;
                            }

                            // A row passes when there is no search, when its own fields match, or
                            // when its ActivityPk appears among the sub-entity results.
                            if (String.IsNullOrEmpty(this.SearchText) || ActivityMatchesSearchText(activity.Assignment, SearchText) ||
                                matchingActivitiesBySearchText.Exists(x => x.ActivityPk == activity.Assignment.ActivityPk))
                            {
                                // to force the header visible if the list is filtered
                                activity.ForceVisibleHeaderForFiltering = topItem.HasVisibleHeader;
                                derivedVisitAssignments.Add(activity);
                            }
                        }
                    }
                }
                //if no search performed or the header is not visible
                else
                {
                    // Same per-row filtering for groups with a hidden header or when there is no
                    // search. The flag is copied from HasVisibleHeader, so rows of hidden-header
                    // groups get false.
                    foreach (var activity in topItem.Assignments)
                    {
                        switch (this.StatusFilter)
                        {
                            case "NotCompleted":
                                if (activity.Assignment.AssignmentStatus == Entities.Assignment.Status.Completed)
                                {
                                    continue;
                                }

                                break;
                            case "All":
                                break;
                            default:
                                if (activity.Assignment.AssignmentStatus.ToString() != this.StatusFilter)
                                {
                                    continue;
                                }

                                break;
                        }

                        if (String.IsNullOrEmpty(this.SearchText) || ActivityMatchesSearchText(activity.Assignment, SearchText) ||
                            matchingActivitiesBySearchText.Exists(x => x.ActivityPk == activity.Assignment.ActivityPk))
                        {
                            // to force the header visible if the list is filtered
                            activity.ForceVisibleHeaderForFiltering = topItem.HasVisibleHeader;
                            derivedVisitAssignments.Add(activity);
                        }
                    }
                }
            }

            // Assigned once at the end, so bindings only ever see the complete filtered list.
            this.FilteredVisitAssignments = derivedVisitAssignments;
        }

        /// <summary>
        /// True if any listed field matches. Nullable times are formatted with the general "g"
        /// pattern of the current culture, so the text compares in its displayed form. Missing
        /// nullable values reach MatchesSearchText as null strings.
        /// </summary>
        private bool ActivityMatchesSearchText(VisitActivityListItemModel activity, string searchText)
        {
            if (activity.ActivityDescription.MatchesSearchText(searchText) ||
                        activity.ActivityItemDescription.MatchesSearchText(searchText) ||
                        activity.ActivityLineNumber.ToString().MatchesSearchText(searchText) ||
                        activity.ActivityLocationAddressCode.MatchesSearchText(searchText) ||
                        activity.AlternateSerialNumber.MatchesSearchText(searchText) ||
                        (activity.AssignmentActualFinishDisplayTime?.ToString("g")).MatchesSearchText(searchText) ||
                        (activity.AssignmentActualStartDisplayTime?.ToString("g")).MatchesSearchText(searchText) ||
                        (activity.AssignmentPlannedFinishDisplayTime?.ToString("g")).MatchesSearchText(searchText) ||
                        (activity.AssignmentPlannedStartDisplayTime?.ToString("g")).MatchesSearchText(searchText) ||
                        activity.AssignmentText.MatchesSearchText(searchText) ||
                        activity.CoverageTypeCode.MatchesSearchText(searchText) ||
                        (activity.CustomerPriorityValue?.ToString()).MatchesSearchText(searchText) ||
                        (activity.EarliestStartDisplayTime?.ToString("g")).MatchesSearchText(searchText) ||
                        (activity.LatestFinishDisplayTime?.ToString("g")).MatchesSearchText(searchText) ||
                        activity.Item.MatchesSearchText(searchText) ||
                        activity.ItemDescription.MatchesSearchText(searchText) ||
                        (activity.ProblemPriorityValue?.ToString()).MatchesSearchText(searchText) ||
                        activity.SerializedItemDescription.MatchesSearchText(searchText) ||
                        (activity.SerializedItemPriorityValue?.ToString()).MatchesSearchText(searchText) ||
                        activity.SerialNumber.MatchesSearchText(searchText) ||
                        activity.ServiceEngineerId.MatchesSearchText(searchText) ||
                        activity.TopAlternateSerialNumber.MatchesSearchText(searchText) ||
                        activity.TopItem.MatchesSearchText(searchText) ||
                        activity.TopItemDescription.MatchesSearchText(searchText) ||
                        activity.TopItemSerialNumber.MatchesSearchText(searchText) ||
                        activity.AssignmentTranslatedStatus.MatchesSearchText(searchText))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the header's display text and its top-item identifiers, including the
        /// installation group code and description.
        /// </summary>
        private bool VisibleHeaderMatchesSearchText(VisitActivityListItemViewModel visibleTopItem, string searchText)
        {
            if (visibleTopItem.TopItemDisplayText.MatchesSearchText(searchText) ||
                visibleTopItem.TopItem.TopAlternateSerialNumber.MatchesSearchText(searchText) ||
                visibleTopItem.TopItem.TopItem.MatchesSearchText(searchText) ||
                visibleTopItem.TopItem.TopItemSerialNumber.MatchesSearchText(searchText) ||
                visibleTopItem.TopItem.InstallationGroup.MatchesSearchText(searchText) ||
                visibleTopItem.TopItem.InstallationGroupDescription.MatchesSearchText(searchText))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves every Accepted, changeable row in the current view to Started. No sync action is
        /// passed, and Started does not trigger the automatic sync anyway.
        /// </summary>
        public void StartAcceptedActivities()
        {
            this.SetAssignmentStatus(GetActivitiesThatCanBeStarted(), Assignment.Status.Started);
        }

        /// <summary>
        /// Moves every Started, changeable row in the current view to Stopped, passing syncAction
        /// for the optional automatic sync.
        /// </summary>
        public void StopStartedActivities(Func<Task> syncAction)
        {
            this.SetAssignmentStatus(GetActivitiesThatCanBeStopped(), Assignment.Status.Stopped, null, null, syncAction);
        }

        /// <summary>
        /// Unlike the start and stop helpers, the caller supplies the rows;
        /// GetActivitiesThatCanBeCompleted gives the Stopped candidates.
        /// </summary>
        public void CompleteStoppedActivities(List<VisitAssignmentItemViewModel> activities, Func<Task> syncAction)
        {
            this.SetAssignmentStatus(activities, Assignment.Status.Completed, null, null, syncAction);
        }

        public List<VisitAssignmentItemViewModel> GetActivitiesThatCanBeStarted()
        {
            return GetActivitiesWithStatus(Assignment.Status.Accepted);
        }

        public List<VisitAssignmentItemViewModel> GetActivitiesThatCanBeStopped()
        {
            return GetActivitiesWithStatus(Assignment.Status.Started);
        }

        public List<VisitAssignmentItemViewModel> GetActivitiesThatCanBeCompleted()
        {
            return GetActivitiesWithStatus(Assignment.Status.Stopped);
        }

        /// <summary>
        /// Reads the filtered list while a filter applies and the full list otherwise. It keeps
        /// rows with the given status whose IsChangingAllowed is true. For example, with five
        /// filtered rows of which two are Accepted and changeable, asking for Accepted returns
        /// those two; a null list yields an empty one.
        /// </summary>
        List<VisitAssignmentItemViewModel> GetActivitiesWithStatus(Assignment.Status assignmentStatus)
        {
            var visitAssignments = IsActivityFilterApplicable() ? this.FilteredVisitAssignments : this.VisitAssignments;
            return visitAssignments?.Where(x => x.Assignment.AssignmentStatus == assignmentStatus && x.IsChangingAllowed)?.ToList() ?? new List<VisitAssignmentItemViewModel>();
        }

        /// <summary>
        /// The flag is true only when the feature switch is active, the profile setting is true, at
        /// least one assignment exists, and the visit's highest status is Accepted, Started or
        /// Stopped, or is Completed with a partial status. A Completed visit without a partial
        /// status gives false.
        /// </summary>
        void RefreshChangeActivitiesByOneActionProperties()
        {
            if (FeatureActive.Instance.IsActive("ChangeStatusOfAllActivitiesByOneAction") == true &&
                AppCore.ProfileEnvironmentSettings.ChangeStatusActivitiesByOneAction == true)
            {
                if (VisitAssignments != null && VisitAssignments.Count > 0)
                {
                    if (VisitOrder.VisitStatus.MaxStatusCode == VisitStatus.Accepted ||
                        VisitOrder.VisitStatus.MaxStatusCode == VisitStatus.Started ||
                        VisitOrder.VisitStatus.MaxStatusCode == VisitStatus.Stopped ||
                        (VisitOrder.VisitStatus.MaxStatusCode == VisitStatus.Completed && VisitOrder.VisitStatus.HasPartialStatus == true))
                    {
                        ChangeStatusActivitiesByOneActionIsApplicable = true;
                        return;
                    }
                }
            }

            ChangeStatusActivitiesByOneActionIsApplicable = false;
        }

        private bool _ChangeStatusActivitiesByOneActionIsApplicable = false;
        /// <summary>
        /// The setter raises the change event on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool ChangeStatusActivitiesByOneActionIsApplicable
        {
            get
            {
                return this._ChangeStatusActivitiesByOneActionIsApplicable;
            }
            set
            {
                this._ChangeStatusActivitiesByOneActionIsApplicable = value;
                RaisePropertyChanged("ChangeStatusActivitiesByOneActionIsApplicable");
            }
        }

        /// <summary>
        /// Setting VisitOrder also notifies ItemDisplayText and ItemSerialDisplayText, which are
        /// derived from it.
        /// </summary>
        public VisitActivityListModel VisitOrder
        {
            get { return GetValue<VisitActivityListModel>("VisitOrder"); }
            set { SetValue("VisitOrder", value, new string[] { "ItemDisplayText", "ItemSerialDisplayText" }); }
        }

        public List<VisitAssignmentItemViewModel> VisitAssignments
        {
            get { return GetValue<List<VisitAssignmentItemViewModel>>("VisitAssignments"); }
            set { SetValue("VisitAssignments", value); }
        }

        public List<VisitAssignmentItemViewModel> FilteredVisitAssignments
        {
            get { return GetValue<List<VisitAssignmentItemViewModel>>("FilteredVisitAssignments"); }
            set { SetValue("FilteredVisitAssignments", value); }
        }

        public List<VisitActivityListItemViewModel> TopItems
        {
            get { return GetValue<List<VisitActivityListItemViewModel>>("TopItems"); }
            set { SetValue("TopItems", value); }
        }

        public List<VisitActivityListItemViewModel> FilteredTopItems
        {
            get { return GetValue<List<VisitActivityListItemViewModel>>("FilteredTopItems"); }
            set { SetValue("FilteredTopItems", value); }
        }

        private bool _IsAnyTextAvailable;
        /// <summary>
        /// Raises the change event only when the value actually changes.
        /// </summary>
        public bool IsAnyTextAvailable
        {
            get { return _IsAnyTextAvailable; }
            set
            {
                if (!value.Equals(_IsAnyTextAvailable))
                {
                    _IsAnyTextAvailable = value;
                    RaisePropertyChanged("IsAnyTextAvailable");
                }
            }
        }

        public List<VisitEngineersModel> VisitEngineers
        {
            get { return GetValue<List<VisitEngineersModel>>("VisitEngineers"); }
            set { SetValue("VisitEngineers", value); }
        }

        /// <summary>
        /// Joins the engineers' names with ", ", so two engineers give "first, second". A null or
        /// empty list gives "". The setter discards its value.
        /// </summary>
        public string VisitEngineersString
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                if (VisitEngineers != null)
                {
                    string prefix = "";
                    foreach (var engineer in VisitEngineers)
                    {
                        sb.AppendFormat("{0}{1}", prefix, engineer.ServiceEngineerName);
                        prefix = ", ";
                    }
                }

                return sb.ToString();
            }
            set
            { }
        }

        /// <summary>
        /// Composed through Model.ComposeReadableIdentifier from the item code and its description,
        /// or "" when no order is loaded.
        /// </summary>
        public string ItemDisplayText
        {
            get
            {
                if (VisitOrder == null)
                {
                    return "";
                }

                return Model.ComposeReadableIdentifier(typeof(Item).Name, VisitOrder.Item, VisitOrder.ItemDescription);
            }
            set
            { }
        }

        public string ItemSerialDisplayText
        {
            get
            {
                if (VisitOrder == null)
                {
                    return "";
                }

                // The item text, then a space, then the serial number.
                return ItemDisplayText + " " + VisitOrder.SerialNumber;
            }
            set
            { }
        }

        /// <summary>
        /// Picks a message from the time window, using the month-day pattern "M" and the short-time
        /// pattern "t". Only a start gives "ToBeStartedAfter", and only a finish gives
        /// "ToBeFinishedBefore". With both on the same date, the finish shows its time only; on
        /// different dates, the finish shows date and time. With neither set, it returns "".
        /// </summary>
        public string EarliestStartLatestFinishTimeText
        {
            get
            {
                if (VisitOrder == null)
                {
                    return "";
                }

                if (VisitOrder.VisitEarliestStartDisplayTime != null && VisitOrder.VisitLatestFinishDisplayTime == null)
                {
                    return Messages["ToBeStartedAfter", String.Format("{0:M}", VisitOrder.VisitEarliestStartDisplayTime) + " " + String.Format("{0:t}", VisitOrder.VisitEarliestStartDisplayTime)];
                }

                if (VisitOrder.VisitEarliestStartDisplayTime == null && VisitOrder.VisitLatestFinishDisplayTime != null)
                {
                    return Messages["ToBeFinishedBefore", String.Format("{0:M}", VisitOrder.VisitLatestFinishDisplayTime) + " " + String.Format("{0:t}", VisitOrder.VisitLatestFinishDisplayTime)];
                }

                if (VisitOrder.VisitEarliestStartDisplayTime != null && VisitOrder.VisitLatestFinishDisplayTime != null)
                {
                    if (DateTime.Compare(VisitOrder.VisitEarliestStartDisplayTime.Value.Date, VisitOrder.VisitLatestFinishDisplayTime.Value.Date) == 0)
                    {
                        // same date
                        return Messages["ToBeExecutedBetween", String.Format("{0:M}", VisitOrder.VisitEarliestStartDisplayTime) + " " + String.Format("{0:t}", VisitOrder.VisitEarliestStartDisplayTime), String.Format("{0:t}", VisitOrder.VisitLatestFinishDisplayTime)];
                    }
                    else
                    {
                        return Messages["ToBeExecutedBetween", String.Format("{0:M}", VisitOrder.VisitEarliestStartDisplayTime) + " " + String.Format("{0:t}", VisitOrder.VisitEarliestStartDisplayTime), (String.Format("{0:M}", VisitOrder.VisitLatestFinishDisplayTime) + " " + String.Format("{0:t}", VisitOrder.VisitLatestFinishDisplayTime))];
                    }
                }

                return "";
            }
        }

        /// <summary>
        /// Visible when an order is loaded and at least one of the two display times is set.
        /// </summary>
        public bool IsEarliestStartLatestFinishTimeVisible {
            get
            {
                if (VisitOrder == null || (VisitOrder.VisitEarliestStartDisplayTime == null && VisitOrder.VisitLatestFinishDisplayTime == null))
                {
                    return false;
                }

                return true;
            }
            set
            { }
        }

        /// <summary>
        /// Built with the same identifier composer as the item text, but from the priority code and
        /// description.
        /// </summary>
        public string VisitPriorityDisplayText
        {
            get
            {
                if (VisitOrder == null)
                {
                    return "";
                }

                return Model.ComposeReadableIdentifier(typeof(Item).Name, VisitOrder.VisitPriorityCode, VisitOrder.VisitPriorityDescription);
            }
            set
            { }
        }

        public bool IsNewActivityAllowed {
            get {
                // Requires the company preference, that changing is allowed, and a highest visit
                // status above Planned. A null VisitOrder or status makes the lifted comparison,
                // and so the whole result, false.
                return (AppCore.CompanyPreferences.IsCreateAssignmentAllowed && IsNewActivityEnabled && VisitOrder?.VisitStatus?.MaxStatusCode > VisitStatus.Planned);
            }
        }

        /// <summary>
        /// Simply mirrors the inherited IsChangingAllowed.
        /// </summary>
        public bool IsNewActivityEnabled {
            get {
                return IsChangingAllowed;
            }
        }

        /// <summary>
        /// Row type for the sub-entity search; each instance carries one activity key.
        /// </summary>
        class ActivitySubEntitySearchResult : Model
        {
            public string ActivityPk
            {
                get { return GetValue<string>("ActivityPk"); }
                set { SetValue("ActivityPk", value); }
            }

            public static List<ActivitySubEntitySearchResult> GetActivitiesMatchingSearchText(string searchText)
            {
                // Left joins keep activities that lack related rows. The LIKE tests cover activity
                // texts plus the codes, descriptions and names of related service types, coverage
                // types, addresses, problems, solutions and serialized-item contacts. DISTINCT
                // returns each activity once. The query is not limited to the current visit;
                // callers match the results against their rows by ActivityPk.
                string query = " SELECT "
                    + " DISTINCT(ACT.Pk) AS ActivityPk "
                    + " FROM Activity AS ACT "
                    + " LEFT JOIN Assignment AS ASS "
                    + " ON ACT.ServiceOrderCode = ASS.ServiceOrderCode "
                    + " AND ACT.ActivityLineNumber = ASS.ActivityLineNumber "
                    + " LEFT JOIN SerializedItem AS ACTSIM "
                    + " ON ACT.Item = ACTSIM.ItemCode "
                    + " AND ACT.SerialNumber = ACTSIM.SerialNumber "
                    + " LEFT JOIN Contact AS SOLDTOACTSIMCON "
                    + " ON ACTSIM.SoldToContactCode = SOLDTOACTSIMCON.ContactCode "
                    + " LEFT JOIN Contact AS TECHNIACTSIMCON "
                    + " ON ACTSIM.TechnicalContactCode = TECHNIACTSIMCON.ContactCode "
                    + " LEFT JOIN Contact AS OPERATACTSIMCON "
                    + " ON ACTSIM.OperatorContactCode = OPERATACTSIMCON.ContactCode "
                    + " LEFT JOIN ServiceType AS SVT "
                    + " ON ACT.ServiceTypeCode = SVT.ServiceTypeCode "
                    + " LEFT JOIN CoverageType AS CVT "
                    + " ON ACT.CoverageTypeCode = CVT.CoverageTypeCode "
                    + " LEFT JOIN Address AS ADR "
                    + " ON ACT.ActivityLocationAddressCode = ADR.AddressCode "
                    + " LEFT JOIN Problem AS ACTPRB "
                    + " ON ACT.ActualProblemCode = ACTPRB.ProblemCode "
                    + " LEFT JOIN Problem AS EXPPRB "
                    + " ON ACT.ExpectedProblemCode = EXPPRB.ProblemCode "
                    + " LEFT JOIN Solution AS ACTSLT "
                    + " ON ACT.ActualSolutionCode = ACTSLT.SolutionCode "
                    + " LEFT JOIN Solution AS EXPSLT "
                    + " ON ACT.ExpectedSolutionCode = EXPSLT.SolutionCode "
                    + " WHERE ( "
                    + " ACT.ActivityText LIKE ?1 OR "
                    + " ACT.ProblemText LIKE ?1 OR "
                    + " ACT.SolutionText LIKE ?1 OR "
                    + " SVT.ServiceTypeCode LIKE ?1 OR "
                    + " SVT.Description LIKE ?1 OR "
                    + " CVT.CoverageTypeCode LIKE ?1 OR "
                    + " CVT.Description LIKE ?1 OR "
                    + " ADR.FullAddress LIKE ?1 OR "
                    + " ACTPRB.ProblemCode LIKE ?1 OR "
                    + " ACTPRB.Description LIKE ?1 OR "
                    + " ACTSLT.SolutionCode LIKE ?1 OR "
                    + " ACTSLT.Description LIKE ?1 OR "
                    + " EXPPRB.ProblemCode LIKE ?1 OR "
                    + " EXPPRB.Description LIKE ?1 OR "
                    + " EXPSLT.SolutionCode LIKE ?1 OR "
                    + " EXPSLT.Description LIKE ?1 OR "
                    + " SOLDTOACTSIMCON.ContactCode LIKE ?1 OR "
                    + " SOLDTOACTSIMCON.FullName LIKE ?1 OR "
                    + " TECHNIACTSIMCON.ContactCode LIKE ?1 OR "
                    + " TECHNIACTSIMCON.FullName LIKE ?1 OR "
                    + " OPERATACTSIMCON.ContactCode LIKE ?1 OR "
                    + " OPERATACTSIMCON.FullName LIKE ?1 ) ";

                // Parameter ?1 is bound to the search text wrapped in %, so "pump" matches
                // anywhere inside a field. A % or _ typed by the user acts as a LIKE wildcard.
                return CommonAppCore.DataConnection.Query<ActivitySubEntitySearchResult>(query, new object[] { "%" + searchText + "%" });
            }
        }
    }

}
