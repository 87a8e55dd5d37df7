using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using IPropertyBagContainer = Dorveren.MobileX.Common.IPropertyBagContainer;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    ///     Used to create and edit an activity of an assignment.
    /// </summary>
    /// <remarks>
    ///     This class extends the <see cref="Assignment" /> and thus contains all primary,
    ///     automatically generated properties of that entity. We have inherited from the assignment because the potential
    ///     ambiguity in determining the time spent by an assignment that may consist of more than one activity. We have
    ///     decided to focus on the common case where an assignment consists of precisely one activity. In addition to
    ///     inheriting all primary, automatically generated properties of the <see cref="Assignment" /> entity, this model
    ///     also extracts properties of the related <see cref="Activity" /> entity.
    /// </remarks>
    public class VisitNewActivityModel : Assignment, IValidatableAssignmentActivityModel
    {
        
        /// <summary>
        /// Fills a new model from the visit and its service order. If the service order code does
        /// not resolve, only ServiceOrderCode is set and everything else keeps its default, so
        /// validation later reports an empty service type.
        /// </summary>
        public void Initialize(VisitModel visit)
        {
            ServiceOrderCode = visit.ServiceOrderCode;
            var serviceOrder = ServiceOrder.GetServiceOrder(CommonAppCore.DataConnection, ServiceOrderCode);
            if (serviceOrder == null) return;

            ServiceOrderStatus = serviceOrder.ServiceOrderStatus;
            // The installation group is copied only when both features are active. Otherwise it
            // stays unset even if the order has one.
            if (FeatureActive.Instance.IsActive("InstallationView") &&
                FeatureActive.Instance.IsActive("SpecifyInstallationGroup"))
                InstallationGroup = serviceOrder.InstallationGroup;
            Item = serviceOrder.Item;
            var item = Entities.Item.GetItemByCode(Item);
            if (item != null)
            {
                // A serial number is copied only for items marked serialized. When the item code
                // does not resolve, the serial number stays empty.
                if (item.IsSerialized) SerialNumber = serviceOrder.SerialNumber;
            }

            ServiceTypeCode = serviceOrder.ServiceTypeCode;
            // This must follow setting ServiceTypeCode, because the coverage type is looked up
            // from that code.
            SetDefaultCoverageType(ServiceTypeCode);
            // When the order already has activities, the new one is placed directly after the
            // visit's planned finish with a fixed one-hour length. For example, a visit ending
            // 14:00 gives 14:00–15:00. Without existing activities it takes the visit's own
            // planned window.
            if (ServiceOrderModelBase.ActivitiesExist(CommonAppCore.DataConnection, serviceOrder.ServiceOrderCode))
            {
                AssignmentPlannedStartTime = visit.AssignmentPlannedFinishTime;
                // Value throws if the visit has no planned finish time, so this branch requires
                // the visit to carry one.
                AssignmentPlannedFinishTime = AssignmentPlannedStartTime.Value.AddHours(1);
            }
            else
            {
                AssignmentPlannedStartTime = visit.AssignmentPlannedStartTime;
                AssignmentPlannedFinishTime = visit.AssignmentPlannedFinishTime;
            }

            SoldToBusinessPartner = serviceOrder.SoldToBusinessPartner;
            ServiceOrderLocationAddressCode = serviceOrder.ServiceOrderLocationAddressCode;
        }

        /// <summary>
        /// Copies the service type's coverage type. An unknown code leaves the current
        /// CoverageTypeCode unchanged instead of clearing it.
        /// </summary>
        public void SetDefaultCoverageType(string serviceTypeCode)
        {
            var serviceType = ServiceType.GetServiceType(CommonAppCore.DataConnection, serviceTypeCode);
            if (serviceType != null) CoverageTypeCode = serviceType.CoverageTypeCode;
        }

        #region Assignment Properties

        public string ActivityPk { get; set; }
        public string AssignmentPk { get; set; }
        public DateTime? LocalChangeTime { get; set; }
        public ServiceOrder.Status ServiceOrderStatus { get; set; }

        /// <summary>
        ///     Corresponds to property <see cref="Activity.ServiceTypeCode" />.
        /// </summary>
        public string ServiceTypeCode
        {
            get => GetValue<string>("ServiceTypeCode");
            set => SetValue("ServiceTypeCode", value);
        }

        /// <summary>
        /// This is stored under the bag key "Description", not "ServiceTypeCodeDescription". It is
        /// kept separate from ActivityDescription, which uses its own key.
        /// </summary>
        public string ServiceTypeCodeDescription
        {
            get => GetValue<string>("Description");
            set => SetValue("Description", value);
        }

        public Activity.Status ActivityStatus
        {
            get => GetEnum<Activity.Status>("ActivityStatus");
            // The third argument of SetEnum is passed as false here. None of the other setters in
            // this class pass it.
            set => SetEnum("ActivityStatus", value, false);
        }

        public DateTime? ActivityPlannedStartTime
        {
            get => GetValue<DateTime?>("ActivityPlannedStartTime");
            set => SetValue("ActivityPlannedStartTime", value);
        }

        public DateTime? ActivityPlannedFinishTime
        {
            get => GetValue<DateTime?>("ActivityPlannedFinishTime");
            set => SetValue("ActivityPlannedFinishTime", value);
        }

        public DateTime? EarliestStartTime
        {
            get => GetValue<DateTime?>("EarliestStartTime");
            set => SetValue("EarliestStartTime", value);
        }

        public DateTime? LatestFinishTime
        {
            get => GetValue<DateTime?>("LatestFinishTime");
            set => SetValue("LatestFinishTime", value);
        }

        public string ActivityLocationAddressCode
        {
            get => GetValue<string>("ActivityLocationAddressCode");
            set => SetValue("ActivityLocationAddressCode", value);
        }

        /// <summary>
        ///     Gets or sets the installation group. Corresponds to <see cref="Activity.InstallationGroup" />.
        /// </summary>
        public string InstallationGroup
        {
            get => GetValue<string>("InstallationGroup");
            set => SetValue("InstallationGroup", value);
        }

        /// <summary>
        ///     Gets or sets the item code. Corresponds to <see cref="Activity.Item" />.
        /// </summary>
        public string Item
        {
            get => GetValue<string>("Item");
            set => SetValue("Item", value);
        }

        /// <summary>
        ///     Gets or sets the serial number. Corresponds to <see cref="Activity.SerialNumber" />.
        /// </summary>
        public string SerialNumber
        {
            get => GetValue<string>("SerialNumber");
            set => SetValue("SerialNumber", value);
        }

        /// <summary>
        ///     Gets or sets the activity text. Corresponds to <see cref="Activity.ActivityText" />.
        /// </summary>
        public string ActivityText
        {
            get => GetValue<string>("ActivityText");
            set => SetValue("ActivityText", value);
        }

        /// <summary>
        /// This is the local display view of AssignmentPlannedStartTime. Writing it stores the
        /// value back as UTC in the same bag key, so both properties always share one value.
        /// </summary>
        public DateTime? AssignmentPlannedStartDisplayTime
        {
            get => GetDisplayDateTime("AssignmentPlannedStartTime");
            set => SetUtcDateTime("AssignmentPlannedStartTime", value);
        }

        public DateTime? AssignmentPlannedFinishDisplayTime
        {
            get => GetDisplayDateTime("AssignmentPlannedFinishTime");
            set => SetUtcDateTime("AssignmentPlannedFinishTime", value);
        }

        /// <summary>
        ///     Gets or sets the description. Corresponds to <see cref="Activity.Description" />.
        /// </summary>
        public string ActivityDescription
        {
            get => GetValue<string>("ActivityDescription");
            set => SetValue("ActivityDescription", value);
        }

        /// <summary>
        ///     Gets or sets the problem priority. Corresponds to <see cref="Activity.ProblemPriorityValue" />.
        /// </summary>
        public int? ProblemPriorityValue
        {
            get => GetValue<int?>("ProblemPriorityValue");
            set => SetValue("ProblemPriorityValue", value);
        }

        /// <summary>
        ///     Gets or sets the customer priority. Corresponds to <see cref="Activity.CustomerPriorityValue" />.
        /// </summary>
        public int? CustomerPriorityValue
        {
            get => GetValue<int?>("CustomerPriorityValue");
            set => SetValue("CustomerPriorityValue", value);
        }

        /// <summary>
        ///     Gets or sets the serialized item priority. Corresponds to
        ///     <see cref="Activity.SerializedItemPriorityValue" />.
        /// </summary>
        public int? SerializedItemPriorityValue
        {
            get => GetValue<int?>("SerializedItemPriorityValue");
            set => SetValue("SerializedItemPriorityValue", value);
        }

        /// <summary>
        ///     Corresponds to property <see cref="Activity.CoverageTypeCode" />.
        /// </summary>
        public string CoverageTypeCode
        {
            get => GetValue<string>("CoverageTypeCode");
            set => SetValue("CoverageTypeCode", value);
        }

        public bool IsItemSerialized
        {
            get => GetValue<bool>("IsItemSerialized");
            set => SetValue("IsItemSerialized", value);
        }

        public string SoldToBusinessPartner
        {
            get => GetValue<string>("SoldToBusinessPartner");
            // This setter goes through SetNewValue, unlike the others. It may therefore track
            // dirtiness differently from the surrounding properties.
            set => SetNewValue(value, "SoldToBusinessPartner");
        }

        /// <summary>
        ///     Corresponds to property <see cref="Activity.ServiceOrderLocationAddressCode" />.
        /// </summary>
        public string ServiceOrderLocationAddressCode
        {
            get => GetValue<string>("ServiceOrderLocationAddressCode");
            set => SetValue("ServiceOrderLocationAddressCode", value);
        }

        /// <summary>
        ///     Corresponds to property <see cref="Activity.IsRental" />.
        /// </summary>
        public bool IsRental
        {
            get => GetValue<bool>("IsRental");
            set => SetValue("IsRental", value);
        }

        /// <summary>
        ///     Gets or sets the problem text. Corresponds to <see cref="Activity.ProblemText" />.
        /// </summary>
        public string ProblemText
        {
            get => GetValue<string>("ProblemText");
            set => SetValue("ProblemText", value);
        }

        /// <summary>
        ///     Gets or sets the solution text. Corresponds to <see cref="Activity.SolutionText" />.
        /// </summary>
        public string SolutionText
        {
            get => GetValue<string>("SolutionText");
            set => SetValue("SolutionText", value);
        }
        #endregion Assignment Properties

        #region Serialized Properties

        public string ItemSignalCode
        {
            get => GetValue<string>("ItemSignalCode");
            set => SetValue("ItemSignalCode", value);
        }

        public bool IsItemlessSerial
        {
            get => GetValue<bool>("IsItemlessSerial");
            set => SetValue("IsItemlessSerial", value);
        }

        #endregion Serialized Properties

        /// <summary>
        ///     Initializes an instance of <see cref="VisitNewActivityModel" /> from the persisted data store.
        /// </summary>
        /// <param name="assignment"> The assignment from which to read the <see cref="VisitNewActivityModel" />.</param>
        public static VisitNewActivityModel Read(IAssignment assignment)
        {
            // The query joins on service order code plus activity line number to find the
            // assignment's activity. The service type join is a LEFT JOIN, so a missing service
            // type still yields a row with a null description. Column aliases must match property
            // names for SQLite-net to map them.
            var sql =
                "SELECT " +
                " ASS.Pk AS AssignmentPk" +
                ", ASS.ServiceOrderCode" +
                ", ASS.AssignmentStatus" +
                ", ASS.ActivityLineNumber" +
                ", ASS.AssignmentLineNumber" +
                ", ASS.AssignmentText" +
                ", ASS.PlannedTravelStartTime" +
                ", ASS.PlannedTravelFinishTime" +
                ", ASS.AssignmentPlannedStartTime" +
                ", ASS.AssignmentPlannedFinishTime" +
                ", ASS.ActualStartTime" +
                ", ASS.ActualFinishTime" +
                ", ASS.ServiceEngineerId" +
                ", ASS.AssignmentStatus" +
                ", ASS.TransactionId" +
                ", ACT.Pk AS ActivityPk" +
                ", ACT.ServiceTypeCode" +
                ", ACT.ActivityStatus" +
                ", ACT.ActivityLocationAddressCode" +
                ", ACT.InstallationGroup" +
                ", ACT.Item" +
                ", ACT.SerialNumber" +
                ", ACT.ActivityPlannedStartTime" +
                ", ACT.ActivityPlannedFinishTime" +
                ", ACT.Description AS ActivityDescription" +
                ", ACT.ProblemPriorityValue" +
                ", ACT.CustomerPriorityValue" +
                ", ACT.SerializedItemPriorityValue" +
                ", ACT.CoverageTypeCode" +
                ", ACT.ActivityText" +
                ", ACT.State" +
                ", ACT.IsRental" +
                ", ACT.ProblemText" +
                ", ACT.SolutionText" +
                ", SVO.SoldToBusinessPartner" +
                ", SVO.ServiceOrderStatus" +
                ", SVO.ServiceOrderLocationAddressCode" +
                ", STP.Description AS ServiceTypeCodeDescription" +

                " FROM Assignment AS ASS" +
                " JOIN Activity AS ACT" +
                " ON ACT.ServiceOrderCode = ASS.ServiceOrderCode" +
                "      AND ACT.ActivityLineNumber = ASS.ActivityLineNumber" +
                " JOIN ServiceOrder AS SVO" +
                " ON SVO.Pk = ASS.ServiceOrderCode" +
                " LEFT JOIN ServiceType AS STP" +
                " ON STP.ServiceTypeCode = ACT.ServiceTypeCode" +

                " WHERE ASS.Pk = ?";
            // Returns null when no row matches, for example when the assignment's activity or
            // service order row is absent, because the inner joins drop it.
            return CommonAppCore.DataConnection.Query<VisitNewActivityModel>(sql, assignment.AssignmentPk)
                .FirstOrDefault();
        }

        /// <summary>
        ///     Inserts a new activity and assignment into the data store.
        /// </summary>
        /// <param name="connection"> The connection to the data store.</param>
        /// <param name="validatableModel">
        ///     Some entity from which we can obtain the <see cref="ServiceOrder" />, to which we attach
        ///     this new activity.
        /// </param>
        /// <param name="updateAction">
        ///     This parameter is used to select the type of sync behavior to enable, each of which processes
        ///     the same properties differently.
        /// </param>
        /// <param name="forceWrite">If true, the new activity and assignment will be inserted even if it is not dirty.</param>
        /// <returns>
        ///     A <see cref="WriteResult" />
        /// </returns>
        public static new WriteResult Insert(IDataConnection connection, IValidatableAssignmentActivityModel validatableModel,
            UpdateAction updateAction = UpdateAction.GeneratePlaceholder, bool forceWrite = false)
        {
            // A clean model is skipped unless forceWrite is set or a placeholder is being
            // generated. The skip returns a default WriteResult, which is not a failure.
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.GeneratePlaceholder)
                return new WriteResult();
            var result = new WriteResult();

            if (ServiceOrder.ServiceOrderExists(connection, validatableModel.ServiceOrderCode))
            {
                // Defaults such as status, engineer and accept time must be applied before
                // validation, because the status rules in Validate read them.
                AddCustomChanges(validatableModel, updateAction);
                // Both line numbers are fresh local keys, drawn as two separate calls so the
                // activity and the assignment get distinct numbers.
                validatableModel.ActivityLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(connection);
                validatableModel.AssignmentLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(connection);

                result = Validate(connection, validatableModel);
                if (result.WriteState != WriteState.NotValid)
                {
                    // The activity is inserted first. The assignment is inserted only if that
                    // succeeded, so a failed activity insert never leaves an orphan assignment. If
                    // the assignment insert fails, the activity row remains and nothing is
                    // submitted.
                    var newActivity = New<Activity>(validatableModel);
                    // Description is set explicitly because the model stores it as
                    // ActivityDescription, which New<Activity> would not map by name.
                    newActivity.Description = validatableModel.ActivityDescription;
                    result = newActivity.Insert(connection);

                    Assignment assignment = null;
                    if (result.IsSuccessful)
                    {
                        assignment = New<Assignment>(validatableModel);
                        result = assignment.Insert(connection);
                    }

                    if (result.IsSuccessful)
                    {
                        // Submitting for sync happens only after both inserts succeed. The service
                        // order handlers run last, once the new activity exists.
                        Activity.Submit(connection, newActivity);
                        Assignment.Submit(connection, assignment);
                        ServiceOrder.HandleNewServiceOrderSubmit(connection, newActivity.ServiceOrderCode);
                        ServiceOrderModelBase.HandleActivityAssignmentPlaceHolder(connection, newActivity.ServiceOrderCode);
                    }
                }
            }
            else
            {
                // When the service order is missing, nothing is validated or written.
                result.WriteState = WriteState.NoUpdatableRecordFound;
            }

            return result;
        }

        /// <summary>
        ///     Writes the assignment and activity properties modified by the user to the data store.
        /// </summary>
        /// <param name="connection"> The data store.</param>
        /// <param name="validatableModel"> The model instance against which to sync.</param>
        /// <param name="originalEntityInstance"> The original entity instance.</param>
        /// <param name="updateAction">
        ///     This parameter is used to select the type of sync behavior to enable, each of which processes
        ///     the same properties differently.
        /// </param>
        /// <param name="forceWrite">If true, the assignment and activity will be updated, even if the model instance is clean.</param>
        /// <returns>A <see cref="WriteResult" />.</returns>
        public WriteResult Update(IDataConnection connection, IValidatableAssignmentActivityModel validatableModel,
            Inspection originalEntityInstance = null, UpdateAction updateAction = UpdateAction.NotSpecified, bool forceWrite = false)
        {
            // Same skip rule as Insert. Defaults here to NotSpecified rather than placeholder
            // generation.
            if (!validatableModel.IsDirty() && !forceWrite && updateAction != UpdateAction.GeneratePlaceholder)
                return new WriteResult();

            AddCustomChanges(validatableModel, updateAction);
            var result = Validate(connection, validatableModel);
            if (result.WriteState == WriteState.NotValid) return result;
            // The assignment is written before the activity. Any assignment failure stops the
            // sequence, so the activity update cannot replace it and the model stays dirty.
            result = UpdateAssignment(connection, validatableModel, result);
            if (!result.IsSuccessful)
                return result;

            result = UpdateActivity(connection, validatableModel, result);
            // Original values are reset only on success, so a failed save keeps the model dirty
            // for a retry.
            if (result.IsSuccessful)
                validatableModel.UpdateOriginalValues();

            return result;
        }

        #region Local Utilities

        /// <summary>
        ///     Writes the assignment modifications to the data store.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="validatableModel"></param>
        /// <param name="result"></param>
        /// <returns>The write result.</returns>
        private static WriteResult UpdateAssignment(IDataConnection connection, IValidatableAssignmentActivityModel validatableModel,
            WriteResult result)
        {
            // The assignment is reread and saved only when one of the listed assignment keys is
            // dirty. Otherwise the incoming result passes through unchanged.
            if (validatableModel.PropertyBag.Properties.Any(x =>
                (x.Key == "AssignmentPlannedStartTime" || x.Key == "AssignmentPlannedFinishTime"
                                                       || x.Key == "ActualStartTime" || x.Key == "ActualFinishTime" ||
                                                       x.Key == "SomeOtherAssignmentProperty") &&
                x.Value.IsDirty()))
            {
                var assignment = connection.Read<Assignment>(validatableModel.AssignmentPk);
                if (assignment == null)
                {
                    result.WriteState = WriteState.NoUpdatableRecordFound;
                }
                else
                {
                    // Only dirty values are copied, so fields edited elsewhere in the stored
                    // assignment are not overwritten.
                    assignment.UpdateOnlyDirty(validatableModel);
                    result = assignment.Save(connection);
                }
            }

            return result;
        }

        /// <summary>
        ///     Writes the activity modifications to the data store.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="validatableModel"></param>
        /// <param name="result"></param>
        /// <returns>The write result.</returns>
        private static WriteResult UpdateActivity(IDataConnection connection, IValidatableAssignmentActivityModel validatableModel, WriteResult result)
        {
            // Same pattern for the activity: a save happens only when a listed activity key is
            // dirty.
            if (validatableModel.PropertyBag.Properties.Any(x =>
                (x.Key == "InstallationGroup" || x.Key == "Item" || x.Key == "CoverageTypeCode" ||
                 x.Key == "ServiceTypeCode" || x.Key == "SerialNumber" || x.Key == "ActivityDescription" ||
                 x.Key == "ActivityText" || x.Key == "SomeOtherActivityProperty" || x.Key == "ProblemText" ||
                 x.Key == "SolutionText") && x.Value.IsDirty()))
            {
                var newActivity = connection.Read<Activity>(validatableModel.ActivityPk);
                if (newActivity == null)
                {
                    result.WriteState = WriteState.NoUpdatableRecordFound;
                }
                else
                {
                    newActivity.UpdateOnlyDirty(validatableModel);
                    // Description is set explicitly for the same naming reason as in Insert.
                    newActivity.Description = validatableModel.ActivityDescription;
                    result = newActivity.Save(connection);
                }
            }

            return result;
        }

        /// <summary>
        /// Errors are cleared first so each run reflects only the current state. Checks apply
        /// mostly to dirty fields, so untouched stored values are not re-judged. The exceptions are
        /// the service type check and the required actual times once the status warrants them.
        /// </summary>
        private static WriteResult Validate(IDataConnection connection, IValidatableAssignmentActivityModel validatableModel)
        {
            var result = new WriteResult();
            validatableModel.ClearErrors();

            if (validatableModel.IsDirty(nameof(validatableModel.AssignmentPlannedStartTime)))
            {
                if (!validatableModel.AssignmentPlannedStartTime.HasValue)
                    validatableModel.AddError(nameof(validatableModel.AssignmentPlannedStartTime), "ValidationFieldCannotBeEmpty",
                        CommonAppCore.LabelDictionary["PlannedStartDateTime"].LabelText);
                // Changing the planned time is rejected only when both moving the assignment and
                // editing the activity are disallowed.
                if (!AssignmentBusinessRules.MoveAssignmentAllowed(validatableModel.AssignmentStatus) &&
                    !ActivityBusinessRules.CanEdit(validatableModel))
                    validatableModel.AddError("AssignmentPlannedStartTime", "ValidationFieldCannotBeChanged",
                        CommonAppCore.LabelDictionary["PlannedStartDateTime"].LabelText);
            }

            if (validatableModel.IsDirty(nameof(validatableModel.AssignmentPlannedFinishTime)))
            {
                if (!validatableModel.AssignmentPlannedFinishTime.HasValue)
                    validatableModel.AddError(nameof(validatableModel.AssignmentPlannedFinishTime), "ValidationFieldCannotBeEmpty",
                        CommonAppCore.LabelDictionary["PlannedFinishDateTime"].LabelText);
                if (!AssignmentBusinessRules.MoveAssignmentAllowed(validatableModel.AssignmentStatus) &&
                    !ActivityBusinessRules.CanEdit(validatableModel))
                    validatableModel.AddError(nameof(validatableModel.AssignmentPlannedFinishTime), "ValidationFieldCannotBeChanged",
                        CommonAppCore.LabelDictionary["PlannedFinishDateTime"].LabelText);
            }

            // Equal start and finish times pass, since only start later than finish is an error. A
            // missing side skips this check and is reported by the empty checks above.
            if (validatableModel.IsDirty(nameof(validatableModel.AssignmentPlannedStartTime))
                || validatableModel.IsDirty(nameof(validatableModel.AssignmentPlannedFinishTime)))
                if (validatableModel.AssignmentPlannedStartTime.HasValue &&
                    validatableModel.AssignmentPlannedFinishTime.HasValue)
                    if (DateTime.Compare(validatableModel.AssignmentPlannedStartTime.Value,
                            validatableModel.AssignmentPlannedFinishTime.Value) > 0)
                        validatableModel.AddError("AssignmentPlannedFinishTime", "ValidationFieldMustBeLaterThanOrEqualToOtherField",
                            CommonAppCore.LabelDictionary["PlannedFinishDateTime"].LabelText,
                            CommonAppCore.LabelDictionary["PlannedStartDateTime"].LabelText);

            if (validatableModel.IsDirty(nameof(validatableModel.ActualStartTime)) ||
                validatableModel.IsDirty(nameof(validatableModel.ActualFinishTime)) ||
                validatableModel.IsDirty(nameof(validatableModel.AssignmentStatus)))
            {
                // The actual start may only change while the status is at least Started and below
                // Cancelled. This relies on the enum ordering of Assignment.Status.
                if (validatableModel.IsDirty(nameof(validatableModel.ActualStartTime)) &&
                    (validatableModel.AssignmentStatus < Assignment.Status.Started ||
                     validatableModel.AssignmentStatus >= Assignment.Status.Cancelled))
                    validatableModel.AddError(nameof(validatableModel.ActualStartTime), "ValidationFieldCannotBeChanged",
                        CommonAppCore.LabelDictionary["ActualStartDateTime"].LabelText);

                // From Started on, an actual start is required. This also applies to Cancelled
                // and later statuses, because there is no upper bound here.
                if (validatableModel.AssignmentStatus >= Assignment.Status.Started &&
                    !validatableModel.ActualStartTime.HasValue)
                    validatableModel.AddError(nameof(validatableModel.ActualStartTime), "ValidationFieldCannotBeEmpty",
                        CommonAppCore.LabelDictionary["ActualStartDateTime"].LabelText);

                // The actual finish may only change in the Started to pre-Cancelled range, and
                // only when an actual start exists.
                if (validatableModel.IsDirty(nameof(validatableModel.ActualFinishTime)) &&
                    (!(validatableModel.AssignmentStatus >= Assignment.Status.Started &&
                       validatableModel.AssignmentStatus < Assignment.Status.Cancelled) ||
                     !validatableModel.ActualStartTime.HasValue))
                    validatableModel.AddError(nameof(validatableModel.ActualFinishTime), "ValidationFieldCannotBeChanged",
                        CommonAppCore.LabelDictionary["ActualFinishDateTime"].LabelText);

                // From Completed on, an actual finish is required.
                if (validatableModel.AssignmentStatus >= Assignment.Status.Completed &&
                    !validatableModel.ActualFinishTime.HasValue)
                    validatableModel.AddError(nameof(validatableModel.ActualFinishTime), "ValidationFieldCannotBeEmpty",
                        CommonAppCore.LabelDictionary["ActualFinishDateTime"].LabelText);

                if (validatableModel.ActualStartTime.HasValue && validatableModel.ActualFinishTime.HasValue)
                    if (validatableModel.ActualStartTime > validatableModel.ActualFinishTime)
                        validatableModel.AddError(nameof(validatableModel.ActualFinishTime), "ValidationFieldMustBeLaterThanOrEqualToOtherField",
                            CommonAppCore.LabelDictionary["ActualFinishDateTime"].LabelText,
                            CommonAppCore.LabelDictionary["ActualStartDateTime"].LabelText);
            }

            // The service type is checked on every save, dirty or not, so whitespace-only codes
            // are rejected too.
            if (string.IsNullOrWhiteSpace(validatableModel.ServiceTypeCode))
                validatableModel.AddError(nameof(validatableModel.ServiceTypeCode), "ValidationFieldCannotBeEmpty",
                    CommonAppCore.LabelDictionary["ServiceType"].LabelText);

            // On a completed or costed order a new activity is refused outright. All other errors
            // are discarded, so the user sees only this one message.
            if (validatableModel.EntityState == EntityState.New &&
                (validatableModel.ServiceOrderStatus == ServiceOrder.Status.Completed ||
                 validatableModel.ServiceOrderStatus == ServiceOrder.Status.Costed))
            {
                validatableModel.ClearErrors();
                validatableModel.AddError(nameof(validatableModel.ServiceOrderStatus), "NewActivityNotAllowedForCompletedOrder");
            }
            // When validation passes, the state of a fresh WriteResult is kept, and the callers
            // then continue with the write.
            result.WriteState = validatableModel.HasErrors
                ? WriteState.NotValid
                : result.WriteState;

            return result;
        }

        private static void AddCustomChanges(IValidatableAssignmentActivityModel validatableModel, UpdateAction updateAction)
        {
            // New records always start accepted, released, assigned to the configured engineer and
            // stamped with the current UTC time. This overwrites any values the caller set.
            if (validatableModel.EntityState == EntityState.New)
            {
                validatableModel.ServiceEngineerId = AppCore.CompanyPreferences.ServiceEngineerId;
                validatableModel.ActivityStatus = Activity.Status.Released;
                validatableModel.AssignmentStatus = Assignment.Status.Accepted;
                validatableModel.AcceptTime = DateTimeUtils.GetUtcNow();
            }

            // Invalid XML characters are stripped from new or edited text, because the data is
            // later queued for sync. Empty or null text is left as is.
            if (!string.IsNullOrEmpty(validatableModel.ActivityDescription))
                if (validatableModel.EntityState == EntityState.New ||
                    validatableModel.IsDirty(nameof(validatableModel.ActivityDescription)))
                    validatableModel.ActivityDescription =
                        XmlCleaning.RemoveInvalidXmlChars(validatableModel.ActivityDescription);

            if (!string.IsNullOrEmpty(validatableModel.ActivityText))
                if (validatableModel.EntityState == EntityState.New ||
                    validatableModel.IsDirty(nameof(validatableModel.ActivityText)))
                    validatableModel.ActivityText = XmlCleaning.RemoveInvalidXmlChars(validatableModel.ActivityText);
        }

        #endregion Local Utilities
    }
}
