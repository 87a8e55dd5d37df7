/*
 * Presents hours records as list items and groups them into per-day items of the same class, where
 * each day item keeps its hour items in Hours and adds their durations into normal, overtime and
 * total hours for that day. GetHoursItemViewModels loads one item per record, and
 * GetDaysItemViewModels groups them by local start date, attaches each hour to its day and
 * subscribes the day to the hour's DurationChanged. Refresh and Update run their work through the
 * shared job queue under the "Hours" tag. A successful refresh or write raises DurationChanged, so
 * the day recomputes its totals and raises DurationChanged for its own listeners in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// One class serves two roles: an hour item mainly reads its ModelInstance, while a day item
    /// also uses LocalDate, Hours and the per-day totals. Enumerating any instance yields its Hours
    /// children.
    /// </summary>
    public class HoursListItemViewModel : ListItemViewModel, IEnumerable
    {
        /// <summary>
        /// Raised after a refresh replaces the model, after a successful write, and by a day item
        /// after it recomputes its totals, so a change passes from an hour to its day and on to any
        /// listener on the day.
        /// </summary>
        public event System.EventHandler DurationChanged;
        public event WriteResultHandler WriteExceptionOccured;
        public delegate void WriteResultHandler(object myObject, WriteResultArgs myArgs);
        public HoursListItemViewModel()
            : base()
        {
            // Starting at zero gives TotalHoursPerDayDisplayText a defined value before
            // UpdateHoursPerDay has run.
            TotalHoursPerDay = new TimeSpan(0);
        }                       	

        /// <summary>
        /// Returns this so that construction and initialization can be chained. Each call assigns a
        /// new empty Hours collection, which replaces any children added earlier.
        /// </summary>
        public HoursListItemViewModel Initialize(HoursListItemModel modelInstance)
        {
            this.ModelInstance = modelInstance;
            this.Hours = new ObservableCollection<HoursListItemViewModel>();
            return this;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public IEnumerator GetEnumerator()
        {
            // Hours is null until Initialize runs, so an uninitialized item enumerates as an empty
            // array instead of throwing.
            IEnumerable castedObject = Hours;
            if (castedObject != null)
                return castedObject.GetEnumerator();
            else
                return new object[0].GetEnumerator();
        }


        #region Refresh

        public void Refresh()
        {
            // The refresh is queued rather than run inline, and it shares the "Hours" tag with the
            // update, delete and list refresh jobs.
            CommonAppCore.JobQueue.AddJob("RefreshHoursItem",
                (s) =>
                {
                    return this.BeginRefresh(s);
                },
                new string[] { "Hours" });
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            if (ModelInstance == null)
                return jobResult;  // can't do much with that

            // The model is reloaded by the employee and key of the current model. A null result
            // keeps the old model and raises no notifications.
            HoursListItemModel newModel = GetHoursItemModel(ModelInstance.Employee, ModelInstance.Pk);
            if (newModel != null)
            {
                ModelInstance = newModel;
                // An empty property name tells INotifyPropertyChanged listeners that all
                // properties may have changed, because every display text reads from
                // ModelInstance.
                RaisePropertyChanged(string.Empty);
                DurationChanged?.Invoke(this, EventArgs.Empty);
            }

            return jobResult;
        }
        #endregion

        [BindablePropertyView("Model")]
        public HoursListItemModel ModelInstance
        {
            get { return GetValue<HoursListItemModel>(); }
            // Passing "StartDisplayDayName" as well marks that property as dependent on the model,
            // so it is notified along with ModelInstance.
            set { SetValue<HoursListItemModel>(nameof(ModelInstance), value, "StartDisplayDayName"); }
        }

        [BindablePropertyView]
        public DateTime LocalDate
        {
            get { return GetValue<DateTime>(); }
            set { SetValue<DateTime>(value); }
        }

        [BindablePropertyView("TotalHoursPerDay")]
        public TimeSpan TotalHoursPerDay
        {
            get { return GetValue<TimeSpan>(); }
            // The second name makes bindings to TotalHoursPerDayDisplayText update whenever the
            // total changes, because that text has no stored value of its own.
            set { SetValue<TimeSpan>(nameof(TotalHoursPerDay), value, "TotalHoursPerDayDisplayText"); }
        }

        [BindablePropertyView("Total hour per day")]
        public string TotalHoursPerDayDisplayText
        {
            // Reads the stored TotalHoursPerDay value by name, so the text always follows the last
            // value written by the setter.
            get { return DateTimeUtils.TimeSpanToTotalDisplayTime(this.GetValue<TimeSpan>("TotalHoursPerDay")); }
            set { } // just to get rid of the warning, will never get called
        }

        [BindablePropertyView("Normal Hours")]
        public TimeSpan TotalNormalHoursPerDay
        {
            get { return GetValue<TimeSpan>(); }
            set { SetValue<TimeSpan>(value); }
        }

        [BindablePropertyView("Overtime Hours")]
        public TimeSpan TotalOvertimeHoursPerDay
        {
            get { return GetValue<TimeSpan>(); }
            set { SetValue<TimeSpan>(value); }
        }


        [BindablePropertyView("Task Code Description")]
        public string TaskDisplayText
        {
            get
            {
                // Like most getters below, this one dereferences ModelInstance through
                // IsServiceHours, so it needs an item initialized with a non-null model.
                // Transaction types other than service order or general give an empty string.
                if (IsServiceHours)
                    return Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(ServiceTask).Name, ModelInstance.ServiceTaskCode, ModelInstance.ServiceTaskDescription);
                else if (IsGeneralHours)
                    return Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(GeneralTask).Name, ModelInstance.GeneralTaskCode, ModelInstance.GeneralTaskDescription);
                else
                    return "";
            }
            set { } // just to get rid of the warning, will never get called
        }

        [BindablePropertyView("Task Description")]
        public string TaskDescriptionText
        {
            get 
            {
                // Trim drops the separating space when one part is empty. For example, an empty
                // activity description with activity "SO100-3" yields "SO100-3" and not "
                // SO100-3".
                if (IsServiceHours)
                    return (ModelInstance.ActivityDescription + " " + this.ActivityDisplayText).Trim();
                else if (IsGeneralHours)
                    return "";
                else
                    return "";
            }
            set { } // just to get rid of the warning, will never get called
        }

        [BindablePropertyView("Cost Type")]
        public string CostTypeDisplayText
        {
            get 
            {
                if (IsServiceHours)
                {
                    // The label key is the enum's string form, a dot and the record's cost type
                    // string. "ServiceHoursCostType" is passed as a second argument to the lookup.
                    string modelPoperty = Utils.EnumToLnString<ServiceHoursCostType>() + "." + ModelInstance.ServiceHoursCostTypeString;
                    return CommonAppCore.LabelDictionary[modelPoperty, "ServiceHoursCostType"].LabelText;
                }
                else if (IsGeneralHours)
                    return CommonAppCore.LabelDictionary["GeneralHours"].LabelText;
                else
                    return "";
            }
            set { } // just to get rid of the warning, will never get called
        }

        [BindablePropertyView("LaborTypeType")]
        public string LaborTypeDisplayText
        {
            get 
            { 
                return Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(typeof(LaborType).Name, ModelInstance.LaborTypeCode, ModelInstance.LaborTypeDescription); 
            }
            set { } // just to get rid of the warning, will never get called
        }

        [BindablePropertyView("Start")]
        public string StartDisplayTime
        {
            get 
            {
                if (IsServiceHours)
                {
                    // Only service hours show a start, and it is formatted with the short date
                    // format, so the time of day is not shown.
                    return DateTimeUtils.FormatDateTime(ModelInstance.StartTime, DateTimeUtils.DateTimeFormat.ShortDate);
                }
                else
                    return "";
            }
            set { } // just to get rid of the warning, will never get called
        }

        [BindablePropertyView("Activity")]
        public string ActivityDisplayText
        {
            get { return ModelInstance.ServiceOrderCode + '-' + ModelInstance.ActivityLineNumber; }
            set { } // just to get rid of the warning, will never get called
        }

        [BindablePropertyView("Status")]
        public string StatusDisplayText
        {
            get 
            {
                // Processed is checked before Approved, so a record that is both shows only
                // "Processed". A record that is neither shows an empty string.
                if (ModelInstance.Processed)
                    return CommonAppCore.LabelDictionary["Processed"].LabelText;
                else if (ModelInstance.Approved)
                    return CommonAppCore.LabelDictionary["Approved"].LabelText;
                return "";
            }
            set {} // just to get rid of the warning, will never get called
        }



        public TimeSpan DurationChangeStepSize
        {
            get 
            {
                // The configured step is used only while the feature is active and the setting
                // holds a positive value. For example, a setting of 30 gives 30 minutes, while a
                // missing value, a zero or an inactive feature gives the default of 15 minutes.
                if (FeatureActive.Instance.IsActive("ConfigurablePlusMinusStepSize"))
                {
                    if ((AppCore.ProfileEnvironmentSettings.DurationChangeStepSize.HasValue) && ((int)AppCore.ProfileEnvironmentSettings.DurationChangeStepSize.Value > 0))
                    {
                        return new TimeSpan(0, (int)AppCore.ProfileEnvironmentSettings.DurationChangeStepSize.Value, 0);
                    }
                }
                return new TimeSpan(0, 15, 0);
            }
            set { }
        }

        public bool ShowDirtyIndicator
        {
            get
            {
                // Shown only when the profile setting enables it and the model reports HasLock.
                return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && ModelInstance.HasLock;
            }
            set 
            {
            }
        }


        public bool CanEnterHours
        {
            get
            {
                // Only general hours that are neither approved nor processed can be edited.
                // Service hours always return false.
                return (IsGeneralHours && !ModelInstance.Approved && !ModelInstance.Processed);
            }
            set { }
        }

        public bool IsServiceHours
        {
            get 
            { 
                return ModelInstance.TransactionType == TransactionType.ServOrder; 
            }
            set { }

        }
        public bool IsGeneralHours
        {
            get 
            { 
                return ModelInstance.TransactionType == TransactionType.General; 
            }
            set { }
        }

        /// <summary>
        /// Used to notify listening views when the item size changes (as may happen when in compact mode).
        /// </summary>
        public Object SizeChangedEventHandler { get; set; }

        #region Update

        /// <summary>
        /// Errors are cleared before the dirty check. A clean model calls the callback immediately
        /// on the caller's thread with a new WriteResult, while a dirty model calls it from the
        /// job's completion step with the write result.
        /// </summary>
        public void Update(Action<WriteResult, HoursListItemViewModel> callBack = null)
        {
            // clear previous messages
            ModelInstance.ClearErrors();

            // only do something if the model is dirty
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("UpdateHoursDuration",
                    (s) =>
                    {
                        return this.BeginUpdate(s);
                    },
                    (r) =>
                    {
                        // inform interested parties
                        if (callBack != null)
                            callBack(r.Value, this);
                    },
                    new string[] { "Hours" });
            }
            else if (callBack != null)
                callBack(new WriteResult(), this);
        }

        /// <summary>
        /// On success, the ShowDirtyIndicator binding is refreshed and DurationChanged lets the
        /// parent day recompute its totals. A concurrency conflict also shows a stop message, but
        /// other failures reach the caller only through the returned result.
        /// </summary>
        private JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            WriteResult result = null;  // keep the system quiet
            result = HoursModel.Update(CommonAppCore.DataConnection, ModelInstance);

            // The code relies on HoursModel.Update returning a non-null result, because
            // IsSuccessful is read without a check.
            if (result.IsSuccessful)  
            {
                RefreshDerivedBindings();

                DurationChanged?.Invoke(this, EventArgs.Empty);
            }
            else  // write didn't succeed, inform the caller
            {
                if (result.WriteState == WriteState.WriteFailedConCurrencyConflict)
                    CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText,
                        CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText, null, null, null, ShowMessage.Type.Stop));
            }
            jobResult.Value = result;
            return jobResult;
        }
        #endregion

        #region Child Attributes
                
        /// <summary>
        /// ContainerViewModel.Hours. Used to display Title, Tasks, Types
        /// </summary>
        [BindablePropertyView]
        public ObservableCollection<HoursListItemViewModel> Hours
        {
            get { return GetValue<ObservableCollection<HoursListItemViewModel>>(); }
            set { SetValue<ObservableCollection<HoursListItemViewModel>>(value); }
        }
        /// <summary>for internal use only</summary>
        internal void UpdateHoursPerDay()
        {
            // Each child's duration goes to the overtime total or the normal total according to
            // its overtime code. For example, 2h of overtime and 3h of normal hours give normal
            // 3h, overtime 2h and total 5h.
            TimeSpan tsTotalNormal = new TimeSpan(0);
            TimeSpan tsTotalOvertime = new TimeSpan(0);

            foreach (HoursListItemViewModel ivm in this.Hours)
            {
                // Changing the configuration will cause mixed hour types (Overtime / Regular) within the same entered duration. Handle here.
                if (ivm.ModelInstance.OvertimeCode == LaborTypeOvertime.Overtime)
                    tsTotalOvertime = tsTotalOvertime.Add(ivm.ModelInstance.Duration);
                else
                    tsTotalNormal = tsTotalNormal.Add(ivm.ModelInstance.Duration);
            }
            TotalNormalHoursPerDay = tsTotalNormal;
            TotalOvertimeHoursPerDay = tsTotalOvertime;
            // Setting the total last also notifies TotalHoursPerDayDisplayText through its
            // dependent name.
            TotalHoursPerDay = tsTotalNormal.Add(tsTotalOvertime);
        }

        /// <summary>
        /// Bound to each hoursListItem's DurationChanged event.
        /// TotalHoursPerDay here is HoursPerDay for Today only which updates under Hours control to 
        /// HoursPerDay for each day.
        /// </summary>
        public void OnHourDurationChanged(Object sender, EventArgs e)             
        {
            // Totals are recomputed before the event is raised, so listeners that read this day's
            // totals see the new values.
            UpdateHoursPerDay();
            DurationChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region SQL
        public static HoursListItemModel GetHoursItemModel(string employeeCode, string hoursPk)
        {
            return HoursListItemModel.GetSortedHoursItem(employeeCode, hoursPk);
        }

        public static ObservableCollection<HoursListItemViewModel> GetHoursItemViewModels(string employeeCode, DateTime periodStartDate, DateTime periodEndDate)
        {
            // Sorting and filtering by employee and period happen in the model layer. The view
            // models created here have empty Hours collections.
            List<HoursListItemModel> modelsList  = HoursListItemModel.GetSortedHoursItems(employeeCode, periodStartDate, periodEndDate);            
            
            ObservableCollection<HoursListItemViewModel> viewModelCollection = new ObservableCollection<HoursListItemViewModel>();
            foreach (HoursListItemModel model in modelsList)
            {
                HoursListItemViewModel hivm = new HoursListItemViewModel().Initialize(model);
                viewModelCollection.Add(hivm);
            }
            return viewModelCollection;
        }
        /// <summary>
        /// A new day item starts whenever the local start date differs from the previous item's
        /// date, so grouping is only correct when the input is sorted by start time. For example,
        /// 08:00 and 13:00 on one day followed by 09:00 on the next day give two day items holding
        /// two hours and one hour.
        /// </summary>
        public static ObservableCollection<HoursListItemViewModel> GetDaysItemViewModels(ObservableCollection<HoursListItemViewModel> hoursViewModels)
        {
            ObservableCollection<HoursListItemViewModel> daysViewModels = new ObservableCollection<HoursListItemViewModel>();
            DateTime? previousDate = null;//DateTime? is a Nullable value type, as it allows for a null value
            HoursListItemViewModel dayHivm = null;

            foreach (HoursListItemViewModel hivm in hoursViewModels)
            {
                DateTime startTimeLocal = ((DateTime)hivm.ModelInstance.StartTime).ToLocalTime().Date;

                if ((previousDate == null) || (previousDate != startTimeLocal))
                {
                    // The day item shares the ModelInstance of the first hour in its group and
                    // keeps its own LocalDate for display.
                    dayHivm = new HoursListItemViewModel().Initialize(hivm.ModelInstance);
                    dayHivm.LocalDate = startTimeLocal;
                    daysViewModels.Add(dayHivm);
                    previousDate = startTimeLocal;
                }

                hivm.Parent = dayHivm;
                dayHivm.Hours.Add(hivm);
                // This subscription makes any later duration change in the hour recompute the
                // totals of its day.
                hivm.DurationChanged += dayHivm.OnHourDurationChanged;
            }

            // total up hours per day
            foreach (HoursListItemViewModel _dayHivm in daysViewModels)
            {
                _dayHivm.UpdateHoursPerDay();
            }

            return daysViewModels;
        }
        /// <summary>
        /// Only ShowDirtyIndicator is notified here, because it depends on the model's lock state,
        /// which a write can change.
        /// </summary>
        public void RefreshDerivedBindings()
        {
            // Call for a time line label type refresh to the single hour cell.
            this.RaisePropertyChanged("ShowDirtyIndicator");
        }

        #endregion

    }
}
