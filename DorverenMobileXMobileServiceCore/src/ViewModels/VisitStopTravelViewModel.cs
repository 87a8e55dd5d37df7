/*
 * Lets the user end the travel time logged for a visit. Initialize loads the visit's travel
 * record, sets the finish time to the current UTC time and derives the duration as finish minus
 * start. After that, the start, finish and duration fields are kept in step: changing the start or
 * finish recomputes the duration, and changing the duration moves the finish. StopTravel queues a
 * job tagged "HoursAccounting". In that job, a travel time of zero up to just under one minute is
 * deleted first, then the travel is stopped and the write result is handed to the caller's
 * callback.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Logging;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;
using System;


namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class VisitStopTravelViewModel : DetailViewModel
    {
        /// <summary>
        /// Kept in a field because the job that completes the stop runs later and reads it from its
        /// completion lambda.
        /// </summary>
        private Action<WriteResult> _stopTravelCallback;
        private DateTime _travelFinish;

        public void Initialize(VisitModel visit)
        {
            ModelInstance = VisitTravelModel.GetVisitTravelModel(CommonAppCore.DataConnection, visit);
            // Must be set before SetDuration, which subtracts the start time from this value.
            _travelFinish = DateTimeUtils.GetUtcNow();
            Visit = visit;
            SetDuration();
            // An empty property name, by the INotifyPropertyChanged convention, tells bindings
            // that every property may have changed.
            RaisePropertyChanged(string.Empty);
        }

        public void StopTravel(Action<WriteResult> callBack = null)
        {
            _stopTravelCallback = callBack;
            // With no travel model there is nothing to stop, so the callback gets a new
            // WriteResult at once and no job is queued.
            if (ActivityTravelTimeExists)
            {
                StopTravel();
            }
            else
            {
                _stopTravelCallback?.Invoke(new WriteResult());
            }
        }

        private void StopTravel()
        {
            // BeginStopTravel stores the WriteResult in jobResult.Value, and the completion lambda
            // passes it on; the "as" cast yields null if Value holds anything else.
            CommonAppCore.JobQueue.AddJob("StopTravel", s => BeginStopTravel(s), r =>
            {
                _stopTravelCallback?.Invoke(r.Value as WriteResult);
            }, "HoursAccounting");
        }

        private JobResult BeginStopTravel(JobResult jobResult)
        {
            // A start at 10:00:00 and a finish at 10:00:40 give 40 seconds, so the record is
            // deleted. Exactly one minute, or a negative duration (finish before start), takes the
            // normal stop path.
            if (ModelInstance.Duration >= TimeSpan.Zero && ModelInstance.Duration < TimeSpan.FromMinutes(1))
            {
                var result = ModelInstance.DeleteTravelTime();
                // Even when deletion fails and the warning is shown, the stop still runs with
                // travelTimeDeleted set to true.
                if (result.DeleteState == DeleteState.NotDeleted)
                {
                    CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["TravelTimeCannotBeDeleted"].LabelText, CommonAppCore.LabelDictionary["TravelTimesNotDeleted"].LabelText,
                    type: ShowMessage.Type.Warning));
                }
                else if (result.IsSuccessful)
                {
                    Visit.IsTravelStarted = false;
                }
                DoStopTravel(jobResult, true);
            }
            else
            {
                DoStopTravel(jobResult);
            }
            return jobResult;
        }

        private void DoStopTravel(JobResult jobResult, bool travelTimeDeleted = false)
        {
            WriteResult result = ModelInstance.StopTravel(travelTimeDeleted);
            // A stale write shows an error and leaves IsTravelStarted unchanged. Either way the
            // result is stored in jobResult.Value for the callback.
            if (result.WriteState == WriteState.Stale)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText,
                type: ShowMessage.Type.Error));
            }
            else if (result.IsSuccessful)
            {
                Visit.IsTravelStarted = false;
            }
            jobResult.Value = result;
        }

        private void SetDuration()
        {
            // A missing start time falls back to the finish time, giving a zero duration. For
            // example, a start of 09:30 and a finish of 10:15 give 45 minutes.
            ModelInstance.Duration = _travelFinish.Subtract(ModelInstance.StartTime ?? _travelFinish);
            RaisePropertyChanged(nameof(TravelTimeDuration));
            RaisePropertyChanged(nameof(IsSaveButtonVisible));
        }

        private void SetFinishTime()
        {
            // Reverse of SetDuration: finish is start plus duration. StartTime must have a value,
            // because Nullable.Value throws InvalidOperationException when it is null.
            _travelFinish = ModelInstance.StartTime.Value.Add(ModelInstance.Duration);
            RaisePropertyChanged(nameof(TravelFinishTime));
        }

        public VisitTravelModel ModelInstance
        {
            get { return GetValue<VisitTravelModel>(); }
            set { SetValue(value); }
        }

        public string DistanceAndUnitText
        {
            get
            {
                if (ModelInstance == null)
                {
                    return "";
                }
                // Looks up the distance label with the travel distance unit configured for the
                // office on the travel distance model.
                return CommonAppCore.MessageDictionary["DistanceWithUnit", AppCore.CompanyPreferences.GetTravelDistanceUnit(ModelInstance.TravelDistanceModel.Office)];
            }
        }

        public bool ActivityTravelTimeExists
        {
            get { return ModelInstance != null; }
        }

        public DateTime? TravelStartTime
        {
            get
            {
                return ModelInstance?.StartTime;
            }
            set
            {
                if (ModelInstance == null)
                {
                    return;
                }
                // A null assignment is ignored, so the start time can be changed but not cleared.
                // Assigning the same value raises no notifications.
                if (value != null && ModelInstance.StartTime != value)
                {
                    ModelInstance.StartTime = value;
                    SetDuration();
                    RaisePropertyChanged(); ;
                }
            }
        }

        public DateTime TravelFinishTime
        {
            get
            {
                return _travelFinish;
            }
            set
            {
                // Unlike the start time setter, this does not compare with the old value, so the
                // duration is recomputed on every assignment.
                _travelFinish = value;
                SetDuration();
                RaisePropertyChanged();
            }
        }

        public TimeSpan TravelTimeDuration
        {
            get
            {
                if (ModelInstance != null)
                {
                    return ModelInstance.Duration;
                }
                return default(TimeSpan);
            }
            set
            {
                // Editing the duration keeps the start time and moves the finish time.
                // IsSaveButtonVisible is re-raised because it depends on the duration.
                ModelInstance.Duration = value;
                SetFinishTime();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsSaveButtonVisible));
            }
        }

        public TimeSpan DurationChangeStepSize
        {
            get
            {
                // The configured step, in minutes, is used only when the feature is active and the
                // setting is present and greater than zero. A setting of 5 gives 5 minutes; in all
                // other cases the step is 15 minutes.
                if (FeatureActive.Instance.IsActive(FeatureName.ConfigurablePlusMinusStepSize))
                {
                    if (AppCore.ProfileEnvironmentSettings.DurationChangeStepSize != null && AppCore.ProfileEnvironmentSettings.DurationChangeStepSize > 0)
                    {
                        return new TimeSpan(0, (int)AppCore.ProfileEnvironmentSettings.DurationChangeStepSize.Value, 0);
                    }
                }
                return new TimeSpan(0, 15, 0);
            }
            set { }
        }

        public double? Distance
        {
            get { return ModelInstance?.Distance; }
            set
            {
                // Nullable equality treats two nulls as equal, so null replacing null raises no
                // notification.
                if (!value.Equals(ModelInstance.Distance))
                {
                    ModelInstance.Distance = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool IsSaveButtonVisible
        {
            // A zero duration, for example one with no start time, hides the button.
            get { return TravelTimeDuration > TimeSpan.Zero; }
        }

        public bool IsDistanceApplicable 
        {
            get
            {
                // Both preferences must allow it. With no visit, a null department code is passed
                // to each check.
                return (AppCore.CompanyPreferences.IsCreatingTravelLinesAllowed(Visit?.ServiceDepartmentCode) && 
                       AppCore.CompanyPreferences.IsCreatingTravelDistanceLinesAllowed(Visit?.ServiceDepartmentCode));
            }
        }

        public VisitModel Visit { get; private set; }
    }
}
