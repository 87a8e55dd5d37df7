/*
 * Wraps one visit row of the engineer's agenda and computes display strings and visibility flags
 * on every read from the wrapped VisitListItemModel and the profile settings. Refresh queues a
 * background job that reloads the visit by id, keeps the day it is listed under, recomputes
 * HasCompletedActivities and raises a change for all properties, or publishes RefreshAgenda when
 * the visit is gone. The static GetVisitListItemViewModels loads the engineer's visits, either for
 * a day window or all of them, wraps each one, and in list mode adds one copy per further calendar
 * day a visit spans. Several getters read Visit without a null check, so Visit must be set before
 * the view model is bound.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using System.Linq;
using System.Text;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class VisitListItemViewModel : ListItemViewModel
    {
        /// <summary>
        /// Backing field for Visit; assigned only through the Visit setter so every change raises a
        /// notification.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private VisitListItemModel _Visit;

        /// <summary>
        /// Set from outside this class; it is not derived from the visit data.
        /// </summary>
        private bool _IsLocationOrAddressVisible;

        /// <summary>
        /// Leaves Visit null, so the null-guarded members return false or empty text while the
        /// unguarded ones throw until Visit is assigned.
        /// </summary>
        public VisitListItemViewModel()
        {
        }

        public VisitListItemViewModel(VisitListItemModel visit)
        {
            this.Visit = visit;
        }

        /// <summary>
        /// Returns at once; the reload runs later as a queued job named "RefreshVisit" under the
        /// "Visit" key.
        /// </summary>
        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshVisit", (JobResult s) => BeginRefresh(s), "Visit");
        }

        /// <summary>
        /// Hands back the job result it received, unchanged, on every path.
        /// </summary>
        private JobResult BeginRefresh(JobResult jobResult)
        {
            if (this.Visit == null)
            {
                return jobResult;
            }

            // Passes the current ListItemLocalDate so that a copy listed under a later day of a
            // multi-day visit keeps that day after reloading.
            VisitListItemModel visit = GetVisitListItemModel(Visit.Id, Visit.ListItemLocalDate);

            if (visit != null)
            {
                this.Visit = visit;
                // Visit here is already the reloaded model; the flag is true when any assignment
                // of this order, activity line and assignment line for the current engineer has
                // status Completed.
                this.HasCompletedActivities = AssignmentModelBase.GetAssignmentsByVisit(CommonAppCore.DataConnection, Visit.ServiceOrderCode, Visit.ActivityLineNumber, Visit.AssignmentLineNumber, AppCore.CompanyPreferences.ServiceEngineerId).Any(x => x.AssignmentStatus == Assignment.Status.Completed);
                // An empty property name tells bindings that every property changed, so all
                // computed getters are read again.
                RaisePropertyChanged(string.Empty, null);
            }
            else
            {
                Logger.Info("Visit not found during refresh of single schedule visit");

                // The single row cannot be rebuilt, so the whole agenda is asked to refresh
                // instead.
                CommonAppCore.EventBus.Publish(new RefreshAgenda(this, null));
            }

            // Runs on both branches, so the found branch notifies twice and the not-found branch
            // makes bindings reread the old model.
            this.RaisePropertyChanged(string.Empty, null);
            return jobResult;
        }

        public VisitListItemModel Visit
        {
            get
            {
                return _Visit;
            }

            set
            {
                // A null value is always stored and notified, even when the field is already null;
                // a non-null value only when it is not Equals to the current one.
                if (value == null || !value.Equals(_Visit))
                {
                    _Visit = value;
                    RaisePropertyChanged("Visit");
                }
            }
        }

        public string TranslatedVisitStatus
        {
            get { return VisitBusinessRules.GetTranslatedVisitStatus(this.Visit); }
        }

        /// <summary>
        /// The setter ignores its value; the result is only computed from the profile setting and
        /// the visit's own lock.
        /// </summary>
        public bool ShowDirtyIndicator
        {
            get { return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && Visit.HasLock; }            
            set { }
        }

        public bool ShowDirtyChildIndicator
        {
            // Excludes visits that are locked themselves, so this and ShowDirtyIndicator are never
            // true together.
            get { return AppCore.ProfileEnvironmentSettings.ShowDirtyIndicator && Visit.HasChildLock && !Visit.HasLock; }
            set { }
        }

        public string VisitItemHeaderText
        {
            get
            {
                // Uses the sold-to name when a sold-to code is present, otherwise the
                // "InternalOrder" label text.
                return !string.IsNullOrEmpty(Visit.SoldToBusinessPartner) ? Visit.SoldToBusinessPartnerName : CommonAppCore.LabelDictionary["InternalOrder"].LabelText;
            }
        }

        public string DayGroupFormattedLongDisplayDate
        {
            get
            {
                string dateString = "";

                DateTime localDate = Visit.ListItemLocalDate;
                // Formats the day the row is listed under, which for extra-day copies is their own
                // day rather than the visit's start.
                dateString = DateTimeUtils.FormatDateTime(localDate, DateTimeUtils.DateTimeFormat.DayNameLongDate);


                return dateString;
            }
            set { }
        }


        /// <summary>
        /// Method to return formatted address based on various address fields 
        /// populated on activity and address labels
        /// </summary>
        public string CompleteFormattedAddressLine
        {
            get
            {
                // check if FormattedAddressLine 1 is exact same as locationName. In that case we exclude that from formatted address string
                StringBuilder formattedAddressStringBuilder = new StringBuilder();

                // Dont add FormattedAddressLine01 if it matches the location name (but do if we have no location name)
                if (!string.IsNullOrEmpty(Visit.FormattedAddressLine01) && !string.IsNullOrEmpty(Visit.EffectiveActivityLocationAddressName) && Visit.FormattedAddressLine01 != Visit.EffectiveActivityLocationAddressName)
                {
                    formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine01) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine01);
                }
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine02) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine02);
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine03) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine03);
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine04) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine04);
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine05) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine05);
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine06) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine06);
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine07) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine07);
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine08) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine08);
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine09) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine09);
                formattedAddressStringBuilder.Append(string.IsNullOrEmpty(Visit.FormattedAddressLine10) ? "" : (formattedAddressStringBuilder.Length > 0 ? ", " : "") + Visit.FormattedAddressLine10);
              
                return formattedAddressStringBuilder.ToString();
            }
            set { }
        }

        /// <summary>
        /// Do we have a location with an address value (that isn't just the customer's name)
        /// </summary>
        public string ConditionalLocationName
        {
            get
            {
                // Returns empty for a blank or whitespace location name or one equal to the
                // sold-to name, so the customer name is not shown twice.
                if (string.IsNullOrWhiteSpace(Visit.EffectiveActivityLocationAddressName) ||
                    Visit.EffectiveActivityLocationAddressName == Visit.SoldToBusinessPartnerName)
                {
                    return "";
                }

                return Visit.EffectiveActivityLocationAddressName;
            }
            private set { }
        }

        public string VisitPriorityDisplayText
        {
            get
            {
                // Builds the text from the type name "Priority" with the visit's priority code and
                // description.
                return Model.ComposeReadableIdentifier(typeof(Priority).Name, Visit.VisitPriorityCode, Visit.VisitPriorityDescription);
            }
            set { }
        }

        public bool IsPlannedStartTimeVisible
        {
            get
            {
                bool showPlannedStartTime = false;
                if (Visit == null)
                {
                    return showPlannedStartTime;
                }

                // Missing display times become DateTime.MinValue, so a visit with neither time set
                // counts as same-day and shows the time. Example: start Mon 22:00, finish Tue
                // 02:00, listed under Tue: both tests fail, the result is false and
                // IsPlannedStartDateVisible is true instead.
                DateTime plannedStartTime = Visit.AssignmentPlannedStartDisplayTime.GetValueOrDefault();
                DateTime plannedFinishTime = Visit.AssignmentPlannedFinishDisplayTime.GetValueOrDefault();
                // if first and last element of MultiVisit are on the same day, show Day after first element
                if (plannedStartTime.Date == plannedFinishTime.Date)
                {
                    showPlannedStartTime = true;
                }
                // if first element of MultiVisit is same as the day on which visit is shown
                DateTime localDate = Visit.ListItemLocalDate;
                if (localDate.Date == plannedStartTime.Date)
                {
                    showPlannedStartTime = true;
                }
                return showPlannedStartTime;
            }
        }

        public bool IsPlannedStartDateVisible
        {
            // Always the opposite of IsPlannedStartTimeVisible, so exactly one of time or date is
            // shown.
            get { return !IsPlannedStartTimeVisible; }
        }

        public bool IsPlannedFinishTimeVisible
        {
            get
            {
                bool showPlannedFinishTime = false;
                // Reads AssignmentPlannedStartTime and AssignmentPlannedFinishTime, not the
                // display times used above, and has no null check on Visit. Example: start Mon,
                // finish Tue, listed under Tue: the second test makes the result true.
                DateTime plannedStartTime = Visit.AssignmentPlannedStartTime.GetValueOrDefault();
                DateTime plannedFinishTime = Visit.AssignmentPlannedFinishTime.GetValueOrDefault();
                // if first and last element of MultiVisit are on the same day, show Day after first element
                if (plannedStartTime.Date == plannedFinishTime.Date)
                {
                    showPlannedFinishTime = true;
                }
                // if first element of MultiVisit is same as the day on which visit is shown
                DateTime localDate = Visit.ListItemLocalDate;
                if (localDate.Date == plannedFinishTime.Date)
                {
                    showPlannedFinishTime = true;
                }
                return showPlannedFinishTime;
            }
        }

        public bool IsPlannedFinishDateVisible
        {
            get { return !IsPlannedFinishTimeVisible; }
        }

        public bool IsAppointmentVisible
        {
            get
            {
                if (Visit == null)
                {
                    return false;
                }

                // The getter reads Visit.Appointment and never a value passed to the setter.
                return Visit.Appointment;
            }
            set
            {
                SetNewValue(value, "IsAppointmentVisible");
            }
        }

        public bool IsInterruptedVisible
        {
            get
            {
                if (Visit == null)
                {
                    return false;
                }

                // As with IsAppointmentVisible, the result comes from Visit.Interrupted, not from
                // the setter's value.
                return Visit.Interrupted;
            }
            set
            {
                SetNewValue(value, "IsInterruptedVisible");
            }
        }

        public bool AreAcceptDeclineButtonsVisible
        {
            get
            {
                // An unset setting counts as enabled.
                if (!(AppCore.ProfileEnvironmentSettings.ShowAcceptDeclineButtonsInAgenda ?? true))
                {
                    return false;
                }

                // Also false when Visit is null.
                return Visit?.HasOnlyAssignedStatus ?? false;
            }
        }

        public bool CanBeAccepted
        {
            get
            {
                // Uses the same setting gate as AreAcceptDeclineButtonsVisible, then the business
                // rule decides.
                return
                    (AppCore.ProfileEnvironmentSettings.ShowAcceptDeclineButtonsInAgenda ?? true) &&
                    VisitBusinessRules.CanBeAccepted(this.Visit);
            }
        }

        public bool CanBeDeclined
        {
            get
            {
                return
                    (AppCore.ProfileEnvironmentSettings.ShowAcceptDeclineButtonsInAgenda ?? true) &&
                    VisitBusinessRules.CanBeDeclined(this.Visit);
            }
        }

        public bool IsStartTravelVisible
        {
            get
            {
                // Requires the highest status to be exactly Accepted, so visits already past that
                // status never show Start Travel.
                return Visit != null
                    && AppCore.ProfileEnvironmentSettings.EnableStartStopTravel
                    && Visit.MaxStatusCode == VisitStatus.Accepted   // Also check the maximun visit status to exclude inProgress visit
                    && VisitBusinessRules.IsStartTravelAllowed(this.Visit);
            }
        }

        public bool IsStopTravelVisible
        {
            get
            {
                return Visit != null
                    && AppCore.ProfileEnvironmentSettings.EnableStartStopTravel
                    && VisitBusinessRules.IsStopTravelAllowed(this.Visit);
            }
        }

        public bool IsTraveling
        {
            // No null check; Visit must be set.
            get { return Visit.IsTravelStarted; }
        }

        public bool IsEditButtonVisible
        {
            get
            {
                // The edit button appears only when none of the accept/decline, start travel or
                // stop travel buttons is shown.
                return !this.AreAcceptDeclineButtonsVisible && !this.IsStartTravelVisible && !this.IsStopTravelVisible;
            }
        }

        public bool CanBeDeleted
        {
            get
            {
                // Dereferences Visit to get its id, so Visit must not be null.
                return VisitBusinessRules.CanDelete(this.Visit.Id);
            }
        }

        public bool HasSerial
        {
            get
            {
                if (Visit == null)
                {
                    return false;
                }
                // Both values must be non-empty; whitespace counts as a value here, unlike
                // ItemSerialDisplayText.
                return !String.IsNullOrEmpty(Visit.Item) && !String.IsNullOrEmpty(Visit.SerialNumber);
            }
        }

        public bool IsInstallationsApplicable
        {
            get
            {
                if (this.Visit == null)
                {
                    return false;
                }
                // Needs the "InstallationView" feature active and a sold-to code on the visit.
                return FeatureActive.Instance.IsActive("InstallationView") && !String.IsNullOrEmpty(this.Visit.SoldToBusinessPartner);
            }
        }

        public bool IsPhysicalBreakdownApplicable
        {
            get
            {
                if (this.Visit == null)
                {
                    return false;
                }
                // Needs the "PhysicalBreakdown" feature active and both item and serial present.
                return FeatureActive.Instance.IsActive("PhysicalBreakdown") && this.HasSerial;
            }
        }


        public string ItemSerialDisplayText
        {
            get
            {                
                string displayText = "";
                if (this.Visit != null)
                {
                    // Either an item or a serial with non-whitespace text is enough; otherwise the
                    // text stays empty.
                    if (!string.IsNullOrWhiteSpace(this.Visit.Item) || !string.IsNullOrWhiteSpace(this.Visit.SerialNumber))
                    {
                        displayText = Model.ComposeReadableIdentifier(typeof(Item).Name, this.Visit.Item, this.Visit.SerialNumber, this.Visit.ItemDescription);
                    }
                }

                return displayText;
            }
            set { }
        }

        /// <summary>
        /// Only BeginRefresh assigns this in the shown code, so it stays false until a refresh has
        /// run.
        /// </summary>
        public bool HasCompletedActivities { get; set; }

        public string VisitDisplayTime
        {
            get
            {
                // Returns empty unless both planned times exist; they are converted to local time
                // and compared with ListItemLocalDate as a whole value, which matches only when
                // that date is at midnight, as list mode and AddExtraDays set it.
                if (Visit.AssignmentPlannedStartTime != null)
                {
                    if (Visit.AssignmentPlannedFinishTime != null)
                    {
                        DateTime plannedStartTime = Visit.AssignmentPlannedStartTime.Value.ToLocalTime();
                        DateTime plannedFinishTime = Visit.AssignmentPlannedFinishTime.Value.ToLocalTime();

                        DateTime localDate = Visit.ListItemLocalDate;

                        // if first and last element of MultiVisit are on the same day, show Day after first element
                        if (plannedStartTime.Date == localDate)
                        {
                            // Example for start Mon 22:00, finish Wed 02:00: Mon gives "22:00",
                            // Tue gives the "AllDay" label, Wed gives the "Until" message with
                            // "02:00"; start Mon 09:00, finish Mon 17:00 gives "09:00 - 17:00" in
                            // the culture's short time format.
                            if (plannedStartTime.Date == plannedFinishTime.Date)
                            {
                                return String.Format("{0:t} - {1:t}", plannedStartTime, plannedFinishTime);
                            }
                            return String.Format("{0:t}", plannedStartTime);
                        }
                        // if last element of MultiVisit is same as the day on which the visit is displayed
                        else if (plannedFinishTime.Date == localDate)
                        {
                            return CommonAppCore.MessageDictionary["Until", String.Format("{0:t}", plannedFinishTime)];
                        }
                        else
                        {
                            return CommonAppCore.LabelDictionary["AllDay"].LabelText;
                        }
                    }
                }
                return "";
            }
        }

        public bool IsLocationOrAddressVisible
        {
            get { return _IsLocationOrAddressVisible; }
            set
            {
                if (_IsLocationOrAddressVisible != value)
                {
                    _IsLocationOrAddressVisible = value;
                    this.RaisePropertyChanged("IsLocationOrAddressVisible");
                }
            }
        }

        /// <summary>
        /// Returns null when no visit is set; otherwise the service order for the visit's code is
        /// looked up and its text read.
        /// </summary>
        public string GetOrderText()
        {
            if (Visit != null)
            {
                return ServiceOrder.GetServiceOrder(CommonAppCore.DataConnection, Visit.ServiceOrderCode).OrderText;
            }
            return null;
        }

        /// <summary>
        /// Loads the visit for the current engineer by id and stamps it with the given day, so
        /// callers keep the row under the day it was shown.
        /// </summary>
        public static VisitListItemModel GetVisitListItemModel(int visitId, DateTime localDate)
        {
            VisitListItemModel visit = VisitListItemModel.GetVisitListItem(AppCore.CompanyPreferences.ServiceEngineerId, visitId);

            if (visit != null)
            {
                visit.ListItemLocalDate = localDate;
            }

            return visit;
        }

        public static List<VisitListItemViewModel> GetVisitListItemViewModels(bool listMode)
        {
            var visitListItemViewModels = new List<VisitListItemViewModel>();
            List<VisitListItemModel> visits = new List<VisitListItemModel>();

            if (AppCore.ProfileEnvironmentSettings.VisitsToDisplayType == VisitsToDisplayType.ForSpecificPeriod)
            {
                DateTime currentUtc = DateTimeUtils.GetUtcNow();
                var engineerId = AppCore.CompanyPreferences.ServiceEngineerId;
                // Start is midnight UTC of today minus VisitsDaysBeforeNow, or of tomorrow when
                // that setting is unset; e.g. today the 10th with 3 gives the 7th, unset gives the
                // 11th.
                var start = currentUtc.AddDays((AppCore.ProfileEnvironmentSettings.VisitsDaysBeforeNow != null ? (-1 * (int)AppCore.ProfileEnvironmentSettings.VisitsDaysBeforeNow) : 1)).Date;
                // End is midnight UTC of today plus VisitsDaysFromNow (default 1) plus one more
                // day; e.g. the 10th with 2 gives the 13th.
                var end = currentUtc.AddDays((AppCore.ProfileEnvironmentSettings.VisitsDaysFromNow != null ? (int)AppCore.ProfileEnvironmentSettings.VisitsDaysFromNow : 1) + 1).Date;

                visits = VisitListItemModel.GetVisitListItems(engineerId, start, end);
            }
            else
            {
                visits = VisitListItemModel.GetVisitListItems(AppCore.CompanyPreferences.ServiceEngineerId);
            }

            foreach (var visit in visits)
            {
                var visitItemViewModel = new VisitListItemViewModel(visit);
                visitListItemViewModels.Add(visitItemViewModel);

                if (listMode)
                {
                    
                    // The view model already holds this same model object, so setting the date
                    // here is visible through it; .Value requires both display times to be present
                    // in list mode.
                    visit.ListItemLocalDate = visit.AssignmentPlannedStartDisplayTime.Value.Date;

                    // Extra-day copies are appended right after the original row, so a visit's
                    // rows stay together in day order.
                    VisitListItemViewModel.AddExtraDays(visitListItemViewModels, visit, visit.AssignmentPlannedStartDisplayTime.Value, visit.AssignmentPlannedFinishDisplayTime.Value);

                }
            }

            return visitListItemViewModels;
        }

        /// <summary>
        /// Adds one copy per calendar day after the start day up to the finish day; e.g. start Mon
        /// 22:00, finish Wed 02:00 gives two copies, for Tue and Wed. A finish date before the
        /// start date gives a negative span and no copies.
        /// </summary>
        private static void AddExtraDays(List<VisitListItemViewModel> visits, VisitListItemModel visitModel, DateTime PlannedStartTime, DateTime PlannedFinishTime)
        {
            if (PlannedStartTime.Date != PlannedFinishTime.Date)
            {
                TimeSpan spanOfETA = PlannedFinishTime.Date - PlannedStartTime.Date;
                int totalDays = spanOfETA.Days;

                // For createing extra node for those day visit whose finish date and start date not same.
                for (int count = 1; count <= totalDays; count++)
                {
                    VisitListItemModel extraDayVisitModel = new VisitListItemModel();
                    // Each copy is a separate model filled from the original, so it can carry its
                    // own ListItemLocalDate.
                    extraDayVisitModel.Fill(visitModel);
                    // Adds count days and one second to the start midnight, then takes the date,
                    // which is the midnight count days after the start day.
                    DateTime endTimeForExtraDayVisit = (PlannedStartTime.Date + new TimeSpan(count, 0, 0, 1));
                    extraDayVisitModel.ListItemLocalDate = endTimeForExtraDayVisit.Date;
                    VisitListItemViewModel vim = new VisitListItemViewModel(extraDayVisitModel);
                    visits.Add(vim);
                }

            }

        }

    }
}
