/*
 * Backs a page that shows one serialized item's physical breakdown, identified by item code and
 * serial number. Initialize stores the item, and stores a service order activity and change
 * callback only when a feature flag and a company preference both allow it, then queues a refresh.
 * The queued work reads the activity's assignment to decide whether editing is allowed and loads
 * the activity description, and its completion re-raises ActivityKey. A separate trail records the
 * items navigated through, for building a parent list.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;


namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class PhysicalBreakdownPageViewModel : ViewModel
    {
        private Action _serviceOrderActivityChangedCallback;
        private IAssignmentKey _serviceOrderActivity;
        private string _activityDescription;
        private bool _isEditAssignmentAllowed;
        /// <summary>
        /// Navigation trail in visiting order; NavigationParentList returns this same instance, so
        /// holders of it see every later Add, Clear or truncation.
        /// </summary>
        private List<SerializedItem> _navigationParentList = new List<SerializedItem>();

        public PhysicalBreakdownPageViewModel() { }

        public void Initialize(string itemCode, string serialNumber, IAssignmentKey serviceOrderActivity, Action serviceOrderActivityChangedCallback)
        {
            ItemCode = itemCode;
            SerialNumber = serialNumber;
            // Without both the flag and the preference, the activity and callback are not stored
            // here, so BeginRefresh skips the assignment lookup and IsServiceOrderActivityVisible
            // stays false on a fresh instance.
            if (FeatureActive.Instance.IsActive("UpdatePhysicalBreakdownByServiceOrderMaterial") && AppCore.CompanyPreferences.IsUpdatingPhysicalBreakdownFromServiceOrderMaterialAllowed)
            {
                _serviceOrderActivity = serviceOrderActivity;
                _serviceOrderActivityChangedCallback = serviceOrderActivityChangedCallback;
            }
            Refresh();
        }

        public override void Dispose()
        {
        }

        public void Refresh()
        {
            // Queued under the "PhysicalBreakdown" tag; the first delegate does the data reads and
            // the second only raises ActivityKey, whose text depends on the description the first
            // one loads.
            CommonAppCore.JobQueue.AddJob("RefreshPhysicalBreakdownPage",
                (jobResult) => BeginRefresh(jobResult),
                (r) =>
                {
                    RefreshDerivedProperties();
                }, new string[] { "PhysicalBreakdown" });
        }

        private JobResult BeginRefresh(JobResult jobResult)
        {
            if (_serviceOrderActivity != null)
            {
                AssignmentModel model = AssignmentModel.GetAssignmentModel(CommonAppCore.DataConnection, _serviceOrderActivity);
                IsEditAssignmentAllowed = AssignmentBusinessRules.CanAssignmentBeEdited(model);
                // The null-conditional leaves the description null when no activity row exists for
                // that service order code and line number.
                _activityDescription = CommonAppCore.DataConnection.Read<Activity>(Activity.GetActivityPk(_serviceOrderActivity.ServiceOrderCode, _serviceOrderActivity.ActivityLineNumber))?.Description;
            }

            return jobResult;
        }

        public string ItemCode
        {
            get { return GetValue<string>("ItemCode"); }
            set { SetValue<string>("ItemCode", value); }
        }

        public string SerialNumber
        {
            get { return GetValue<string>("SerialNumber"); }
            set { SetValue<string>("SerialNumber", value); }
        }

        public List<SerializedItem> NavigationParentList
        {
            get { return _navigationParentList; }
        }

        public string SearchText
        {
            get { return GetValue<string>("SearchText"); }
            set { SetValue<string>("SearchText", value); }
        }

        public IAssignmentKey ServiceOrderActivity
        {
            get { return _serviceOrderActivity; }
            set
            {
                _serviceOrderActivity = value;
                RaisePropertyChanged("ServiceOrderActivity");
                RaisePropertyChanged("IsServiceOrderActivityVisible");
                RaisePropertyChanged("ActivityKey");
                // The owner's callback from Initialize runs after bindings are told of the new
                // activity; _activityDescription is not reloaded here, so ActivityKey keeps the
                // last refreshed description until Refresh runs again.
                _serviceOrderActivityChangedCallback.Invoke();
            }
        }

        public string ActivityKey
        {
            get
            {
                if (ServiceOrderActivity == null)
                {
                    return null;
                }

                return ServiceOrderActivity.ServiceOrderCode + "-" + ServiceOrderActivity.ActivityLineNumber.ToString() + " " + _activityDescription;
            }
            set
            {

            }
        }

        public bool IsServiceOrderActivityVisible
        {
            get { return _serviceOrderActivity != null; }
        }

        public bool IsEditAssignmentAllowed
        {
            get { return _isEditAssignmentAllowed; }
            set
            {
                _isEditAssignmentAllowed = value;
                RaisePropertyChanged("IsEditAssignmentAllowed");
            }
        }

        public void ClearNavigationParentList()
        {
            _navigationParentList.Clear();
        }

        public void TruncatedNavigationParentList(string item, string serialNumber)
        {
            if (_navigationParentList.Count == 0)
            {
                return;
            }
            int itemIndex = -1;

            // No break, so with duplicate entries the last match wins and truncation cuts at the
            // latest visit of that item.
            for(int number = 0; number < _navigationParentList.Count; number++)
            {
                if(_navigationParentList[number].ItemCode == item && _navigationParentList[number].SerialNumber == serialNumber)
                {
                    itemIndex = number;
                }
            }

            if(itemIndex > -1)
            {
                // Removes from the end down to and including the match, e.g. [A, B, C] truncated
                // at B leaves [A]; an item not in the trail empties it.
                for(int number = _navigationParentList.Count - 1; number >= itemIndex; number--)
                {
                    _navigationParentList.RemoveAt(number);
                }
            }
            else
            {
                _navigationParentList.Clear();
            }
        }

        public void AddToNavigationParentList(string item, string serialNumber)
        {
            _navigationParentList.Add(new SerializedItem { ItemCode = item, SerialNumber = serialNumber });
        }

        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("ActivityKey");
        }
    }
}
