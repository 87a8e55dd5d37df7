/*
 * VisitDetailModel is a service order model that also carries visit and assignment fields, each
 * kept under a string key through GetValue and SetValue. Read loads one visit by its service order
 * code, activity line and assignment line with a joined query. A new visit goes through Initialize
 * and then InsertOrder, and UpdateOrder saves later changes. MoveVisit shifts planned times by a
 * time span, either on the order itself or on each assignment of the visit, links the changed
 * assignments to a sync transaction and then rebuilds the virtual tables. UpdateWithNewKey
 * replaces local key values with remote ones from a list of key translations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common;
using static Dorveren.MobileX.Common.Utils;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Interfaces;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/*' />
    public class VisitDetailModel : ServiceOrder, IAssignmentKey, IActivityKey, IServiceOrderKey, IValidatableServiceOrderModel
    {
        /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="VisitId"]/*' />
        public int VisitId { get { return GetValue<int>("VisitId"); } set { SetValue<int>("VisitId", value); } }

        /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="ActivityLineNumber"]/*' />
        public int ActivityLineNumber { get { return GetValue<int>("ActivityLineNumber"); } set { SetValue<int>("ActivityLineNumber", value); } }

        /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="AssignmentLineNumber"]/*' />
        public int AssignmentLineNumber { get { return GetValue<int>("AssignmentLineNumber"); } set { SetValue<int, Assignment, Activity>("AssignmentLineNumber", value); } }

        /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="ServiceEngineerId"]/*' />
        public string ServiceEngineerId { get { return GetValue<string>("ServiceEngineerId"); } set { SetValue<string>("ServiceEngineerId", value); } }

        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="SoldToBusinessPartnerName"]/*' />
        public string SoldToBusinessPartnerName { get { return GetValue<string>("SoldToBusinessPartnerName"); } set { SetValue<string>("SoldToBusinessPartnerName", value); } }

        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="ServiceTypeDescription"]/*' />
        public string ServiceTypeDescription { get { return GetValue<string>("ServiceTypeDescription"); } set { SetValue<string>("ServiceTypeDescription", value); } }

        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="IsItemSerialized"]/*' />
        public bool IsItemSerialized { get { return GetValue<bool>("IsItemSerialized"); } set { SetValue<bool>("IsItemSerialized", value); } }

        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="PlannedStartDisplayTime"]/*' />
        public DateTime? PlannedStartDisplayTime { get { return GetDisplayDateTime("PlannedStartTime"); } set { SetUtcDateTime("PlannedStartTime", value); } }
        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="PlannedFinishDisplayTime"]/*' />
        public DateTime? PlannedFinishDisplayTime { get { return GetDisplayDateTime("PlannedFinishTime"); } set { SetUtcDateTime("PlannedFinishTime", value); } }

        /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="VisitStatus"]/*' />
        public VisitStatus VisitStatus { get { return GetEnum<VisitStatus>("VisitStatus"); } set { SetEnum<VisitStatus>("VisitStatus", value, false); } }
        
        /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="MoveAllowed"]/*' />
        public bool MoveAllowed { get { return GetValue<bool>("MoveAllowed"); } set { SetValue<bool>("MoveAllowed", value); } }

        /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/field[@name="IsRental"]/*' />
        public bool IsRental { get { return GetValue<bool>("IsRental"); } set { SetValue<bool>("IsRental", value); } }

        public string ItemSignalCode { get { return GetValue<string>("ItemSignalCode"); } set { SetValue<string>("ItemSignalCode", value); } }

        public bool IsItemlessSerial { get { return GetValue<bool>("IsItemlessSerial"); } set { SetValue<bool>("IsItemlessSerial", value); } }

        /// <summary>
        /// Initializes the VisitDetailModel
        /// </summary>
        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/method[@name="Initialize"]/*' />
        public void Initialize(DateTime? newVisitStartDateTime = null)
        {
            // The new visit is marked New and Released and takes its service type, department and
            // currency from the company preferences, so InsertOrder can save it without further
            // setup. It is marked New last, so the values set here count as changes to insert.
            ServiceOrderStatus = ServiceOrder.Status.Released;
            // The service type is the manual-order type that the company preferences give for the
            // preferred service department, which is also assigned to ServiceDepartment below.
            ServiceTypeCode = AppCore.CompanyPreferences.GetServiceTypeManualOrder(AppCore.CompanyPreferences.ServiceDepartment);
            // Initializing PlannedStartDate to current time.
            if (newVisitStartDateTime == null)
            {
                // With no start given, the visit defaults to a one-hour window from now, so a
                // start of 09:00 UTC gives a finish of 10:00 UTC.
                PlannedStartTime = DateTimeUtils.GetUtcNow();
                PlannedFinishTime = DateTimeUtils.GetUtcNow().AddHours(1);
            }
            else
            {
                PlannedStartTime = newVisitStartDateTime;
                // newVisitStartDateTime is non-null in this branch, so the finish is always the
                // given start plus one hour.
                PlannedFinishTime = newVisitStartDateTime?.AddHours(1);
            }
            
            ServiceDepartment = AppCore.CompanyPreferences.ServiceDepartment;
            LocalCurrencyCode = AppCore.CompanyPreferences.LocalCurrency;
            SalesCurrencyDisplayFormat = AppCore.CompanyPreferences.LocalCurrencyDisplayFormat;
            EntityState = EntityState.New;
        }

        /// <summary>
        /// Returns null when no row matches, through FirstOrDefault. The WHERE clause tests
        /// Assignment columns, so visits without a matching assignment are dropped despite the LEFT
        /// JOINs. The aliases (VisitId, PlannedStartTime, SoldToBusinessPartnerName and others)
        /// line up with the property keys the Query mapping fills.
        /// </summary>
        public static VisitDetailModel Read(IDataConnection connection, string serviceOrderCode, int activityLineNumber, int assignmentLineNumber)
        {
            string readStatement = "SELECT " +
                "   VST.Id AS VisitId, VST.VisitPlannedStartTime AS PlannedStartTime, VST.VisitPlannedFinishTime AS PlannedFinishTime, VST.MoveAllowed, VST.IsRental, VST.ActivityStates, " +
                "	ASS.ServiceOrderCode, ASS.ActivityLineNumber, ASS.AssignmentLineNumber, ASS.ServiceEngineerId, " +
                "   SOR.CustomerOrder, SOR.SoldToBusinessPartner, SOR.ServiceTypeCode, SOR.InstallationGroup, SOR.Item, SOR.SerialNumber, SOR.ItemDescription, SOR.Carrier, " +
                "   BPR.Name AS SoldToBusinessPartnerName, " +
                "   STP.Description AS ServiceTypeDescription " +
                "FROM Visit AS VST " +
                "   LEFT JOIN VisitAssignment AS VTA ON VST.Id = VTA.VisitId " +
                "   LEFT JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk " +
                "   LEFT JOIN ServiceOrder AS SOR ON ASS.ServiceOrderCode = SOR.Pk " +
                "   LEFT JOIN BusinessPartner AS BPR ON SOR.SoldToBusinessPartner = BPR.BusinessPartnerCode " +
                "   LEFT JOIN ServiceType AS STP ON STP.ServiceTypeCode = SOR.ServiceTypeCode " +
                "WHERE ASS.ServiceOrderCode = ? AND ASS.ActivityLineNumber = ? AND ASS.AssignmentLineNumber = ?";

            // The three arguments bind to the ? placeholders in the order they appear: order code,
            // activity line, then assignment line.
            return connection.Query<VisitDetailModel>(readStatement, serviceOrderCode, activityLineNumber, assignmentLineNumber).FirstOrDefault();
        }

        /// <include file='Assignment.xml' path='doc/class[@name="VisitDetailModel"]/method[@name="MoveVisit"]/*' />
        public static WriteResult MoveVisit(string serviceOrderCode, int activityLineNumber, int assignmentLineNumber, string serviceEngineerId, TimeSpan timeChange, string VisitIndentifier)
        {
            // Declaration
            var writeResult = new WriteResult();
            List<AssignmentModelBase> pendingAssignments;
            string transactionDescription;
            // newTransactionId is shared by every assignment in the second loop, so at most one
            // new transaction is created per call.
            int? newTransactionId = null;
            ServiceOrderModelBase tempORderBase;

            // Move planned dates for a Service Order without Activities
            if (!ServiceOrderModelBase.ActivitiesExist(CommonAppCore.DataConnection, serviceOrderCode) && activityLineNumber == -1 && assignmentLineNumber == -1)
            {
                // Reached only when the order has no activities and both line numbers are -1, so
                // the whole order is moved instead of any assignment.
                tempORderBase = ServiceOrderModelBase.GetServiceOrder(CommonAppCore.DataConnection, serviceOrderCode);
                // Both times move by the same span, so +2 hours turns 09:00–10:00 into 11:00–12:00
                // and a negative span moves them earlier. If either time is null, .Value throws
                // InvalidOperationException.
                tempORderBase.PlannedStartTime = tempORderBase.PlannedStartTime.Value.Add(timeChange);
                tempORderBase.PlannedFinishTime = tempORderBase.PlannedFinishTime.Value.Add(timeChange);
                writeResult = ServiceOrderModelBase.Update(CommonAppCore.DataConnection, tempORderBase, null);
                // On this failure the method returns before RebuildVirtualTables. Any other
                // result, including non-default write states, falls through to the rebuild.
                if (writeResult.WriteState == default(WriteState) && !writeResult.IsSuccessful)
                    return writeResult;
                AppCore.RebuildVirtualTables();
                return writeResult;
            }

            // Move planned dates for Assignments
            pendingAssignments = AssignmentModelBase.GetAssignmentsByVisit(CommonAppCore.DataConnection,
                                           serviceOrderCode, activityLineNumber, assignmentLineNumber, serviceEngineerId);
            // The first pass only shifts and writes the times. Travel times move only when
            // present, but the assignment start and finish are read with .Value and must be set.
            foreach (var pendingAssignment in pendingAssignments)
            {
                if (pendingAssignment.PlannedTravelStartTime != null)
                    pendingAssignment.PlannedTravelStartTime = pendingAssignment.PlannedTravelStartTime?.Add(timeChange);
                if (pendingAssignment.PlannedTravelFinishTime != null)
                    pendingAssignment.PlannedTravelFinishTime = pendingAssignment.PlannedTravelFinishTime?.Add(timeChange);
                pendingAssignment.AssignmentPlannedStartTime = pendingAssignment.AssignmentPlannedStartTime.Value.Add(timeChange);
                pendingAssignment.AssignmentPlannedFinishTime = pendingAssignment.AssignmentPlannedFinishTime.Value.Add(timeChange);
                writeResult = AssignmentModelBase.Update(CommonAppCore.DataConnection, pendingAssignment, null, default(UpdateAction), false, null, true);
                // Stops at the first conflict. Assignments earlier in the list are already
                // written, later ones are not, and no sync transaction is made.
                if (writeResult.WriteState == WriteState.Conflict) // WriteState: 8
                    return writeResult;
            }

            // Create Sync Transactions
            transactionDescription = VisitIndentifier;
            // The second pass uses the same assignment objects, with their shifted times, and now
            // sets their transaction.
            foreach (var pendingAssignment in pendingAssignments)
            {
                // Reuse already existing pending transaction
                bool reuseTransaction = pendingAssignment.TransactionId != null
                    && pendingAssignment.TransactionId != 0
                    && (pendingAssignment.TransactionId < 0
                        || !pendingAssignment.UpSyncQueueId.HasValue
                        || Dorveren.MobileX.Common.Entities.UpSyncQueue.Read(pendingAssignment.UpSyncQueueId.Value).LocalChangeTime != pendingAssignment.LocalChangeTime);

                // An existing transaction is kept only when its id is non-zero and it is negative,
                // has no UpSyncQueueId, or has a queue entry whose LocalChangeTime differs from
                // the assignment's. For example, id 5 with a queue entry whose LocalChangeTime
                // matches gets the new transaction. Short-circuiting means the queue entry is read
                // only for a positive id with a queue id.
                if (!reuseTransaction)
                {
                    // Create transaction lazily when first need.
                    if (newTransactionId == null)
                    {
                        // Created lazily, so if every assignment keeps its transaction, none is
                        // created. The type is "move.visit" and the description is the visit
                        // identifier passed in.
                        newTransactionId = Dorveren.MobileX.Common.Entities.SyncTransaction.CreateNewTransaction(CommonAppCore.DataConnection, "move.visit", transactionDescription);
                    }

                    pendingAssignment.TransactionId = newTransactionId;
                }

                // This write stores the transaction id. It returns early, skipping the rebuild, on
                // the same default-state failure that the order branch checks.
                writeResult = AssignmentModelBase.Update(CommonAppCore.DataConnection, pendingAssignment, null, default(UpdateAction), false, null, false);
                if (writeResult.WriteState == default(WriteState) && !writeResult.IsSuccessful)
                    return writeResult;
            }
            // The result returned is the last assignment write. If no assignments were found, it
            // is the empty WriteResult created at the start.
            AppCore.RebuildVirtualTables();
            return writeResult;
        }

        /// <summary>
        ///     Inserts the visit order header
        /// </summary>
        /// <returns></returns>
        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/method[@name="InsertOrder"]/*' />
        public WriteResult InsertOrder()
        {
            var writeResult = new WriteResult();

            // The model itself is passed as the row to insert, since it derives from ServiceOrder.
            writeResult = ServiceOrderModelBase.Insert(CommonAppCore.DataConnection, this, false);

            return writeResult;
        }

        /// <summary>
        ///     Updates a Visit.
        /// </summary>
        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/method[@name="UpdateOrder"]/*' />
        public WriteResult UpdateOrder()
        {
            var writeResult = new WriteResult();

            writeResult = ServiceOrderModelBase.Update(CommonAppCore.DataConnection, this);

            return writeResult;
        }

        /// <include file='ServiceOrder.xml' path='doc/class[@name="VisitDetailModel"]/method[@name="UpdateWithNewKey"]/*' />
        public void UpdateWithNewKey(List<AutoLogicalKeyTranslation> autoLogicalKeyTranslations)
        {
            // A null or empty list leaves all three keys unchanged.
            if (autoLogicalKeyTranslations == null || autoLogicalKeyTranslations.Count == 0)
                return;

            // Keys are replaced in place, so a later translation of the same entity type is looked
            // up with the key already replaced. Translations for other entity types are ignored.
            foreach(var translation in autoLogicalKeyTranslations)
            {
                if (translation.EntityType == nameof(ServiceOrder))
                {
                    // The service order key is a string, while the activity and assignment keys
                    // below are integers, hence the two TryGet variants.
                    if (translation.TryGetStringRemoteKey(this.ServiceOrderCode, out var newRemoteKey))
                        this.ServiceOrderCode = newRemoteKey;
                }
                else if (translation.EntityType == nameof(Activity))
                {
                    if (translation.TryGetIntegerRemoteKey(this.ActivityLineNumber, out var newRemoteKey))
                        this.ActivityLineNumber = newRemoteKey;
                }
                else if (translation.EntityType == nameof(Assignment))
                {
                    if (translation.TryGetIntegerRemoteKey(this.AssignmentLineNumber, out var newRemoteKey))
                        this.AssignmentLineNumber = newRemoteKey;
                }
            }
        }
    }
}
