/*
 * Shows the up sync error hierarchy as a bindable collection of top-level UpSyncErrorItemViewModel
 * entries, rebuilt by a queued job. The constructor stores a callback and subscribes to
 * UpSyncFinished, so each finished up sync reruns Refresh. The job calls
 * RefreshErrorRelatedEntries, which groups queue entries by object and primary key and drops top
 * entries with nothing to show. It then replaces UpSyncErrorRecords and fires the constructor
 * callback. The callback passed to Refresh runs only afterwards, in the job's completion step.
 */
using System;
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;
using TinyMessenger;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class UpSyncErrorViewModel : ListViewModel
    {
        #region Private Members
        Action _upSyncErrorsRefreshedCallback;
        private new WeakSubscription<UpSyncFinished> _upSyncFinishedSubscription;

        #endregion

        #region Constructors
        public UpSyncErrorViewModel(Action upSyncErrorsRefreshedCallback)
        {
            _upSyncErrorsRefreshedCallback = upSyncErrorsRefreshedCallback;
            // Construction queues no load, so Initialize or Refresh has to be called for the first
            // population.
            _upSyncFinishedSubscription = new WeakSubscription<UpSyncFinished>(m =>
            {
                Refresh();
            });
        }

        #endregion

        #region Public Methods

        public void Initialize(Action callBack = null)
        {
            Refresh(callBack);
        }

        public void Refresh(Action callBack = null)
        {
            // Tagged "UpSyncQueue", the same tag the item view model's SetResyncState uses for its
            // writes.
            CommonAppCore.JobQueue.AddJob("RefreshUpSyncErrorView",                 
                s => BeginRefresh(s), 
                r =>
                {
                    callBack?.Invoke();
                },
                new[] { "UpSyncQueue" });
        }
        #endregion

        #region Private Methods

        /// <summary>
        ///  Background thread where Database manipulation works are happening
        /// </summary>
        /// <param name="jobResult"></param>
        /// <returns></returns>
        private JobResult BeginRefresh(JobResult jobResult)
        {
            UpSyncErrorRecords = new ObservableCollection<UpSyncErrorItemViewModel>(UpSyncErrorItemViewModel.RefreshErrorRelatedEntries());
            // This constructor-level callback fires on every refresh, including ones started by
            // UpSyncFinished, while a callback passed to Refresh applies only to that call.
            _upSyncErrorsRefreshedCallback?.Invoke();
            return jobResult;
        }

        public override void Dispose()
        {
            // Releases the UpSyncFinished handler before base cleanup so later up syncs no longer
            // queue refreshes.
            _upSyncFinishedSubscription?.Dispose();
            base.Dispose();
        }
        #endregion

        #region Internal Class

        private class EntityAndId
        {
            public string Entity { get; set; }
            public int Id { get; set; }
        }


        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the colelction instance of UpSyncErrorItemViewModel
        /// </summary>
        public ObservableCollection<UpSyncErrorItemViewModel> UpSyncErrorRecords
        {
            get { return GetValue<ObservableCollection<UpSyncErrorItemViewModel>>("UpSyncErrorRecords"); }
            set { SetValue<ObservableCollection<UpSyncErrorItemViewModel>>("UpSyncErrorRecords", value); }
        }
        #endregion
    }
}
