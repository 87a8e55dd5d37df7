/*
 * Backs the add and edit screen for a single hours entry. Initialize chooses new or edit mode from
 * whether a key was passed, and Refresh then queues BeginRefresh on the job queue. BeginRefresh
 * builds or loads the HoursDetailModel, fills the code lists and week days from the controller's
 * current period, and sets ModelInstance last. It then raises change notices for the computed
 * properties. Those properties read through to ModelInstance and have empty setters, so bindings
 * see new values only when RefreshDerivedProperties announces them. Insert and Update queue a
 * write job only when the model is dirty, and otherwise call back at once with an empty
 * WriteResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.BusinessRules;


namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Initialize must be called after construction, because BeginRefresh reads ControllerViewModel
    /// and would dereference null without it.
    /// </summary>
    public class HoursDetailViewModel : DetailViewModel
    {
        #region Member Varaiables

        /// <summary>
        /// Primary key of the hours record being edited; null means a new record is being created.
        /// </summary>
        private string _selectedPk;
        /// <summary>
        /// Set while an insert job is queued and cleared in its completion callback, so repeated
        /// Insert calls cannot queue a second insert for the same model.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Set by BeginUpdate when the start time was changed; nothing in this class clears it
        /// again.
        /// </summary>
        private bool _dayChange;

        #endregion

        #region Constructor

        public HoursDetailViewModel()
        {
        }

        public HoursDetailViewModel Initialize(IHoursControllerViewModel controllerViewModel, string hoursPk = null)
        {           
            _selectedPk = hoursPk;

            ControllerViewModel = controllerViewModel;

            // Edit mode depends only on whether a key was supplied; BeginRefresh and the
            // GeneralTaskCode setter both branch on this flag.
            IsInEditMode = _selectedPk != null;

            // Refresh must come after ControllerViewModel is set, because the queued job reads the
            // employee code and period dates from it.
            Refresh();

            return this;
        }

        /// <summary>
        /// Submits a job to refresh the data in the viewmodel
        /// </summary>
        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshHoursDetail", s => BeginRefresh(s),
                    new string[] { "Hours", "GeneralTask", "LaborType" });
        }

        /// <summary>
        /// The data refresh job method.
        /// This will load data required for the ViewModel from the database using a job thread.
        /// </summary>
        /// <returns></returns>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            HoursDetailModel hoursInstance = new HoursDetailModel {};

            if (!IsInEditMode)
            {
                // A new entry is seeded with the controller's selected employee and always starts
                // as general hours, never service-order hours.
                hoursInstance = Dorveren.MobileX.Common.Model.New<HoursDetailModel>(x =>
                {
                    x.Employee = ControllerViewModel.SelectedEmployeeCode;
                    x.TransactionType = TransactionType.General;
                });

                DateTime? nowUtc = DateTimeUtils.GetUtcToday();
                // Today becomes the default day only if it lies inside the controller's displayed
                // period; when browsing an earlier week, StartTime stays unset. Both period dates
                // must be non-null here because .Value is read.
                if (nowUtc >= ControllerViewModel.PeriodLocalStartDate.Value && nowUtc <= ControllerViewModel.PeriodLocalEndDate.Value)
                {
                    hoursInstance.StartTime = nowUtc;
                }
            }
            else
            {
                // In edit mode the record is loaded by key, and its start time is not checked
                // against the controller's period.
                hoursInstance = HoursDetailModel.GetHoursDetail(CommonAppCore.DataConnection, _selectedPk);
            }

            GeneralTasks = AppCore.GetCodeDescriptions<GeneralTask>();
            ServiceTasks = AppCore.GetCodeDescriptions<ServiceTask>();
            LaborTypes = AppCore.GetCodeDescriptions<LaborType>();

            // The selectable days span the controller's period, so these dates must also be set
            // before the job runs, since the casts need non-null values.
            WeekDays = DateTimeUtils.GetDateDescriptionList((DateTime)ControllerViewModel.PeriodLocalStartDate,
                                                            (DateTime)ControllerViewModel.PeriodLocalEndDate);


            // Editability is decided from the built or loaded model and stored through the base
            // class; IsSaveButtonVisible reflects it.
            SetIsChangingAllowed(HoursBusinessRules.CanEdit(hoursInstance));

            // ModelInstance is assigned only after WeekDays and GeneralTasks are filled, so the
            // getters and setters that combine them see complete lists.
            ModelInstance = hoursInstance;

            // Derived properties have no backing value of their own, so bindings learn of the new
            // model only through these notices.
            RefreshDerivedProperties();

            return jobResult;
        }

        #endregion

        #region Public Properties

        public HoursDetailModel ModelInstance
        {
            get
            {
                return GetValue<HoursDetailModel>();
            }
            set
            {
                SetValue(value);
            }
        }

        public IHoursControllerViewModel ControllerViewModel
        {
            get
            {
                return GetValue<IHoursControllerViewModel>();
            }
            set
            {
                SetValue(value);
            }
        }

        public List<CodeDescriptionEntity> GeneralTasks
        {
            get
            {
                return GetValue<List<CodeDescriptionEntity>>();
            }
            set
            {
                SetValue(value);
            }
        }

        public List<CodeDescriptionEntity> ServiceTasks
        {
            get
            {
                return GetValue<List<CodeDescriptionEntity>>();
            }
            set
            {
                SetValue(value);
            }
        }

        public List<CodeDescriptionEntity> LaborTypes
        {
            get
            {
                return GetValue<List<CodeDescriptionEntity>>();
            }
            set
            {
                SetValue(value);
            }
        }

        public List<DateDescription> WeekDays
        {
            get
            {
                return GetValue<List<DateDescription>>();
            }
            set
            {
                SetValue(value);
            }
        }

        #endregion

        #region Derived Public Properties

        public string GeneralTaskCode
        {
            get
            {
                if (ModelInstance != null)
                {
                    return ModelInstance.GeneralTaskCode;
                }
                return null;
            }

            // Unlike the getter, this assumes ModelInstance is loaded. For a new entry the labor
            // type is copied from the matching general task's Code2, or set to null if no task has
            // that code; in edit mode the stored labor type is kept.
            set
            {
                ModelInstance.GeneralTaskCode = value;

                if (!IsInEditMode) 
                {
                    ModelInstance.LaborTypeCode = GeneralTasks.FirstOrDefault(x => x.Code == value)?.Code2;
                }
            }
        }

        public string WeekDayDescription
        {
            get
            {
                if (ModelInstance == null || WeekDays == null)
                {
                    return "";
                }

                // Matching uses exact equality between the UTC date and StartTime, so a start time
                // that also carries a time of day finds no entry and an empty string is returned.
                foreach (var weekDay in WeekDays)
                {
                    if (weekDay.UtcDate == ModelInstance.StartTime)
                    {
                        return weekDay.LocalDateDescription;
                    }
                }

                return "";
            }

            set
            {
                if (ModelInstance == null || WeekDays == null)
                {
                    return;
                }

                // The loop does not stop at a match, so if descriptions repeat, the last one wins;
                // an unknown description leaves StartTime unchanged.
                foreach (var weekDay in WeekDays)
                {
                    if (weekDay.LocalDateDescription == value)
                    {
                        ModelInstance.StartTime = weekDay.UtcDate;
                    }
                }
            }
        }

        public TimeSpan DurationChangeStepSize
        {
            get 
            {
                // With the feature active, a positive configured number of minutes is used, so 10
                // gives a 10-minute step. A null, zero or negative setting, or the feature being
                // off, falls back to 15 minutes.
                if (FeatureActive.Instance.IsActive("ConfigurablePlusMinusStepSize"))
                {
                    var duration = AppCore.ProfileEnvironmentSettings.DurationChangeStepSize;
                    if (duration != null && (int)duration > 0)
                    {
                        return new TimeSpan(0, (int)duration, 0);
                    }
                }

                return new TimeSpan(0, 15, 0); 
            }
            // Assignments are ignored; the value is recomputed from the feature flag and settings
            // on every read.
            set {  }
        }

        public bool IsServiceHours
        {
            get 
            {
                // With no model loaded, this property and IsGeneralHours both report true.
                if (ModelInstance == null || ModelInstance.TransactionType == TransactionType.ServOrder)
                    return true;
                return false;
            }
            set { }
        }

        public bool IsGeneralHours
        {
            get
            {
                if (ModelInstance == null || ModelInstance.TransactionType == TransactionType.General)
                    return true;
                return false;
            }
            set { }
        }

        public bool IsInEditMode
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
            }
        }

        public bool IsApprovedOrProcessed
        {
            get
            {
                return IsApproved || IsProcessed;
            }
            set { }
        }

        public bool IsApproved
        {
            get
            {
                return ModelInstance != null && ModelInstance.Approved;
            }
            set { }
        }

        public bool IsProcessed
        {
            get
            {
                return ModelInstance != null && ModelInstance.Processed;
            }
            set { }
        }

        public bool IsSaveButtonVisible
        {
            get 
            {
                // Follows IsChangingAllowed, which BeginRefresh sets from
                // HoursBusinessRules.CanEdit.
                return IsChangingAllowed; 
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Raises notices for every computed property, so bindings re-read them after ModelInstance
        /// or the lists change.
        /// </summary>
        void RefreshDerivedProperties()
        {
            RaisePropertyChanged("WeekDayDescription");
            RaisePropertyChanged("IsApproved");
            RaisePropertyChanged("IsProcessed");
            RaisePropertyChanged("IsApprovedOrProcessed");
            RaisePropertyChanged("IsServiceHours");
            RaisePropertyChanged("IsGeneralHours");
            RaisePropertyChanged("GeneralTaskCode");
            RaisePropertyChanged("IsSaveButtonVisible");
        }

        #endregion

        #region Dispose

        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion

        #region Insert
        /// <summary>
        /// Submit the job to insert new information
        /// </summary>
        public void Insert(Action<WriteResult> callBack = null)
        {
            // Returns silently, without invoking the callback, while an earlier insert is still
            // pending.
            if(_saving)
            {
                return;
            }
            if (ModelInstance.IsDirty())
            {
                _saving = true;
                // The callback receives the job's WriteResult, and _saving is reset only after the
                // callback has run.
                CommonAppCore.JobQueue.AddJob<WriteResult>("InsertHours", s => BeginInsert(s), r =>
                {
                    if (callBack != null)
                    {
                        callBack(r.Value);
                    }
                    _saving = false;
                }, new String[] { "Hours" });
            }
            else
            {
                // With nothing to write, the caller still gets a callback, carrying a default
                // WriteResult.
                if (callBack != null)
                {
                    callBack(new WriteResult());
                }
            }
        }


        public JobResult<WriteResult> BeginInsert(JobResult<WriteResult> jobResult)
        {
            // Reads ModelInstance when the job runs, not when Insert was called.
            WriteResult writeResult = HoursModel.Insert(CommonAppCore.DataConnection, ModelInstance);
            jobResult.Value = writeResult;
            return jobResult;
        }
        #endregion

        #region Update
        /// <summary>
        /// Submit the job to update the current information
        /// </summary>
        public void Update(Action<WriteResult> callBack = null)
        {
    
            // Unlike Insert, this has no in-progress guard, so repeated calls while the model is
            // dirty each queue an update job.
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("UpdateHours", s => BeginUpdate(s), r =>
                {
                    if (callBack != null)
                    {
                        callBack(r.Value);
                    }
                }, new String[] { "Hours" });
            }
            else
            {
                if (callBack != null)
                {
                    callBack(new WriteResult());
                }
            }
        }


        public JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            // The start-time dirty check is made before the write, and it marks the update as a
            // day change for DayChange.
            if (ModelInstance.PropertyBag["StartTime"].IsDirty())
            {
                _dayChange = true;
            }

            WriteResult writeResult = HoursModel.Update(CommonAppCore.DataConnection, ModelInstance);

            // On a Merge result the not-saved message is published on the event bus, and the
            // result is still handed back to the caller's callback.
            if (writeResult.WriteState == WriteState.Merge)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, 
                                                               CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText,
                                                               CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
            }
                 

            jobResult.Value = writeResult;
            return jobResult;
        }
        #endregion

        /// <summary>
        /// True only for an existing record whose start time changed in an update during this
        /// instance's life; false when no model is loaded.
        /// </summary>
        public bool DayChange
        {
            get
            {
                if (ModelInstance == null)
                    return false;
                return IsInEditMode && _dayChange;
            }
        }

    }
}
