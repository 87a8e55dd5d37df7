/*
 * Backs a physical-breakdown page for one serialized item. Initialize stores the item code, serial
 * number, service-order activity and navigation parent list, then queues a refresh job. That job
 * loads the main item's view model and afterwards raises change notifications for the derived
 * flags. A down-sync handler queues a separate job that reloads only when a synced
 * physical-breakdown key starts with this item's key. The derived flags and the sync check read
 * the fields set in Initialize, and Dispose ends the sync subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLite;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    #region PhysicalBreakdownViewModel
    public class PhysicalBreakdownViewModel : Common.ViewModel
    {
        /// <summary>
        /// Kept in a field so Dispose can end the subscription created in the constructor.
        /// </summary>
        private TinyMessenger.WeakSubscription<DownSyncFinished> _downSyncFinishedSubscription;

        public PhysicalBreakdownViewModel()
        {
            // The subscription is weak and is disposed in Dispose. Only sync statuses strictly
            // between Undetermined and CancelledByUser, where the physical-breakdown entity was part of the
            // down-sync, lead to a reload check.
            _downSyncFinishedSubscription = new TinyMessenger.WeakSubscription<DownSyncFinished>((m) =>
            {
                if (m.Content > SyncServiceStatus.Undetermined && m.Content < SyncServiceStatus.CancelledByUser)
                {
                    if (m.SyncServiceResult.DownSyncEntities.Exists(x => x.Name == PhysicalBreakdown.EntityName))
                        ConsiderRefreshOnSync(m.SyncServiceResult);
                }
            });
        }


        public void Initialize(string itemCode, string serialNumber, IServiceOrderKey serviceOrderActivity, List<SerializedItem> navigationParentList)
        {
            _itemCode = itemCode;
            _serialNumber = serialNumber;
            _serviceOrderActivity = serviceOrderActivity;
            _navigationParentList = navigationParentList;

            Refresh();
        }

        public override void Dispose()
        {
            _downSyncFinishedSubscription?.Dispose();
        }
        public void ConsiderRefreshOnSync(SyncServiceResult syncServiceResult)
        {
            // Queued with the physical-breakdown entity name and no completion callback. A reload
            // started here therefore does not call RefreshDerivedProperties the way Refresh does.
            CommonAppCore.JobQueue.AddJob(("RefreshPhysicalBreakdownOnSync"), (s) => BeginConsiderRefreshOnSync(s, syncServiceResult), PhysicalBreakdown.EntityName);
        }

        private JobResult BeginConsiderRefreshOnSync(JobResult jobResult, SyncServiceResult syncServiceResult)
        {
            // The prefix is the item code, Entity.PKS and the serial number. For item "A1" and
            // serial "S9", any synced key beginning with A1, PKS and S9 matches.
            string serviceOrderActivityKey =  _itemCode + Entity.PKS + _serialNumber;

            SyncJobResult.ProcessedEntity processedEntity = syncServiceResult.DownSyncEntities.FirstOrDefault(x => x.Name == PhysicalBreakdown.EntityName);
            if (processedEntity != null)
            {
                foreach (string objectKey in processedEntity.ObjectKeys)
                {
                    // The length check keeps Substring from throwing on shorter keys. The first
                    // matching key triggers the reload and returns, so several matches still cause
                    // one reload.
                    if (objectKey.Length >= serviceOrderActivityKey.Length && objectKey.Substring(0, serviceOrderActivityKey.Length) == serviceOrderActivityKey)
                    {
                        return BeginRefresh(jobResult);
                    }
                }
            }

            // Reached when physical breakdown was not in the down-sync or no key matched; the job
            // result passes through with nothing reloaded.
            return jobResult;
        }

        public void Refresh()
        {
            // BeginRefresh runs as the job and RefreshDerivedProperties runs after it. The job is
            // tagged with the physical-breakdown, item and serialized-item entity names.
            CommonAppCore.JobQueue.AddJob("PhysicalBreakdownPageViewModelRefresh", (s) => BeginRefresh(s), (r) => RefreshDerivedProperties(), PhysicalBreakdown.EntityName, Item.EntityName, SerializedItem.EntityName);
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            // With a null or empty serial number, MainItem is cleared and no lookup happens.
            // IsShowParentsApplicable is then false, and IsLevelUpApplicable depends only on the
            // navigation list.
            if (string.IsNullOrEmpty(_serialNumber))
            {
                this.MainItem = null;
            }
            else
            {
                this.MainItem = PhysicalBreakdownListItemViewModel.GetPhysicalBreakdownItemViewModel(_itemCode, _serialNumber, null);
            }

            return jobResult;
        }


        #region Properties

        public PhysicalBreakdownListItemViewModel MainItem
        {
            get { return GetValue<PhysicalBreakdownListItemViewModel>(); }  // main SerializedItem (the parent SerializedItem)
            set { SetValue(value); }
        }

        public IServiceOrderKey ServiceOrderActivity
        {
            get
            {
                return _serviceOrderActivity;
            }
        }

        public bool IsParentsListVisible
        {
            get { return GetValue<bool>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// True only when the main item and its model instance exist and the instance has a
        /// non-empty parent serial number.
        /// </summary>
        public bool IsShowParentsApplicable
        {
            get
            {
                bool showParentsApplicable = false;

                if (this.MainItem != null && this.MainItem.ModelInstance != null)
                {
                    showParentsApplicable = !string.IsNullOrEmpty(this.MainItem.ModelInstance.ParentSerialNumber);
                }

                return showParentsApplicable;
            }
        }

        /// <summary>
        /// True when the main item has a parent serial number. Otherwise it is true when the
        /// navigation parent list has at least one entry.
        /// </summary>
        public bool IsLevelUpApplicable
        {
            get
            {
                bool levelUpApplicable = false;

                if (this.MainItem != null && this.MainItem.ModelInstance != null && !string.IsNullOrEmpty(this.MainItem.ModelInstance.ParentSerialNumber))
                {
                    levelUpApplicable = true;
                }
                else if (_navigationParentList.Count() > 0)
                {
                    levelUpApplicable = true;
                }

                return levelUpApplicable;
            }
        }

        /// <summary>
        /// Add and edit both read the same company preference on every access. No change
        /// notification is raised for them in this class.
        /// </summary>
        public bool IsAddEnabled
        {
            get
            {
                return AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownAllowed;
            }
        }

        public bool IsEditEnabled
        {
            get
            {
                return AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownAllowed;
            }
        }

        #endregion
        #region Private

        private string _itemCode;
        private string _serialNumber;
        private IServiceOrderKey _serviceOrderActivity;
        private List<SerializedItem> _navigationParentList;

        /// <summary>
        /// Runs after each queued refresh so bindings re-read the flags that depend on MainItem and
        /// the navigation list.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged(nameof(this.IsShowParentsApplicable));
            RaisePropertyChanged(nameof(this.IsLevelUpApplicable));
        }

        #endregion
    }
    #endregion
}
