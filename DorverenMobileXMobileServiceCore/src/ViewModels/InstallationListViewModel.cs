using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// View model for the list of installation groups and their installations.
    /// </summary>
    public class InstallationListViewModel : ListViewModel
    {
        /// <summary>
        /// The subscription is weak, so it does not keep this view model alive; it is held here so
        /// Dispose can detach it.
        /// </summary>
        private TinyMessenger.WeakSubscription<DownSyncFinished> _downSyncFinishedSubscription;
        private TinyMessenger.WeakSubscription<CacheCleared> _cacheClearedSubscription;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallationListViewModel"/> class.
        /// </summary>
        public InstallationListViewModel()
        {
            InstallationGroups = new ObservableCollection<InstallationListItemViewModel>();
            Installations = new ObservableCollection<InstallationListItemViewModel>();
            // The handler reacts only when installation groups were part of the down sync; a sync
            // that delivers only installations does not trigger a refresh here.
            _downSyncFinishedSubscription = new TinyMessenger.WeakSubscription<DownSyncFinished>(x =>
            {
                // if the down sync has completed, refresh the list
                if (x.Content > SyncServiceStatus.NoSyncData && x.Content <= SyncServiceStatus.CancelledByUser)
                {
                    // Both comparisons rely on the order of the SyncServiceStatus values: anything
                    // after NotAttempted up to and including Canceled counts as a finished sync.
                    if (x.SyncServiceResult.DownSyncEntities.Exists(m => m.Name == nameof(Entities.InstallationGroup)))
                        ConsiderRefreshOnSync(x.SyncServiceResult);
                }
            });
            // A null message or null content is passed on as a null list name, which
            // RefreshCachedLists treats as "refresh everything".
            _cacheClearedSubscription = new TinyMessenger.WeakSubscription<CacheCleared>(x =>
            {
                // specifically refresh depending on the list cleared
                // if a list was not cleared refresh all
                RefreshCachedLists(x?.Content);
            });
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <param name="owner">The owner code.</param>
        /// <param name="isDepartmentFilter">If to filter by department.</param>
        /// <param name="searchText">The filter criteria to filter on go.</param>
        public void Initialize(string owner = null, bool isDepartmentFilter = false, string searchText = null)
        {
            OwnerCode = owner;
            IsDepartment = isDepartmentFilter;
            SearchText = searchText;

            // Owners are queued before the refresh, so the owner picker fills even when no owner
            // is chosen yet; without an owner code the lists stay as constructed.
            RetrieveOwners();
            if (!string.IsNullOrEmpty(OwnerCode))
                Refresh();
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            _downSyncFinishedSubscription?.Dispose();
            _cacheClearedSubscription?.Dispose();
            base.Dispose();
        }

        #region Refresh lists

        /// <summary>
        /// Executes the refresh if necessary.
        /// </summary>
        /// <param name="syncServiceResult">The synchronize service result.</param>
        public void ConsiderRefreshOnSync(SyncServiceResult syncServiceResult)
        {
            // The job is tagged with both entity names, so the queue can relate it to other jobs
            // touching installation groups or installations.
            CommonAppCore.JobQueue.AddJob(
                "RefreshInstallationListOnSync",
                s => BeginConsiderRefreshOnSync(s, syncServiceResult),
                new string[] { nameof(Entities.InstallationGroup), nameof(Entities.Installation) } );
        }

        /// <summary>
        /// Begins the refresh if necessary.
        /// </summary>
        /// <param name="jobResult">The job result.</param>
        /// <param name="syncServiceResult">The synchronize service result.</param>
        /// <returns>The job result.</returns>
        private JobResult BeginConsiderRefreshOnSync(JobResult jobResult, SyncServiceResult syncServiceResult)
        {
            // verify if this is an installation group pertaining to this owner
            Func<string, bool> refreshOnIg = key =>
            {
                // check if this already is among the list of installation groups
                var currentIg = InstallationGroups.Where(x =>
                        x.InstallationGroup?.InstallationGroupCode == key)
                    .FirstOrDefault();
                // A group already on screen refreshes regardless of owner, so a group that moved
                // to another owner is still dropped from this list.
                if (currentIg != null)
                    return true;

                // check if this is pertinent to the current list
                // if this is the list in department mode then verify the correct owner
                // otherwise verify either the owner or parent owner
                var ig = Entities.InstallationGroup.Read(CommonAppCore.DataConnection, key);
                // A key that is no longer in the local database is not enough on its own to
                // refresh unless the group was already listed.
                if (ig != null)
                {
                    // Department mode compares only Department; owner mode accepts either the
                    // owner or the in-use business partner, so one group can appear under two
                    // partners.
                    if (IsDepartment && ig.Department == OwnerCode)
                        return true;
                    if (!IsDepartment && (ig.Owner == OwnerCode || ig.InUseByBusinessPartner == OwnerCode))
                        return true;
                }

                return false;
            };

            // evaluate all installation groups sent
            var downSyncIg = syncServiceResult.DownSyncEntities.FirstOrDefault(x => x.Name == nameof(Entities.InstallationGroup));
            if (downSyncIg != null)
            {
                // The first relevant key triggers one full refresh and stops the scan; later keys
                // need no check because the whole list is reloaded.
                foreach (var key in downSyncIg.ObjectKeys)
                {
                    // evalulate each key from the installation group sent
                    if (refreshOnIg(key))
                        return BeginRefresh(jobResult);
                }
            }

            // Nothing relevant was synced, so the list is left untouched.
            return jobResult;
        }

        /// <summary>
        /// Executes the refresh job.
        /// </summary>
        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshInstallationList", s => BeginRefresh(s), new string[] { nameof(Entities.InstallationGroup), nameof(Entities.Installation) });
        }

        /// <summary>
        /// Begins the refresh.
        /// </summary>
        /// <returns>The job result.</returns>
        private JobResult BeginRefresh(JobResult jobResult)
        {
            List<InstallationListItemViewModel> igs;
            List<InstallationListItemViewModel> inss;

            // Without an owner code both lists are emptied rather than reading every group in the
            // database.
            if (string.IsNullOrEmpty(OwnerCode))
            {
                igs = new List<InstallationListItemViewModel>();
                inss = new List<InstallationListItemViewModel>();
            }
            else
            {
                igs = InstallationListItemViewModel.GetInstallationGroupItemViewModels(OwnerCode, IsDepartment);
                inss = InstallationListItemViewModel.GetInstallationItemViewModels(OwnerCode, IsDepartment);
            }

            // retain as much of the collection as possible and then refresh it with the updated collection
            MaintainInstallationGroupIsExpanded(InstallationGroups, igs);
            // New collections are assigned rather than changed in place, so SetValue raises change
            // notification for the whole list.
            InstallationGroups = new ObservableCollection<InstallationListItemViewModel>(igs);
            Installations = new ObservableCollection<InstallationListItemViewModel>(inss);

            // update the return list
            jobResult = BeginDeriveComposedFilteredInstallations(jobResult, ListItemsRefreshed.ListRefreshType.Source);

            return jobResult;
        }

        /// <summary>
        /// Derive the filtered list from the entire.
        /// </summary>
        public void DeriveComposedFilteredInstallations(ListItemsRefreshed.ListRefreshType refreshType)
        {
            CommonAppCore.JobQueue.AddJob("DeriveFilteredInstallationsCollection", s => BeginDeriveComposedFilteredInstallations(s, refreshType), new string[] { nameof(Entities.InstallationGroup), nameof(Entities.Installation) });
        }

        /// <summary>
        /// Begin to derive filtered list from the entire installation groups list.
        /// </summary>
        /// <param name="jobResult">The job result.</param>
        /// <returns>The updated derived job result.</returns>
        /// <remarks>
        /// The object returned in the <see cref="FilteredInstallationGroups"/> is really the combined collection.
        /// In this scenario we are filtering on any grouping where any of the values from the filter are present, either in the group or in the children.
        /// </remarks>
        public JobResult BeginDeriveComposedFilteredInstallations(JobResult jobResult, ListItemsRefreshed.ListRefreshType refreshType)
        {            
            // Groups are added only with their children attached, so the UI shows a two-level
            // list; a group with neither its own match nor a matching child is left out.
            var combinedCollection = new ObservableCollection<object>();
            foreach (var ig in InstallationGroups)
            {
                if (!string.IsNullOrEmpty(SearchText))
                {
                    // When the group itself matches, all of its installations are shown, not only
                    // the matching ones.
                    if (InstallationGroupItemMatchesSearchText(ig, SearchText))
                    {
                        ig.Installations = new ObservableCollection<InstallationListItemViewModel>(GetInstallationsToInstallationGroup(ig, Installations));
                        // Parent is reset on every pass because the item view models are reused
                        // across filter runs.
                        foreach (var ins in ig.Installations)
                            ins.Parent = ig;
                        combinedCollection.Add(ig);
                    }
                    else
                    {
                        // restrict the list of installation (if any)
                        var inss = new List<InstallationListItemViewModel>();
                        foreach (var ins in GetInstallationsToInstallationGroup(ig, Installations))
                        {
                            if (InstallationItemMatchesSearchText(ins, SearchText))
                                inss.Add(ins);
                        }

                        // A group that does not match appears only when at least one installation
                        // matches, and then only with those installations.
                        if (inss.Count > 0)
                        {
                            ig.Installations = new ObservableCollection<InstallationListItemViewModel>(inss);
                            foreach (var ins in ig.Installations)
                                ins.Parent = ig;
                            combinedCollection.Add(ig);
                        }                            
                    }
                }
                else
                {
                    ig.Installations = new ObservableCollection<InstallationListItemViewModel>(GetInstallationsToInstallationGroup(ig, Installations));
                    foreach (var ins in ig.Installations)
                        ins.Parent = ig;
                    combinedCollection.Add(ig);
                }
            }   
            // Replacing the collection, rather than clearing it, lets the UI swap the list in one
            // change notification.
            FilteredInstallationGroups = combinedCollection;

            // send event noting a list change
            CommonAppCore.EventBus.PublishAsync(new ListItemsRefreshed(this, this, refreshType));

            return jobResult;
        }

        /// <summary>
        /// Begin to refresh those items of a single installation group, after an item has been added.
        /// </summary>
        /// <param name="installationGroupCode">The Installation Group Code.</param>
        public void RefreshInstallationsForGroup(string installationGroupCode)
        {
            CommonAppCore.JobQueue.AddJob("RefreshInstallationsForGroup", s => BeginRefreshInstallationsForGroup(s, installationGroupCode), new string[] { nameof(Entities.InstallationGroup), nameof(Entities.Installation) });
        }

        /// <summary>
        /// Only the installations of one group are reloaded; the group list and other groups'
        /// installations stay as they are.
        /// </summary>
        private JobResult BeginRefreshInstallationsForGroup(JobResult jobResult, string installationGroupCode)
        {
            // remove all installation records for the installation group
            // readd them with their updated information
            for (int i = Installations.Count - 1; i >= 0; i--)
            {
                if (Installations[i].Installation.InstallationGroupCode == installationGroupCode)
                    Installations.Remove(Installations[i]);
            }

            // The owner filter is passed as null, so all installations of the group are read
            // regardless of owner.
            var ins = InstallationListItemViewModel.GetInstallationItemViewModels(null, false, installationGroupCode);
            foreach (var i in ins)
                Installations.Add(i);

            // update the return list
            jobResult = BeginDeriveComposedFilteredInstallations(jobResult, ListItemsRefreshed.ListRefreshType.Source);

            return jobResult;
        }

        /// <summary>
        /// Maintains the is expanded states of the installation group.
        /// </summary>
        /// <param name="currentInstallationGroups">The current installation groups.</param>
        /// <param name="installationGroups">The new installation groups.</param>
        private void MaintainInstallationGroupIsExpanded(ObservableCollection<InstallationListItemViewModel> currentInstallationGroups, List<InstallationListItemViewModel> installationGroups)
        {
            foreach (var installationGroup in installationGroups)
            {
                // Groups are matched by InstallationGroupCode, so the expanded state carries over
                // only for groups present both before and after the reload.
                var current = currentInstallationGroups.Where(x => (x.InstallationGroup.InstallationGroupCode == installationGroup.InstallationGroup.InstallationGroupCode)).FirstOrDefault();
                if (current != null && current.IsExpanded)
                    installationGroup.IsExpanded = true;
            }
        }

        #endregion Refresh lists


        #region Retrieve onwers

        public void RetrieveOwners()
        {
            CommonAppCore.JobQueue.AddJob("RetrieveOwners", s => BeginRetrieveOwners(s), new string[] { nameof(Entities.BusinessPartner), nameof(Entities.Department) });
        }

        private JobResult BeginRetrieveOwners(JobResult jobResult)
        {
            // Owners come from a shared cache rather than the database; a cleared cache causes
            // this to be re-run.
            Owners = AppCore.InstallationGroupOwnersCache;
            return jobResult;
        }

        #endregion Retrieve owners


        #region Properties

        /// <summary>
        /// Gets or sets the installation group list collection.
        /// </summary>
        /// <value>
        /// The installation groups.
        /// </value>
        /// <remarks>
        /// This is a composit of InstallationListItemViewModel and InstallationListItemViewModelCollection.
        /// In this scenario it is proper to use an ObservableCollection rather than an API.CollectionView due to how it will look in the UI.
        /// A flat list showing all siblings, at the same level, can scroll-forever and look odd as a result.
        /// With the composit this ObservableCollection is the standard and proper options to show a variety of data objects.
        /// </remarks>
        public ObservableCollection<object> FilteredInstallationGroups
        {
            get => GetValue<ObservableCollection<object>>();
            set => SetValue(value);
        }

        /// <summary>
        /// Gets or sets the installation groups collection.
        /// </summary>
        /// <value>
        /// The installation groups.
        /// </value>
        /// <remarks>
        /// This is a reflection of the unfiltered list of available installation groups.
        /// The filtered list comes from the composit, by separting out by installation groups which match and have no details matching or
        /// installation groups which do match and some details matching.
        /// </remarks>
        public ObservableCollection<InstallationListItemViewModel> InstallationGroups
        {
            get => GetValue<ObservableCollection<InstallationListItemViewModel>>();
            set => SetValue(value);
        }

        /// <summary>
        /// Gets or sets the installation collection.
        /// </summary>
        /// <value>
        /// The installation collection.
        /// </value>
        public ObservableCollection<InstallationListItemViewModel> Installations
        {
            get => GetValue<ObservableCollection<InstallationListItemViewModel>>();
            set => SetValue(value);
        }

        /// <summary>
        /// Gets or sets the owners collection.
        /// </summary>
        /// <value>
        /// The owners.
        /// </value>
        public List<CodeDescriptionEntity> Owners
        {
            get => GetValue<List<CodeDescriptionEntity>>();
            set => SetValue(value);
        }

        /// <summary>
        /// Gets or sets the owner code.
        /// </summary>
        /// <value>
        /// The owner.
        /// </value>
        public string OwnerCode
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Gets or sets the if this is for a department.
        /// </summary>
        /// <value>
        /// To filter on department.
        /// </value>
        public bool IsDepartment
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// Gets or sets the search text.
        /// </summary>
        /// <value>
        /// The search text.
        /// </value>
        public string SearchText
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Refresh the search text.
        /// </summary>
        public void SearchTextChanged()
        {
            DeriveComposedFilteredInstallations(ListItemsRefreshed.ListRefreshType.Filter);
        }
        
        #endregion Properties


        #region Events

        /// <summary>
        /// Refreshes the cached list.
        /// </summary>
        /// <param name="listName">The list name.</param>
        public void RefreshCachedLists(string listName = null)
        {
            // verify all or the relevant list for owners
            if (listName == null || listName == "InstallationGroupOwner")
            {
                RetrieveOwners();
            }
        }

        #endregion Events


        #region Utility methods

        /// <summary>
        /// Get the all installations for the given installation group.
        /// </summary>
        /// <param name="installationgroup">The installation group.</param>
        /// <param name="installations">The installations to begin filtering on.</param>
        /// <returns>The list of installations.</returns>
        public List<InstallationListItemViewModel> GetInstallationsToInstallationGroup(InstallationListItemViewModel installationgroup, ObservableCollection<InstallationListItemViewModel> installations)
        {
            var insList = new List<InstallationListItemViewModel>();
            foreach(var ins in installations)
            {
                // Groups are matched by their Code and installations by InstallationGroupCode; an
                // installation whose group is not in InstallationGroups never appears.
                if (installationgroup.InstallationGroup.Code == ins.Installation.InstallationGroupCode)
                    insList.Add(ins);
            }
            return insList;
        }

        /// <summary>
        /// Check the filter text against the installation group's information.
        /// </summary>
        /// <param name="installationItem">The installation group InstallationListItemViewModel to check against the filter criteria.</param>
        /// <param name="searchText">The filter criteria to filter on go.</param>
        /// <returns>Returns whether the given installation item matches the filter text.</returns>
        private bool InstallationGroupItemMatchesSearchText(InstallationListItemViewModel installationItem, string searchText)
        {
            // A list item without an installation group never matches.
            if (installationItem.InstallationGroup == null)
                return false;

           if (Utils.MatchesSearchText(installationItem.InstallationGroup.InstallationGroupCode, searchText)
                || Utils.MatchesSearchText(installationItem.InstallationGroup.Description, searchText)
                || Utils.MatchesSearchText(installationItem.LocationAddressText, searchText))
                return true;

            return false;
        }

        /// <summary>
        /// Check the filter text against the installation information.
        /// </summary>
        /// <param name="installationItem">The installation InstallationListItemViewModel to check against the filter criteria.</param>
        /// <param name="searchText">The filter criteria to filter on go.</param>
        /// <returns>Returns whether the given installation item matches the filter text.</returns>
        private bool InstallationItemMatchesSearchText(InstallationListItemViewModel installationItem, string searchText)
        {
            if (installationItem.Installation == null)
                return false;

            // A match on any one of these fields is enough.
            if (Utils.MatchesSearchText(installationItem.Installation.Item, searchText)
                 || Utils.MatchesSearchText(installationItem.Installation.ItemDescription, searchText)
                 || Utils.MatchesSearchText(installationItem.Installation.SerialNumber, searchText)
                 || Utils.MatchesSearchText(installationItem.Installation.SerializedItemDescription, searchText)
                 || Utils.MatchesSearchText(installationItem.Installation.LocationInformation, searchText)
                 || (installationItem.Installation.StatusTime.HasValue && Utils.MatchesSearchText(installationItem.Installation.StatusTime.Value.ToLocalTime().ToString("g"), searchText)))
                return true;

            return false;
        }

        #endregion Utility methods
    }
}
