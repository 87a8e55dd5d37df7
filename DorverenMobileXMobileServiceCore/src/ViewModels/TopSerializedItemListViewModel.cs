using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// View model for the list of serialized items.
    /// </summary>
    public class TopSerializedItemListViewModel : ListViewModel
    {
        /// <summary>
        /// The subscription is weak, so it does not keep this view model alive; it is held here so
        /// Dispose can detach it.
        /// </summary>
        private TinyMessenger.WeakSubscription<DownSyncFinished> _downSyncFinishedSubscription;
        private TinyMessenger.WeakSubscription<CacheCleared> _cacheClearedSubscription;

        /// <summary>
        /// Initializes a new instance of the <see cref="TopSerializedItemListViewModel"/> class.
        /// </summary>
        public TopSerializedItemListViewModel()
        {
            SerializedItems = new ObservableCollection<InstallationListItemViewModel>();
            // The handler reacts only when serialized items were part of the down sync.
            _downSyncFinishedSubscription = new TinyMessenger.WeakSubscription<DownSyncFinished>(x =>
            {
                // if the down sync has completed, refresh the list
                if (x.Content > SyncServiceStatus.NoSyncData && x.Content <= SyncServiceStatus.CancelledByUser)
                {
                    // Both comparisons rely on the order of the SyncServiceStatus values: anything
                    // after NotAttempted up to and including Canceled counts as a finished sync.
                    if (x.SyncServiceResult.DownSyncEntities.Exists(m => m.Name == nameof(Entities.SerializedItem)))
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
            // is chosen yet.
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
            CommonAppCore.JobQueue.AddJob(
                "RefreshInstallationListItem",
                s => BeginConsiderRefreshOnSync(s, syncServiceResult),
                new string[] { nameof(Entities.SerializedItem) });
        }

        /// <summary>
        /// Begins the refresh if necessary.
        /// </summary>
        /// <param name="jobResult">The job result.</param>
        /// <param name="syncServiceResult">The synchronize service result.</param>
        /// <returns>The job result.</returns>
        private JobResult BeginConsiderRefreshOnSync(JobResult jobResult, SyncServiceResult syncServiceResult)
        {
            // verify if this is a serialized item pertaining to this owner
            Func<string, bool> refreshOnSi = key =>
            {
                // check if this already is among the list of serialized items
                var currentIg = SerializedItems.Where(x =>
                        x.SerializedItem?.Pk == key)
                    .FirstOrDefault();
                // An item already on screen refreshes regardless of owner, so an item that moved
                // to another owner is still dropped.
                if (currentIg != null)
                    return true;

                // check if this is pertinent to the current list
                // this is not allowed within department mode because there are no serialized items specified per department
                // otherwise verify either the owner or in-use parent type
                var si = Entities.SerializedItem.GetSerializedItemFromCombinedKey(CommonAppCore.DataConnection, key);
                // In department mode a synced item not already listed never triggers a refresh;
                // otherwise either the owner or the in-use business partner must match.
                if (si != null && !IsDepartment && (si.OwnerCode == OwnerCode || si.InUseByBusinessPartner == OwnerCode))
                    return true;

                return false;
            };

            // evaluate all serialized items sent
            var downSyncIg = syncServiceResult.DownSyncEntities.FirstOrDefault(x => x.Name == nameof(Entities.SerializedItem));
            if (downSyncIg != null)
            {
                // The first relevant key triggers one full refresh and stops the scan.
                foreach (var key in downSyncIg.ObjectKeys)
                {
                    // evalulate each key from the serialized items sent
                    if (refreshOnSi(key))
                        return BeginRefresh(jobResult);
                }
            }

            return jobResult;
        }

        /// <summary>
        /// Executes the refresh job.
        /// </summary>
        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshInstallationListItem", s => BeginRefresh(s), new string[] { nameof(Entities.InstallationGroup), nameof(Entities.Installation) });
        }

        /// <summary>
        /// Begins the refresh.
        /// </summary>
        /// <returns>The job result.</returns>
        private JobResult BeginRefresh(JobResult jobResult)
        {
            List<InstallationListItemViewModel> displayList;

            // Without an owner code the list is emptied rather than reading every serialized item.
            if (string.IsNullOrEmpty(OwnerCode))
                displayList = new List<InstallationListItemViewModel>();
            else
                displayList = InstallationListItemViewModel.GetSerializedItemViewModels(OwnerCode, IsDepartment);

            // A new collection is assigned rather than changed in place, so SetValue raises change
            // notification for the whole list.
            SerializedItems = new ObservableCollection<InstallationListItemViewModel>(displayList);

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
        /// Begin to derive filtered list from the entire serialized items list.
        /// </summary>
        /// <param name="jobResult">The job result.</param>
        /// <returns>The updated derived job result.</returns>
        /// <remarks>
        /// The object returned in the <see cref="FilteredSerializedItems"/> is really the combined collection.
        /// </remarks>
        public JobResult BeginDeriveComposedFilteredInstallations(JobResult jobResult, ListItemsRefreshed.ListRefreshType refreshType)
        {            
            // The filtered list is flat: each serialized item is kept or dropped on its own.
            var combinedCollection = new ObservableCollection<object>();
            foreach (var si in SerializedItems)
            {
                if (!string.IsNullOrEmpty(SearchText))
                {
                    if (SerializedItemMatchesSearchText(si, SearchText))
                        combinedCollection.Add(si);
                }
                else
                    combinedCollection.Add(si);
            }   
            // Replacing the collection, rather than clearing it, lets the UI swap the list in one
            // change notification.
            FilteredSerializedItems = combinedCollection;

            // send event noting a list change
            CommonAppCore.EventBus.PublishAsync(new ListItemsRefreshed(this, this, refreshType));

            return jobResult;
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
        /// Gets or sets the serialized item list collection.
        /// </summary>
        /// <value>
        /// The serialized items.
        /// </value>
        /// <remarks>
        /// In this scenario it is proper to use an ObservableCollection rather than an API.CollectionView due to how it will look in the UI.
        /// </remarks>
        public ObservableCollection<object> FilteredSerializedItems
        {
            get => GetValue<ObservableCollection<object>>();
            set => SetValue(value);
        }

        /// <summary>
        /// Gets or sets the serialized items collection.
        /// </summary>
        /// <value>
        /// The serialized items.
        /// </value>
        /// <remarks>
        /// This is a reflection of the unfiltered list of available serialized items.
        /// </remarks>
        public ObservableCollection<InstallationListItemViewModel> SerializedItems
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
                if (installationgroup.InstallationGroup.Code == ins.Installation.InstallationGroupCode)
                    insList.Add(ins);
            }
            return insList;
        }

        /// <summary>
        /// Check the filter text against the serialized item information.
        /// </summary>
        /// <param name="installationItem">The serialized item InstallationListItemViewModel to check against the filter criteria.</param>
        /// <param name="searchText">The filter criteria to filter on go.</param>
        /// <returns>Returns whether the given item matches the filter text.</returns>
        private bool SerializedItemMatchesSearchText(InstallationListItemViewModel installationItem, string searchText)
        {
            // A list item without a serialized item never matches.
            if (installationItem.SerializedItem == null)
                return false;

            // A match on any one of these fields is enough.
            if (Utils.MatchesSearchText(installationItem.SerializedItem.ItemCode, searchText)
                 || Utils.MatchesSearchText(installationItem.SerializedItem.Description, searchText)
                 || Utils.MatchesSearchText(installationItem.SerializedItem.SerialNumber, searchText)                 
                 || Utils.MatchesSearchText(installationItem.SerializedItem.LocationInformation, searchText)
                 || Utils.MatchesSearchText(installationItem.LocationAddressText, searchText))
               return true;

            return false;
        }

        /// <summary>
        /// Obtains the owner filter for the current context.
        /// </summary>
        /// <returns>The owner code combined with the department or business partner type name.</returns>
        public string GetOwnerFilter()
        {
            // The result joins the owner code, the PKS separator and the owner type name, so the
            // same code under a department and under a business partner gives different filters.
            return OwnerCode + Entity.PKS.ToString() + (IsDepartment ? typeof(Entities.Department).Name : typeof(Entities.BusinessPartner).Name);
        }

        #endregion Utility methods
    }
}
