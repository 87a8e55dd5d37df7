/*
 * Feeds the side drawer: the signed-in user's picture and name, the last up and down sync times,
 * and which navigation entries are enabled. Initialize must be called first. It subscribes to sync
 * and connection messages, sets the sign-out flag, queues a job that reloads the profile and
 * employee, and calls Refresh to queue jobs for the sync state and both sync dates. Each job's
 * begin step fills fields or a result value, and its finish step assigns properties or raises
 * notifications. Every finished sync reruns Refresh, and reruns the employee job too when Employee
 * entities came down.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Lib;
using TinyMessenger;
using Dorveren.MobileX.Common.Sync;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class SideDrawerViewModel : DetailViewModel
    {
        /// <summary>
        /// Kept in fields so this view model holds a reference to both subscription objects after
        /// Initialize.
        /// </summary>
        private WeakSubscription<SyncFinished> _syncFinishedSubscription;
        private WeakSubscription<IsConnectingToLnChanged> _isConnectingToLnSubscription;

        /// <summary>
        /// Both are written by BeginRefresh and read by IsNavigationEnabled. Navigation is on only
        /// when at least one down sync completed and no long down sync is running.
        /// </summary>
        bool _oneDownSyncSuccesfull = false;
        bool _longDownSyncInProgress = false;

        public void Initialize()
        {
            _syncFinishedSubscription = new WeakSubscription<SyncFinished>(m => OnSyncFinished(m));
            _isConnectingToLnSubscription = new WeakSubscription<IsConnectingToLnChanged>(m => OnIsConnectingToLnChanged(m));

            // Initial state only; later changes arrive through OnIsConnectingToLnChanged.
            IsSignOutEnabled = !CommonAppCore.LnWebConnection.IsConnecting;
            // The begin step loads the profile and employee, and the finish step only raises
            // notifications so bindings re-read the user and visibility properties.
            CommonAppCore.JobQueue.AddJob(
                "RefreshSideDrawer",
                s => BeginEmployeeRefresh(s),
                r => RefreshDerivedProperties(),
                new[] { "Profile", "ProfileEnvironment", "Employee" });

            Refresh();
        }

        private void OnSyncFinished(SyncFinished m)
        {
            // The employee reload is queued only when this sync brought down Employee records.
            // Sync dates and navigation state are refreshed after every sync through Refresh
            // below.
            if (m.Content.DownSyncEntities.Exists(x => x.Name == "Employee"))
            {
                CommonAppCore.JobQueue.AddJob(
                    "RefreshSideDrawer",
                    s => BeginEmployeeRefresh(s),
                    r => RefreshDerivedProperties(),
                    new[] { "Profile", "ProfileEnvironment", "Employee" });
            }

            Refresh();
        }

        private JobResult BeginEmployeeRefresh(JobResult jobResult)
        {
            // Both setters notify on their own. If no employee matches the backend user,
            // EmployeeModel is null and LnUserDescription falls back to BackendUserDescription.
            Profile = ProfileModel.GetProfile(CommonAppCore.PreferencesDataConnection, CommonAppCore.Profile.ProfileCode);
            EmployeeModel = EmployeeModel.GetEmployeeForUserCode(CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId);

            return jobResult;
        }

        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob(
                "SyncRefreshSideDrawer",
                s => BeginRefresh(s),
                r => RefreshDerivedProperties(),
                new[] { "SyncStatus", "LongDownSync" });

            // The typed job carries the date in JobResult.Value from the begin step to the finish
            // callback, which assigns the property.
            CommonAppCore.JobQueue.AddJob<DateTime?>(
                "GetLatestUpSyncDate",
                s => BeginGetLatestUpSyncDate(s),
                FinishedGetLatestUpSyncDate,
                new[] { "SyncStatus" });

            CommonAppCore.JobQueue.AddJob<DateTime?>(
                "GetLatestDownSyncDate",
                s => BeginGetLatestDownSyncDate(s),
                FinishedGetLatestDownSyncDate,
                new[] { "SyncStatus" });

        }

        private JobResult BeginRefresh(JobResult jobResult)
        {
            _longDownSyncInProgress = LongDownSync.IsInProgress(CommonAppCore.DataConnection);
            // Any recorded server end date counts as at least one successful down sync.
            _oneDownSyncSuccesfull = SyncStatus.GetHighestServerEndDate(CommonAppCore.DataConnection).HasValue;

            return jobResult;
        }

        private JobResult<DateTime?> BeginGetLatestUpSyncDate(JobResult<DateTime?> jobResult)
        {
            jobResult.Value = SyncStatus.GetLatestSuccessFullSyncDate(CommonAppCore.DataConnection, SyncStatus.Type.UpSync);

            return jobResult;
        }

        private void FinishedGetLatestUpSyncDate(JobResult<DateTime?> arg)
        {
            LatestUpSyncDate = arg.Value;
        }

        private JobResult<DateTime?> BeginGetLatestDownSyncDate(JobResult<DateTime?> jobResult)
        {
            jobResult.Value = SyncStatus.GetLatestSuccessFullSyncDate(CommonAppCore.DataConnection, SyncStatus.Type.DownSync);

            return jobResult;
        }

        private void FinishedGetLatestDownSyncDate(JobResult<DateTime?> arg)
        {
            LatestDownSyncDate = arg.Value;
        }

        public ImageDefinition LnUserImage
        {
            get
            {
                if (EmployeeModel != null)
                {
                    // The image is identified by the employee's standard image id. Without an
                    // employee the getter returns null.
                    return new ImageDefinition("Employee", new[] { EmployeeModel.ImageStandardUUId });
                }
                else
                {
                    return null;
                }
            }
        }

        public string LnUserDescription
        {
            get
            {
                if (EmployeeModel != null)
                {
                    return EmployeeModel.Name;
                }
                else
                {
                    return CommonAppCore.CommonProfileEnvironmentSettings.BackendUserDescription;
                }
            }
        }

        public ProfileModel Profile {
            get
            {
                return _Profile;
            }
            set
            {
                _Profile = value;
                RaisePropertyChanged("Profile");
            }
        }

        private ProfileModel _Profile;

        public DateTime? LatestUpSyncDate
        {
            get
            {
                return GetValue<DateTime?>();
            }
            set
            {
                // The extra name list ties LatestUpSyncDisplayDate to this property, so a new date
                // also refreshes its display form.
                SetValue("LatestUpSyncDate", value, new[] { "LatestUpSyncDisplayDate" });
            }
        }

        /// <summary>
        /// Derived from the stored LatestUpSyncDate through GetDisplayDateTime. The empty setter
        /// makes any binding writes have no effect.
        /// </summary>
        public DateTime? LatestUpSyncDisplayDate
        {
            get
            {
                return GetDisplayDateTime("LatestUpSyncDate");
            }
            set
            {
            }
        }

        public DateTime? LatestDownSyncDate
        {
            get
            {
                return GetValue<DateTime?>();
            }
            set
            {
                SetValue("LatestDownSyncDate", value, new[] { "LatestDownSyncDisplayDate" });
            }
        }

        public DateTime? LatestDownSyncDisplayDate
        {
            get
            {
                return GetDisplayDateTime("LatestDownSyncDate");
            }
            set
            {
            }
        }

        /// <summary>
        /// Does not notify on its own; RefreshDerivedProperties raises it after BeginRefresh
        /// updates the two fields.
        /// </summary>
        public bool IsNavigationEnabled
        {
            get
            {
                return !_longDownSyncInProgress && _oneDownSyncSuccesfull;
            }
        }

        public bool IsSignOutEnabled
        {
            get
            {
                return _isSignOutEnabled;
            }
            set
            {
                _isSignOutEnabled = value;
                RaisePropertyChanged("IsSignOutEnabled");
            }
        }

        /// <summary>
        /// Shown only when the feature is active and navigation is enabled. The setter ignores
        /// writes, as it does for the other visibility flags.
        /// </summary>
        public bool IsInstallationsVisible
        {
            get
            {
                return FeatureActive.Instance.IsActive("InstallationView") && IsNavigationEnabled;
            }
            set
            {

            }
        }

        public bool IsPhysicalBreakdownVisible
        {
            get
            {
                return FeatureActive.Instance.IsActive("PhysicalBreakdown") && IsNavigationEnabled;
            }
            set
            {

            }
        }

        public bool IsOrderedMaterialsVisible
        {
            get
            {
                return FeatureActive.Instance.IsActive("OrderedMaterials") && IsNavigationEnabled;
            }
            set
            {

            }
        }

        /// <summary>
        /// Either inventory feature shows the entry. When both are active, InventoryLabel picks the
        /// Inventory label because WarehouseItemInventory is checked first.
        /// </summary>
        public bool IsInventoryVisible
        {
            get
            {
                return (FeatureActive.Instance.IsActive("WarehouseItemInventory") || FeatureActive.Instance.IsActive("BenchStock")) && IsNavigationEnabled;
            }
            set
            {

            }
        }

        /// <summary>
        /// Private, so only BeginEmployeeRefresh sets it. LnUserImage and LnUserDescription derive
        /// from it.
        /// </summary>
        private EmployeeModel EmployeeModel
        {
            get
            {
                return GetValue<EmployeeModel>();
            }
            set
            {
                SetValue("EmployeeModel", value);
            }
        }

        public string InventoryLabel
        {
            get
            {
                if (FeatureActive.Instance.IsActive("WarehouseItemInventory"))
                {
                    return Labels["Inventory"].LabelText;
                }
                else
                {
                    return Labels["BenchStock"].LabelText;
                }
            }
        }

        private bool _isSignOutEnabled;

        private void OnIsConnectingToLnChanged(IsConnectingToLnChanged m)
        {
            var isConnectingToLn = m.Content;
            // Sign-out is disabled for as long as a connection attempt is in progress.
            IsSignOutEnabled = !isConnectingToLn;
        }

        /// <summary>
        /// Runs as the finish step of both side drawer refresh jobs. Profile and the sync dates are
        /// absent from this list because their setters notify themselves.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("LnUserImage");
            RaisePropertyChanged("LnUserDescription");
            RaisePropertyChanged("IsNavigationEnabled");
            RaisePropertyChanged("IsInstallationsVisible");
            RaisePropertyChanged("IsPhysicalBreakdownVisible");
            RaisePropertyChanged("IsOrderedMaterialsVisible");
            RaisePropertyChanged("IsInventoryVisible");
            RaisePropertyChanged("InventoryLabel");

        }
    }
}
