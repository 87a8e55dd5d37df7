/*
 * Wraps one visit assignment row for a list. It holds a VisitActivityListItemModel and derives
 * from it the display strings, visibility flags and the Start, Pause and Complete button states.
 * The constructor calls SetDependentValues, which works out the editing permission, sets the
 * button states and queues a note count load. Loads and status changes run as named jobs on
 * CommonAppCore.JobQueue. SetAssignmentStatus disables the buttons, saves the new status in a job
 * and then calls Refresh, which reloads the model, recomputes the dependent values, notifies every
 * binding and calls the optional callback.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
  public class VisitAssignmentItemViewModel : ListItemViewModel
  {
    /// <summary>
    /// Set by the creator and invoked only after BeginRefresh has replaced the model; when null,
    /// nobody is told.
    /// </summary>
    private System.Action _dataRefreshedCallback;

    private bool _IsItemImageAvailable;
    public VisitAssignmentItemViewModel(VisitActivityListItemModel assignment, Action dataRefreshedCallback = null)
    {
      Assignment = assignment;
      _dataRefreshedCallback = dataRefreshedCallback;
      // Assignment must be assigned first, because every step in SetDependentValues reads it.
      SetDependentValues();
    }

    /// <summary>
    /// The order matters: SetAssignmentStatusState reads IsChangingAllowed, so the editing
    /// permission is set before the button states. The note count is only queued, so NumberOfNotes
    /// can still hold the old value when this returns.
    /// </summary>
    public void SetDependentValues()
    {
      SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(Assignment));
      SetAssignmentStatusState(Assignment.ActivityStatus, Assignment.AssignmentStatus);
      RefreshNumberOfNotes(Assignment);
    }

    public VisitActivityListItemModel Assignment { get; set; }


    public void RefreshNumberOfNotes(VisitActivityListItemModel assignment)
    {
      // The count is loaded in a queued job tagged "Note". The lambda captures the model passed
      // in, so the job counts notes for that model even if Assignment is replaced before the job
      // runs.
      CommonAppCore.JobQueue.AddJob("NumberOfNotesRefresh", (JobResult s) => this.BeginRefreshNumberOfNotes(s, assignment), new[] { "Note" });
    }

    private JobResult BeginRefreshNumberOfNotes(JobResult jobResult, VisitActivityListItemModel assignment)
    {
      // Assigning through the property raises a NumberOfNotes change only when the count differs.
      NumberOfNotes = ActivityNoteModel.GetNumberOfNotes(CommonAppCore.DataConnection, assignment.ServiceOrderCode, assignment.ActivityLineNumber, false);
      return jobResult;
    }

    public void Refresh()
    {
      CommonAppCore.JobQueue.AddJob("RefreshVisitActivity", (JobResult s) => this.BeginRefresh(s), new[] { "Visit" });
    }

    private JobResult BeginRefresh(JobResult jobResult)
    {
      // Without a model there is no key to reload by.
      if (Assignment == null) return jobResult;
      // Looks up a fresh copy by service order code, activity line number and assignment line
      // number. On a null result the old model and button states stay as they were.
      var assgn = GetVisitActivityListItemModel(Assignment.ServiceOrderCode, Assignment.ActivityLineNumber, Assignment.AssignmentLineNumber);
      if (assgn != null)
      {
        Assignment = assgn;
        SetDependentValues();
        // An empty property name notifies every property at once. Most properties here are
        // computed from Assignment and raise no change of their own.
        RaisePropertyChanged(string.Empty);
        _dataRefreshedCallback?.Invoke();
      }
      return jobResult;
    }

    public override void Dispose()
    {
      base.Dispose();
    }

    public string AssignmentDurationDisplayValue
    {
      get
      {
        // The span is rounded to minutes before it is split, and the hours are total hours, not
        // capped at 24. For example, 26 h 4 min 40 s rounds to 26:05 and shows "26:05", while 45
        // min shows "0:45".
        var duration = DateTimeUtils.RoundTimeSpan(Assignment.AssignmentDuration, DateTimeUtils.TimeSpanRoundingType.Minutes);
        return string.Format("{0:###0}:{1:00}", (int)duration.TotalHours, duration.Minutes);
      }
    }

    public string PlannedDisplayTimes
    {
      get
      {
        if (Assignment.AssignmentPlannedStartTime.HasValue)
          if (Assignment.AssignmentPlannedFinishTime.HasValue)
          {
            var plannedStartOnLocalTime = Assignment.AssignmentPlannedStartTime.Value.ToLocalTime();
            var plannedFinishOnLocalTime = Assignment.AssignmentPlannedFinishTime.Value.ToLocalTime();
            // When start and finish fall on the same local day, the finish shows only its short
            // time ("t"); otherwise both show the general date and time ("g").
            var format = plannedStartOnLocalTime.Date == plannedFinishOnLocalTime.Date ? "{0:g} - {1:t}" : "{0:g} - {1:g}";
            return string.Format(format, plannedStartOnLocalTime, plannedFinishOnLocalTime);
          }
        // Empty unless both planned times are present.
        return "";
      }
    }

    public bool IsItemImageAvailable
    {
      get { return _IsItemImageAvailable; }
      set
      {
        // Both names are raised, so bindings to the inverse property update as well.
        if (!value.Equals(_IsItemImageAvailable))
        {
          _IsItemImageAvailable = value;
          RaisePropertyChanged("IsItemImageAvailable");
          RaisePropertyChanged("IsItemImageNotAvailable");
        }
      }
    }

    private bool _IsItemImageNotAvailable;
    public bool IsItemImageNotAvailable
    {
      // Always the inverse of IsItemImageAvailable, whose setter also raises this property's
      // change.
      get { return !_IsItemImageAvailable; }
      set
      {
        if (!value.Equals(_IsItemImageNotAvailable))
        {
          _IsItemImageNotAvailable = value;
          RaisePropertyChanged("IsItemImageNotAvailable");
        }
      }
    }

    public bool IsAppointmentVisible
    {
      get { return Assignment == null ? false : Assignment.Appointment; }
      set { SetNewValue(value); }
    }

    public bool IsRentalVisible
    {
      get { return Assignment == null ? false : Assignment.IsRental; }
    }

    private int _NumberOfNotes;
    public int NumberOfNotes
    {
      get
      {
        return _NumberOfNotes;
      }

      set
      {
        if (!value.Equals(_NumberOfNotes))
        {
          _NumberOfNotes = value;
          RaisePropertyChanged("NumberOfNotes");
        }
      }
    }

    /// <summary>
    /// The button flags are stored by the base class under their property names. They are written
    /// by SetAssignmentStatusState and DisableButtons.
    /// </summary>
    public bool IsStartButtonVisible
    {
      get { return GetValue<bool>(); }
      set { SetValue("IsStartButtonVisible", value); }
    }

    public bool IsPauseButtonVisible
    {
      get { return GetValue<bool>(); }
      set { SetValue("IsPauseButtonVisible", value); }
    }

    public bool IsCompleteButtonVisible
    {
      get { return GetValue<bool>(); }
      set { SetValue("IsCompleteButtonVisible", value); }
    }

    public bool IsStartButtonEnabled
    {
      get { return GetValue<bool>(); }
      set { SetValue("IsStartButtonEnabled", value); }
    }

    public bool IsPauseButtonEnabled
    {
      get { return GetValue<bool>(); }
      set { SetValue("IsPauseButtonEnabled", value); }
    }

    public bool IsCompleteButtonEnabled
    {
      get { return GetValue<bool>(); }      
      set { SetValue("IsCompleteButtonEnabled", value); }
    }

    public string ItemSerialDisplayText
    {
      get
      {
        if (Assignment == null)
          return "";

        // The identifierDescription will be overridden if the Activity had its activityItemDescription modified
        string identifierDescription = null;
        // Order of precedence: activity item description, then serialized item description, then
        // item description. When all three are empty the description stays null.
        if (!String.IsNullOrEmpty(Assignment.ActivityItemDescription))
          identifierDescription = Assignment.ActivityItemDescription;
        else if (!String.IsNullOrEmpty(Assignment.SerializedItemDescription))
          identifierDescription = Assignment.SerializedItemDescription;
        else if (!String.IsNullOrEmpty(Assignment.ItemDescription))
          identifierDescription = Assignment.ItemDescription;

        return Model.ComposeReadableIdentifier(typeof(Item).Name, Assignment.Item, Assignment.SerialNumber, identifierDescription);
      }
      set { }
    }

    public bool IsItemSerialDisplayTextVisible
    {
      // Visible if either the item or the serial number is present; HasSerial below needs both.
      get { return Assignment == null ? false : (!String.IsNullOrEmpty(Assignment.Item) || !String.IsNullOrEmpty(Assignment.SerialNumber)); }
    }

    public bool HasSerial
    {
      get { return Assignment == null ? false : (!String.IsNullOrEmpty(Assignment.Item) && !String.IsNullOrEmpty(Assignment.SerialNumber)); }
    }

    public bool IsPhysicalBreakdownApplicable
    {
      get
      {
        // Needs the "PhysicalBreakdown" feature to be active and both the item and the serial
        // number to be set.
        return Assignment == null ? false : (FeatureActive.Instance.IsActive("PhysicalBreakdown") && HasSerial);
      }
    }

    public bool ShowDirtyIndicator
    {
      // Shown when the profile setting is on and the assignment itself holds a lock.
      get { return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && Assignment.HasLock; }
      set { }
    }

    public bool ShowDirtyChildIndicator
    {
      // Together with ShowDirtyIndicator, this means the two indicators are never shown at the
      // same time.
      get { return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && Assignment.HasChildLock && !Assignment.HasLock; } //Need this second condition if Activity is locked since a previous locked Assignment child would show it as temporarily locked
      set { }
    }

    public bool CanBeDeclinedAccepted
    {
      // True only when the business rules allow both accepting and declining.
      get { return CanBeAccepted && CanBeDeclined; }
    }
    public bool CanBeAccepted
    {
      get { return AssignmentBusinessRules.CanAssignmentBeAccepted(Assignment.AssignmentStatus, Assignment.ActivityStatus); }
    }

    public bool CanBeDeclined
    {
      get { return AssignmentBusinessRules.CanAssignmentBeDeclined(Assignment.AssignmentStatus, Assignment.ActivityStatus); }
    }

    public bool CanBeCompleted
    {
      // Uses the assignment status and the actual start and finish times, without the activity
      // status.
      get { return AssignmentBusinessRules.CanAssignmentBeCompleted(Assignment.AssignmentStatus, Assignment.AssignmentActualStartTime, Assignment.AssignmentActualFinishTime); }
    }

    public bool CanBeDeleted
    {
      get { return ActivityBusinessRules.CanDelete(Assignment); }
    }

    public bool ForceVisibleHeaderForFiltering { get; set; }


    /// <summary>
    /// Re-reads the assignment by its primary key, so the check uses the stored record. If
    /// uncompleted entity records exist, a Yes/No question is published, and only the Yes option
    /// carries saveRefreshAndSync and its parameter as post-process. Otherwise the action runs at
    /// once.
    /// </summary>
    public void CheckUncompletedRecords(Action<object> saveRefreshAndSync, object functionParameter)
    {
      var assignment = Entities.Assignment.Read(CommonAppCore.DataConnection, Assignment.AssignmentPk);
      if (CommonAppCore.EntityExecutionFactory.CheckHasUncompletedEntityRecords(CommonAppCore.DataConnection, assignment))
      {
        var messageReplyOptions = new MessageReplyOptions();
        var messageReplyOption = new MessageReplyOption(CommonAppCore.LabelDictionary["Yes"].LabelText, OptionType.Ok, null, null, true);
        messageReplyOption.PostProcess = saveRefreshAndSync;
        messageReplyOption.PostProcessParameter = functionParameter;
        messageReplyOptions.Options.Add(messageReplyOption);
        messageReplyOptions.Options.Add(new MessageReplyOption(CommonAppCore.LabelDictionary["No"].LabelText, OptionType.Cancel, null, null, false));
        CommonAppCore.EventBus.Publish(new ShowMessage("EntityExecutionFactory", CommonAppCore.LabelDictionary["UncompletedEntitiesArePresentText"].LabelText, CommonAppCore.LabelDictionary["UncompletedEntitiesArePresentTitle"].LabelText, type: ShowMessage.Type.Question, replyOptions: messageReplyOptions));
      }
      else
        saveRefreshAndSync.Invoke(functionParameter);
    }

    public void SetAssignmentStatus(Activity.Status activityStatus, Assignment.Status assignmentStatus)
    {
      // The buttons are enabled again when BeginSetAssignmentStatus recomputes the state inside
      // the job.
      DisableButtons(); // To prevent multiple clicks
      // The second delegate takes the job result. When the profile demands it, it starts an
      // up-sync for Stopped or Completed, then calls Refresh. The job is tagged "Visit" and
      // "Assignment".
      CommonAppCore.JobQueue.AddJob("SetVisitAssignmentItemStatus", (JobResult s) => this.BeginSetAssignmentStatus(s, activityStatus, assignmentStatus), (JobResult r) =>
        {
          // Check if uplift is required after setting started/stopped
          if (AppCore.ProfileEnvironmentSettings.MustAutoUpSyncAfterStateChange == true &&
              (assignmentStatus == Entities.Assignment.Status.Stopped || assignmentStatus == Entities.Assignment.Status.Completed))
            AppCore.SyncService.StartManualUpSyncAsync();

          // Queues a separate job that reloads the model from storage and notifies all bindings.
          this.Refresh();
      }, new[] { "Visit", "Assignment" });
    }

    public JobResult BeginSetAssignmentStatus(JobResult jobResult, Activity.Status activityStatus, Assignment.Status assignmentStatus)
    {
      // The status is saved for a list holding just this assignment's primary key.
      AssignmentModel.SaveAssignmentStatus(new List<string> { Assignment.AssignmentPk }, assignmentStatus);
      Assignment.AssignmentStatus = assignmentStatus; // This must be set so that the RelatedValues call consumes the right AssignmentStatus to determine workflow
      SetAssignmentStatusState(activityStatus, assignmentStatus);
      return jobResult;
    }

    public void SetAssignmentStatusState(Activity.Status activityStatus, Assignment.Status assignmentStatus)
    {
      // Defaults: Start is visible but disabled, Pause is hidden and disabled, and Complete is
      // visible only if the company preference allows reporting completed assignments.
      IsStartButtonEnabled = false;
      IsPauseButtonEnabled = false;
      IsStartButtonVisible = true;
      IsPauseButtonVisible = false;
      IsCompleteButtonVisible = AppCore.CompanyPreferences.IsReportCompleteAssignmentsAllowed;

      // When changing is not allowed, Start and Pause stay disabled whatever the status. Statuses
      // other than the ones listed keep the defaults.
      if (IsChangingAllowed)
        switch (assignmentStatus)
        {
          case Entities.Assignment.Status.Accepted:
          case Entities.Assignment.Status.Stopped:
            IsStartButtonEnabled = true;
            break;

          case Entities.Assignment.Status.Started:
            IsPauseButtonEnabled = true;
            IsPauseButtonVisible = true;
            IsStartButtonVisible = false; // Must be false to allow Pause button to occupy it
            break;
        }

      // Worked out from both statuses and the actual start and finish times, whatever the value of
      // IsChangingAllowed.
      IsCompleteButtonEnabled = AssignmentBusinessRules.CanAssignmentBeCompleted(activityStatus, assignmentStatus, Assignment.AssignmentActualStartTime, Assignment.AssignmentActualFinishTime);
    }

    /// <summary>
    /// Visibility is left as it is; only the enabled flags are cleared.
    /// </summary>
    public void DisableButtons()
    {
      IsStartButtonEnabled = false;
      IsPauseButtonEnabled = false;
      IsCompleteButtonEnabled = false;
    }

    //Static methods ----------------------------------------------------------
    public static VisitActivityListItemModel GetVisitActivityListItemModel(string serviceOrderCode, int activityLineNumber, int assignmentLineNumber)
    {
      // May return null; BeginRefresh treats null as "keep the current model".
      return VisitActivityListItemModel.GetAssignment(serviceOrderCode, activityLineNumber, assignmentLineNumber);
    }

    /// <summary>
    /// useLogicalKeys chooses GetAssignmentsByAssignment over GetAssignments. OrderBy is stable and
    /// puts null planned start times first. Each row gets the same callback and queues its own note
    /// count job.
    /// </summary>
    public static List<VisitAssignmentItemViewModel> GetVisitActivityListItemViewModels(VisitModel visit, bool useLogicalKeys = false, Action dataRefreshedCallback = null)
    {
      List<VisitAssignmentItemViewModel> ViewModels = null;
      List<VisitActivityListItemModel> SummaryActivityInfo;
      if (useLogicalKeys)
        SummaryActivityInfo = VisitActivityListItemModel.GetAssignmentsByAssignment(visit);
      else
        SummaryActivityInfo = VisitActivityListItemModel.GetAssignments(visit);
      ViewModels = new List<VisitAssignmentItemViewModel>();
      foreach (var SummaryActivity in SummaryActivityInfo.OrderBy(x => x.AssignmentPlannedStartTime))
      {
        var ViewModel = new VisitAssignmentItemViewModel(SummaryActivity, dataRefreshedCallback);
        ViewModels.Add(ViewModel);
      }
      return ViewModels;
    }
  }
}
