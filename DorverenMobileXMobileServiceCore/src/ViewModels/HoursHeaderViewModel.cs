/*
 * Drives the weekly hours overview for one employee and serves as the IHoursControllerViewModel
 * that the detail screen reads its employee and period from. Setting SelectedLocalDate recomputes
 * the week's start and end dates and raises PeriodChanged. ChangePeriod moves that date by whole
 * weeks, but only within a viewing window fixed in Initialize from HoursBusinessRules. DataChanged
 * is raised when an Hours entity is submitted or a down sync brings Hours. The Employee record is
 * loaded on a job thread, while the weekly totals are only stored here and must be set from
 * outside.
 */
using System;
using System.Linq;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.BusinessRules;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class HoursHeaderViewModel : GeneralViewModel, IHoursControllerViewModel
    {
        #region Member variables

        /// <summary>
        /// Weak subscriptions created in Initialize and disposed in Dispose; each one forwards
        /// matching messages to OnDataChange.
        /// </summary>
        TinyMessenger.WeakSubscription<EntitySubmitted> _entitySubmittedSubscription;
        
        TinyMessenger.WeakSubscription<DownSyncFinished> _downSyncFinishedSubscription;

        /// <summary>
        /// Earliest and latest local dates of the viewing window, set once in Initialize and used
        /// as the bounds for ChangePeriod and the previous/next flags.
        /// </summary>
        private DateTime _startLocalVisiblePeriod;

        private DateTime _endLocalVisiblePeriod;

        #endregion

        #region Event Handling

        public event EventHandler PeriodChanged;

        public event EventHandler DataChanged;

        #endregion

        #region Constructor

        public HoursHeaderViewModel()
        {
        }

        /// <summary>
        /// Must be called once after construction. The order matters, because the enable flags read
        /// the window bounds that are set just before them.
        /// </summary>
        public void Initialize()
        {
            _entitySubmittedSubscription = new TinyMessenger.WeakSubscription<EntitySubmitted>(x =>
            {
                // Only submissions whose content names the Hours entity trigger a data change.
                if (x.Content == "Hours")
                {
                    OnDataChange(this, new EventArgs());
                }
            });

            _downSyncFinishedSubscription =
                new TinyMessenger.WeakSubscription<DownSyncFinished>(m =>
                {
                    // Reacts only to sync statuses strictly between Undetermined and
                    // FailedToDownloadMetaData, and only when Hours was among the downloaded
                    // entities.
                    if (m.Content > SyncServiceStatus.Undetermined && m.Content < SyncServiceStatus.FailedToDownloadMetaData)
                    {
                        if (m.SyncServiceResult.DownSyncEntities.Exists(x => x.Name == "Hours"))
                        {
                            OnDataChange(this, new EventArgs());
                        }
                    }
                });

            SelectedEmployeeCode = AppCore.CompanyPreferences.ServiceEngineerId;

            // Setting the date already fills the period dates and raises PeriodChanged, before the
            // viewing window fields are computed.
            SelectedLocalDate = DateTime.Now.Date;

            // The window is derived from today's date only, so later period changes do not move
            // it.
            _startLocalVisiblePeriod = HoursBusinessRules.GetViewingPeriodStartDate(SelectedLocalDate);
            _endLocalVisiblePeriod = HoursBusinessRules.GetViewingPeriodEndDate(SelectedLocalDate);

            RaisePropertyChanged("IsPreviousPeriodEnabled");
            RaisePropertyChanged("IsNextPeriodEnabled");

            Refresh();
        }

        #endregion

        #region Refresh

        /// <summary>
        /// Submits a job to refresh the data in the viewmodel
        /// </summary>
        public void Refresh()
        {
            // Once the employee is loaded, the completion step raises notices for the two display
            // texts computed from it and from the period.
            CommonAppCore.JobQueue.AddJob("RefreshHoursHeader", s => BeginRefresh(s), r => RefreshDerivedProperties(),
                    new String[] { "Hours" });
        }
        
        /// <summary>
        /// The data refresh job method.
        /// This will load data required for the ViewModel from the database using a job thread.
        /// </summary>
        /// <returns></returns>
        private JobResult BeginRefresh(JobResult jobResult)
        {
            // Runs on the job thread and uses the employee code set in Initialize.
            Employee = Dorveren.MobileX.Common.Entities.Employee.FindEmployeeByCode(CommonAppCore.DataConnection, SelectedEmployeeCode);

            return jobResult;
        }

        #endregion

        #region Dispose

        public override void Dispose()
        {
            // Either subscription may still be null if Initialize was never called.
            if (_entitySubmittedSubscription != null)
            {
                _entitySubmittedSubscription.Dispose();
            }

            if (_downSyncFinishedSubscription != null)
            {
                _downSyncFinishedSubscription.Dispose();
            }

            base.Dispose();
        }
        #endregion

        #region Public Properties

        public string SelectedEmployeeCode
        {
            get
            {
                return GetValue<string>();
            }

            set
            {
                SetValue(value);
            }
        }

        public DateTime SelectedLocalDate
        {
            get
            {
                return GetValue<DateTime>();
            }

            set
            {
                // Stores the date, derives the bounds of the week containing it through
                // DateTimeUtils, and then notifies PeriodChanged listeners even if the week did
                // not change.
                SetValue(value);

                PeriodLocalStartDate = DateTimeUtils.GetFirstDateOfTheWeek(value);
                PeriodLocalEndDate = DateTimeUtils.GetLastDateOfTheWeek(value);

                OnPeriodChange(this, new EventArgs());
            }
        }

        public DateTime? PeriodLocalStartDate
        {
            get
            {
                return GetValue<DateTime?>();
            }

            set
            {
                // PeriodDisplayText is passed as a dependent property name, since it is computed
                // from both period dates.
                SetValue(nameof(PeriodLocalStartDate), value, "PeriodDisplayText");
            }
        }

        public DateTime? PeriodLocalEndDate
        {
            get
            {
                return GetValue<DateTime?>();
            }

            set
            {
                SetValue(nameof(PeriodLocalEndDate), value, "PeriodDisplayText");
            }
        }

        public string PeriodDisplayText
        {
            get
            {
                // Null until both period dates are set.
                if ((PeriodLocalStartDate == null) || (PeriodLocalEndDate == null))
                {
                    return null;
                }

                return GenericDateFormatter.GetFormattedPeriod((DateTime)this.PeriodLocalStartDate, (DateTime)this.PeriodLocalEndDate, false);
            }

            set
            {
            }
        }

        public Dorveren.MobileX.Common.Entities.Employee Employee
        {
            get
            {
                return GetValue<Dorveren.MobileX.Common.Entities.Employee>();
            }
            set
            {
                SetValue(value);
            }
        }

        public string EmploymentHoursPerWeekDisplayText
        {
            get
            {
                if (Employee != null)
                {
                    // Converts the employee's weekly contract hours to a TimeSpan before
                    // formatting, so 37.5 becomes 37 hours 30 minutes.
                    return DateTimeUtils.TimeSpanToTotalDisplayTime(TimeSpan.FromHours(Employee.EmploymentHoursPerWeek));
                }
                return "";
            }
            set { }
        }

        /// <summary>
        /// The three totals below are only stored here; each setter names its display text as the
        /// dependent property.
        /// </summary>
        public TimeSpan TotalHoursPerWeek
        {
            get
            {
                return GetValue<TimeSpan>();
            }
            set
            {
                SetValue(nameof(TotalHoursPerWeek), value, "TotalHoursPerWeekDisplayText");
            }
        }

        public string TotalHoursPerWeekDisplayText
        {
            get
            {
                return DateTimeUtils.TimeSpanToTotalDisplayTime(TotalHoursPerWeek);
            }
            set { }
        }

        public TimeSpan TotalNormalHoursPerWeek
        {
            get
            {
                return GetValue<TimeSpan>();
            }
            set
            {
                SetValue(nameof(TotalNormalHoursPerWeek), value, "TotalNormalHoursPerWeekDisplayText");
            }
        }

        public string TotalNormalHoursPerWeekDisplayText
        {
            get
            {
                return DateTimeUtils.TimeSpanToTotalDisplayTime(TotalNormalHoursPerWeek);
            }
            set { }
        }

        public TimeSpan TotalOvertimeHoursPerWeek
        {
            get
            {
                return GetValue<TimeSpan>();
            }
            set
            {
                SetValue(nameof(TotalOvertimeHoursPerWeek), value, "TotalOvertimeHoursPerWeekDisplayText");
            }
        }

        public string TotalOvertimeHoursPerWeekDisplayText
        {
            get
            {
                return DateTimeUtils.TimeSpanToTotalDisplayTime(TotalOvertimeHoursPerWeek);
            }
            set { }
        }

        /// <summary>
        /// The date moves by whole weeks. Moving forward is accepted only if the target week starts
        /// no later than the window end, and moving back only if it ends no earlier than the window
        /// start; for example, +1 from the window's last week is rejected. A rejected move changes
        /// nothing, and zero does nothing. The enable flags are re-announced in every case.
        /// </summary>
        public void ChangePeriod(Int32 numberOfWeeks)
        {
            if (numberOfWeeks > 0)
            {
                if (DateTimeUtils.GetFirstDateOfTheWeek(SelectedLocalDate.AddDays(numberOfWeeks * 7)) <= _endLocalVisiblePeriod)
                {
                    SelectedLocalDate = SelectedLocalDate.AddDays(numberOfWeeks * 7);                    
                }
            }
            else if (numberOfWeeks < 0)
            {
                if (DateTimeUtils.GetLastDateOfTheWeek(SelectedLocalDate.AddDays(numberOfWeeks * 7)) >=  _startLocalVisiblePeriod)
                {
                    SelectedLocalDate = SelectedLocalDate.AddDays(numberOfWeeks * 7);
                }
            }

            RaisePropertyChanged("IsPreviousPeriodEnabled");
            RaisePropertyChanged("IsNextPeriodEnabled");
        }

        public bool IsPreviousPeriodEnabled
        {
            get
            {
                // Uses exact equality with the window start, so the button is disabled only when
                // the shown week begins on exactly that date.
                return !(PeriodLocalStartDate == _startLocalVisiblePeriod);
            }
        }

        public bool IsNextPeriodEnabled
        {
            get
            {
                // Likewise, this is disabled only when the shown week ends exactly on the window
                // end.
                return !(PeriodLocalEndDate == _endLocalVisiblePeriod);
            }
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Needed because these texts have no backing value and change when Employee or the period
        /// is set.
        /// </summary>
        void RefreshDerivedProperties()
        {
            RaisePropertyChanged("PeriodDisplayText");
            RaisePropertyChanged("EmploymentHoursPerWeekDisplayText");
        }
        #endregion

        #region Event Raisers
        /// <summary>
        /// Raised on every SelectedLocalDate assignment, including the first one in Initialize.
        /// </summary>
        public void OnPeriodChange(object sender, EventArgs e)
        {
            if (PeriodChanged != null)
                PeriodChanged(sender, e);
        }

        /// <summary>
        /// Called from both message subscriptions, with this view model as the sender.
        /// </summary>
        public void OnDataChange(object sender, EventArgs e)
        {
            if (DataChanged != null)
                DataChanged(sender, e);
        }
        #endregion
        
    }
}
