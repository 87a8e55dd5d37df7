/*
 * Presents one service visit on a menu screen: it loads the visit's data into a VisitMenuModel and
 * exposes display text, visibility flags and contact details for binding. Refresh queues
 * BeginRefresh on the common job queue; BeginRefresh resolves the visit, builds a new model with
 * address and sold-to image data, stores it in ModelInstance, then fills stored properties and
 * raises change notices for the computed ones. Most getters compute their value from ModelInstance
 * on each read, so they depend on BeginRefresh raising their names after each load. A weak
 * subscription to SelectedServiceOrderSynced triggers a rebuild from the selected visit. Six
 * contact expander states are read from, and written back to, profile environment settings.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TinyMessenger;
using static Dorveren.MobileX.Common.Utils;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Visit General Menu View Model
    /// </summary>
    public class VisitMenuViewModel : Common.MenuViewModel
    {

        /// <summary>
        /// Holds the handler that reloads the menu from the selected visit whenever a
        /// SelectedServiceOrderSynced message arrives; Dispose releases it.
        /// </summary>
        private WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
        /// <summary>
        /// Each of these six settings is fetched once in the constructor from the "VisitInfo" group
        /// and kept so that the matching IsXContactExpanded setter can write the user's expand or
        /// collapse choice back into the same setting object.
        /// </summary>
        private readonly ProfileEnvironmentSetting _soldToContactExpanderSetting;
        private readonly ProfileEnvironmentSetting _shipToContactExpanderSetting;
        private readonly ProfileEnvironmentSetting _serializedItemContactExpanderSetting;
        private readonly ProfileEnvironmentSetting _technicalContactExpanderSetting;
        private readonly ProfileEnvironmentSetting _inUseByContactExpanderSetting;
        private readonly ProfileEnvironmentSetting _operatorContactExpanderSetting;
        /// <summary>
        /// Optional; may be null, in which case a finished refresh job notifies nobody.
        /// </summary>
        private readonly Action _dataRefreshedCallback;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataRefreshedCallback">Callback invoked after data refresh</param>
        public VisitMenuViewModel(Action dataRefreshedCallback = null)
        {
            // Stored before the subscription is created, because the subscription handler calls
            // Refresh, whose completion step reads this field.
            _dataRefreshedCallback = dataRefreshedCallback;

            // A sync of the selected service order rebuilds from AppCore.SelectedVisit, not from
            // the current model, so the visit argument is passed as null and ignored.
            _selectedServiceOrderSyncedSubscription = new WeakSubscription<SelectedServiceOrderSynced>(x => 
            {
                Refresh(null, true);
            });

            // In each pair the setting field is assigned before the property. The property setter
            // writes into that field, so reversing the order would dereference a null setting. An
            // unset BooleanValue yields false, so a section starts collapsed until the user
            // expands it.
            _soldToContactExpanderSetting = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("VisitInfo", "IsSoldToContactExpanded");
            IsSoldToContactExpanded = _soldToContactExpanderSetting.BooleanValue.GetValueOrDefault();

            _shipToContactExpanderSetting = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("VisitInfo", "IsShipToContactExpanded");
            IsShipToContactExpanded = _shipToContactExpanderSetting.BooleanValue.GetValueOrDefault();

            _serializedItemContactExpanderSetting = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("VisitInfo", "IsSerializedItemContactExpanded");
            IsSerializedItemContactExpanded = _serializedItemContactExpanderSetting.BooleanValue.GetValueOrDefault();

            _technicalContactExpanderSetting = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("VisitInfo", "IsTechnicalContactExpanded");
            IsTechnicalContactExpanded = _technicalContactExpanderSetting.BooleanValue.GetValueOrDefault();

            _inUseByContactExpanderSetting = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("VisitInfo", "IsInUseByContactExpanded");
            IsInUseByContactExpanded = _inUseByContactExpanderSetting.BooleanValue.GetValueOrDefault();

            _operatorContactExpanderSetting = AppCore.ProfileEnvironmentSettings.GetProfileEnvironmentSetting("VisitInfo", "IsOperatorContactExpanded");
            IsOperatorContactExpanded = _operatorContactExpanderSetting.BooleanValue.GetValueOrDefault();
        }

        /// <summary>
        /// Initializes view model properties with model data
        /// </summary>
        public void Initialize(VisitModel visit)
        {
            // Goes through the job queue like any other refresh, so the given visit is loaded by
            // BeginRefresh and not applied directly here.
            Refresh(visit);
        }

        /// <summary>
        /// Refresh data in view model
        /// </summary>
        public void Refresh(VisitModel visit = null, bool areVisitsRebuild = false)
        {
            // The job body is BeginRefresh and the completion delegate calls the constructor's
            // callback. The job name "VisitMenuRefresh" and the group "Visit" are the queue's
            // labels for this work.
            CommonAppCore.JobQueue.AddJob(
                "VisitMenuRefresh",
                s => this.BeginRefresh(s, visit, areVisitsRebuild),
                r =>
                {
                    // The null-conditional call lets the view model work without a callback.
                    _dataRefreshedCallback?.Invoke();
                },
                "Visit");
        }

        /// <summary>
        /// Refresh the VisitMenuModel from the database
        /// </summary>
        /// <param name="visit">If this is null, the visit model will be un-changed</param>
        public JobResult BeginRefresh(JobResult jobResult, VisitModel visit, bool areVisitsRebuild = false)
        {
            // With a rebuild, the passed visit is discarded and the selected visit is looked up
            // again, so a caller cannot override the selection in this mode.
            if (areVisitsRebuild)
            {
                visit = VisitModel.GetVisitByAssignment(AppCore.SelectedVisit);
            }
            else
            {
                // The visit argument takes precedence over an already loaded model. The loaded
                // model is used only when the argument is null.
                visit = VisitModel.GetVisitByAssignment(visit ?? ModelInstance);
            }

            // No visit found: the job result is returned unchanged and the existing ModelInstance
            // and all properties keep their previous values.
            if (visit == null)
            {
                return jobResult;
            }

            // A fresh model is built instead of mutating ModelInstance, so bound views never
            // observe a half-filled model; it is swapped in only once complete.
            var newModel = new VisitMenuModel();
            newModel.Initialize(visit);

            // The activity location address is looked up by code and merged into the new model
            // only when it exists; a missing address leaves the model's address fields as
            // Initialize set them.
            VisitMenuModel address = VisitMenuModel.GetAddress(
                visit.EffectiveActivityLocationAddressCode);
            if (address != null)
            {
                newModel.AddRange(address);
            }

            // Both image identifiers come from the sold-to business partner; when no image data
            // exists they stay as Initialize left them.
            BusinessPartner businessPartnerImageData = BusinessPartner.GetImageData(visit.SoldToBusinessPartner);
            if (businessPartnerImageData != null)
            {
                newModel.ImageUUId = businessPartnerImageData.ImageUUId;
                newModel.ImageStandardUUId = businessPartnerImageData.ImageStandardUUId;
            }

            // Set directly from the new model's service order info, before ModelInstance is
            // replaced, because this property has its own stored value and notification.
            ProjectDisplayText = Model.ComposeReadableIdentifier(
                "Project",
                newModel.ServiceOrderInfo.ProjectCode,
                newModel.ServiceOrderInfo.ProjectDescription);

            // Each name is appended with a trailing ", " and the last two characters are cut
            // afterwards. For engineers "Ann" and "Bob" the builder holds "Ann, Bob, " (10
            // characters) and Substring(0, 8) gives "Ann, Bob".
            var engineerBuilder = new StringBuilder();
            foreach (var engineer in newModel.VisitEngineers)
            {
                engineerBuilder.Append(engineer.ServiceEngineerName + ", ");
            }

            // One engineer adds at least two characters, so this holds whenever the list has at
            // least one entry, even if the name is empty.
            if (engineerBuilder.Length > 1)
            {
                VisitEngineerNames = engineerBuilder.ToString().Substring(0, engineerBuilder.Length - 2);
            }

            // Must come before RefreshDerivedProperties, which reads ModelInstance.ImageUUId and
            // whose notified getters all read ModelInstance.
            ModelInstance = newModel;

            // The new menu model is passed in as the VisitModel whose time window and priority
            // fill the stored display properties.
            UpdateDerivedData(newModel);
            RefreshDerivedProperties();

            return jobResult;
        }

        public override void Dispose()
        {
            // Drops the sync subscription so no further message-driven refreshes are queued for
            // this instance, then lets the base class clean up.
            _selectedServiceOrderSyncedSubscription?.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Backing model for every computed property. Assigning null, assigning when nothing is
        /// loaded, or assigning a model that is not Equals to the current one stores it and raises
        /// ModelInstance changed; an equal non-null model is ignored and raises nothing.
        /// </summary>
        public VisitMenuModel ModelInstance
        {
            get => _VisitMenuModel;
            set
            {
                if (value == null || _VisitMenuModel == null || !value.Equals(_VisitMenuModel))
                {
                    _VisitMenuModel = value;
                    RaisePropertyChanged(nameof(ModelInstance));
                }
            }
        }

        #region Properties for parts

        /// <summary>
        /// Service Type as readable identifier
        /// </summary>
        public string ServiceTypeDisplayText
        {
            // The empty setter lets assignments, such as from a binding, be accepted and ignored.
            // The text is always recomputed from ModelInstance, and its change notice is raised by
            // RefreshDerivedProperties.
            get
            {
                if (ModelInstance == null)
                {
                    return "";
                }

                return Model.ComposeReadableIdentifier(
                    nameof(ServiceType),
                    ModelInstance.ServiceTypeCode,
                    ModelInstance.ServiceTypeDescription
                );
            }
            set { }
        }

        /// <summary>
        /// Physical Item as readable identifier
        /// </summary>
        public string ItemDisplayText
        {
            // Composes item code and description under the Item label; returns an empty string,
            // not null, before any model is loaded.
            get
            {
                if (ModelInstance == null)
                {
                    return "";
                }

                return Model.ComposeReadableIdentifier(
                    nameof(Item),
                    ModelInstance.Item,
                    ModelInstance.ItemDescription
                );
            }
            set { }
        }

        /// <summary>
        /// Physical Item and Serial as readable identifier
        /// </summary>
        public string ItemSerialDisplayText
        {
            // Like ItemDisplayText but also passes the serial number between the item code and the
            // description.
            get
            {
                string output = "";

                if (ModelInstance != null)
                {
                    output = Model.ComposeReadableIdentifier(
                        nameof(Item),
                        ModelInstance.Item,
                        ModelInstance.SerialNumber,
                        ModelInstance.ItemDescription
                    );
                }

                return output;
            }
            set { }
        }

        /// <summary>
        /// Visibility of item display text (e.g., true if there is a physical item)
        /// </summary>
        public bool IsItemDisplayTextVisible
        {
            // Depends only on the item code; a description without an item code keeps the text
            // hidden.
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return !String.IsNullOrEmpty(ModelInstance.Item);
            }
        }

        /// <summary>
        /// Visibility of item serial display text (e.g., true if there is a physical item)
        /// </summary>
        public bool IsItemSerialDisplayTextVisible
        {
            // Uses the same item-code test as IsItemDisplayTextVisible, so the serial text is
            // shown whenever an item exists, even without a serial number.
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return !String.IsNullOrEmpty(ModelInstance.Item);
            }
        }

        /// <summary>
        /// If the physical item has a serial
        /// </summary>
        public bool HasSerial
        {
            // Both item code and serial number must be non-empty; a serial number without an item
            // code still counts as no serial.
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
        /// If the Physical Breakdown functionality is applicable (e.g., true if the service order have a physical item with serial)
        /// </summary>
        public bool IsPhysicalBreakdownApplicable
        {
            // Requires the "PhysicalBreakdown" feature and a serialized item via HasSerial; the
            // feature is checked on each read.
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return FeatureActive.Instance.IsActive("PhysicalBreakdown") && HasSerial;
            }
        }

        /// <summary>
        /// Returns the AddressName if the address is customized/unique
        /// </summary>
        public string ConditionalLocationName
        {
            // Hides the address name when it is blank or exactly equal to the sold-to partner's
            // name, so a location named the same as the customer is not shown twice. For name
            // "Main Depot" and partner "Acme" it returns "Main Depot"; for both "Acme" it returns
            // "".
            get
            {
                if (ModelInstance == null || string.IsNullOrWhiteSpace(ModelInstance.AddressName) ||
                    ModelInstance.AddressName == ModelInstance.SoldToBusinessPartnerName)
                {
                    return "";
                }

                return ModelInstance.AddressName;
            }
            private set { }
        }

        /// <summary>
        /// Sold To Business Partner Profile Image
        /// </summary>
        public ImageDefinition LocationPicture
        {
            // Creates a new ImageDefinition on each read, keyed by the BusinessPartner type name
            // and the standard image identifier; null only when no model is loaded.
            get
            {
                if (ModelInstance == null)
                {
                    return null;
                }

                return new ImageDefinition(nameof(BusinessPartner), ModelInstance.ImageStandardUUId);
            }
        }

        /// <summary>
        /// Returns the FormattedAddressLine01 if the address is customized/unique
        /// </summary>
        public string ConditionalFormattedAddressLine01
        {
            // Suppresses the first address line when blank or identical to the address name, so
            // the name is not repeated as the first line.
            get
            {
                if (ModelInstance == null || string.IsNullOrWhiteSpace(ModelInstance.FormattedAddressLine01) ||
                    ModelInstance.FormattedAddressLine01 == ModelInstance.AddressName)
                {
                    return "";
                }

                return ModelInstance.FormattedAddressLine01;
            }
            private set { }
        }

        /// <summary>
        /// The assignment Planned Start DateTime as a user friendly string
        /// Without the time!
        /// </summary>
        public string AssignmentPlannedStartFormattedLongDisplayDate
        {
            // The null-conditional read makes a missing model and a missing planned start look the
            // same: both produce an empty string.
            get
            {
                string output = "";

                DateTime? displayTime = ModelInstance?.AssignmentPlannedStartDisplayTime;

                if (displayTime.HasValue)
                {
                    output = DateTimeUtils.FormatDateTime(displayTime, DateTimeUtils.DateTimeFormat.LongDate);
                }

                return output;
            }
            set { }
        }

        /// <summary>
        /// The assignment Planned Start DateTime as a user friendly string
        /// Without the time!
        /// </summary>
        public string AssignmentPlannedStartFormattedShortDisplayDate
        {
            get
            {
                // Same source time as the long date variant, formatted with the short date
                // pattern.
                string output = "";

                DateTime? displayTime = ModelInstance?.AssignmentPlannedStartDisplayTime;

                if (displayTime.HasValue)
                {
                    output = DateTimeUtils.FormatDateTime(displayTime, DateTimeUtils.DateTimeFormat.ShortDate);
                }

                return output;
            }
            set { }
        }

        /// <summary>
        /// The assignment Planned Finish DateTime as a user friendly string
        /// Without the time!
        /// </summary>
        public string AssignmentPlannedFinishFormattedShortDisplayDate
        {
            get
            {
                // Uses the planned finish time with the short date pattern; empty when the finish
                // time or the model is missing.
                string output = "";

                DateTime? displayTime = ModelInstance?.AssignmentPlannedFinishDisplayTime;

                if (displayTime.HasValue)
                {
                    output = DateTimeUtils.FormatDateTime(displayTime, DateTimeUtils.DateTimeFormat.ShortDate);
                }

                return output;
            }
            set { }
        }

        /// <summary>
        /// Formatted Planned Start Time for display
        /// </summary>
        public string AssignmentPlannedStartFormattedDisplayTime
        {
            get
            {
                // Formats only the time of day of the planned start, so it is paired with one of
                // the date properties to show a full moment.
                string output = "";

                DateTime? displayTime = ModelInstance?.AssignmentPlannedStartDisplayTime;

                if (displayTime.HasValue)
                {
                    output = DateTimeUtils.FormatDateTime(displayTime, DateTimeUtils.DateTimeFormat.Time);
                }

                return output;
            }
            set { }
        }

        /// <summary>
        /// Formatted Planned Finish Time for display
        /// </summary>
        public string AssignmentPlannedFinishFormattedDisplayTime
        {
            get
            {
                // Formats only the time of day of the planned finish.
                string output = "";

                DateTime? displayTime = ModelInstance?.AssignmentPlannedFinishDisplayTime;

                if (displayTime.HasValue)
                {
                    output = DateTimeUtils.FormatDateTime(displayTime, DateTimeUtils.DateTimeFormat.Time);
                }

                return output;
            }
            set { }
        }

        /// <summary>
        /// True, if the start and finish dates are the same date
        /// </summary>
        public bool IsSameDateVisible
        {
            // Compares calendar dates of planned start and finish via IsSameDate. With start 09:00
            // and finish 17:00 on the same day this is true and IsDifferentDateVisible is false.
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
        /// True, if the start and finish dates are NOT the same date
        /// </summary>
        public bool IsDifferentDateVisible
        {
            // Negation of IsSameDate, so a missing start or finish time makes this true. Only a
            // missing model makes both date flags false.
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
        /// Returns the FormattedTelephone if the telephone property should be displayed
        /// </summary>
        public string ConditionalFormattedTelephone
        {
            // Prefixes the country code and a space when present. Country "+31" with telephone
            // "201234567" gives "+31 201234567"; an empty country code gives just the telephone.
            get
            {
                if (ModelInstance == null || string.IsNullOrWhiteSpace(ModelInstance.Telephone))
                {
                    return "";
                }

                return (string.IsNullOrEmpty(ModelInstance.CountryTelephone) ? "" : ModelInstance.CountryTelephone + " ") +
                    ModelInstance.Telephone;
            }
            private set { }

        }

        private bool IsTelephoneInAddressLines()
        {
            bool output = false;
            if (!string.IsNullOrEmpty(ModelInstance.Telephone))
            {
                if (ModelInstance.FormattedAddressLine01 == ModelInstance.Telephone)
                {
                    output = true;
                }
                else if (ModelInstance.FormattedAddressLine02 != null && ModelInstance.FormattedAddressLine02.Contains(ModelInstance.Telephone))
                {
                    output = true;

                }
                else if (ModelInstance.FormattedAddressLine03 != null && ModelInstance.FormattedAddressLine03.Contains(ModelInstance.Telephone))
                {
                    output = true;
                }
                else if (ModelInstance.FormattedAddressLine04 != null && ModelInstance.FormattedAddressLine04.Contains(ModelInstance.Telephone))
                {
                    output = true;

                }
                else if (ModelInstance.FormattedAddressLine05 != null && ModelInstance.FormattedAddressLine05.Contains(ModelInstance.Telephone))
                {
                    output = true;

                }
                else if (ModelInstance.FormattedAddressLine06 != null && ModelInstance.FormattedAddressLine06.Contains(ModelInstance.Telephone))
                {
                    output = true;

                }
                else if (ModelInstance.FormattedAddressLine07 != null && ModelInstance.FormattedAddressLine07.Contains(ModelInstance.Telephone))
                {
                    output = true;

                }
                else if (ModelInstance.FormattedAddressLine08 != null && ModelInstance.FormattedAddressLine08.Contains(ModelInstance.Telephone))
                {
                    output = true;

                }
                else if (ModelInstance.FormattedAddressLine09 != null && ModelInstance.FormattedAddressLine09.Contains(ModelInstance.Telephone))
                {
                    output = true;

                }
                else if (ModelInstance.FormattedAddressLine10 != null && ModelInstance.FormattedAddressLine10.Contains(ModelInstance.Telephone))
                {
                    output = true;

                }
            }

            return output;
        }

        /// <summary>
        /// Fills the stored properties derived from the visit's time window and priority. Unlike
        /// the computed getters, these raise their own change notices when SetNewValue stores a new
        /// value.
        /// </summary>
        private void UpdateDerivedData(VisitModel visit)
        {
            if (visit == null)
            {
                return;
            }

            // The window is shown when at least one bound exists; with neither bound the flag is
            // cleared and EarliestStartLatestFinishTimeText keeps whatever text it last held.
            if (visit.VisitEarliestStartDisplayTime != null || visit.VisitLatestFinishDisplayTime != null)
            {
                IsEarliestStartLatestFinishTimeVisible = true; // Show prompt and fields

                string formattedString = "";

                // Only an earliest start: the message under key "ToBeStartedAfter" receives the
                // start as short date and time.
                if (visit.VisitEarliestStartDisplayTime != null && visit.VisitLatestFinishDisplayTime == null)
                {
                    formattedString = CommonAppCore.MessageDictionary
                        ["ToBeStartedAfter",
                            DateTimeUtils.FormatDateTime(
                                visit.VisitEarliestStartDisplayTime, DateTimeUtils.DateTimeFormat.ShortDateTime)];

                }

                // Only a latest finish: the message under key "ToBeFinishedBefore" receives the
                // finish as short date and time.
                if (visit.VisitEarliestStartDisplayTime == null && visit.VisitLatestFinishDisplayTime != null)
                {
                    formattedString = CommonAppCore.MessageDictionary
                        ["ToBeFinishedBefore",
                            DateTimeUtils.FormatDateTime(
                                visit.VisitLatestFinishDisplayTime, DateTimeUtils.DateTimeFormat.ShortDateTime)];
                }

                // Both bounds: the three preceding checks are mutually exclusive, so exactly one
                // branch has set formattedString by the time it is stored.
                if (visit.VisitEarliestStartDisplayTime != null && visit.VisitLatestFinishDisplayTime != null)
                {
                    // On the same calendar day the finish is formatted as time only, so the date
                    // is not repeated. For 08:00 and 12:00 on one day the second argument is just
                    // the time; across two days both carry a date.
                    if (visit.VisitEarliestStartDisplayTime.Value.Date == visit.VisitLatestFinishDisplayTime.Value.Date)
                    {
                        formattedString = CommonAppCore.MessageDictionary
                            ["ToBeExecutedBetween",
                                DateTimeUtils.FormatDateTime(
                                    visit.VisitEarliestStartDisplayTime,
                                    DateTimeUtils.DateTimeFormat.ShortDateTime),
                                DateTimeUtils.FormatDateTime(
                                    visit.VisitLatestFinishDisplayTime,
                                    DateTimeUtils.DateTimeFormat.Time)];
                    }
                    else
                    {
                        formattedString = CommonAppCore.MessageDictionary
                            ["ToBeExecutedBetween",
                                DateTimeUtils.FormatDateTime(visit.VisitEarliestStartDisplayTime,
                                    DateTimeUtils.DateTimeFormat.ShortDateTime),
                                DateTimeUtils.FormatDateTime(visit.VisitLatestFinishDisplayTime,
                                    DateTimeUtils.DateTimeFormat.ShortDateTime)];
                    }
                }

                EarliestStartLatestFinishTimeText = formattedString;
            }
            else
            {
                IsEarliestStartLatestFinishTimeVisible = false;
            }

            // Set on every call, even when no time window exists.
            VisitPriorityDisplayText = Model.ComposeReadableIdentifier(
                nameof(Entities.Priority), visit.VisitPriorityCode, visit.VisitPriorityDescription);
        }

        /// <summary>
        /// Visit Priority as readable identifier
        /// </summary>
        public string VisitPriorityDisplayText
        {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        /// <summary>
        /// If IsEarliestStartTimeVisible or IsLatestFinishTimeVisible are true
        /// </summary>
        public bool IsEarliestStartLatestFinishTimeVisible
        {
            // Set by UpdateDerivedData; true when the visit has an earliest start, a latest
            // finish, or both.
            get => GetValue<bool>();
            set => SetNewValue(value);
        }

        /// <summary>
        /// Earliest start and/or latest finish of the visit
        /// </summary>
        public string EarliestStartLatestFinishTimeText
        {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        /// <summary>
        /// If IsAppointmentVisible is true
        /// </summary>
        public bool IsAppointmentVisible
        {
            // The getter always reads the model's Appointment flag and returns false when no model
            // is loaded.
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return ModelInstance.Appointment;
            }
            set => SetNewValue(value);
        }

        /// <summary>
        /// If IsInterruptedVisible is true
        /// </summary>
        public bool IsInterruptedVisible
        {
            // Reads the model's Interrupted flag and returns false when no model is loaded.
            get
            {
                if (ModelInstance == null)
                {
                    return false;
                }

                return ModelInstance.Interrupted;
            }
            set => SetNewValue(value);
        }

        /// <summary>
        /// True if the InstallationTime is set and the EasyNavigationToItemSerialInformation feature
        /// is not active (if it is those properties will be shown in two other places, and so hide them here)
        /// </summary>
        public bool IsInstallationTimeVisible
        {
            get
            {
                // Returns false when either the model or its service order info is missing, even
                // though the installation time itself is read from the model.
                if (ModelInstance?.ServiceOrderInfo == null)
                {
                    return false;
                }

                return ModelInstance.InstallationTime != null &&
                       !FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        /// <summary>
        /// True if the LocationInformation is set and the EasyNavigationToItemSerialInformation feature
        /// is not active (if it is those properties will be shown in two other places, and so hide them here)
        /// </summary>
        public bool IsLocationInformationVisible
        {
            get
            {
                if (ModelInstance?.ServiceOrderInfo == null)
                {
                    return false;
                }

                // Hidden when the "EasyNavigationToItemSerialInformation" feature is active, as
                // the item serial information screen reached through the item links covers it.
                return !string.IsNullOrEmpty(ModelInstance.ServiceOrderInfo.LocationInformation) &&
                       !FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
            }
        }

        /// <summary>
        /// True if the OrderText is set
        /// </summary>
        public bool IsOrderTextVisible
        {
            get
            {
                // Null service order info counts as no order text.
                if (ModelInstance?.ServiceOrderInfo == null)
                {
                    return false;
                }

                return !string.IsNullOrEmpty(ModelInstance.ServiceOrderInfo.OrderText);
            }
        }

        /// <summary>
        /// True if the Item Hyperlink (clicking on the Item Number will take you to Item Serial Information screen)
        /// </summary>
        public bool IsItemHyperlinkActive
        {
            // Both hyperlink flags read the same feature, so item and serial number links are
            // always active together.
            get => FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
        }

        /// <summary>
        /// True if the SerialNumber Hyperlink (clicking on the Serial Number will take you to Item Serial Information screen)
        /// </summary>
        public bool IsSerialNumberHyperlinkActive
        {
            get => FeatureActive.Instance.IsActive("EasyNavigationToItemSerialInformation");
        }

        #region Contacts

        /// <summary>
        /// Make all phone numbers visible if feature DISPLAY_ALL_CONTACT_PHONE_NUMBERS is active
        /// </summary>
        public bool AreAllPhoneNumbersVisible
        {
            // The empty setter ignores assignments; the value is only the feature state at read
            // time.
            get => FeatureActive.Instance.IsActive("DisplayAllContactPhoneNumbers");
            set { }
        }

        /// <summary>
        /// The eighteen properties below apply one rule to six contacts and three phone kinds
        /// through IsPhoneNumberPrimary; each read re-evaluates it, and assignments are ignored.
        /// </summary>
        public bool IsSoldToContactOfficePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.SoldToContact, "office");
            set { }
        }

        public bool IsSoldToContactMobilePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.SoldToContact, "mobile");
            set { }
        }

        public bool IsSoldToContactHomePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.SoldToContact, "home");
            set { }
        }

        public bool IsShipToContactOfficePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.ShipToContact, "office");
            set { }
        }

        public bool IsShipToContactMobilePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.ShipToContact, "mobile");
            set { }
        }

        public bool IsShipToContactHomePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.ShipToContact, "home");
            set { }
        }

        public bool IsSerializedItemContactOfficePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.SerializedItemContact, "office");
            set { }
        }

        public bool IsSerializedItemContactMobilePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.SerializedItemContact, "mobile");
            set { }
        }

        public bool IsSerializedItemContactHomePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.SerializedItemContact, "home");
            set { }
        }

        public bool IsTechnicalContactOfficePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.TechnicalContact, "office");
            set { }
        }

        public bool IsTechnicalContactMobilePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.TechnicalContact, "mobile");
            set { }
        }

        public bool IsTechnicalContactHomePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.TechnicalContact, "home");
            set { }
        }

        public bool IsInUseByContactOfficePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.InUseByContact, "office");
            set { }
        }

        public bool IsInUseByContactMobilePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.InUseByContact, "mobile");
            set { }
        }

        public bool IsInUseByContactHomePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.InUseByContact, "home");
            set { }
        }

        public bool IsOperatorContactOfficePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.OperatorContact, "office");
            set { }
        }

        public bool IsOperatorContactMobilePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.OperatorContact, "mobile");
            set { }
        }

        public bool IsOperatorContactHomePhonePrimary
        {
            get => IsPhoneNumberPrimary(ModelInstance?.OperatorContact, "home");
            set { }
        }

        /// <summary>
        /// True only when the contact exists, the "DisplayAllContactPhoneNumbers" feature is
        /// active, and PrimaryPhone equals the given lower-case word exactly. The == comparison is
        /// case-sensitive, so "Office" does not match "office", and at most one of the three kinds
        /// is true for a contact.
        /// </summary>
        private bool IsPhoneNumberPrimary(Contact contact, string contactType)
        {
            if (contact == null)
            {
                return false;
            }

            if (!FeatureActive.Instance.IsActive("DisplayAllContactPhoneNumbers"))
            {
                return false;
            }

            return contact.PrimaryPhone == contactType;
        }

        /// <summary>
        /// The six do-not-call flags use IsDoNotCallVisible with the matching contact and ignore
        /// assignments.
        /// </summary>
        public bool IsSoldToContactDoNotCallVisible
        {
            get => IsDoNotCallVisible(ModelInstance?.SoldToContact);
            set { ; }
        }

        public bool IsShipToContactDoNotCallVisible
        {
            get => IsDoNotCallVisible(ModelInstance?.ShipToContact);
            set { ; }
        }

        public bool IsSerializedItemContactDoNotCallVisible
        {
            get => IsDoNotCallVisible(ModelInstance?.SerializedItemContact);
            set { ; }
        }

        public bool IsTechnicalContactDoNotCallVisible
        {
            get => IsDoNotCallVisible(ModelInstance?.TechnicalContact);
            set { ; }
        }

        public bool IsInUseByContactDoNotCallVisible
        {
            get => IsDoNotCallVisible(ModelInstance?.InUseByContact);
            set { ; }
        }

        public bool IsOperatorContactDoNotCallVisible
        {
            get => IsDoNotCallVisible(ModelInstance?.OperatorContact);
            set { ; }
        }

        /// <summary>
        /// Shows the contact's DoNotCall flag only when the contact exists and the same
        /// all-phone-numbers feature is active; otherwise false regardless of the flag.
        /// </summary>
        private bool IsDoNotCallVisible(Contact contact)
        {
            if (contact == null)
            {
                return false;
            }

            if (!FeatureActive.Instance.IsActive("DisplayAllContactPhoneNumbers"))
            {
                return false;
            }

            return contact.DoNotCall;
        }

        /// <summary>
        /// The setter stores the value for binding first and then copies it into the profile
        /// setting held since construction, so the next instance built from that setting starts in
        /// the same state.
        /// </summary>
        public bool IsSoldToContactExpanded
        {
            get => GetValue<bool>();
            set
            {
                SetNewValue(value);
                _soldToContactExpanderSetting.BooleanValue = value;
            }
        }

        public bool IsShipToContactExpanded
        {
            get => GetValue<bool>();
            set
            {
                SetNewValue(value);
                _shipToContactExpanderSetting.BooleanValue = value;
            }
        }

        public bool IsSerializedItemContactExpanded
        {
            get => GetValue<bool>();
            set
            {
                SetNewValue(value);
                _serializedItemContactExpanderSetting.BooleanValue = value;
            }
        }

        public bool IsTechnicalContactExpanded
        {
            get => GetValue<bool>();
            set
            {
                SetNewValue(value);
                _technicalContactExpanderSetting.BooleanValue = value;
            }
        }

        public bool IsInUseByContactExpanded
        {
            get => GetValue<bool>();
            set
            {
                SetNewValue(value);
                _inUseByContactExpanderSetting.BooleanValue = value;
            }
        }

        public bool IsOperatorContactExpanded
        {
            get => GetValue<bool>();
            set
            {
                SetNewValue(value);
                _operatorContactExpanderSetting.BooleanValue = value;
            }
        }

        /// <summary>
        /// Controlled only by the "InUseByContact" feature, independent of whether an in-use-by
        /// contact is loaded.
        /// </summary>
        public bool IsInUseByContactVisible
        {
            get => FeatureActive.Instance.IsActive("InUseByContact");
            set { ; }
        }

        #endregion

        #region Visit Engineers

        /// <summary>
        /// Project as readable identifier
        /// </summary>
        public string ProjectDisplayText
        {
            // Assigned in BeginRefresh from the new model's project code and description before
            // the model is swapped in.
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        /// <summary>
        /// Names of the visit engineers, comma-separated
        /// </summary>
        public string VisitEngineerNames
        {
            // Assigned in BeginRefresh as the engineer names joined with ", ".
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        /// <summary>
        /// Service Order Status
        /// </summary>
        public string ServiceOrderStatus
        {
            get
            {
                if (ModelInstance == null || ModelInstance.ServiceOrderInfo == null)
                {
                    return "";
                }

                // The status enum is turned into a label key by Utils.EnumToLnString and looked up
                // in the label dictionary under the "ServiceOrderStatus" context; the result is
                // the LabelText of that entry.
                return CommonAppCore.LabelDictionary[Utils.EnumToLnString(ModelInstance.ServiceOrderInfo.ServiceOrderStatus), "ServiceOrderStatus"].LabelText;
            }
            set { }
        }

        /// <summary>
        /// True if SalesRepresentative feature is active
        /// </summary>
        public bool IsSalesRepresentativeVisible
        {
            // Depends only on the feature state, with no model check.
            get => FeatureActive.Instance.IsActive("SalesRepresentative");
        }

        #endregion

        #endregion

        /// <summary>
        /// Compares only the Date parts, so times on the same calendar day match. Either value
        /// missing yields false, which makes callers treat an incomplete range as spanning
        /// different dates.
        /// </summary>
        private bool IsSameDate(DateTime? dateTime1, DateTime? dateTime2)
        {
            if (!dateTime1.HasValue || !dateTime2.HasValue)
            {
                return false;
            }

            DateTime date1 = dateTime1.Value.Date;
            DateTime date2 = dateTime2.Value.Date;

            if (DateTime.Compare(date1, date2) == 0)
            {
                return true;
            }

            return false;
        }

        #region Property Value Management

        /// <summary>
        /// Backing field for ModelInstance; null until the first successful BeginRefresh.
        /// </summary>
        private VisitMenuModel _VisitMenuModel;

        #endregion

        /// <summary>
        /// The computed getters have no stored values, so their change notices are raised here
        /// after a new model is in place. It must run after ModelInstance is assigned, because it
        /// dereferences ModelInstance directly.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged(nameof(ServiceTypeDisplayText));
            RaisePropertyChanged(nameof(ItemDisplayText));
            RaisePropertyChanged(nameof(ItemSerialDisplayText));
            RaisePropertyChanged(nameof(IsItemDisplayTextVisible));
            RaisePropertyChanged(nameof(IsItemSerialDisplayTextVisible));
            RaisePropertyChanged(nameof(HasSerial));
            RaisePropertyChanged(nameof(IsPhysicalBreakdownApplicable));
            RaisePropertyChanged(nameof(IsItemHyperlinkActive));
            RaisePropertyChanged(nameof(IsSerialNumberHyperlinkActive));

            // The location picture notice is raised only when the new model has an image
            // identifier; otherwise bound views are not asked to reload the picture.
            if (ModelInstance.ImageUUId != null)
            {
                RaisePropertyChanged(nameof(LocationPicture));
            }
            RaisePropertyChanged(nameof(ConditionalLocationName));
            RaisePropertyChanged(nameof(ConditionalFormattedAddressLine01));
            RaisePropertyChanged(nameof(ConditionalFormattedTelephone));
            RaisePropertyChanged(nameof(AssignmentPlannedStartFormattedLongDisplayDate));
            RaisePropertyChanged(nameof(AssignmentPlannedStartFormattedShortDisplayDate));
            RaisePropertyChanged(nameof(AssignmentPlannedFinishFormattedShortDisplayDate));
            RaisePropertyChanged(nameof(AssignmentPlannedStartFormattedDisplayTime));
            RaisePropertyChanged(nameof(AssignmentPlannedFinishFormattedDisplayTime));
            RaisePropertyChanged(nameof(IsSameDateVisible));
            RaisePropertyChanged(nameof(IsDifferentDateVisible));
            // Appointment and interrupted flags are raised here because their getters read the
            // model rather than the values stored by their setters.
            RaisePropertyChanged(nameof(IsAppointmentVisible));
            RaisePropertyChanged(nameof(IsInterruptedVisible));
            RaisePropertyChanged(nameof(IsInstallationTimeVisible));
            RaisePropertyChanged(nameof(IsLocationInformationVisible));
            RaisePropertyChanged(nameof(IsOrderTextVisible));
            RaisePropertyChanged(nameof(ServiceOrderStatus));
        }
    }
}
