/*
 * Holds the keys of one visit text entry (service order code, activity line and assignment line),
 * which Initialize sets before it triggers the first refresh. Refresh queues a job tagged "Visit".
 * When the job completes, it invokes the callback given to the constructor. BeginRefresh returns
 * the job result as it receives it, so a refresh only signals the owner through that callback. A
 * weak subscription to SelectedServiceOrderSynced also calls Refresh, and Dispose releases it.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;
using System;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class VisitTextsDetailViewModel : ViewModel
    {
        private TinyMessenger.WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        private Action _dataRefreshedCallback;

        private string _serviceOrderCode;
        private int _activityLineNumber;
        private int _assignmentLineNumber;

        public VisitTextsDetailViewModel(Action dataRefreshedCallback)
        {
            _dataRefreshedCallback = dataRefreshedCallback;
            // The lambda ignores the message content; every synced notification leads to a full
            // refresh.
            _selectedServiceOrderSyncedSubscription = new TinyMessenger.WeakSubscription<SelectedServiceOrderSynced>((x) =>
            {
                Refresh();
            });
        }

        public void Initialize(string serviceOrderCode, int activityLineNumber, int assignmentLineNumber)
        {
            _serviceOrderCode = serviceOrderCode;
            _activityLineNumber = activityLineNumber;
            _assignmentLineNumber = assignmentLineNumber;
            Refresh();
        }

        public override void Dispose()
        {
            _selectedServiceOrderSyncedSubscription?.Dispose();
        }

        public void Refresh()
        {
            // The callback runs only in the job's completion lambda, after BeginRefresh has
            // returned.
            CommonAppCore.JobQueue.AddJob("VisitTextsDetailViewModel", s => BeginRefresh(s), r =>
            {
                _dataRefreshedCallback?.Invoke();
            }, "Visit");
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            return jobResult;
        }

        public string ServiceOrderCode
        {
            get { return _serviceOrderCode; }
        }

        public int ActivityLineNumber
        {
            get { return _activityLineNumber; }
        }

        public int AssignmentLineNumber
        {
            get { return _assignmentLineNumber; }
        }
    }
}
