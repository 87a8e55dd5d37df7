/*
 * Builds the chain of ancestors above one serialized item in its physical breakdown, ordered from
 * root to direct parent, and keeps it current. Initialize takes the item and an optional
 * navigation trail, then queues a rebuild that starts from the item itself or from the trail's
 * entries and follows each record's parent item and serial number upward. A subscription to
 * down-sync results queues a check that rebuilds only when synced physical breakdown keys touch a
 * listed parent or the current item. Completion handlers re-raise the computed RootItem and
 * visibility properties.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.Entities;
using TinyMessenger;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class PhysicalBreakdownParentListViewModel : ListViewModel
    {
        private WeakSubscription<DownSyncFinished> _downSyncFinishedSubscription;
        private string _itemCode;
        private string _serialNumber;
        private List<SerializedItem> _navigationParentList;

        public PhysicalBreakdownParentListViewModel()
        {
            _downSyncFinishedSubscription = new WeakSubscription<DownSyncFinished>(m =>
            {
                // Only sync statuses after Undetermined up to Success count; other statuses are ignored.
                if (m.Content > SyncServiceStatus.Undetermined && m.Content <= SyncServiceStatus.Success)
                {
                    // Only syncs that included PhysicalBreakdown entities go on to the key
                    // comparison.
                    if (m.SyncServiceResult.DownSyncEntities.Exists(x => x.Name == "PhysicalBreakdown"))
                    {
                        ConsiderRefreshOnSync(m.SyncServiceResult);
                    }
                }
            });
        }

        public void Initialize(string itemCode, string serialNumber, List<SerializedItem> navigationParentList)
        {
            _itemCode = itemCode;
            _serialNumber = serialNumber;
            // Held by reference, not copied, so a rebuild reads the caller's list as it is when
            // the job runs.
            _navigationParentList = navigationParentList;
            Refresh();
        }

        public override void Dispose()
        {
            _downSyncFinishedSubscription?.Dispose();
            base.Dispose();
        }

        public void ConsiderRefreshOnSync(SyncServiceResult syncServiceResult)
        {
            CommonAppCore.JobQueue.AddJob("RefreshPhysicalBreakdownParentListOnSync",
                (jobResult) => BeginConsiderRefreshOnSync(jobResult, syncServiceResult),
                (r) => RefreshDerivedProperties(),
                new string[] { "PhysicalBreakdown" });
        }

        private JobResult BeginConsiderRefreshOnSync(JobResult jobResult, SyncServiceResult syncServiceResult)
        {
            // Prefix built from item code, the Entity.PKS separator and serial number; a synced
            // key that starts with it counts as touching the current item.
            string compareTrxPhysicalBreakdownKey = _itemCode + Entity.PKS + _serialNumber;

            var processedEntity = syncServiceResult.DownSyncEntities.FirstOrDefault(x => x.Name == "PhysicalBreakdown");
            if (processedEntity != null)
            {
                // The first key that passes either test triggers one rebuild and ends the scan;
                // with no match the job returns without changing ParentItems.
                foreach (string key in processedEntity.ObjectKeys)
                {
                    // The length check ahead of Substring keeps keys shorter than the prefix from
                    // throwing.
                    if (ParentItems.Where(x => x.ModelInstance.Pk == key).FirstOrDefault() != null)
                    {
                        // The rebuild runs inside this sync job; its completion raises RootItem
                        // and the visibility flags again.
                        return BeginRefresh(jobResult);
                    }
                    else if (key.Length >= compareTrxPhysicalBreakdownKey.Length &&
                            key.Substring(0, compareTrxPhysicalBreakdownKey.Length) == compareTrxPhysicalBreakdownKey)
                    {
                        return BeginRefresh(jobResult);
                    }
                }
            }

            return jobResult;
        }

        public void Refresh()
        {
            // Changing stays disabled until the rebuild's completion turns it back on; the
            // sync-triggered rebuild leaves this flag alone.
            SetIsChangingAllowed(false);
            CommonAppCore.JobQueue.AddJob("RefreshPhysicalBreakdownParentList",
                (jobResult) => BeginRefresh(jobResult),
                (r) =>
                {
                    SetIsChangingAllowed(true);
                    RefreshDerivedProperties();
                }, new string[] { "PhysicalBreakdown" });
        }

        private JobResult BeginRefresh(JobResult jobResult)
        {
            List<PhysicalBreakdownListItemViewModel> parentItems = new List<PhysicalBreakdownListItemViewModel>();
            PhysicalBreakdownListItemViewModel parentItem = null;

            // With no trail the walk starts at the current item itself, which is not added to the
            // list; only its ancestors are.
            if(_navigationParentList == null || _navigationParentList.Count == 0)
            {
                parentItem = PhysicalBreakdownListItemViewModel.GetPhysicalBreakdownItemViewModel(_itemCode, _serialNumber, null);
            }
            else
            {
                // Walking the trail backwards while inserting at index 0 keeps trail order,
                // skipping entries that no longer resolve. parentItem ends as the lookup for the
                // entry at index 0, so if that one is missing no ancestors are added.
                for (int number = _navigationParentList.Count - 1; number >= 0; number--)
                {
                    parentItem = PhysicalBreakdownListItemViewModel.GetPhysicalBreakdownItemViewModel(_navigationParentList[number].ItemCode, _navigationParentList[number].SerialNumber, null);
                    if(parentItem != null)
                    {
                        parentItems.Insert(0, parentItem);
                    }
                }
            }

            // Prepends each parent until a record has no parent serial number, so the list ends
            // root first. Example with no trail: C's parent is B, B's is A; C gives [B], B gives
            // [A, B], A stops, so RootItem is A and DirectParent is B.
            while(parentItem != null)
            {
                if(!string.IsNullOrEmpty(parentItem.ModelInstance.ParentSerialNumber))
                {
                    parentItem = PhysicalBreakdownListItemViewModel.GetPhysicalBreakdownItemViewModel(parentItem.ModelInstance.ParentItem, parentItem.ModelInstance.ParentSerialNumber, null);
                    
                }
                else
                {
                    parentItem = null;
                }

                if (parentItem != null)
                {
                    parentItems.Insert(0, parentItem);
                }
            }

            // The collection is replaced as a whole rather than edited in place; RootItem,
            // DirectParent and the flags are computed from it and raised by the completion
            // handler.
            ParentItems = new ObservableCollection<PhysicalBreakdownListItemViewModel>(parentItems);

            return jobResult;
        }

        public ObservableCollection<PhysicalBreakdownListItemViewModel> ParentItems
        {
            get { return GetValue<ObservableCollection<PhysicalBreakdownListItemViewModel>>("ParentItems"); }
            set { SetValue<ObservableCollection<PhysicalBreakdownListItemViewModel>>("ParentItems", value); }
        }

        public ObservableCollection<PhysicalBreakdownListItemViewModel> DisplayedParentItems
        {
            get { return GetValue<ObservableCollection<PhysicalBreakdownListItemViewModel>>("DisplayedParentItems"); }
            set { SetValue<ObservableCollection<PhysicalBreakdownListItemViewModel>>("DisplayedParentItems", value); }
        }

        public PhysicalBreakdownListItemViewModel RootItem
        {
            get
            {
                if (ParentItems == null || ParentItems.Count == 0)
                {
                    return null;
                }
                return ParentItems.First();
            }
        }

        public PhysicalBreakdownListItemViewModel DirectParent
        {
            get
            {
                if (ParentItems == null || ParentItems.Count == 0)
                {
                    return null;
                }
                return ParentItems.Last();
            }
        }

        public bool IsRootItemVisible
        {
            get
            {
                // Hidden while the full list is shown, which is why ShowList's setter raises this
                // property.
                if (ParentItems == null || ParentItems.Count == 0 || ShowList == true)
                {
                    return false;
                }
                return true;
            }
        }

        public bool IsShowListItemVisible
        {
            get
            {
                if (ParentItems == null || ParentItems.Count == 0)
                {
                    return false;
                }

                // The show-list control appears only when there is more than the root to list.
                return (ParentItems.Count > 1);
            }
        }

        public bool ShowList
        {
            get { return GetValue<bool>("ShowList"); }
            set { SetNewValue<bool>(value, "ShowList"); RaisePropertyChanged("IsRootItemVisible"); }
        }

        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("RootItem");
            RaisePropertyChanged("IsRootItemVisible");
            RaisePropertyChanged("IsShowListItemVisible");
        }
    }
}
