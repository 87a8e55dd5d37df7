/*
 * Wraps one travel-time line of an activity for a list view and derives its display and enabling
 * state from the ActivityTravelTimeItemModel held in ModelInstance. Most getters recompute from
 * the model on every read, and they build on each other: IsChecked, IsLocked and IsEstimateLine
 * all rest on IsHoursAccountingLine, and Status and the enabling flags rest on those. Writes run
 * through the shared job queue. Update inserts or updates an hours-accounting row, and Confirm
 * toggles the checked state and confirms the row; both call RefreshDerivedBindings on success and
 * then hand the WriteResult to an optional callback. ServiceTaskDisplayText falls back to static
 * defaults that ActivityTravelTimeViewModel.BeginRefresh fills before it builds the items.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityTravelTimeItemViewModel : ListItemViewModel
    {
        /// <summary>
        /// Queues the reload instead of running it inline, passing the job name and the OtherCost
        /// and HoursAccounting entity names to the job queue along with the work delegate.
        /// </summary>
        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshActivityTravelTimeItem", s => BeginRefresh(s), new[] { nameof(OtherCost), nameof(HoursAccounting) });
        }

        /// <summary>
        /// Reloads the model by the current line's keys and swaps it in only when a row is found,
        /// so a failed lookup keeps the old data. Without a model it does nothing.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            if (ModelInstance == null)
            {
                return jobResult;
            }

            var modelInstance = GetTravelTimeItemModel(ModelInstance.ServiceOrderCode, ModelInstance.ActivityLineNumber, ModelInstance.OtherCostLineNumber, ModelInstance.HoursAccountingPk);

            if (modelInstance != null)
            {
                this.ModelInstance = modelInstance;
                // An empty property name is the INotifyPropertyChanged convention for "every
                // property may have changed", so one call covers all the derived getters.
                RaisePropertyChanged(string.Empty);
            }

            return jobResult;
        }

        public ActivityTravelTimeItemModel ModelInstance
        {
            get { return GetValue<ActivityTravelTimeItemModel>(nameof(ModelInstance)); }
            set { SetValue(nameof(ModelInstance), value); }
        }

        /// <summary>
        /// These are static and shared by every item. ActivityTravelTimeViewModel.BeginRefresh sets
        /// both from the assignment's service department before building items, and they are shown
        /// for lines without an hours-accounting key.
        /// </summary>
        public static string DefaultServiceTaskCode = "";
        public static string DefaultServiceTaskDescription = "";

        public string ServiceTaskDisplayText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return "";
                }

                // If this is an HA line.
                if (!string.IsNullOrWhiteSpace(ModelInstance.HoursAccountingPk))
                {
                    return Model.ComposeReadableIdentifier(nameof(ServiceTask), ModelInstance.ServiceTaskCode, ModelInstance.ServiceTaskDescription);
                }
                else
                {
                    // If this is an EST line that has not been confirmed or continued.
                    return Model.ComposeReadableIdentifier(nameof(ServiceTask), DefaultServiceTaskCode, DefaultServiceTaskDescription);
                }
            }
            set { }
        }

        /// <summary>
        /// A running travel (IsTravelStart) is measured from StartTime to now; a null StartTime
        /// gives zero, because now minus now is zero. The result of every branch is rounded up by
        /// DateTimeUtils.RoundTimeSpan.
        /// </summary>
        public TimeSpan TravelTimeDuration
        {
            get
            {
                TimeSpan duration;
                if (ModelInstance.IsTravelStart)
                {
                    var now = DateTimeUtils.GetUtcNow();
                    // StartTime is already in UTC.
                    duration = now.Subtract(ModelInstance.StartTime ?? now);
                }
                else
                {
                    var defaultDuration = TravelTimeBusinessRules.GetDefaultTravelTimeDuration(ModelInstance);
                    // The business-rule default is used only when one exists and HandledByCode is
                    // blank. In every other case the stored Duration is shown.
                    if (defaultDuration != null
                        && string.IsNullOrWhiteSpace(ModelInstance.HandledByCode))
                    {
                        duration = (defaultDuration ?? TimeSpan.Zero);

                    }
                    else
                        duration = ModelInstance.Duration;
                }

                duration = DateTimeUtils.RoundTimeSpan(duration, DateTimeUtils.TimeSpanRoundingType.Up);

                return duration;
            }

            set { }
        }

        /// <summary>
        /// This is the step for the plus/minus duration buttons. Configured minutes apply only when
        /// the ConfigurablePlusMinusStepSize feature is active and the setting is present and above
        /// zero. For example, a setting of 10 gives 10 minutes, while 0, a missing setting or an
        /// inactive feature all give 15 minutes.
        /// </summary>
        public TimeSpan DurationChangeStepSize
        {
            get
            {
                if (FeatureActive.Instance.IsActive("ConfigurablePlusMinusStepSize") &&
                    AppCore.ProfileEnvironmentSettings.DurationChangeStepSize != null &&
                    (int)AppCore.ProfileEnvironmentSettings.DurationChangeStepSize.Value > 0)
                {
                     var minutes = (int)AppCore.ProfileEnvironmentSettings.DurationChangeStepSize.Value;
                    return new TimeSpan(0, minutes, 0);
                }

                return new TimeSpan(0, 15, 0);
            }

            set { }
        }

        /// <summary>
        /// Follows IsEstimateLine exactly.
        /// </summary>
        public bool IsShowDefaultApplicable
        {
            get
            {
                var isEnabled = false;

                if (IsEstimateLine)
                {
                    isEnabled = true;
                }
                return isEnabled;
            }
            set { }
        }

        /// <summary>
        /// Reads the start from the travel-time business rules, not the raw StartTime. The setter
        /// ignores null and unchanged values; a new start is written to the model, and then
        /// SetDuration fills Duration only if it is still zero.
        /// </summary>
        public DateTime? TravelStartTime
        {
            get
            {
                return GetTravelStartDateTime();
            }
            set
            {
                if (value != null && ModelInstance.StartTime != value)
                {
                    ModelInstance.StartTime = value;
                    SetDuration();
                }
            }
        }


        /// <summary>
        /// Shown only when the profile setting is on and the model holds a lock, which BeginUpdate
        /// sets after a successful write.
        /// </summary>
        public bool ShowDirtyIndicator
        {
            get
            {
                return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && ModelInstance.HasLock;
            }
            set { }
        }

        public bool ShowErrorIndicator { get { return false; } set { } }

        /// <summary>
        /// Uses the enum name of Status as the label dictionary key.
        /// </summary>
        public string TranslatedStatus
        {
            get
            {
                return CommonAppCore.LabelDictionary[Status.ToString()].LabelText;
            }
        }

        /// <summary>
        /// Order matters: a checked line reports Confirmed even while its travel is running, and
        /// only an unchecked running line reports Traveling.
        /// </summary>
        public TravelTimeStatus Status
        {
            get
            {
                if (IsChecked)
                    return TravelTimeStatus.Confirmed;

                if (IsTravelStart)
                    return TravelTimeStatus.Traveling;

                return TravelTimeStatus.Unconfirmed;
            }
        }
        /// <summary>
        /// With the ZeroTravelTime feature active, a line can be completed with zero duration.
        /// Otherwise the rounded-up TravelTimeDuration must also be non-zero.
        /// </summary>
        public bool IsCompleteEnabled
        {
            get
            {

                if (FeatureActive.Instance.IsActive("ZeroTravelTime"))
                {
                    return IsConfirmAllowed && !IsChecked;
                }
                return IsConfirmAllowed && !IsChecked && TravelTimeDuration != TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Offered only for a checked line that is neither processed nor approved, and only while
        /// changes are allowed.
        /// </summary>
        public bool IsContinueEnabled
        {
            get
            {
                return IsChangingAllowed && IsChecked && !ModelInstance.Processed && !ModelInstance.Approved;

            }
        }

        public bool IsApprovedAndNotProcessed
        {
            get { return ModelInstance.IsApprovedHoursAccountingLine && !ModelInstance.IsProcessedHoursAccountingLine; }
        }

        public bool IsProcessed
        {
            get { return ModelInstance.IsProcessedHoursAccountingLine; }

        }

        /// <summary>
        /// Reports false when no model is set.
        /// </summary>
        public bool IsTravelStart
        {
            get { return ModelInstance?.IsTravelStart ?? false; }
        }

        /// <summary>
        /// Stores the new duration, fills a missing StartTime, then saves through Update, which
        /// skips the write when nothing is dirty.
        /// </summary>
        public void DurationChanged(TimeSpan duration, Action<WriteResult, ActivityTravelTimeItemViewModel> callBack = null)
        {
            ModelInstance.Duration = duration;
            SetDurationAndTravelTime();
            Update(callBack);
        }

        /// <summary>
        /// Writes only when the model reports dirty changes. Otherwise the callback runs at once on
        /// the calling thread with a newly constructed WriteResult, without going through the
        /// queue.
        /// </summary>
        public void Update(Action<WriteResult, ActivityTravelTimeItemViewModel> callBack = null)
        {
            if (ModelInstance.IsDirty())
            {
                CommonAppCore.JobQueue.AddJob<WriteResult>(
                    "UpdateTravelDateTime",
                    s => BeginUpdate(s),
                    r =>
                    {
                        if (callBack != null)
                        {
                            callBack.Invoke(r.Value, this);
                        }
                    },
                    nameof(HoursAccounting));
            }
            else
            {
                callBack?.Invoke(new WriteResult(), this);
            }
        }

        private JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
        {
            WriteResult result;
            // A line number of zero means no hours-accounting row exists yet, so one is inserted
            // as a Trav cost linked to the other-cost line through TravelLineNumber. Otherwise the
            // existing row is updated.
            if (ModelInstance.HoursAccountingLineNumber == 0)
            {

                ModelInstance.CostType = HoursAccountingCostType.Trav;
                ModelInstance.TravelLineNumber = ModelInstance.OtherCostLineNumber;
                result = HoursAccountingModel.Insert(CommonAppCore.DataConnection, ModelInstance);


                // After the insert, a line without an hours-accounting key takes the model's Pk.
                // If Pk is set, IsHoursAccountingLine then reads true for this item.
                if (ModelInstance.HoursAccountingPk == null)
                {
                    ModelInstance.HoursAccountingPk = ModelInstance.Pk;
                }
            }
            else
            {
                result = HoursAccountingModel.Update(CommonAppCore.DataConnection, ModelInstance);
            }

            if (result.IsSuccessful)
            {
                // HasLock drives ShowDirtyIndicator, so it is set before the bindings are
                // re-raised.
                ModelInstance.HasLock = true;
                RefreshDerivedBindings();
            }

            jobResult.Value = result;
            return jobResult;
        }

        /// <summary>
        /// Queues BeginConfirm and, once the job finishes, passes its WriteResult and this item to
        /// the optional callback.
        /// </summary>
        public void Confirm(Action<WriteResult, ActivityTravelTimeItemViewModel> callBack = null)
        {
            CommonAppCore.JobQueue.AddJob<WriteResult>(
                "ConfirmTravelTime",
                s => BeginConfirm(s),
                r =>
                {
                    if (callBack != null)
                    {
                        callBack.Invoke(r.Value, this);
                    }
                },
                nameof(HoursAccounting));
        }

        /// <summary>
        /// The toggle negates the derived IsChecked getter, not the raw model flag. The setter also
        /// fills a zero Duration and a missing StartTime, and these stay in place even when the
        /// toggle is reverted after a failed write.
        /// </summary>
        private JobResult<WriteResult> BeginConfirm(JobResult<WriteResult> jobResult)
        {
            // The checked state flips before the write (marked dirty: a flag read as true counts as
            // clean once cleared) and flips back if the write fails, so the view never stays checked
            // for a line that was not saved.
            IsChecked = !IsChecked;
            ModelInstance.PropertyBag.SetDirty(new List<string> { nameof(ModelInstance.IsChecked) });
            ModelInstance.CostType = HoursAccountingCostType.Trav;
            // TravelLineNumber is linked only for a line without an hours-accounting row whose
            // other-cost line number is not the dummy value; existing rows keep theirs.
            if (ModelInstance.HoursAccountingLineNumber == 0 && ModelInstance.OtherCostLineNumber != HoursAccounting.DUMMY_COST_LINE_OR_TRAVEL_LINE)
            {
                ModelInstance.TravelLineNumber = ModelInstance.OtherCostLineNumber;
            }
            var result = HoursAccountingModel.Confirm(CommonAppCore.DataConnection, ModelInstance);


            // The key is copied from Pk whether or not the confirm succeeded.
            if (ModelInstance.HoursAccountingPk == null)
            {
                ModelInstance.HoursAccountingPk = ModelInstance.Pk;
            }

            if (result.IsSuccessful)
            {
                RefreshDerivedBindings();
            }
            else
            {
                IsChecked = !IsChecked;
                // Only a RefreshRequired failure shows the user a message. Other failures reach
                // the caller only through the returned WriteResult.
                if (result.WriteState == WriteState.RefreshRequired)
                {
                    CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText, null, null, null, ShowMessage.Type.Ok));
                }
            }

            jobResult.Value = result;
            return jobResult;
        }


        private DateTime? GetTravelStartDateTime()
        {
            return TravelTimeBusinessRules.GetTravelStartDateTime(ModelInstance);
        }

        public DateTime? TravelFinishDateTime
        {
            get
            {
                return TravelTimeBusinessRules.GetTravelFinishDateTime(ModelInstance);
            }
        }

        /// <summary>
        /// A finish time applies only to lines that are neither processed nor still travelling.
        /// </summary>
        public bool IsTravelFinishDateTimeApplicable
        {
            get
            {
                if (ModelInstance.IsProcessedHoursAccountingLine || ModelInstance.IsTravelStart)
                    return false;

                return true;
            }
        }

        public bool IsTravelRegistrationStarted
        {
            get
            {
                return ModelInstance.IsTravelStart;
            }
        }

        /// <summary>
        /// Any non-null key, even an empty string, counts as an hours-accounting line.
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
        /// True only when all three hold: the line is estimated, it has no hours-accounting key,
        /// and it is handled by nobody or by someone other than the current service engineer.
        /// </summary>
        public bool IsEstimateLine
        {
            get
            {
                var isEstimateLine = false;
                if (ModelInstance.IsEstimated)
                {
                    if (!IsHoursAccountingLine)
                    {
                        if (string.IsNullOrWhiteSpace(ModelInstance.HandledByCode) || ModelInstance.HandledByCode != AppCore.CompanyPreferences.ServiceEngineerId)
                        {
                            isEstimateLine = true;
                        }
                    }
                }
                return isEstimateLine;
            }
            set
            {
            }
        }

        public bool IsProcessedHoursAccountingLine
        {
            get { return ModelInstance.IsProcessedHoursAccountingLine; }
            set { }
        }

        /// <summary>
        /// A set model flag always wins. Otherwise estimate lines read unchecked, lines without an
        /// hours-accounting key read checked, and hours-accounting lines read checked only when
        /// IsLocked. For example, a non-estimate line with no key shows as checked even though
        /// ModelInstance.IsChecked is false.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                var isChecked = false;
                if(ModelInstance.IsChecked) return true;  
                if (!IsEstimateLine)
                {
                    // Check the checkbox if the travel timeis not active or if the line is already confirmed.
                    if (!IsHoursAccountingLine)
                    {
                        isChecked = true;
                    }
                    else if (ModelInstance.IsChecked || IsLocked)
                    {
                        isChecked = true;
                    }
                }

                return isChecked;
            }
            // Writes the raw model flag, notifies IsChecked, and then fills a zero Duration and a
            // missing StartTime.
            set
            {
                ModelInstance.IsChecked = value;
                RaisePropertyChanged(nameof(IsChecked));
                SetDurationAndTravelTime();
            }
        }

        /// <summary>
        /// Duration is filled before StartTime, so TravelTimeDuration is read while StartTime is
        /// still unset. A missing StartTime becomes the business-rule travel start, or the app's
        /// current time when there is none, converted to UTC.
        /// </summary>
        private void SetDurationAndTravelTime()
        {
            SetDuration();
            if (ModelInstance.StartTime == null)
            {
                ModelInstance.StartTime = DateTimeUtils.GetUtcDateTime(GetTravelStartDateTime() ?? DateTimeUtils.GetAppNow());
            }
        }

        private void SetDuration()
        {
            // Only a zero Duration is replaced. For a line that is not travelling,
            // TravelTimeDuration then yields the default duration when one exists and
            // HandledByCode is blank; otherwise it rounds the stored zero.
            if (ModelInstance.Duration == default(TimeSpan))
            {
                var defaultDurationTimeSpan = TravelTimeDuration;
                ModelInstance.Duration = defaultDurationTimeSpan;
            }
        }

        /// <summary>
        /// Editing is blocked for locked, checked or travelling lines, and whenever the view
        /// disallows changes.
        /// </summary>
        public bool IsUpdatingOfTravelTimeAllowed
        {
            get
            {
                var isEnabled = true;
                if (IsLocked || IsChecked || ModelInstance.IsTravelStart || !IsChangingAllowed)
                {
                    isEnabled = false;
                }
                return isEnabled;
            }

            set { }
        }

        public bool IsConfirmAllowed
        {
            get { return IsChangingAllowed && (!IsLocked && !ModelInstance.IsTravelStart); }
        }

        /// <summary>
        /// Only non-estimate lines handled by the current service engineer can lock. Such a line
        /// locks when it is checked or has no LocalChangeTime, provided it has no hours-accounting
        /// key, or its line number was not created locally, or UpSyncQueueId is set. For example,
        /// an hours-accounting row created locally and not queued for up-sync stays unlocked even
        /// when checked.
        /// </summary>
        private bool IsLocked
        {
            get
            {
                var isLocked = false;
                if (IsEstimateLine == false)
                {
                    if (!IsHoursAccountingLine ||
                        !Model.IsLocallyCreated(ModelInstance.HoursAccountingLineNumber) ||
                        ModelInstance.UpSyncQueueId != null) // Always lock if the row has been stored on the server
                    {
                        if (ModelInstance.HandledByCode == AppCore.CompanyPreferences.ServiceEngineerId)
                        {
                            if (ModelInstance.IsChecked || ModelInstance.LocalChangeTime == null)
                            {
                                isLocked = true;
                            }
                        }
                    }
                }
                return isLocked;
            }

            set { }
        }

        /// <summary>
        /// Loads one line by its service order, activity line, other-cost line and hours-accounting
        /// key. BeginRefresh uses it.
        /// </summary>
        public static ActivityTravelTimeItemModel GetTravelTimeItemModel(string serviceOrderCode, int activityLineNumber, int otherCostLineNumber, string hoursAccountingPk)
        {
            return ActivityTravelTimeItemModel.GetTravelTimeItem(serviceOrderCode, activityLineNumber, otherCostLineNumber, hoursAccountingPk);
        }


        /// <summary>
        /// Builds one item per travel-time line of the activity, each with the given parent, in the
        /// order the model query returns them. The list is empty when there are no lines.
        /// </summary>
        public static List<ActivityTravelTimeItemViewModel> GetTravelTimeViewModels(ActivityTravelTimeViewModel parent, ActivityModel activityModel)
        {
            var travelTimeLines = ActivityTravelTimeItemModel.GetTravelTimeItems(activityModel.ServiceOrderCode, activityModel.ActivityLineNumber);

            var list = new List<ActivityTravelTimeItemViewModel>();
            foreach (var model in travelTimeLines)
            {
                ActivityTravelTimeItemViewModel newViewModel = new ActivityTravelTimeItemViewModel { Parent = parent, ModelInstance = model };
                list.Add(newViewModel);
            }

            return list;
        }

        /// <summary>
        /// Ignores the current instance, wraps only the given item, and leaves
        /// otherCostItemViewModel null.
        /// </summary>
        public ActivityOtherCostListItemViewModelSelection GetSelectedItemViewModel(ActivityTravelTimeItemViewModel _travelTimeListItemViewModel)
        {
            ActivityOtherCostListItemViewModelSelection selectionViewModel = new ActivityOtherCostListItemViewModelSelection
            {
                travelTimeListItemViewModel = _travelTimeListItemViewModel,
                otherCostItemViewModel = null
            };
            return selectionViewModel;
        }

        /// <summary>
        /// Called after successful writes to re-notify the bindings that depend on the saved state
        /// and the lock.
        /// </summary>
        public void RefreshDerivedBindings()
        {
            RaisePropertyChanged("TravelStartDate");
            RaisePropertyChanged(nameof(TravelFinishDateTime));
            RaisePropertyChanged(nameof(ShowDirtyIndicator));
            RaisePropertyChanged(nameof(IsCompleteEnabled));
            RaisePropertyChanged(nameof(IsContinueEnabled));
          
            RaisePropertyChanged(nameof(TranslatedStatus));
        }
    }
}
