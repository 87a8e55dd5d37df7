/*
 * View model for creating or editing one task line on an assignment. New and Edit queue background
 * jobs that build ModelInstance; their completion callbacks call Refresh, which applies the edit
 * rule and re-raises every derived property. Start and duration live on the model, while the
 * finish time is kept only in a private field. Each time setter recomputes the other value so that
 * finish equals start plus duration. Insert and Update queue write jobs and hand the WriteResult
 * to the caller's callback. An error message is published only for a foreign key failure on insert
 * or a concurrency conflict on update.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    #region Using directives

    using System;
    using Dorveren.MobileX.Common;
    using System.Collections.Generic;
    using Dorveren.MobileX.MobileService.Core.Entities;
    using Dorveren.MobileX.MobileService.Core.App;
    using Dorveren.MobileX.Common.Lib;
    using Dorveren.MobileX.MobileService.Core.Models;
    using Dorveren.MobileX.MobileService.Core.BusinessRules;
    #endregion

    public class ActivityNewTaskViewModel : DetailViewModel
    {
        /// <summary>
        /// Set by Initialize or New; a null argument to either leaves the earlier assignment in
        /// place. BeginNew dereferences it, so one of them must have supplied an assignment first.
        /// </summary>
        private AssignmentModel _assignment;
        /// <summary>
        /// True while an insert job is queued or running, so repeated Insert calls before its
        /// callback cannot queue a second write.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Finish time exists only in the view model, not on ActivityNewTaskModel. SetFinishTime
        /// derives it as start plus duration, and TaskFinishTime's setter uses it to derive
        /// duration.
        /// </summary>
        private DateTime _taskFinish;

        public void Initialize(AssignmentModel assignment)
        {
            if (assignment != null)
            {
                _assignment = assignment;
            }

            ServiceTasks = AppCore.GetCodeDescriptions<ServiceTask>();
            LaborTypes = AppCore.GetCodeDescriptions<LaborType>();
        }

        public void Refresh()
        {
            // Editability comes from the business rule applied to both the assignment and the
            // current model. RefreshDerivedProperties then notifies bindings and recomputes the
            // finish time.
            SetIsChangingAllowed(TaskBusinessRules.CanTaskBeEdited(_assignment, ModelInstance));
            RefreshDerivedProperties();
        }

        public ActivityNewTaskModel ModelInstance
        {
            get => GetValue<ActivityNewTaskModel>();
            set => SetValue<ActivityNewTaskModel>(value);
        }

        public List<CodeDescriptionEntity> ServiceTasks
        {
            get => GetValue<List<CodeDescriptionEntity>>();
            set => SetValue<List<CodeDescriptionEntity>>(value);
        }

        public List<CodeDescriptionEntity> LaborTypes
        {
            get => GetValue<List<CodeDescriptionEntity>>();
            set => SetValue<List<CodeDescriptionEntity>>(value);
        }

        public string TaskText
        {
            get => GetValue<string>();
            set => SetValue<string>(value);
        }

        public bool IsLaborTextVisible => ModelInstance != null && !string.IsNullOrWhiteSpace(ModelInstance.LaborText);
        /// <summary>
        /// Task text shows only when there is no labor text, and then either the task is not
        /// estimated or TaskText is non-blank.
        /// </summary>
        public bool IsTaskTextVisible => ModelInstance != null && !IsLaborTextVisible && (!ModelInstance.IsEstimated || !string.IsNullOrWhiteSpace(TaskText));
        public bool IsStartTimeVisible => (ModelInstance != null) && (!ModelInstance.Processed);
        public bool IsFinishTimeVisible => IsStartTimeVisible;
        public bool IsServiceTaskCodeEditable => ModelInstance != null && !ModelInstance.IsEstimated && IsChangingAllowed;
        public bool IsLaborTypeCodeEditable => ModelInstance != null && !ModelInstance.IsEstimated && IsChangingAllowed;
        public bool IsInEditMode
        {
            get => GetValue<bool>();
            set => SetValue<bool>(value);
        }
        /// <summary>
        /// These setters discard the value, since the getters always derive the result from
        /// ModelInstance.
        /// </summary>
        public bool IsApprovedOrProcessed
        {
            get { return IsApproved || IsProcessed; }
            set { }
        }
        public bool IsApproved
        {
            get { return ModelInstance != null && ModelInstance.Approved; }
            set { }
        }

        public bool IsProcessed
        {
            get { return ModelInstance != null && ModelInstance.Processed; }
            set { }
        }

        public bool IsSaveButtonVisible => IsChangingAllowed;

        #region Properties from ModelInstance
        public DateTime? TaskStartTime
        {
            get { return ModelInstance?.StartTime; }
            // A null value is ignored, so the start time cannot be cleared here. Only a real
            // change recomputes duration against the current finish time.
            set
            {
                if (ModelInstance == null)
                {
                    return;
                }

                if (value != null)
                {
                    if (ModelInstance.StartTime != value)
                    {
                        ModelInstance.StartTime = value;
                        SetDuration();
                        RaisePropertyChanged("TaskStartTime");
                    }
                }
            }
        }

        /// <summary>
        /// Setting finish keeps the start and recomputes duration. For example, start 09:00 and
        /// finish 10:30 give a duration of 1:30.
        /// </summary>
        public DateTime TaskFinishTime
        {
            get { return _taskFinish; }
            set
            {
                if (ModelInstance == null)
                {
                    return;
                }

                _taskFinish = value;
                SetDuration();
                RaisePropertyChanged("TaskFinishTime");
            }
        }

        public TimeSpan TaskDuration
        {
            get { return ModelInstance != null ? ModelInstance.Duration : new TimeSpan(); }
            set
            {
                if (ModelInstance == null)
                {
                    return;
                }

                // On change, the finish is moved to start plus the new duration. For example,
                // start 09:00 and duration 0:45 move the finish to 09:45.
                if (ModelInstance.Duration != value)
                {
                    ModelInstance.Duration = value;
                    SetFinishTime();
                    RaisePropertyChanged("TaskDuration");
                }
            }
        }

        /// <summary>
        /// Uses the profile's step in minutes when the feature flag is on and the setting is
        /// present and positive. For example, a setting of 30 yields 30 minutes; otherwise the step
        /// is 15 minutes. The setter ignores assignments.
        /// </summary>
        public TimeSpan DurationChangeStepSize
        {
            get
            {
                if (FeatureActive.Instance.IsActive("ConfigurablePlusMinusStepSize")
                    && AppCore.ProfileEnvironmentSettings.DurationChangeStepSize != null
                    && AppCore.ProfileEnvironmentSettings.DurationChangeStepSize.Value > 0)
                {
                    return new TimeSpan(0, (int)AppCore.ProfileEnvironmentSettings.DurationChangeStepSize.Value, 0);
                }

                return new TimeSpan(0, 15, 0);
            }
            set
            {
                return;
            }
        }


        #endregion

        private void SetDuration()
        {
            // With no start time, finish minus finish gives a zero duration.
            ModelInstance.Duration = _taskFinish.Subtract(ModelInstance.StartTime ?? _taskFinish);
            RaisePropertyChanged("TaskDuration");
        }

        private void SetFinishTime()
        {
            if (ModelInstance != null)
            {
                // Reads StartTime.Value, so the model must have a start time whenever this runs;
                // both BeginNew and BeginEdit assign one.
                _taskFinish = ModelInstance.StartTime.Value.Add(ModelInstance.Duration);
                RaisePropertyChanged("TaskFinishTime");
            }
        }

        public void OnServiceTaskCodeChanged()
        {
            GetServiceTaskText();
        }

        public void GetServiceTaskText()
        {
            // Without a model or code, the text is cleared at once, with no job queued.
            if (ModelInstance == null || string.IsNullOrEmpty(ModelInstance.ServiceTaskCode))
            {
                TaskText = "";
                RaisePropertyChanged("IsTaskTextVisible");
                RaisePropertyChanged("TaskText");
                return;
            }

            // Otherwise the lookup runs as a queued job, and bindings are notified only in its
            // completion callback, after TaskText is set.
            CommonAppCore.JobQueue.AddJob("GetServiceTaskText(",
                s => BeginGetServiceTaskText(s),
                r =>
                {
                    RaisePropertyChanged("IsTaskTextVisible");
                    RaisePropertyChanged("TaskText");
                },
                new[] { nameof(Core.Entities.ServiceTask) });
        }

        public JobResult BeginGetServiceTaskText(JobResult jobResult)
        {
            // An unknown code returns null, which leaves the task text empty.
            ServiceTask serviceTask = ServiceTask.ReadServiceTask(CommonAppCore.DataConnection, ModelInstance.ServiceTaskCode);
            TaskText = serviceTask?.TaskText ?? "";
            return jobResult;
        }

        public void New(AssignmentModel assignment = null, Action editCompleted = null)
        {
            // A new task is never in edit mode, unlike the Edit path.
            IsInEditMode = false;

            if (assignment != null)
            {
                _assignment = assignment;
            }

            // The completion callback runs Refresh before editCompleted, so the caller sees edit
            // rules already applied to the new model.
            CommonAppCore.JobQueue.AddJob<ActivityNewTaskModel>("NewTask",
                s => BeginNew(s),
                r =>
                {
                    Refresh();
                    editCompleted?.Invoke();
                },
                new[] { nameof(Core.Entities.HoursAccounting) });
        }

        public JobResult<ActivityNewTaskModel> BeginNew(JobResult<ActivityNewTaskModel> jobResult)
        {
            var model = ActivityNewTaskModel.New(_assignment);

            // The default labor type is looked up from company preferences by the assignment's
            // service department.
            model.LaborTypeCode = AppCore.CompanyPreferences.GetDefaultLaborType(_assignment.ServiceDepartmentCode);

            // The default start is derived from the task items already on this service order and
            // activity line, together with the planned start, which must have a value.
            DateTime defaultStartTime = TaskBusinessRules.DetermineDefaultStartTime(new List<HoursAccountingModel>(ActivityTaskItemModel.GetTaskItems(_assignment.ServiceOrderCode, _assignment.ActivityLineNumber)), _assignment.AssignmentPlannedStartTime.Value);
            model.StartTime = defaultStartTime;

            // ModelInstance must be assigned before GetServiceTaskText, which reads its
            // ServiceTaskCode and queues a further job.
            ModelInstance = model;
            GetServiceTaskText();
            jobResult.Value = ModelInstance;
            return jobResult;
        }

        public void Edit(ActivityTaskItemModel activityTaskItemModel, Action editCompleted = null)
        {
            IsInEditMode = true;
            CommonAppCore.JobQueue.AddJob<ActivityNewTaskModel>("EditTask",
                s => BeginEdit(s, activityTaskItemModel),
                r =>
                {
                    Refresh();
                    editCompleted?.Invoke();
                },
                new[] { nameof(Core.Entities.HoursAccounting) });
        }

        public JobResult<ActivityNewTaskModel> BeginEdit(JobResult<ActivityNewTaskModel> jobResult, ActivityTaskItemModel listItemModel)
        {
            ActivityNewTaskModel model = ActivityNewTaskModel.Read(listItemModel);
            // When no stored task is read, a new model is built from the list item and given a
            // default start.
            if (model == null)
            {
                ModelInstance = UpdatableEntity.New<ActivityNewTaskModel>(listItemModel);
                ModelInstance.StartTime = ModelInstance.DefaultStartTime;

                // Duration choice: a processed line takes its actual duration. An hours accounting
                // line or a non-zero duration takes the estimate. Anything else gets zero.
                if (ModelInstance.Processed)
                {
                    ModelInstance.Duration = ModelInstance.ActualDuration;
                }
                else if (ModelInstance.IsHoursAccountingLine || ModelInstance.Duration != new TimeSpan())
                {
                    ModelInstance.Duration = ModelInstance.EstimatedDuration;
                }
                else
                {
                    ModelInstance.Duration = new TimeSpan();
                }
                // Models built here always get the labour cost type; a read model keeps its own.
                ModelInstance.CostType = HoursAccountingCostType.Labo;
            }
            else
            {
                ModelInstance = model;
            }

            GetServiceTaskText();
            jobResult.Value = ModelInstance;
            return jobResult;
        }

        public void Insert(Action<WriteResult> callBack = null)
        {
            // A call made while a save is pending returns without invoking its callback.
            if (_saving)
            {
                return;
            }

            // An unchanged model is not written, and the callback receives a fresh WriteResult
            // instead.
            if (ModelInstance.IsDirty())
            {
                _saving = true;

                CommonAppCore.JobQueue.AddJob<WriteResult>("InsertTask",
                s => BeginInsert(s),
                r =>
                {
                    callBack?.Invoke(r.Value);

                    // The guard is cleared only in the completion callback, after the caller has
                    // seen the result.
                    _saving = false;
                },
                new[] { nameof(Core.Entities.HoursAccounting) });
                return;
            }

            callBack?.Invoke(new WriteResult());
        }

        public JobResult<WriteResult> BeginInsert(JobResult<WriteResult> jobResult)
        {
            WriteResult result = ModelInstance.Insert();
            // Only a foreign key failure is shown to the user; other failed results are just
            // returned to the callback.
            if (!result.IsSuccessful && result.WriteState == WriteState.Foreign_key_constraint_failed)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText, null, null, null, ShowMessage.Type.Error));
            }
            jobResult.Value = result;
            return jobResult;
        }

        public void Update(Action<WriteResult> callBack = null)
        {
            // A model in the Read state is updated; a model in any other state goes through
            // Insert.
            if (ModelInstance.PropertyBag.PropertyBagState == EntityState.Read)
            {
                if (ModelInstance.IsDirty())
                {
                    CommonAppCore.JobQueue.AddJob<WriteResult>("UpdateTask",
                        s => BeginUpdate(s),
                        r =>
                        {
                            callBack?.Invoke(r.Value);
                        },
                        new[] { nameof(Core.Entities.HoursAccounting) });
                    return;
                }

                // No changes means no job, and the callback gets a fresh WriteResult. This path
                // has no _saving guard.
                callBack?.Invoke(new WriteResult());
            }
            else
            {
                Insert(callBack);
            }
        }

        public JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            // The written record always carries IsChecked as false.
            ModelInstance.IsChecked = false;
            WriteResult result = ModelInstance.Update();

            // A concurrency conflict shows the same labels as the insert failure; other results
            // are only returned.
            if (result.WriteState == WriteState.Concurrency_conflict)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText, null, null, null, ShowMessage.Type.Error));
            }
            jobResult.Value = result;
            return jobResult;
        }

        /// <summary>
        /// Raises change notifications for every computed and model-backed property the view binds
        /// to. It then rebuilds the finish time from start plus duration, which raises
        /// TaskFinishTime again.
        /// </summary>
        private void RefreshDerivedProperties(string activatingPropertyName = null)
        {
            RaisePropertyChanged("IsApproved");
            RaisePropertyChanged("IsProcessed");
            RaisePropertyChanged("IsApprovedOrProcessed");
            RaisePropertyChanged("TaskText");
            RaisePropertyChanged("IsLaborTextVisible");
            RaisePropertyChanged("IsTaskTextVisible");
            RaisePropertyChanged("IsStartTimeVisible");
            RaisePropertyChanged("IsFinishTimeVisible");
            RaisePropertyChanged("IsServiceTaskCodeEditable");
            RaisePropertyChanged("IsLaborTypeCodeEditable");
            RaisePropertyChanged("TaskStartTime");
            RaisePropertyChanged("TaskFinishTime");
            RaisePropertyChanged("IsSaveButtonVisible");

            SetFinishTime();
        }
    }
}
