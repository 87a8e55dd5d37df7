/*
 * Wraps one task line of a service-order activity for a list. The line is a labor line, or an
 * hours-accounting line once HoursAccountingPk is set, and the class derives from its model the
 * flags, durations and display texts the list binds to. Writes go through the shared job queue:
 * Update queues BeginUpdate to save the duration, Confirm queues BeginConfirm to flip and save the
 * checked state, and Refresh queues BeginRefresh to reload the model by its keys. After a
 * successful save or reload the item raises change notifications and asks its parent
 * ActivityTaskViewModel to recompute default start times for all sibling items. Static helpers
 * build the item list for an assignment and stamp one shared default start time on every item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Parent must be an ActivityTaskViewModel, because BeginRefresh and BeginUpdate cast it and
    /// call RefreshDefaultStartTimes on it.
    /// </summary>
    public class ActivityTaskItemViewModel : ListItemViewModel
    {
        /// <summary>
        /// The reload is queued rather than run here, and the job is tagged with the LaborCost and
        /// HoursAccounting names.
        /// </summary>
        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshActivityTaskItem", (JobResult s) =>
            {
                return BeginRefresh(s);
            },
            new string[] { "LaborCost", "HoursAccounting" });
        }

        /// <summary>
        /// Reloads the model by its four keys: order code, activity line, labor line and
        /// hours-accounting key. With no model loaded it returns at once. If the lookup returns
        /// null, the old model is kept and nothing is raised.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            if (ModelInstance == null)
            {
                return jobResult;
            }

            var model = GetTaskItemModel(ModelInstance.ServiceOrderCode, ModelInstance.ActivityLineNumber, ModelInstance.LaborLineNumber, ModelInstance.HoursAccountingPk);
            if (model != null)
            {
                ModelInstance = model;
                // An empty property name signals that every bound property may have changed, since
                // all derived getters read ModelInstance.
                RaisePropertyChanged(string.Empty);
                ((ActivityTaskViewModel)Parent).RefreshDefaultStartTimes();
            }
            return jobResult;
        }

        /// <summary>
        /// Stored in the base class property bag. IsHoursAccountingLine, TaskDuration, IsLocked and
        /// other getters read it without a null check, so they expect a model to be set.
        /// </summary>
        public ActivityTaskItemModel ModelInstance
        {
            get { return GetValue<ActivityTaskItemModel>("ModelInstance"); }
            set { SetValue<ActivityTaskItemModel>("ModelInstance", value); }
        }

        /// <summary>
        /// A line counts as hours accounting once it has a hours-accounting key. BeginUpdate and
        /// BeginConfirm set that key after a first successful save, which turns this from false to
        /// true.
        /// </summary>
        public bool IsHoursAccountingLine
        {
            get
            {
                return ModelInstance.HoursAccountingPk != null;
            }
            set
            {
            }
        }

        /// <summary>
        /// True only for an estimated line with no hours booked that the current engineer does not
        /// handle, meaning HandledByCode is empty or differs from the company preferences'
        /// ServiceEngineerId. Such lines show the default marker and are never treated as checked
        /// or locked.
        /// </summary>
        public bool IsEstimateLine
        {
            get
            {
                bool returnValue = false;
                if (ModelInstance.IsEstimated && !IsHoursAccountingLine)
                {
                    if (String.IsNullOrWhiteSpace(ModelInstance.HandledByCode) ||
                        (ModelInstance.HandledByCode != AppCore.CompanyPreferences.ServiceEngineerId))
                    {
                        returnValue = true;
                    }
                }
                return returnValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Hours-accounting lines and lines handled by the model's own ServiceEngineerId show
        /// recorded time, Duration plus ActualDuration: for example 0:30 plus 1:15 gives 1:45.
        /// Other lines show the estimate. Note that the ownership test here uses the model's
        /// engineer id, while IsEstimateLine and IsLocked use the company preferences.
        /// </summary>
        public TimeSpan TaskDuration
        {
            get
            {
                if (IsHoursAccountingLine || (ModelInstance.HandledByCode == ModelInstance.ServiceEngineerId))
                {
                    return ModelInstance.Duration + ModelInstance.ActualDuration;
                }
                else
                {
                    return DefaultDuration ?? ModelInstance.EstimatedDuration;
                }
            }
            set
            {
            }
        }

        /// <summary>
        /// Step for the plus/minus duration buttons. It is the profile's minute value when the
        /// ConfigurablePlusMinusStepSize feature is on and the setting is present and above zero,
        /// otherwise 15 minutes. For example, a setting of 30 gives 0:30, while null, 0 or a
        /// negative value gives 0:15.
        /// </summary>
        public TimeSpan DurationChangeStepSize
        {
            get
            {
                if (FeatureActive.Instance.IsActive("ConfigurablePlusMinusStepSize"))
                {
                    if (AppCore.ProfileEnvironmentSettings.DurationChangeStepSize != null)
                    {
                        if ((int)AppCore.ProfileEnvironmentSettings.DurationChangeStepSize > 0)
                        {
                            // Minutes above 59 carry into hours, so a setting of 90 gives 1:30.
                            return new TimeSpan(0, (int)AppCore.ProfileEnvironmentSettings.DurationChangeStepSize, 0);
                        }
                    }
                }
                return new TimeSpan(0, 15, 0);
            }
            set
            {
            }
        }

        /// <summary>
        /// Both display texts are empty while no model is loaded. Otherwise
        /// Model.ComposeReadableIdentifier builds them from a code and a description.
        /// </summary>
        public string ServiceTaskDisplayText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return "";
                }
                return Model.ComposeReadableIdentifier(typeof(ServiceTask).Name, ModelInstance.ServiceTaskCode, ModelInstance.ServiceTaskDescription);
            }
            set
            {
            }
        }

        public string LaborTypeDisplayText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return "";
                }
                return Model.ComposeReadableIdentifier(typeof(ServiceTask).Name, ModelInstance.LaborTypeCode, ModelInstance.LaborTypeDescription);
            }
            set
            {
            }
        }

        private TimeSpan GetDefaultDuration()
        {
            return ModelInstance.EstimatedDuration;
        }

        /// <summary>
        /// The approved marker shows only while the line is approved but not yet processed.
        /// </summary>
        public bool ShowApproved
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                else
                {
                    return (ModelInstance.Approved && !ModelInstance.Processed);
                }
            }
            set
            {
            }
        }

        /// <summary>
        /// Always equal to IsEstimateLine.
        /// </summary>
        public bool ShowDefault
        {
            get
            {
                bool returnValue = false;
                if (IsEstimateLine)
                {
                    returnValue = true;
                }
                return returnValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Null for hours-accounting lines, otherwise the model's estimated duration. TaskDuration
        /// uses it for lines not handled by the model's engineer.
        /// </summary>
        public TimeSpan? DefaultDuration
        {
            get
            {
                TimeSpan? returnValue = null;
                if (!IsHoursAccountingLine)
                {
                    returnValue = ModelInstance.EstimatedDuration;
                }
                return returnValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Derived rather than stored. Estimate lines read as unchecked, and any other line without
        /// an hours-accounting key reads as checked. An hours-accounting line reads as checked when
        /// its model flag is set or when the line is locked, for example a saved, unflagged line
        /// with no local change time handled by the current engineer.
        /// </summary>
        public bool IsTaskChecked
        {
            get
            {
                bool returnValue = false;
                if (!(IsEstimateLine))
                {
                    if (IsHoursAccountingLine == false ||
                        ModelInstance.IsChecked == true ||
                        IsLocked == true)
                    {
                        returnValue = true;
                    }
                }
                return returnValue;
            }
            set
            {
                ModelInstance.IsChecked = value;
                RaisePropertyChanged("IsTaskChecked");
            }
        }

        /// <summary>
        /// Editable only when the assignment allows changes and the line is neither locked nor
        /// checked. A non-estimate line without an hours-accounting key always reads as checked, so
        /// such lines are never enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                bool returnValue = true;
                if (IsLocked || IsTaskChecked || (IsChangingAllowed == false) )
                {
                    returnValue = false;
                }

                return returnValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Locks a non-estimate line handled by the current engineer when it is checked or has no
        /// local change time. This applies only if the line is not hours accounting, its
        /// hours-accounting line number was not created locally, or it already has an up-sync queue
        /// id. So a locally created hours line that is not yet queued stays unlocked.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                bool returnValue = false;
                if (!(IsEstimateLine))
                {
                    if (!(IsHoursAccountingLine) || !Model.IsLocallyCreated(ModelInstance.HoursAccountingLineNumber) || ModelInstance.UpSyncQueueId.HasValue)
                    {
                        if (ModelInstance.HandledByCode == AppCore.CompanyPreferences.ServiceEngineerId)
                        {
                            if (ModelInstance.IsChecked == true || ModelInstance.LocalChangeTime == null)
                            {
                                returnValue = true;
                            }
                        }
                    }
                }
                return returnValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Confirming needs a changeable assignment and an unlocked line. IsCompleteEnabled also
        /// requires the line to be unchecked.
        /// </summary>
        public bool IsConfirmAllowed
        {
            get
            {
                return IsChangingAllowed && (IsLocked == false);
            }
            set
            {
            }
        }
        public bool IsUnlocked
        {
            get
            {
                return (IsLocked == false);
            }
            set
            {
            }
        }

        /// <summary>
        /// The dirty marker needs both the profile setting and HasLock on the model, which
        /// BeginUpdate sets after a successful save.
        /// </summary>
        public bool ShowDirtyIndicator
        {
            get
            {
                return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && ModelInstance.HasLock;
            }
            set
            {
            }
        }

        /// <summary>
        /// An unprocessed line without a recorded start falls back to the default start stamped by
        /// FillDefaultStartTimes. Each read records which case applied in IsDefaultStartTime and
        /// raises its change. The unbraced second block works as the else branch, because the first
        /// block always returns.
        /// </summary>
        private DateTime? StartTime
        {
            get
            {
                if (ModelInstance.StartTime == null && !ModelInstance.Processed)
                {
                    IsDefaultStartTime = true;
                    RaisePropertyChanged("IsDefaultStartTime");
                    return ModelInstance.DefaultStartTime;
                }
                {
                    IsDefaultStartTime = false;
                    RaisePropertyChanged("IsDefaultStartTime");
                    return ModelInstance.StartTime;
                }
            }
            set
            {
            }
        }

        /// <summary>
        /// Written by the StartTime getter, so it is only current after StartDisplayTime or
        /// FinishDisplayTime has been read.
        /// </summary>
        public bool IsDefaultStartTime { get; set; }

        public string StartDisplayTime
        {
            get
            {
                return DateTimeUtils.FormatDateTime(StartTime, DateTimeUtils.DateTimeFormat.ShortDate);
            }
            set
            {
            }
        }

        /// <summary>
        /// Finish is start plus TaskDuration: a 08:00 start with 1:45 gives 09:45. A null start
        /// stays null through the ?. operator before formatting.
        /// </summary>
        public string FinishDisplayTime
        {
            get
            {
                return DateTimeUtils.FormatDateTime(StartTime?.Add(TaskDuration), DateTimeUtils.DateTimeFormat.Time);
            }
            set
            {
            }
        }

        /// <summary>
        /// Label texts are looked up by key in the shared label dictionary: Completed for checked
        /// lines, StatusOpen otherwise.
        /// </summary>
        public string TranslatedStatus
        {
            get
            {
                if (IsTaskChecked)
                {
                    return CommonAppCore.LabelDictionary["Completed"].LabelText;
                }
                else
                {
                    return CommonAppCore.LabelDictionary["StatusOpen"].LabelText;
                }
            }
        }

        public bool IsCompleteEnabled
        {
            get
            {
                return (IsConfirmAllowed && IsTaskChecked == false);
            }
        }

        /// <summary>
        /// Continuing needs a changeable, checked line that is neither processed nor approved, and
        /// that is estimated, hours accounting or has a non-zero duration. This reads the model's
        /// own IsHoursAccountingLine flag, which BeginUpdate sets, not the key-based property.
        /// </summary>
        public bool IsContinueEnabled
        {
            get
            {
                return ((IsChangingAllowed)
                        && (IsTaskChecked)
                        && (ModelInstance.Processed == false)
                        && (ModelInstance.Approved == false)
                        && (ModelInstance.IsEstimated || ModelInstance.IsHoursAccountingLine || (ModelInstance.Duration != TimeSpan.Zero)));
            }
        }

        public static ActivityTaskItemModel GetTaskItemModel(string serviceOrderCode, int activityLineNumber, int? laborLineNumber, string hoursAccountingPk)
        {
            return ActivityTaskItemModel.GetTaskItem(serviceOrderCode, activityLineNumber, laborLineNumber, hoursAccountingPk);
        }

        /// <summary>
        /// Loads every task item for the assignment's order and activity line, wraps each one with
        /// the given parent, and keeps the order of the models.
        /// </summary>
        public static List<ActivityTaskItemViewModel> GetTaskItemViewModels(ActivityTaskViewModel parent, AssignmentModel assignmentModel)
        {
            List<ActivityTaskItemModel> modelInstances = ActivityTaskItemModel.GetTaskItems(assignmentModel.ServiceOrderCode, assignmentModel.ActivityLineNumber).ToList<ActivityTaskItemModel>();
            List<ActivityTaskItemViewModel> itemViewModels = new List<ActivityTaskItemViewModel>();
            foreach (ActivityTaskItemModel modelInstance in modelInstances)
            {
                ActivityTaskItemViewModel itemViewModel = new ActivityTaskItemViewModel
                {
                    Parent = parent,
                    ModelInstance = modelInstance
                };
                itemViewModels.Add(itemViewModel);
            }
            // Default start times are filled only when the assignment has a planned start time.
            if (assignmentModel.AssignmentPlannedStartTime.HasValue)
                FillDefaultStartTimes(itemViewModels, assignmentModel.AssignmentPlannedStartTime.Value);
            return itemViewModels;
        }

        /// <summary>
        /// Computes a single default start from all item models together, passed as
        /// HoursAccountingModel, and the assignment start. That same value is then stamped on every
        /// item. No change notifications are raised here; RefreshDefaultStartTimes raises them
        /// afterwards.
        /// </summary>
        public static void FillDefaultStartTimes(List<ActivityTaskItemViewModel> itemViewModels, DateTime assignmentStartTime)
        {
            DateTime defaultStartTime = TaskBusinessRules.DetermineDefaultStartTime(new List<HoursAccountingModel>(itemViewModels.Select(x => x.ModelInstance)), assignmentStartTime);
            foreach (ActivityTaskItemViewModel itemViewModel in itemViewModels)
            {
                itemViewModel.ModelInstance.DefaultStartTime = defaultStartTime;
            }
        }

        /// <summary>
        /// Publishes an edit request with this item as sender and the given item as target, which
        /// need not be the same object.
        /// </summary>
        public void StartEditTask(ActivityTaskItemViewModel _taskItemViewModel)
        {
            CommonAppCore.EventBus.Publish(new TaskEditCommand(this, _taskItemViewModel));
        }

        /// <summary>
        /// Writes the new duration to the model, then leaves it to Update to decide whether a save
        /// is needed.
        /// </summary>
        public void DurationChanged(TimeSpan duration, Action<WriteResult, ActivityTaskItemViewModel> callBack = null)
        {
            ModelInstance.Duration = duration;
            Update(callBack);
        }

        /// <summary>
        /// A dirty model is saved by a queued BeginUpdate, and its WriteResult goes to callBack
        /// when the job completes. A clean model skips the job: callBack gets a new WriteResult at
        /// once and the bindings are refreshed.
        /// </summary>
        public void Update(Action<WriteResult, ActivityTaskItemViewModel> callBack = null)
        {
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>("SaveActivityTask", (JobResult<WriteResult> s) =>
                {
                    return BeginUpdate(s);
                },
                (r) =>
                {
                    if (callBack != null)
                    {
                        callBack(r.Value, this);
                    }
                },
                new string[] { InfoType.HoursAccounting.ToString() });
            }
            else
            {
                if (callBack != null)
                {
                    callBack(new WriteResult(), this);
                }
                RefreshDerivedBindings();
            }
        }

        /// <summary>
        /// A line without an hours-accounting key gets a new labor entity, filled from the model's
        /// keys and codes, the current engineer and the default start. A keyed line is read from
        /// the data connection instead. Either way, only the duration is then written, through
        /// SaveTaskDuration.
        /// </summary>
        public JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            HoursAccounting hoursAccountingEntity;
            if (ModelInstance.HoursAccountingPk == null)
            {
                hoursAccountingEntity = HoursAccounting.New<HoursAccounting>();
                hoursAccountingEntity.Pk = ModelInstance.HoursAccountingPk;

                hoursAccountingEntity.ServiceOrderCode = this.ModelInstance.ServiceOrderCode;
                hoursAccountingEntity.ActivityLineNumber = this.ModelInstance.ActivityLineNumber;
                hoursAccountingEntity.LaborLineNumber = this.ModelInstance.LaborLineNumber;
                hoursAccountingEntity.ServiceEngineerId = AppCore.CompanyPreferences.ServiceEngineerId;
                hoursAccountingEntity.ServiceTaskCode = this.ModelInstance.ServiceTaskCode;
                hoursAccountingEntity.LaborTypeCode = this.ModelInstance.LaborTypeCode;
                hoursAccountingEntity.CostType = HoursAccountingCostType.Labo;
                hoursAccountingEntity.StartTime = this.ModelInstance.DefaultStartTime;
            }
            else
            {
                hoursAccountingEntity = CommonAppCore.DataConnection.Read<HoursAccounting>(ModelInstance.HoursAccountingPk);
            }

            // If a keyed record can no longer be read, an error message is published and the job
            // returns without setting Value, so the Update callback gets whatever Value the job
            // result already held.
            if (hoursAccountingEntity == null)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this,
                   CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText,
                   CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText,
                   type: Common.Lib.ShowMessage.Type.Error));
                return jobResult;
            }

            hoursAccountingEntity.Duration = ModelInstance.Duration;
            WriteResult writeResult = HoursAccounting.SaveTaskDuration(CommonAppCore.DataConnection, hoursAccountingEntity);

            // On success the model takes the stored line number, key and start time, and is marked
            // as hours accounting with a lock. Its original values are reset so it reads as clean.
            // Siblings' default starts are then recomputed, since DetermineDefaultStartTime reads
            // every item's model.
            if (writeResult.IsSuccessful)
            {
                ModelInstance.HoursAccountingLineNumber = hoursAccountingEntity.HoursAccountingLineNumber;                
                ModelInstance.HoursAccountingPk = hoursAccountingEntity.Pk;
                ModelInstance.HasLock = true;
                ModelInstance.StartTime = hoursAccountingEntity.StartTime;
                ModelInstance.IsHoursAccountingLine = true;

                ModelInstance.UpdateOriginalValues();
                RefreshDerivedBindings();
                ((ActivityTaskViewModel)Parent).RefreshDefaultStartTimes();
            }
            jobResult.Value = writeResult;
            return jobResult;
        }

        /// <summary>
        /// Queues BeginConfirm, tagged with the Task info type, and passes its WriteResult to
        /// callBack.
        /// </summary>
        public void Confirm(Action<WriteResult, ActivityTaskItemViewModel> callBack = null)
        {
            CommonAppCore.JobQueue.AddJob<WriteResult>("ConfirmTask", (JobResult<WriteResult> s) =>
            {
                return BeginConfirm(s);
            },
            (r) =>
            {
                if (callBack != null)
                {
                    callBack(r.Value, this);
                }
            },
            new string[] { InfoType.Task.ToString() });
        }

        private JobResult<WriteResult> BeginConfirm(JobResult<WriteResult> jobResult)
        {
            // The checked state is flipped before the write so it is saved with the new value (marked
            // dirty: a flag read as true counts as clean once cleared). On failure it is flipped back
            // to match the stored record.
            this.IsTaskChecked = !this.IsTaskChecked;
            ModelInstance.PropertyBag.SetDirty(new List<string> { nameof(ModelInstance.IsChecked) });

            // If no default start is set, it is taken from the parent's effective assignment start
            // before writing.
            if (!ModelInstance.DefaultStartTime.HasValue)
            {
                ModelInstance.DefaultStartTime = ((ActivityTaskViewModel)Parent).ModelInstance.AssignmentEffectiveStartTime;
            }

            // A line whose hours-accounting line number is 0 gets the Labo cost type, the same
            // type BeginUpdate gives to new entities.
            if (ModelInstance.HoursAccountingLineNumber == 0)
            {
                ModelInstance.CostType = HoursAccountingCostType.Labo;
            }

            WriteResult writeResult = HoursAccountingModel.Confirm(CommonAppCore.DataConnection, ModelInstance, null, Dorveren.MobileX.Common.UpdateAction.UpdatedRecord, false);
            
            // After the first successful confirm of a line with no key, the model's own Pk becomes
            // its hours-accounting key, which makes IsHoursAccountingLine true.
            if (writeResult.IsSuccessful && ModelInstance.HoursAccountingPk == null)
            {
                ModelInstance.HoursAccountingPk = ModelInstance.Pk;
            }

            if (writeResult.IsSuccessful)
            {
                RefreshDerivedBindings();
            }
            else
            {
                this.IsTaskChecked = !this.IsTaskChecked;
                // Only a missing updatable record shows an error message. Other failures are
                // reported only through the returned WriteResult.
                if (writeResult.WriteState == WriteState.NoUpdatableRecordFound)
                {
                    CommonAppCore.EventBus.Publish(new ShowMessage(this,
                   CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText,
                   CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText,
                   type: Common.Lib.ShowMessage.Type.Error));
                }
            }

            jobResult.Value = writeResult;
            return jobResult;
        }

        /// <summary>
        /// Registering hours needs both a changeable assignment and the company's
        /// IsRegisterHoursAllowed setting.
        /// </summary>
        public bool IsUpdateAllowed
        {
            get
            {
                return IsChangingAllowed && AppCore.CompanyPreferences.IsRegisterHoursAllowed;
            }
            set
            {
            }
        }

        /// <summary>
        /// Raises the properties that depend on duration, start time, lock and checked state. Call
        /// it after changing the model outside the property setters.
        /// </summary>
        public void RefreshDerivedBindings()
        {
            RaisePropertyChanged("TaskDuration");
            RaisePropertyChanged("IsEnabled");
            RaisePropertyChanged("StartDisplayTime");
            RaisePropertyChanged("FinishDisplayTime");
            RaisePropertyChanged("ShowDirtyIndicator");
            RaisePropertyChanged("ShowApproved");
            RaisePropertyChanged("IsCompleteEnabled");
            RaisePropertyChanged("IsContinueEnabled");
            RaisePropertyChanged("TranslatedStatus");
        }
    }
}
