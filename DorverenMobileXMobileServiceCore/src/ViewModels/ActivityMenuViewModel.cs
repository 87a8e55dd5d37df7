/*
 * Builds the data shown on an activity's menu screen from an assignment. Initialize stores the
 * assignment and calls Refresh. Refresh queues BeginRefresh as a job. That job loads the activity
 * menu data and the visit, sets the stored display texts, assigns ModelInstance and then raises
 * change notifications for the computed properties. Most properties are computed on each read from
 * ModelInstance plus feature switches, so they only change for the view when a notification is
 * raised. The contact-section expanded states are loaded from profile environment settings in the
 * constructor, and every later set writes back to those setting objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Every computed property below returns a neutral value (false, empty string or null) while
    /// ModelInstance is null, so the view can bind before the first refresh has finished.
    /// </summary>
    public class ActivityMenuViewModel : MenuViewModel
    {
        #region Private fields

        /// <summary>
        /// Set only by Initialize and read by each queued BeginRefresh run, so a refresh uses
        /// whatever assignment is stored when the job executes.
        /// </summary>
        private AssignmentModel _assignment;
        /// <summary>
        /// Holds a weak subscription whose callback re-runs Refresh; it is released in Dispose.
        /// </summary>
        private TinyMessenger.WeakSubscription<Dorveren.MobileX.MobileService.Core.App.SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        /// <summary>
        /// These setting objects back the Is...Expanded properties: each setter copies the new
        /// value into its matching object here, so every field must be assigned before its property
        /// is first set.
        /// </summary>
        private Common.Entities.ProfileEnvironmentSetting _soldToContactExpanderPreference;
        private Common.Entities.ProfileEnvironmentSetting _shipToContactExpanderPreference;
        private Common.Entities.ProfileEnvironmentSetting _serializedItemContactExpanderPreference;
        private Common.Entities.ProfileEnvironmentSetting _technicalContactExpanderPreference;
        private Common.Entities.ProfileEnvironmentSetting _inUseByContactExpanderSetting;
        private Common.Entities.ProfileEnvironmentSetting _operatorContactExpanderPreference;
        private Common.Entities.ProfileEnvironmentSetting _contractAndWarrantyExpanderPreference;
        #endregion

        #region Constructor

        /// <summary>
        /// For each expander, reads the setting first and then sets the property. Reversing that
        /// order would make the setter dereference a null field. A missing BooleanValue yields
        /// false, and the setter then writes that false back into the setting object.
        /// </summary>
        public ActivityMenuViewModel()
        {
            // The callback ignores the message content and simply queues a full refresh for the
            // current assignment.
            _selectedServiceOrderSyncedSubscription = new TinyMessenger.WeakSubscription<App.SelectedServiceOrderSynced>((x) =>
            {
                Refresh();
            });

            _soldToContactExpanderPreference = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("ActivityInfo", "IsSoldToContactExpanded");
            IsSoldToContactExpanded = _soldToContactExpanderPreference.BooleanValue.GetValueOrDefault();

            _shipToContactExpanderPreference = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("ActivityInfo", "IsShipToContactExpanded");
            IsShipToContactExpanded = _shipToContactExpanderPreference.BooleanValue.GetValueOrDefault();

            _serializedItemContactExpanderPreference = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("ActivityInfo", "IsSerializedItemContactExpanded");
            IsSerializedItemContactExpanded = _serializedItemContactExpanderPreference.BooleanValue.GetValueOrDefault();

            _technicalContactExpanderPreference = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("ActivityInfo", "IsTechnicalContactExpanded");
            IsTechnicalContactExpanded = _technicalContactExpanderPreference.BooleanValue.GetValueOrDefault();

            // Unlike the other expanders, this setting is read from the "VisitInfo" group rather
            // than "ActivityInfo".
            _inUseByContactExpanderSetting = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("VisitInfo", "IsInUseByContactExpanded");
            IsInUseByContactExpanded = _inUseByContactExpanderSetting.BooleanValue.GetValueOrDefault();

            _operatorContactExpanderPreference = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("ActivityInfo", "IsOperatorContactExpanded");
            IsOperatorContactExpanded = _operatorContactExpanderPreference.BooleanValue.GetValueOrDefault();

            _contractAndWarrantyExpanderPreference = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("ActivityInfo", "IsContractAndWarrantyExpanded");
            IsContractAndWarrantyExpanded = _contractAndWarrantyExpanderPreference.BooleanValue.GetValueOrDefault();
        }

        #endregion

        #region Override/Implement

        #region Initialization

        /// <summary>
        /// Must be called before the screen can show data: the constructor stores no assignment,
        /// and Refresh relies on _assignment.
        /// </summary>
        public void Initialize(AssignmentModel assignement)
        {
            _assignment = assignement;

            Refresh();
        }

        #endregion

        #region Data Refresh

        public void Refresh()
        {
            // Adds a job named "RefreshActivityMenu" to the "Activity" queue instead of loading
            // inline. BeginRefresh therefore runs when the queue executes the job, and the
            // properties update after Refresh has returned.
            CommonAppCore.JobQueue.AddJob("RefreshActivityMenu", new Func<Common.JobResult, Common.JobResult>(s => BeginRefresh(s)), "Activity");
        }

        /// <summary>
        /// Runs as the queued job and always hands back the jobResult it received unchanged. The
        /// model is replaced only when menu data is found. Each stored display text is overwritten
        /// only when its source value is present, so a missing contract, warranty, service type,
        /// coverage type or engineer list leaves the text from an earlier refresh in place.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            ActivityMenuModel activityMenuModel = new ActivityMenuModel();
            // A new model is initialised for the assignment and then filled with the loaded data
            // through AddRange; the previous ModelInstance is not reused.
            activityMenuModel.Initialize(_assignment);
            {
                ActivityMenuModel data = ActivityMenuModel.GetActivityMenuData(_assignment);
                // With no data the job ends here. ModelInstance, the display texts and all
                // notifications keep their previous state.
                if (data == null)
                {
                    return jobResult;
                }

                if (data != null)
                {
                    activityMenuModel.AddRange(data);
                }
            }

            // The visit is needed only by UpdateDerivedData; when no visit is found there, the
            // earliest start/latest finish text and the priority are not recomputed.
            VisitModel visit = VisitModel.GetVisitByAssignment(_assignment);

            // Each engineer name is followed by ", ", and the last two characters are then cut.
            // Example: "Ann" and "Bo" build "Ann, Bo, ", which becomes "Ann, Bo".
            StringBuilder visitEngineers = new StringBuilder();
            foreach (var visitEngineer in activityMenuModel.VisitEngineers)
            {
                visitEngineers.Append(visitEngineer.ServiceEngineerName + ", ");
            }
            // A length above 1 means at least one name was appended. With no engineers the builder
            // is empty and VisitEngineerNames keeps its earlier value.
            if (visitEngineers.Length > 1)
            {
                VisitEngineerNames = visitEngineers.ToString().Substring(0, visitEngineers.Length - 2);
            }

            // Each of these texts uses Model.ComposeReadableIdentifier with a label and the code
            // and description of the related record. Contract and Warranty pass a fixed label,
            // while service type and coverage type pass their type name.
            if (activityMenuModel.Contract != null)
            {
                ContractDisplayText = Model.ComposeReadableIdentifier("Contract", activityMenuModel.Contract.Code, activityMenuModel.Contract.Description);
            }

            if (activityMenuModel.Warranty != null)
            {
                WarrantyDisplayText = Model.ComposeReadableIdentifier("Warranty", activityMenuModel.Warranty.Code, activityMenuModel.Warranty.Description);
            }

            if (activityMenuModel.ServiceType != null)
            {
                ServiceTypeDisplayText = Model.ComposeReadableIdentifier(typeof(ServiceType).Name, activityMenuModel.ServiceType.Code, activityMenuModel.ServiceType.Description);
            }

            if (activityMenuModel.CoverageType != null)
            {
                CoverageTypeDisplayText = Model.ComposeReadableIdentifier(typeof(CoverageType).Name, activityMenuModel.CoverageType.Code, activityMenuModel.CoverageType.Description);
            }

            // ModelInstance must be assigned before UpdateDerivedData runs, because that method
            // reads some dates through ModelInstance and not only through its activity parameter.
            ModelInstance = activityMenuModel;
            UpdateDerivedData(ModelInstance, visit);
            // The computed properties have no backing value of their own, so the view only
            // re-reads them because of these notifications.
            RefreshDerivedProperties();        

            return jobResult;
        }        

        /// <summary>
        /// Releases the synced-message subscription; the null-conditional call makes a repeated or
        /// early call harmless.
        /// </summary>
        public void Dispose()
        {
            _selectedServiceOrderSyncedSubscription?.Dispose();
        }

        #endregion
        #endregion

        #region Public Properties        

        ActivityMenuModel _ActivityMenuModel;
        /// <summary>
        /// Backing field for the loaded activity menu model that all computed properties read.
        /// </summary>
        public ActivityMenuModel ModelInstance
        {
            get { return _ActivityMenuModel; }
            set
            {
                // Assigns and notifies when the new value is null, when nothing is stored yet, or
                // when the new value does not equal the stored one. Setting a value that Equals
                // the current model does nothing and raises nothing. Only ModelInstance and
                // ItemDisplayText are raised here; the rest come from RefreshDerivedProperties.
                if (value == null || _ActivityMenuModel == null || !value.Equals(_ActivityMenuModel))
                {
                    _ActivityMenuModel = value;
                    RaisePropertyChanged("ModelInstance");
                    RaisePropertyChanged("ItemDisplayText");
                }
            }
        }

        /// <summary>
        /// Joins the readable form of ActivityPk and the activity description with one space, and
        /// is empty while no model is loaded.
        /// </summary>
        public string ActivityDisplayText
        {
            get
            {
                string str = "";
                if (ModelInstance != null)
                {
                    str = Utils.ConvertPrimaryKeyToReadable(ModelInstance.ActivityPk) + " " + ModelInstance.ActivityDescription;
                }
                return str;
            }

            // Assignments are ignored; the value is always recomputed from ModelInstance.
            set
            {
                
            }
        }

        

        /// <summary>
        /// Composes the item code and description with the Item type name as label.
        /// </summary>
        public string ItemDisplayText
        {
            get
            {
                string str = "";
                if (ModelInstance != null)
                {
                    str = Model.ComposeReadableIdentifier(typeof(Entities.Item).Name, ModelInstance.Item, ModelInstance.ItemDescription);
                }
                return str;
            }

            set
            {
                
            }
        }

      

        /// <summary>
        /// True only when a model is loaded and its Item code is non-empty.
        /// </summary>
        public bool IsItemDisplayTextVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return !String.IsNullOrEmpty(ModelInstance.Item);
            }
        }

        public bool HasSerial
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return !String.IsNullOrEmpty(ModelInstance.SerialNumber);
            }
        }

        public bool HasItemSerial
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return !String.IsNullOrEmpty(ModelInstance.Item) && !String.IsNullOrEmpty(ModelInstance.SerialNumber);
            }
        }

        /// <summary>
        /// Requires both the "PhysicalBreakdown" feature switch and a non-empty serial number.
        /// </summary>
        public bool IsPhysicalBreakdownApplicable
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return Common.FeatureActive.Instance.IsActive("PhysicalBreakdown") && HasSerial;
            }
        }

        /// <summary>
        /// Prefers the serialized item's image. Any non-blank serial image id selects the
        /// "SerializedItem" key. Otherwise the "Item" key is used with the item image id, even when
        /// that id is itself empty.
        /// </summary>
        public ImageDefinition ItemPicture
        {
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                ImageDefinition imageDef;
                // Uses IsNullOrWhiteSpace, so an id made only of spaces counts as missing and
                // falls back to the item image.
                if (String.IsNullOrWhiteSpace(ModelInstance.SerialItemImageStandardUUId))
                {
                    imageDef = new ImageDefinition("Item", ModelInstance.ItemImageStandardUUId);
                }
                else
                {
                    imageDef = new ImageDefinition("SerializedItem", ModelInstance.SerialItemImageStandardUUId);
                }
                return imageDef;
            }
        }

        /// <summary>
        /// This property and the four that follow each format one planned assignment time (start or
        /// finish) in a different style. Each returns an empty string when no model is loaded or
        /// when that time has no value.
        /// </summary>
        public string AssignmentPlannedStartFormattedLongDisplayDate
        {
            get
            {
                string result = "";

                // The null-conditional read covers a missing model and a missing time with one
                // check.
                DateTime? value = ModelInstance?.AssignmentPlannedStartDisplayTime;
                if (value != null)
                {
                    result = Common.DateTimeUtils.FormatDateTime(value, Common.DateTimeUtils.DateTimeFormat.LongDate);
                }
                return result;
            }

            set
            {

            }
        }

        public string AssignmentPlannedStartFormattedShortDisplayDate
        {
            get
            {
                string result = "";

                DateTime? value = ModelInstance?.AssignmentPlannedStartDisplayTime;
                if (value != null)
                {
                    result = Common.DateTimeUtils.FormatDateTime(value, Common.DateTimeUtils.DateTimeFormat.ShortDate);
                }
                return result;
            }

            set
            {

            }
        }

        public string AssignmentPlannedFinishFormattedShortDisplayDate
        {
            get
            {
                string result = "";

                DateTime? value = ModelInstance?.AssignmentPlannedFinishDisplayTime;
                if (value != null)
                {
                    result = Common.DateTimeUtils.FormatDateTime(value, Common.DateTimeUtils.DateTimeFormat.ShortDate);
                }
                return result;
            }

            set
            {

            }
        }

        public string AssignmentPlannedStartFormattedDisplayTime
        {
            get
            {
                string result = "";

                DateTime? value = ModelInstance?.AssignmentPlannedStartDisplayTime;
                if (value != null)
                {
                    result = Common.DateTimeUtils.FormatDateTime(value, Common.DateTimeUtils.DateTimeFormat.Time);
                }
                return result;
            }

            set
            {
                
            }
        }

        public string AssignmentPlannedFinishFormattedDisplayTime
        {
            get
            {
                string result = "";

                DateTime? value = ModelInstance?.AssignmentPlannedFinishDisplayTime;
                if (value != null)
                {
                    result = Common.DateTimeUtils.FormatDateTime(value, Common.DateTimeUtils.DateTimeFormat.Time);
                }
                return result;
            }

            set
            {
                
            }
        }

        /// <summary>
        /// With a model loaded, this property and IsDifferentDateVisible are exact opposites. If
        /// either planned time is missing, IsSameDate returns false, so the different-date layout
        /// is shown.
        /// </summary>
        public bool IsSameDateVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                return IsSameDate(ModelInstance.AssignmentPlannedStartDisplayTime, ModelInstance.AssignmentPlannedFinishDisplayTime);
            }
        }

        /// <summary>
        /// The negation of IsSameDateVisible whenever a model is loaded; both are false while none
        /// is.
        /// </summary>
        public bool IsDifferentDateVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }
                return !IsSameDate(ModelInstance.AssignmentPlannedStartDisplayTime, ModelInstance.AssignmentPlannedFinishDisplayTime);
            }
        }

        /// <summary>
        /// Compares only the calendar dates and ignores the time of day. For example, 08:00 and
        /// 23:59 on the same day count as the same date. Any missing value gives false.
        /// </summary>
        private bool IsSameDate(DateTime? dateTime1, DateTime? dateTime2)
        {
            if (!dateTime1.HasValue || !dateTime2.HasValue)
            {
                return false;
            }

            if (DateTime.Compare(dateTime1.Value.Date, dateTime2.Value.Date) == 0)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Shows the assignment duration as total hours and minutes, rounded to minutes first.
        /// </summary>
        public string AssignmentDurationDisplayValue
        {
            get
            {
                if (ModelInstance == null)
                {
                    return string.Empty;
                }

                TimeSpan _timeSpan = Common.DateTimeUtils.RoundTimeSpan(ModelInstance.AssignmentDuration, Common.DateTimeUtils.TimeSpanRoundingType.Minutes);

                // Hours come from TotalHours truncated to int, so they can exceed 23. Example: 1
                // day 2 h 5 min gives 26.08 hours and prints "26:05". The "###0" pattern keeps at
                // least one digit, so 45 minutes prints "0:45".
                string timeSpanStr = string.Format("{0:###0}:{1:00}", (int)_timeSpan.TotalHours, _timeSpan.Minutes);

                return (timeSpanStr);
            }
        }

        /// <summary>
        /// This and the other GetValue/SetNewValue properties are stored values that BeginRefresh
        /// and UpdateDerivedData set; they are not computed from ModelInstance.
        /// </summary>
        public string ActivityPriorityDisplayText { get { return GetValue<string>(); } set { SetNewValue(value); } }

        public string ServiceTypeDisplayText { get { return GetValue<string>(); } set { SetNewValue(value); } }

        public string CoverageTypeDisplayText { get { return GetValue<string>(); } set { SetNewValue(value); } }

        /// <summary>
        /// Set by UpdateDerivedData to true when the activity has an earliest start or a latest
        /// finish time, and false when it has neither.
        /// </summary>
        public bool IsEarliestStartLatestFinishTimeVisible { get { return GetValue<bool>(); } set { SetNewValue(value); } }

        public string EarliestStartLatestFinishTimeText { get { return GetValue<string>(); } set { SetNewValue(value); } }

        /// <summary>
        /// The getter always reads Appointment from the model, so a value passed to the setter is
        /// stored through SetNewValue but not returned by this getter.
        /// </summary>
        public bool IsAppointmentVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return ModelInstance.Appointment;
            }

            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Hidden whenever the "EasyNavigationToItemSerialInformation" feature is on, even when an
        /// installation time exists.
        /// </summary>
        public bool IsInstallationTimeVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return ModelInstance.InstallationTime != null && !Common.FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        /// <summary>
        /// Needs both a non-empty problem text on the assignment info and the
        /// "ProblemSolutionTexts" feature; a missing assignment info gives false.
        /// </summary>
        public bool IsProblemTextVisible
        {
            get
            {
                if (ModelInstance?.AssignmentInfo == null)
                {
                    return false;
                }
                return !String.IsNullOrEmpty(ModelInstance.AssignmentInfo.ProblemText) && Common.FeatureActive.Instance.IsActive("ProblemSolutionTexts");
            }
        }

        public bool IsSolutionTextVisible
        {
            get
            {
                if (ModelInstance?.AssignmentInfo == null)
                {
                    return false;
                }
                return !String.IsNullOrEmpty(ModelInstance.AssignmentInfo.SolutionText) && Common.FeatureActive.Instance.IsActive("ProblemSolutionTexts");
            }
        }

        /// <summary>
        /// Location information and the alternate serial number are hidden when the
        /// "EasyNavigationToItemSerialInformation" feature is on; the item and serial hyperlinks
        /// turn on under that same feature.
        /// </summary>
        public bool IsLocationInformationVisible
        {
            get
            {
                if (ModelInstance?.AssignmentInfo == null)
                {
                    return false;
                }
                return !String.IsNullOrEmpty(ModelInstance.AssignmentInfo.LocationInformation) && !Common.FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        /// <summary>
        /// Depends only on the feature switch, not on whether a model is loaded.
        /// </summary>
        public bool IsItemHyperlinkActive
        {
            get
            {
                return Common.FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        public bool IsSerialNumberHyperlinkActive
        {
            get
            {
                return Common.FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        public bool IsAlternateSerialNumberVisible
        {
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return !String.IsNullOrEmpty(ModelInstance.AlternateSerialNumber) && !Common.FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        /// <summary>
        /// Each contact's primary-phone and do-not-call flags follow this same feature switch; when
        /// it is off they all read false.
        /// </summary>
        public bool AreAllPhoneNumbersVisible
        {
            get
            {
                return Common.FeatureActive.Instance.IsActive("DisplayAllContactPhoneNumbers");
            }
            set { }
        }

        /// <summary>
        /// Each of these per-contact flags delegates to IsPhoneNumberPrimary with one contact and
        /// one phone kind. The setters ignore their value.
        /// </summary>
        public bool IsSoldToContactOfficePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.SoldToContact, "office");
            }
            set { }
        }

        public bool IsSoldToContactMobilePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.SoldToContact, "mobile");
            }
            set { }
        }

        public bool IsSoldToContactHomePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.SoldToContact, "home");
            }
            set { }
        }

        public bool IsShipToContactOfficePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.ShipToContact, "office");
            }
            set { }
        }

        public bool IsShipToContactMobilePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.ShipToContact, "mobile");
            }
            set { }
        }

        public bool IsShipToContactHomePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.ShipToContact, "home");
            }
            set { }
        }

        public bool IsSerializedItemContactOfficePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.SerializedItemContact, "office");
            }
            set { }
        }

        public bool IsSerializedItemContactMobilePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.SerializedItemContact, "mobile");
            }
            set { }
        }

        public bool IsSerializedItemContactHomePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.SerializedItemContact, "home");
            }
            set { }
        }

        public bool IsTechnicalContactOfficePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.TechnicalContact, "office");
            }
            set { }
        }

        public bool IsTechnicalContactMobilePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.TechnicalContact, "mobile");
            }
            set { }
        }

        public bool IsTechnicalContactHomePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.TechnicalContact, "home");
            }
            set { }
        }

        public bool IsInUseByContactOfficePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.InUseByContact, "office");
            }
            set { }
        }

        public bool IsInUseByContactMobilePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.InUseByContact, "mobile");
            }
            set { }
        }

        public bool IsInUseByContactHomePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.InUseByContact, "home");
            }
            set { }
        }

        public bool IsOperatorContactOfficePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.OperatorContact, "office");
            }
            set { }
        }

        public bool IsOperatorContactMobilePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.OperatorContact, "mobile");
            }
            set { }
        }

        public bool IsOperatorContactHomePhonePrimary
        {
            get
            {
                return IsPhoneNumberPrimary(ModelInstance?.OperatorContact, "home");
            }
            set { }
        }

        /// <summary>
        /// The do-not-call marker for each contact is derived in IsDoNotCallVisible; the setters
        /// ignore their value.
        /// </summary>
        public bool IsSoldToContactDoNotCallVisible
        {
            get
            {
                return IsDoNotCallVisible(ModelInstance?.SoldToContact);
            }
            set { }
        }

        public bool IsShipToContactDoNotCallVisible
        {
            get
            {
                return IsDoNotCallVisible(ModelInstance?.ShipToContact);
            }
            set { }
        }

        public bool IsSerializedItemContactDoNotCallVisible
        {
            get
            {
                return IsDoNotCallVisible(ModelInstance?.SerializedItemContact);
            }
            set { }
        }

        public bool IsTechnicalContactDoNotCallVisible
        {
            get
            {
                return IsDoNotCallVisible(ModelInstance?.TechnicalContact);
            }
            set { }
        }

        public bool IsInUseByContactDoNotCallVisible
        {
            get
            {
                return IsDoNotCallVisible(ModelInstance?.InUseByContact);
            }
            set { }
        }

        public bool IsOperatorContactDoNotCallVisible
        {
            get
            {
                return IsDoNotCallVisible(ModelInstance?.OperatorContact);
            }
            set { }
        }

        /// <summary>
        /// Returns false for a missing contact or when the "DisplayAllContactPhoneNumbers" feature
        /// is off. Otherwise it compares PrimaryPhone with the given kind.
        /// </summary>
        private bool IsPhoneNumberPrimary(Contact contact, string contactType)
        {
            if (contact == null)
            {
                return false;
            }

            if (!Common.FeatureActive.Instance.IsActive("DisplayAllContactPhoneNumbers"))
            {
                return false;
            }

            // Uses exact, case-sensitive string equality against "office", "mobile" or "home".
            // Because PrimaryPhone holds a single value, at most one of a contact's three flags
            // can be true.
            return contact.PrimaryPhone == contactType;
        }

        /// <summary>
        /// Returns the contact's DoNotCall flag, but only when a contact exists and the
        /// "DisplayAllContactPhoneNumbers" feature is active.
        /// </summary>
        private bool IsDoNotCallVisible(Contact contact)
        {
            if (contact == null)
            {
                return false;
            }

            if (!Common.FeatureActive.Instance.IsActive("DisplayAllContactPhoneNumbers"))
            {
                return false;
            }

            return contact.DoNotCall;
        }

        /// <summary>
        /// Each expanded-state setter stores the value for the view and then copies it into the
        /// matching profile setting object read in the constructor.
        /// </summary>
        public bool IsSoldToContactExpanded
        {
            get { return GetValue<bool>(); }
            set
            {
                SetNewValue(value);
                // Updates the setting object in memory; any saving of it happens outside this
                // class.
                _soldToContactExpanderPreference.BooleanValue = value;
            }
        }

        public bool IsShipToContactExpanded
        {
            get { return GetValue<bool>(); }
            set
            {
                SetNewValue(value);
                _shipToContactExpanderPreference.BooleanValue = value;
            }
        }

        public bool IsSerializedItemContactExpanded
        {
            get { return GetValue<bool>(); }
            set
            {
                SetNewValue(value);
                _serializedItemContactExpanderPreference.BooleanValue = value;
            }
        }

        public bool IsTechnicalContactExpanded
        {
            get { return GetValue<bool>(); }
            set
            {
                SetNewValue(value);
                _technicalContactExpanderPreference.BooleanValue = value;
            }
        }

        /// <summary>
        /// Writes to the setting read from the "VisitInfo" group.
        /// </summary>
        public bool IsInUseByContactExpanded
        {
            get { return GetValue<bool>(); }
            set
            {
                SetNewValue(value);
                _inUseByContactExpanderSetting.BooleanValue = value;
            }
        }

        public bool IsOperatorContactExpanded
        {
            get { return GetValue<bool>(); }
            set
            {
                SetNewValue(value);
                _operatorContactExpanderPreference.BooleanValue = value;
            }
        }

        public bool IsContractAndWarrantyExpanded
        {
            get { return GetValue<bool>(); }
            set
            {
                SetNewValue(value);
                _contractAndWarrantyExpanderPreference.BooleanValue = value;
            }
        }

        /// <summary>
        /// Depends only on the "InUseByContact" feature switch; assignments are ignored.
        /// </summary>
        public bool IsInUseByContactVisible
        {
            get
            {
                return Common.FeatureActive.Instance.IsActive("InUseByContact");
            }
            set { }
        }

        /// <summary>
        /// Set by BeginRefresh only when the loaded model has a contract; otherwise it keeps its
        /// previous text.
        /// </summary>
        public string ContractDisplayText { get { return GetValue<string>(); } set { SetNewValue(value); } }

        public string WarrantyDisplayText { get { return GetValue<string>(); } set { SetNewValue(value); } }

        /// <summary>
        /// Comma-separated engineer names built in BeginRefresh.
        /// </summary>
        public string VisitEngineerNames { get { return GetValue<string>(); } set { SetNewValue(value); } }

        #endregion

        #region Private Methods

        /// <summary>
        /// Computes the earliest start/latest finish text and the priority text. BeginRefresh calls
        /// it with ModelInstance as the activity, so the activity and ModelInstance reads below
        /// refer to the same object.
        /// </summary>
        private void UpdateDerivedData(ActivityModel activity, VisitModel visit)
        {
            // Without a visit, neither the time window nor the priority is updated, and their
            // stored values stay as they were.
            if (visit == null)
            {
                return;
            }

            if(activity == null)
            {
                return;
            }

            // Chooses among three message templates from MessageDictionary, depending on which of
            // the two times exist.
            if (activity.EarliestStartDisplayTime != null || activity.LatestFinishDisplayTime != null)
            {
                IsEarliestStartLatestFinishTimeVisible = true;
                string text = "";
                // Only an earliest start gives "ToBeStartedAfter" with a short date and time; only
                // a latest finish gives "ToBeFinishedBefore".
                if (activity.EarliestStartDisplayTime != null && activity.LatestFinishDisplayTime == null)
                {
                    text = CommonAppCore.MessageDictionary["ToBeStartedAfter", Common.DateTimeUtils.FormatDateTime(ModelInstance.EarliestStartDisplayTime, Common.DateTimeUtils.DateTimeFormat.ShortDateTime)];
                }

                if (activity.EarliestStartDisplayTime == null && activity.LatestFinishDisplayTime != null)
                {
                    text = CommonAppCore.MessageDictionary["ToBeFinishedBefore", Common.DateTimeUtils.FormatDateTime(ModelInstance.LatestFinishDisplayTime, Common.DateTimeUtils.DateTimeFormat.ShortDateTime)];
                }

                if (activity.EarliestStartDisplayTime != null && activity.LatestFinishDisplayTime != null)
                {
                    // When both times fall on the same calendar day, the finish is shown as a time
                    // only. For example, a start at 09:00 and a finish at 17:00 on the same day
                    // show the date once. When the days differ, both are shown with date and time.
                    if (DateTime.Compare(ModelInstance.EarliestStartDisplayTime.Value.Date, ModelInstance.LatestFinishDisplayTime.Value.Date) == 0)
                    {
                        text = CommonAppCore.MessageDictionary["ToBeExecutedBetween", Common.DateTimeUtils.FormatDateTime(activity.EarliestStartDisplayTime, Common.DateTimeUtils.DateTimeFormat.ShortDateTime), Common.DateTimeUtils.FormatDateTime(activity.LatestFinishDisplayTime, Common.DateTimeUtils.DateTimeFormat.Time)];
                    }
                    else
                    {
                        text = CommonAppCore.MessageDictionary["ToBeExecutedBetween", Common.DateTimeUtils.FormatDateTime(activity.EarliestStartDisplayTime, Common.DateTimeUtils.DateTimeFormat.ShortDateTime), Common.DateTimeUtils.FormatDateTime(activity.LatestFinishDisplayTime, Common.DateTimeUtils.DateTimeFormat.ShortDateTime)];
                    }
                }
                EarliestStartLatestFinishTimeText = text;
            }
            else
            {
                IsEarliestStartLatestFinishTimeVisible = false;
            }

            //do the calcs
            int priorityValue = BusinessRules.ActivityBusinessRules.DetermineActivityPriority(activity.ProblemPriorityValue, activity.CustomerPriorityValue, activity.SerializedItemPriorityValue);

            // Maps the priority number from the three priority values to a code and looks up its
            // code description. If no record matches, ActivityPriorityDisplayText keeps its
            // previous value.
            var priorityRecord = AppCore.GetCodeDescriptions<Priority>().FirstOrDefault(x => x.Code == Priority.GetPriorityValueCode(priorityValue));
            if (priorityRecord != null)
            {
                ActivityPriorityDisplayText = Model.ComposeReadableIdentifier(typeof(Priority).Name, priorityRecord.Code, priorityRecord.Description);
            }
        }

        /// <summary>
        /// Raises change notifications for the computed properties, so bound views re-read them
        /// after ModelInstance changes. The stored GetValue/SetNewValue properties are not listed
        /// here.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("ActivityDisplayText");
            RaisePropertyChanged("ItemSerialDisplayText");
            RaisePropertyChanged("IsItemDisplayTextVisible");
            RaisePropertyChanged("HasSerial");
            RaisePropertyChanged("HasItemSerial");
            RaisePropertyChanged("IsPhysicalBreakdownApplicable");
            RaisePropertyChanged("IsItemHyperlinkActive");
            RaisePropertyChanged("IsSerialNumberHyperlinkActive");
            RaisePropertyChanged("ItemPicture");
            RaisePropertyChanged("AssignmentPlannedStartFormattedLongDisplayDate");
            RaisePropertyChanged("AssignmentPlannedStartFormattedShortDisplayDate");
            RaisePropertyChanged("AssignmentPlannedFinishFormattedShortDisplayDate");
            RaisePropertyChanged("AssignmentPlannedStartFormattedDisplayTime");
            RaisePropertyChanged("AssignmentPlannedFinishFormattedDisplayTime");
            RaisePropertyChanged("IsSameDateVisible");
            RaisePropertyChanged("IsDifferentDateVisible");
            RaisePropertyChanged("IsAppointmentVisible");
            RaisePropertyChanged("AssignmentDurationDisplayValue");
            RaisePropertyChanged("IsInstallationTimeVisible");
            RaisePropertyChanged("IsLocationInformationVisible");
            RaisePropertyChanged("IsProblemTextVisible");
            RaisePropertyChanged("IsSolutionTextVisible");
            RaisePropertyChanged("IsAlternateSerialNumberVisible");
        }

        #endregion
    }
}
