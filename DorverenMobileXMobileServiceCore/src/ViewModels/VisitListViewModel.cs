/*
 * Loads the visit items shown in the agenda or visit list, optionally filters them by status and
 * free text, and groups the result into one bucket per local date. A load runs as a job on the
 * shared job queue: at construction, on RefreshAgenda or VirtualTablesRebuild messages, or on the
 * next OnAppearing after a DeferredRefreshAgenda message. In agenda mode the loaded Visits are
 * grouped directly. In list mode they go through FilterVisits, which may first load flat search
 * rows of activities and contacts in a queued job, then filter on a background task and cancel any
 * earlier pass. Deletion also runs as a queued job, and virtual tables are rebuilt after a
 * successful delete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Exposes Visits (all loaded items), FilteredVisits (the list-mode filter result) and
    /// VisitsByDate (the grouping that is bound for display); the view should call OnAppearing when
    /// shown and Dispose when done so the three message subscriptions are released.
    /// </summary>
    public class VisitListViewModel : ListViewModel
    {
        /// <summary>
        /// Set by a DeferredRefreshAgenda message and consumed by OnAppearing, so several deferred
        /// messages between appearances collapse into one refresh.
        /// </summary>
        private bool _mustRefreshAgenda;
        /// <summary>
        /// Kept in fields so Dispose can release them; each handler lambda captures this instance.
        /// </summary>
        private WeakSubscription<RefreshAgenda> _refreshAgendaSubscription;
        private WeakSubscription<DeferredRefreshAgenda> _deferredRefreshAgendaSubscription;
        private WeakSubscription<VirtualTablesRebuild> _virtualTablesRebuildSubscription;

        /// <summary>
        /// Invoked at the end of every SetVisitsByDate, after a direct regroup in agenda mode or
        /// after a published filter pass in list mode; may be null.
        /// </summary>
        private readonly Action _visitsRefreshedCallback;

        /// <summary>
        /// Search rows loaded on demand for text search; reset to null on every refresh so the next
        /// search queries again against current data.
        /// </summary>
        private List<SearchVisit> _searchVisits;

        /// <summary>
        /// Chooses how a refresh is published (filter pipeline versus direct grouping) and is also
        /// passed to GetVisitListItemViewModels.
        /// </summary>
        bool _listMode;
        /// <summary>
        /// The value "All" disables the status filter; any other value must equal the text form of
        /// a visit's MaxStatusCode.
        /// </summary>
        public string StatusFilter { get; set; } = "All";
        /// <summary>
        /// Null or empty means no text filter, and no search rows are loaded.
        /// </summary>
        public string SearchText { get; set; } = "";

        public VisitListViewModel(Action visitsRefreshedCallback, bool listMode = false)
        {
            _visitsRefreshedCallback = visitsRefreshedCallback;
            _listMode = listMode;

            // The subscriptions are created before the design-mode and initialization checks, so
            // later messages still trigger refreshes even when the initial load is skipped.
            _refreshAgendaSubscription = new WeakSubscription<RefreshAgenda>(m =>
            {
                Logger.Info("BlockingQueue", "DayWeekMonthView.RefreshVisits() from RefreshAgenda");
                RefreshVisits();
            });

            _deferredRefreshAgendaSubscription =
                new WeakSubscription<DeferredRefreshAgenda>(m => { DeferredRefreshAgendaHandler(); });

            _virtualTablesRebuildSubscription = new WeakSubscription<VirtualTablesRebuild>(m =>
            {
                Logger.Info("BlockingQueue", "DayWeekMonthView.RefreshVisits() from VirtualTablesRebuild");
                RefreshVisits();
            });

            // In the designer or before app initialization no initial load is queued; Visits is
            // then filled only by a later refresh message.
            if (CommonAppCore.IsInDesignMode)
                return;
            if (!AppCore.Instance.IsInitializationComplete)
                return;

            RefreshVisits();
        }

        /// <summary>
        /// BeginRefreshVisits does the loading as the job's work; RefreshDerivedProperties then
        /// raises change notifications for the order-creation properties, which depend on
        /// IsChangingAllowed as set during the job.
        /// </summary>
        public void RefreshVisits()
        {
            CommonAppCore.JobQueue.AddJob(
                "RefreshVisits",
                s => BeginRefreshVisits(s),
                r => RefreshDerivedProperties(),
                "Visit");
        }

        public JobResult BeginRefreshVisits(JobResult jobResult)
        {
            // While a long down-sync is running and objects are still waiting to be parsed, the
            // list is published empty instead of being read from the local tables.
            if (LongDownSync.IsInProgress(CommonAppCore.DataConnection) &&
                DownSyncQueue.GetObjectsToParse(CommonAppCore.DataConnection).Count > 0)
            {
                Visits = new ObservableCollection<VisitListItemViewModel>();
            }
            else
            {
                Visits = new ObservableCollection<VisitListItemViewModel>(
                    VisitListItemViewModel.GetVisitListItemViewModels(_listMode));
            }

            // Clearing the cache here makes the next text search query the search rows again, so
            // they match the freshly loaded visits.
            _searchVisits = null;
            // In list mode FilterVisits finishes asynchronously, so FilteredVisits and
            // VisitsByDate may change after this job has already returned.
            if (_listMode)
                FilterVisits(ListItemsRefreshed.ListRefreshType.Source);
            else
                SetVisitsByDate(Visits);

            // Editing stays disabled for the whole long down-sync, even after parsing is done;
            // IsNewServiceOrderEnabled reads this flag.
            SetIsChangingAllowed(!LongDownSync.IsInProgress(CommonAppCore.DataConnection));

            Logger.Info("BlockingQueue", "BeginRefreshVisits() from RefreshVisits()");
            return jobResult;
        }

        void DeferredRefreshAgendaHandler()
        {
            // Deferring the refresh to OnAppearing()
            _mustRefreshAgenda = true;
        }

        /// <summary>
        /// Runs a refresh only if one was deferred; the flag is cleared after queuing, so a message
        /// arriving later sets it again for the next appearance.
        /// </summary>
        public void OnAppearing()
        {
            if (_mustRefreshAgenda)
            {
                Logger.Info("BlockingQueue", "DayWeekMonthView.RefreshVisits() from DeferredRefreshAgenda");
                RefreshVisits();
                _mustRefreshAgenda = false;
            }
        }

        /// <summary>
        /// Each subscription is released before the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            _refreshAgendaSubscription?.Dispose();
            _deferredRefreshAgendaSubscription?.Dispose();
            _virtualTablesRebuildSubscription?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Applies only to the items currently in Visits; items created by a later refresh are new
        /// instances and are not changed by this call.
        /// </summary>
        public void SetAdressVisibility(bool isVisible)
        {
            foreach (var visit in Visits)
                visit.IsLocationOrAddressVisible = isVisible;
        }

        public ObservableCollection<VisitListItemViewModel> Visits {
            get { return GetValue<ObservableCollection<VisitListItemViewModel>>(); }
            set { SetValue<ObservableCollection<VisitListItemViewModel>>(value); }
        }

        public ObservableCollection<VisitListItemViewModel> FilteredVisits {
            get { return GetValue<ObservableCollection<VisitListItemViewModel>>(); }
            set { SetValue<ObservableCollection<VisitListItemViewModel>>(value); }
        }

        /// <summary>
        /// Plain backing field with an explicit notification; it is assigned from the refresh job
        /// and from background filter tasks, and every assignment raises the change event.
        /// </summary>
        private ObservableCollection<VisitsByDate> _visitsbyDate;

        public ObservableCollection<VisitsByDate> VisitsByDate
        {
            get { return _visitsbyDate; }
            set
            {
                _visitsbyDate = value;
                RaisePropertyChanged("VisitsByDate");
            }
        }

        /// <summary>
        /// Defaults to today; its setter raises no change notification.
        /// </summary>
        private DateTime _date = DateTime.Today;

        public DateTime Date
        {
            get => _date;
            set => _date = value;
        }

        /// <summary>
        /// True only when the company preference allows order creation and changing is currently
        /// allowed.
        /// </summary>
        public bool IsNewServiceOrderAllowed
        {
            get
            {
                return AppCore.CompanyPreferences.IsCreateOrderAllowed && IsNewServiceOrderEnabled;
            }
        }

        public bool IsNewServiceOrderEnabled
        { get { return IsChangingAllowed; } }

        /// <summary>
        /// Published asynchronously; subscribers receive this view model together with the selected
        /// item.
        /// </summary>
        public void SelectionChanged(VisitListItemViewModel assignmentListItemViewModel)
        {
            CommonAppCore.EventBus.PublishAsync(new VisitListItemSelectionChanged(this, assignmentListItemViewModel));
        }

        /// <summary>
        /// One row of the search query: the visit id plus the activity, contact and serialized-item
        /// contact texts that a free-text search can match beyond what the list item shows.
        /// </summary>
        class SearchVisit : Model
        {
            public int VisitId
            {
                get { return GetValue<int>(); }
                set { SetValue<int>(value); }
            }

            public string ReferenceActivity {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String ActivityDescription {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String SoldToContactCode {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String SoldToContactName {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String ShipToContactCode {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String ShipToContactName {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String SoldSoldToVisitSerialContactCode {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String SoldSoldToVisitSerialContactName {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String TechnicalVisitSerialContactCode {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String TechnicalVisitSerialContactName {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String OperatorVisitSerialContactCode {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String OperatorVisitSerialContactName {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String SoldSoldToActivitySerialContactCode {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String SoldSoldToActivitySerialContactName {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String TechnicalActivitySerialContactCode {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String TechnicalActivitySerialContactName {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String OperatorActivitySerialContactCode {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }

            public String OperatorActivitySerialContactName {
                get { return GetValue<String>(); }
                set { SetNewValue<String>(value); }
            }


            /// <summary>
            /// Every join is a LEFT JOIN, so a service order still yields a row when it has no
            /// activity, assignment, serialized item or contact, and the missing columns come back
            /// empty. A visit with several matching activities produces several rows; FilterTask
            /// removes the duplicates. Contacts are collected for the order's sold-to, the
            /// activity's ship-to, and the sold-to, technical and operator contacts of both the
            /// order's and the activity's serialized item.
            /// </summary>
            public static List<SearchVisit> GetSearchActivities()
            {
                String sql =
                    "SELECT   ACT.ServiceOrderCode, ACT.ActivityLineNumber, ACT.ActivityLineNumber, ACT.ReferenceActivity, ACT.Description AS ActivityDescription, VTA.VisitId, SOLDTOCON.ContactCode AS SoldToContactCode, SOLDTOCON.FullName AS SoldToContactName, SHIPTOCON.ContactCode AS ShipToContactCode, SHIPTOCON.FullName AS ShipToContactName, SOLDTOVISSIMCON.ContactCode AS SoldSoldToVisitSerialContactCode, SOLDTOVISSIMCON.FullName AS SoldSoldToVisitSerialContactName, TECHNIVISSIMCON.ContactCode AS TechnicalVisitSerialContactCode, TECHNIVISSIMCON.FullName AS TechnicalVisitSerialContactName, OPERATVISSIMCON.ContactCode AS OperatorVisitSerialContactCode, OPERATVISSIMCON.FullName AS OperatorVisitSerialContactName, SOLDTOACTSIMCON.ContactCode AS SoldSoldToActivitySerialContactCode, SOLDTOACTSIMCON.FullName AS SoldSoldToActivitySerialContactName, TECHNIACTSIMCON.ContactCode AS TechnicalActivitySerialContactCode, TECHNIACTSIMCON.FullName AS TechnicalActivitySerialContactName, OPERATACTSIMCON.ContactCode AS OperatorActivitySerialContactCode, OPERATACTSIMCON.FullName AS OperatorActivitySerialContactName FROM ServiceOrder AS SOR LEFT JOIN Activity AS ACT ON SOR.ServiceOrderCode = ACT.ServiceOrderCode LEFT JOIN Assignment AS ASS ON ACT.ServiceOrderCode == ASS.ServiceOrderCode AND ACT.ActivityLineNumber == ASS.ActivityLineNumber LEFT JOIN VisitAssignment AS VTA ON ASS.Pk = VTA.AssignmentPk LEFT JOIN SerializedItem AS VISSIM ON SOR.Item = VISSIM.ItemCode AND SOR.SerialNumber = VISSIM.SerialNumber LEFT JOIN SerializedItem AS ACTSIM ON ACT.Item = ACTSIM.ItemCode AND ACT.SerialNumber = ACTSIM.SerialNumber LEFT JOIN Contact AS SOLDTOCON ON SOR.SoldToContact = SOLDTOCON.ContactCode LEFT JOIN Contact AS SHIPTOCON ON ACT.ShipToContact = SHIPTOCON.ContactCode LEFT JOIN Contact AS SOLDTOVISSIMCON ON VISSIM.SoldToContactCode = SOLDTOVISSIMCON.ContactCode LEFT JOIN Contact AS TECHNIVISSIMCON ON VISSIM.TechnicalContactCode = TECHNIVISSIMCON.ContactCode LEFT JOIN Contact AS OPERATVISSIMCON ON VISSIM.OperatorContactCode = OPERATVISSIMCON.ContactCode LEFT JOIN Contact AS SOLDTOACTSIMCON ON ACTSIM.SoldToContactCode = SOLDTOACTSIMCON.ContactCode LEFT JOIN Contact AS TECHNIACTSIMCON ON ACTSIM.TechnicalContactCode = TECHNIACTSIMCON.ContactCode LEFT JOIN Contact AS OPERATACTSIMCON ON ACTSIM.OperatorContactCode = OPERATACTSIMCON.ContactCode";
                return CommonAppCore.DataConnection.Query<SearchVisit>(sql);
            }
        }

        /// <summary>
        /// When a search text is set and the search rows are not loaded, they are fetched in a
        /// queued job and filtering follows in its completion; otherwise filtering starts
        /// immediately.
        /// </summary>
        public void FilterVisits(ListItemsRefreshed.ListRefreshType refreshType)
        {
            if (!string.IsNullOrEmpty(SearchText) && _searchVisits == null)
                CommonAppCore.JobQueue.AddJob("InitializeSearchVisits",
                    s =>
                    {
                        // An earlier InitializeSearchVisits job may already have filled the cache;
                        // checking again avoids running the query twice.
                        if (_searchVisits == null)
                            _searchVisits = SearchVisit.GetSearchActivities();
                        return s;
                    }, 
                    r => FilterVisitExecute(refreshType), 
                    "Visit", "Activity", "Assignment");
            else
                FilterVisitExecute(refreshType);
        }

        /// <summary>
        /// Replaced on every filter call; the lock below covers both the swap and the publishing
        /// step.
        /// </summary>
        CancellationTokenSource _cancelTokenSourceFilterTask = new CancellationTokenSource();
        readonly object _filterPublishLock = new object();
        private void FilterVisitExecute(ListItemsRefreshed.ListRefreshType refreshType)
        {
            // Cancelling the previous source first makes any still-running FilterTask stop at its
            // next cancellation check, or before it publishes (under the same lock), so only the
            // latest call publishes FilteredVisits and VisitsByDate. The old source is replaced
            // rather than reused because a cancelled source cannot be reset.
            CancellationToken token;
            lock (_filterPublishLock)
            {
                _cancelTokenSourceFilterTask.Cancel();
                _cancelTokenSourceFilterTask = new CancellationTokenSource();
                token = _cancelTokenSourceFilterTask.Token;
            }
            Task.Run(() => { FilterTask(SearchText, StatusFilter, refreshType, token); });
        }

        /// <summary>
        /// searchText and statusFilter are taken when the pass is started, while Visits and
        /// _searchVisits are read from the fields as they are when the background task runs.
        /// </summary>
        public void FilterTask(string searchText, string statusFilter, ListItemsRefreshed.ListRefreshType refreshType,  CancellationToken token)
        {
            var visits = new ObservableCollection<VisitListItemViewModel>();

            // Ids of visits that have an activity row matching the search; only the keys are used.
            // For example, two matching rows for visit 7 add the key 7 once.
            var filteredActivitiesVisitRelation = new Dictionary<int, Int32>();
            // If the search rows are still null, only the visit's own fields are matched below.
            if (!string.IsNullOrEmpty (searchText) && _searchVisits != null)
            foreach (var visit in _searchVisits.Where(x=> x.ReferenceActivity.MatchesSearchText(searchText) || x.ActivityDescription.MatchesSearchText(searchText) || 
                                                          x.SoldToContactCode.MatchesSearchText(searchText) || x.SoldToContactName.MatchesSearchText(searchText) || 
                                                          x.ShipToContactCode.MatchesSearchText(searchText) || x.ShipToContactName.MatchesSearchText(searchText) || 
                                                          x.SoldSoldToVisitSerialContactCode.MatchesSearchText(searchText) || x.SoldSoldToVisitSerialContactName.MatchesSearchText(searchText) ||
                                                          x.TechnicalVisitSerialContactCode.MatchesSearchText(searchText) || x.TechnicalVisitSerialContactName.MatchesSearchText(searchText) ||
                                                          x.OperatorVisitSerialContactCode.MatchesSearchText(searchText) || x.OperatorVisitSerialContactName.MatchesSearchText(searchText) || 
                                                          x.SoldSoldToActivitySerialContactCode.MatchesSearchText(searchText) || x.SoldSoldToActivitySerialContactName.MatchesSearchText(searchText) ||
                                                          x.TechnicalActivitySerialContactCode.MatchesSearchText(searchText)  || x.TechnicalActivitySerialContactName.MatchesSearchText(searchText) ||
                                                          x.OperatorActivitySerialContactCode.MatchesSearchText(searchText)  || x.OperatorActivitySerialContactName.MatchesSearchText(searchText)))
                if (!filteredActivitiesVisitRelation.ContainsKey(visit.VisitId))
                    filteredActivitiesVisitRelation.Add(visit.VisitId, visit.VisitId);

            // Cancellation is checked once per visit, so a pass that has been superseded stops
            // early and publishes nothing.
            foreach (var visit in Visits)
            {
                if (token.IsCancellationRequested)
                    return;

                // A visit passes only when the string form of its MaxStatusCode is exactly equal
                // to the filter text; all other visits are skipped before any text matching.
                if (statusFilter != "All")
                    if (visit.Visit.MaxStatusCode.ToString() != statusFilter)
                        continue;

                // A visit is kept when there is no search text, when one of its own display fields
                // matches, or when one of its activity rows matched earlier.
                if (string.IsNullOrEmpty(searchText) || VisitMatchesSearchText(visit, searchText) || filteredActivitiesVisitRelation.ContainsKey(visit.Visit.Id))
                    visits.Add(visit);
            }

            // FilteredVisits and the grouping below are set from the background thread that runs
            // FilterTask. A newer call that cancelled this one after its last check above has
            // started its own over the newer Visits: this one then publishes nothing, so the rows
            // shown are always those of Visits.
            lock (_filterPublishLock)
            {
                if (token.IsCancellationRequested)
                    return;
                FilteredVisits = visits;
                SetVisitsByDate(visits);
            }
        }

        /// <summary>
        /// Matches when any of eight displayed fields matches: time, business partner, translated
        /// status, order code, item, serial number, location and address.
        /// </summary>
        private bool VisitMatchesSearchText(VisitListItemViewModel visit, string searchText)
        {
            if (visit.VisitDisplayTime.MatchesSearchText(searchText) ||
                visit.Visit.SoldToBusinessPartnerName.MatchesSearchText(searchText) ||
                visit.TranslatedVisitStatus.MatchesSearchText(searchText) ||
                visit.Visit.ServiceOrderCode.MatchesSearchText(searchText) ||
                visit.Visit.Item.MatchesSearchText(searchText) ||
                visit.Visit.SerialNumber.MatchesSearchText(searchText) ||
                visit.ConditionalLocationName.MatchesSearchText(searchText) ||
                visit.CompleteFormattedAddressLine.MatchesSearchText(searchText))
                return true;
            return false;

        }

        /// <summary>
        /// The callback receives the DeleteResult when the job completes and may be null; the
        /// strings are the additional names the queue receives for this job.
        /// </summary>
        public void Delete(int visitId, Action<DeleteResult> afterDeleteCallback)
        {
            CommonAppCore.JobQueue.AddJob<DeleteResult>(
                "DeleteVisit", s => BeginDelete(s, visitId),
                r =>
                {
                    if (afterDeleteCallback != null)
                        afterDeleteCallback(r.Value);
                },
                "Activity", "Assignment", "HoursAccounting", "HoursAccounting_History", "Inspection",
                "Inspection_History", "MaterialCost", "MaterialCost_History", "OtherCost", "OtherCost_History",
                "Note", "Note_History");
        }

        /// <summary>
        /// Virtual tables are rebuilt only after a successful delete; the result is returned to the
        /// callback in every case.
        /// </summary>
        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, int visitId)
        {
            var deleteResult = VisitModelBase.DeleteLocalVisit(CommonAppCore.DataConnection, visitId);
            if (deleteResult.IsSuccessful)
                AppCore.RebuildVirtualTables();

            jobResult.Value = deleteResult;
            return jobResult;
        }

        /// <summary>
        /// Runs the query directly on the calling thread with the shared connection rather than
        /// through the job queue.
        /// </summary>
        public int? VisitId(IAssignmentKey visit)
        {
            return VisitModelBase.GetVisitId(CommonAppCore.DataConnection, visit);
        }

        /// <summary>
        /// Also runs synchronously on the shared connection.
        /// </summary>
        public bool VisitHasAnyActivities(int visitId)
        {
            return VisitModelBase.ActivitiesExist(CommonAppCore.DataConnection, visitId);
        }


        /// <summary>
        /// Keeps the input order: groups are ordered by the first visit of each date, and items
        /// keep their order within a group. For example, visits dated D1, D2, D1 give two groups,
        /// with D1 holding the first and third visit. Each visit scans the existing groups, so the
        /// cost grows with visits times dates.
        /// </summary>
        private void SetVisitsByDate(ObservableCollection<VisitListItemViewModel> visits)
        {
            var dateGroups = new ObservableCollection<VisitsByDate>();
            foreach (var visit in visits)
            {
                var visitDateLocal = visit.Visit.ListItemLocalDate;
                var byDate = dateGroups.Where(x => x.LocalDate == visitDateLocal).FirstOrDefault();
                if (byDate != null)
                    byDate.Add(visit);
                else
                {
                    var newGroup = new VisitsByDate { LocalDate = visitDateLocal };
                    newGroup.Add(visit);
                    dateGroups.Add(newGroup);
                }
            }
            // The whole collection is replaced in one assignment, so bound views see one change,
            // and the refreshed callback runs afterwards.
            VisitsByDate = dateGroups;

            _visitsRefreshedCallback?.Invoke();
        }

        /// <summary>
        /// Runs as the refresh job's completion step, after the job has set IsChangingAllowed.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("IsNewServiceOrderAllowed");
            RaisePropertyChanged("IsNewServiceOrderEnabled");
        }
    }

    /// <summary>
    /// A plain list of visit items, keyed by the local date that SetVisitsByDate grouped them
    /// under.
    /// </summary>
    public class VisitsByDate : List<VisitListItemViewModel>
    {
        public DateTime LocalDate { get; set; }

    }
}
