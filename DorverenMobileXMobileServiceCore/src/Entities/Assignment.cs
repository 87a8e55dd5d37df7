/*
 * Stores a service-order assignment as a SQLite row whose properties live in a shared property
 * bag, keyed by a string Pk built from service order code, activity line number and assignment
 * line number. Edits go through Insert or Save, which write the row together with its
 * Assignment_History copy and refresh the visit status when a loaded row's status changed. Submit
 * later finds rows whose LocalChangeTime is newer than their up-sync queue entry and saves them
 * again into that queue. Rows never synced can be deleted locally, and parse updates can fill
 * missing planned times from the parent activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using static Dorveren.MobileX.Common.Utils;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Sync bookkeeping is grouped under the parent service order: GetObjectType reports
    /// ServiceOrder, GetObjectPk the order code, and GetEntityKey only the assignment line number.
    /// </summary>
    public class Assignment : SubmittableEntity, Assignment.IPrimaryKeys, IPrimaryKey
    {

        /// <summary>
        /// Id always reads null and discards writes, so the string Pk is the only key this entity
        /// exposes.
        /// </summary>
        public override int? Id {
            get { return null; }
            set { }
        }

        #region Logical and Physical Keys

        [PrimaryKey, MaxLength(255)]
        public override string Pk
        {
            // When no Pk has been stored, it is composed on the fly from the three logical key
            // parts, so a new row gets a key as soon as those parts are set.
            get { return GetValue<string>() ?? GetAssignmentPk(ServiceOrderCode, ActivityLineNumber, AssignmentLineNumber); }
            set { SetValue<string, ServiceOrder>(nameof(Pk), value); }
        }

        /// <summary>
        /// Together with the two line numbers this forms the unique index Assignment_LogicalKey, so
        /// one order, activity and line can hold only one assignment row.
        /// </summary>
        [MaxLength(9), Indexed("Assignment_LogicalKey", 1, Unique = true)]
        public string ServiceOrderCode
        {
            get { return GetValue<string>(); }
            set { SetValue<string, ServiceOrder>(nameof(ServiceOrderCode), value); }
        }

        [Indexed("Assignment_LogicalKey", 2, Unique = true)]
        public int ActivityLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue<int, Activity, ServiceOrder>(nameof(ActivityLineNumber), value); }
        }

        [Indexed("Assignment_LogicalKey", 3, Unique = true)]
        public int AssignmentLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue<int, Assignment, Activity>(nameof(AssignmentLineNumber), value); }
        }

        #endregion

        [MaxLength(9)]
        public string ServiceEngineerId {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        // Has to be here for the SQLite.Net library
        [Column("AssignmentStatus"), MaxLength(20)]
        public string AssignmentStatusString
        {
            // Reads and writes the same bag slot as AssignmentStatus under that name, giving the
            // enum a text column while the enum property itself is ignored by the mapper.
            get { return GetValue<string>(nameof(AssignmentStatus)); }
            set { SetValue(nameof(AssignmentStatus), value); }
        }

        [Ignore]
        public Status AssignmentStatus
        {
            get { return GetEnum<Status>(); }
            set { SetEnum(value); }
        }

        public DateTime? PlannedTravelStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? PlannedTravelFinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? ActualTravelStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? ActualTravelFinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? AssignmentPlannedStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? AssignmentPlannedFinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public TimeSpan? TravelDuration
        {
            get { return GetValue<TimeSpan?>(); }
            set { SetValue(value); }
        }

        public double? TravelDistanceValue
        {
            // The three TravelDistance* columns are the stored parts of the ignored TravelDistance
            // value; each getter returns null while TravelDistance is null.
            get => TravelDistance?.Value;
            set
            {
                // Builds a replacement LnDistance from the current one and the new number rather
                // than changing it in place, then raises a change notification for this column
                // property as well.
                TravelDistance = new LnDistance(TravelDistance, value);
                RaisePropertyChanged();
            }
        }

        [MaxLength(3)]
        public string TravelDistanceUnit
        {
            get => TravelDistance?.Unit;
            set
            {
                // Same pattern as TravelDistanceValue, passing only the unit to the LnDistance
                // constructor.
                TravelDistance = new LnDistance(TravelDistance, unit: value);
                RaisePropertyChanged();
            }
        }

        [MaxLength(20)]
        public string TravelDistanceDisplayFormat
        {
            get => TravelDistance?.DisplayFormat;
            set
            {
                // Same pattern again, passing only the display format.
                TravelDistance = new LnDistance(TravelDistance, displayFormat: value);
                RaisePropertyChanged();
            }
        }

        [Ignore]
        public LnDistance TravelDistance
        {
            get { return GetValue<LnDistance>() ; }
            set { SetValue(value); }
        }

        public TimeSpan? AssignmentDuration
        {
            get { return GetValue<TimeSpan?>(); }
            set { SetValue(value); }
        }

        public DateTime? ActualStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? ActualFinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? AcceptTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? CompletionTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? RejectTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        [MaxLength(9)]
        public string RejectReasonCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string AssignmentText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public int? TransactionId
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Joins the three key parts with the PKS separator; Pk falls back to this, and the History
        /// table keeps rows in the same shape.
        /// </summary>
        public static string GetAssignmentPk(string serviceOrderCode, int activityLineNumber,
            int assignmentLineNumber) => $"{serviceOrderCode}{PKS}{activityLineNumber}{PKS}{assignmentLineNumber}";

        public override string GetObjectType() => nameof(ServiceOrder);

        public override string GetObjectPk() => ServiceOrderCode;

        public override string GetEntityKey() => AssignmentLineNumber.ToString();

        public static Assignment Read(IDataConnection connection, string pk) => connection.Read<Assignment>(pk);

        /// <summary>
        /// Marks the entity New before writing, so a later Submit treats it as an insert while it
        /// still has no UpSyncQueueId.
        /// </summary>
        public WriteResult Insert(IDataConnection connection, bool isAutoLogicalKeyUsed = true, bool mustWriteLock = true)
        {
            State = UpdatableEntityState.New;
            // The service order's readable identifier is passed along as the history text for the
            // parent object.
            string objectReadableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            return connection.Insert<Assignment, History>(this, objectReadableIdentifier, null, default(WriteAction),
                isAutoLogicalKeyUsed: isAutoLogicalKeyUsed, mustWriteLock: mustWriteLock);
        }

        /// <summary>
        /// Hides the base Save and writes within an existing transaction id instead of returning a
        /// WriteResult.
        /// </summary>
        public new void Save(IDataConnection connection, int transactionId)
        {
            string objectReadableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            string entityReadableIdentifier = GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber,
                AssignmentLineNumber, AssignmentPlannedStartTime);
            bool sendVisitStatusUpdate = false;

            // Only a row loaded from storage whose status value is dirty triggers the visit
            // refresh, so newly built entities do not update their visit here.
            if (EntityState == EntityState.Read &&
                _propertyBag[nameof(AssignmentStatus)].IsDirty())
            {
                sendVisitStatusUpdate = true;
            }

            connection.Write<Assignment, History>(this, transactionId, objectReadableIdentifier,
                entityPathIdentificationText: null, entityIdentificationText: entityReadableIdentifier);

            if (sendVisitStatusUpdate)
            {
                // The visit is looked up by this assignment's Pk and the engineer id, after the
                // row write has completed.
                Visit.UpdateVisitStatus(connection, Pk, ServiceEngineerId);
            }
        }

        public WriteResult Save(IDataConnection connection, WriteAction writeAction = default(WriteAction),
            bool updateUpSyncQueue = false,
            int? parentUpSyncQueueId = null, int? transactionId = null, bool autoUpdateLocalChangeTime = true,
            bool clearDirtyFields = false, bool mustWriteLock = true)
        {
            // LocalChangeTime is the value SubmitQuery compares against the queue entry, so
            // stamping it here marks the row for the next Submit; Submit itself turns this off to
            // keep the original edit time.
            if (autoUpdateLocalChangeTime)
            {
                LocalChangeTime = DateTimeUtils.GetUtcNow();
            }
            string objectReadableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            string entityReadableIdentifier = GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber,
                AssignmentLineNumber, AssignmentPlannedStartTime);
            bool sendVisitStatusUpdate = false;

            // Same rule as the transaction overload: read the dirty flag first and refresh the
            // visit only after writing. A row submitted as created has no visit yet.
            if (EntityState == EntityState.Read && writeAction != WriteAction.Insert &&
                _propertyBag[nameof(AssignmentStatus)].IsDirty())
            {
                sendVisitStatusUpdate = true;
            }

            WriteResult returnValue = connection.Write<Assignment, History>(this, objectReadableIdentifier,
                entityPathIdentificationText: null, entityIdentificationText: entityReadableIdentifier, writeAction: writeAction,
                updateUpSyncQueue: updateUpSyncQueue, parentUpSyncQueueId: parentUpSyncQueueId, 
                transactionId: transactionId, autoUpdateLocalChangeTime: autoUpdateLocalChangeTime,
                clearDirtyFields: clearDirtyFields, mustWriteLock: mustWriteLock);

            if (sendVisitStatusUpdate)
            {
                Visit.UpdateVisitStatus(connection, Pk, ServiceEngineerId);
            }

            return returnValue;
        }

        /// <summary>
        /// Each pending row is saved once into the up-sync queue, with dirty fields cleared; a
        /// single EntitySubmitted event is published if at least one row was sent, and that publish
        /// is not awaited.
        /// </summary>
        public static void Submit(IDataConnection connection, object entity = null)
        {
            List<Assignment> submitList = SubmitQuery(connection, entity);

            foreach (Assignment item in submitList)
            {
                // A row counts as an insert only while it is still New and has never been queued;
                // once it has a queue id every later submit is an update.
                WriteAction writeAction = item.State == UpdatableEntityState.New && item.UpSyncQueueId == null
                    ? WriteAction.Insert
                    : WriteAction.Update;

                if (writeAction == WriteAction.Insert)
                {
                    // An inserted assignment is linked to the queue entry of its parent Activity,
                    // found by service order type and code plus the activity line number, so the
                    // sync pipeline can relate the new assignment to that activity entry.
                    int? parentUpSyncQueueId = UpSyncQueue.GetId(item.GetObjectType(), item.GetObjectPk(),
                        nameof(Activity), item.ActivityLineNumber.ToString());
                    item.Save(connection, writeAction, true, parentUpSyncQueueId, item.TransactionId,
                        autoUpdateLocalChangeTime: false, clearDirtyFields: true);
                }
                else
                {
                    item.Save(connection, writeAction, true, transactionId: item.TransactionId,
                        autoUpdateLocalChangeTime: false, clearDirtyFields: true);
                }
            }


            if (submitList.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(Assignment)));
            }
        }

        /// <summary>
        /// Runs the same selection capped at one row and only tests whether anything came back.
        /// </summary>
        public static bool SubmitExists(IDataConnection connection)
        {
            return SubmitQuery(connection, oneRecord: true).FirstOrDefault() != null;
        }

        /// <summary>
        /// Passing a non-Assignment entity, or null, leaves entityPk null, and the ?1 IS NULL
        /// branch then selects every pending row.
        /// </summary>
        private static List<Assignment> SubmitQuery(IDataConnection connection, object entity = null,
            bool oneRecord = false)
        {
            string entityPk = null;
            if (entity is Assignment ae)
            {
                entityPk = ae.Pk;
            }

            // A row is pending when it has a LocalChangeTime and either was never queued, or its
            // queue entry exists with an older LocalChangeTime; example: queue time 10:00 and row
            // time 10:05 selects it, equal times do not, and a queue id with no matching queue row
            // is skipped. Line number -1 is never submitted.
            string query =
                $"SELECT ASS.* FROM {nameof(Assignment)} AS ASS LEFT JOIN {typeof(UpSyncQueue).Name} AS USQ " +
                $"ON ASS.UpSyncQueueId = USQ.Id WHERE ASS.LocalChangeTime IS NOT NULL AND " +
                $"(ASS.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND " +
                $"USQ.LocalChangeTime < ASS.LocalChangeTime)) AND (ASS.Pk = ?1 OR ?1 IS NULL) " +
                $"AND ASS.AssignmentLineNumber <> -1";

            if (oneRecord)
            {
                query += " LIMIT 1 ";
            }

            return connection.Query<Assignment>(query, entityPk);
        }

        /// <summary>
        /// Returns null, deleting nothing, when the row is not found or the sync queue shows it as
        /// already sent or successfully transferred; otherwise the row and its history are removed
        /// under the parent service order.
        /// </summary>
        public static DeleteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
        {
            DeleteResult writeData = null;
            AssignmentDeleteModel assignment = AssignmentDeleteModel.GetLocalDeletionList(connection, objectKey.Pk).FirstOrDefault();

            if ((assignment != null) && (!assignment.HasBeenSynced))
            {
                writeData = connection.Delete<Assignment, History>(nameof(Assignment), assignment.Pk, nameof(ServiceOrder), assignment.ServiceOrderCode);
            }
            return writeData;
        }

        /// <summary>
        /// Query-only view adding a computed HasBeenSynced column to the assignment row.
        /// </summary>
        public class AssignmentDeleteModel : Assignment
        {
            public bool HasBeenSynced
            {
                get { return GetValue<bool>(); }
                set { SetValue<bool>(value); }
            }

            public static List<AssignmentDeleteModel> GetLocalDeletionList(IDataConnection connection, string assignmentPk)
            {
                // The left join yields one row per queue entry for this Pk; MAX over the boolean
                // gives 1 if any entry is Success or Sent, and 0 when there are no entries at all,
                // since the null status fails the first test.
                string query =
                    $"SELECT DISTINCT ASS.* , MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) " +
                    $"AS {nameof(HasBeenSynced)} FROM Assignment AS ASS LEFT JOIN UpSyncQueue AS USQ ON USQ.EntityPk = ASS.Pk " +
                    $"WHERE ASS.Pk = ?1 GROUP BY ASS.Pk";

                return connection.Query<AssignmentDeleteModel>(query, assignmentPk,
                    UpSyncTransportStatus.Success.EnumToLnString(), UpSyncTransportStatus.Sent.EnumToLnString()).ToList();
            }
        }

        /// <summary>
        /// Deletes the history rows of one service order and returns the count RecordCount reports
        /// for the Assignment_History table afterwards.
        /// </summary>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            string query = $"DELETE FROM Assignment_History WHERE {nameof(ServiceOrderCode)} = @serviceOrderCode";

            var cmd = new DataCommand(connection, query);
            cmd.Bind("@serviceOrderCode", objectPk);
            cmd.ExecuteNonQuery();

            return RecordCount.GetRecordCount(connection, "Assignment_History");
        }

        /// <summary>
        /// Maintains the main table together with its History type, recreating them when asked.
        /// </summary>
        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            connection.MaintainEditableTable<Assignment, History>(recreateTables);
        }

        /// <summary>
        /// Queries through CommonAppCore.DataConnection rather than a passed connection, and reads
        /// the maximum line number already used for the order.
        /// </summary>
        public static int GetNewAssignmentLineNumber(string serviceOrderCode)
        {
            const int increment = 1;
            int currentMaxKey;

            string query1 = string.Concat("SELECT MAX(ASS.AssignmentLineNumber) AS AssignmentLineNumber FROM Assignment AS ASS",
                                          " WHERE ASS.ServiceOrderCode = ?");

            currentMaxKey = CommonAppCore.DataConnection.Query<Assignment>(query1, serviceOrderCode)[0].AssignmentLineNumber;

            //assignmentLinenumbers over 900000 are assignments not synced yet
            //we store those up to max 900000 - all assignments known on the client 
            currentMaxKey = (currentMaxKey < CommonAppCore.LOCAL_KEY_OFFSET)
                            ? CommonAppCore.LOCAL_KEY_OFFSET
                            : currentMaxKey;

            return (currentMaxKey + increment);
        }

        /// <summary>
        /// Builds the "AssignedActivity" line from the activity description and the planned start
        /// formatted as a short date-time, with the layout and separator passed through to
        /// ComposeReadableIdentifier.
        /// </summary>
        public static string GetReadableIdentifier(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, int assignmentLineNumber, DateTime? assignmentPlannedStartTime, ReadableIdentifierType layout = ReadableIdentifierType.Undefined, string customIdentifierSeparator = null)
        {
            string readableIdentifier = string.Empty;

            // When no row matches, GetAssignment returns a stand-alone object holding the caller's
            // planned start time, so the text still shows the time but no activity description.
            AssignmentReadableIdentifier assignment = AssignmentReadableIdentifier.GetAssignment(dataConnection, serviceOrderCode, activityLineNumber, assignmentLineNumber, assignmentPlannedStartTime);
            if (assignment != null)
            {
                string assignmentPlannedStartTimeStr = null;
                // A missing planned start leaves the time part null and only the description is
                // composed.
                if (assignment.AssignmentPlannedStartTime.HasValue)
                {
                    assignmentPlannedStartTimeStr = DateTimeUtils.GetDisplayDateTime(assignment.AssignmentPlannedStartTime.Value, DateTimeUtils.DateTimeFormat.ShortDateTime);
                }

                readableIdentifier = Model.ComposeReadableIdentifier(nameof(Assignment), assignment.ActivityDescription, assignmentPlannedStartTimeStr, layout, customIdentifierSeparator);
                readableIdentifier = Model.ComposeEntityReadableIdentifierLine("AssignedActivity", readableIdentifier);
            }

            return readableIdentifier;
        }

        /// <summary>
        /// Projection holding just the fields needed for the readable identifier text.
        /// </summary>
        public class AssignmentReadableIdentifier : Model
        {
            public string ServiceOrderCode { get; set; }

            public int ActivityLineNumber { get; set; }

            public int AssignmentLineNumber { get; set; }

            public string ActivityDescription { get; set; }

            public DateTime? AssignmentPlannedStartTime { get; set; }

            public static AssignmentReadableIdentifier GetAssignment(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, int assignmentLineNumber, DateTime? assignmentPlannedStartTime)
            {
                // The left join keeps the assignment even without a matching activity, in which
                // case ActivityDescription is null.
                string query = $"SELECT ASS.ServiceOrderCode," +
                                      $" ASS.ActivityLineNumber," +
                                      $" ASS.AssignmentLineNumber," +
                                      $" ASS.AssignmentPlannedStartTime," +
                                      $" ACT.Description AS ActivityDescription" +
                               $" FROM {nameof(Assignment)} AS ASS" +
                               $" LEFT JOIN {nameof(Activity)} AS ACT" +
                               $"   ON ACT.ServiceOrderCode = ASS.ServiceOrderCode" +
                               $" AND ACT.ActivityLineNumber = ASS.ActivityLineNumber" +
                               $" WHERE ASS.ServiceOrderCode = ? AND ASS.ActivityLineNumber = ? AND ASS.AssignmentLineNumber = ?";

                AssignmentReadableIdentifier readableIdentifier = dataConnection.Query<AssignmentReadableIdentifier>(query, serviceOrderCode, activityLineNumber, assignmentLineNumber).FirstOrDefault();
                if (readableIdentifier == null)
                {
                    readableIdentifier = new AssignmentReadableIdentifier()
                    {
                        ServiceOrderCode = serviceOrderCode,
                        ActivityLineNumber = activityLineNumber,
                        AssignmentLineNumber = assignmentLineNumber,
                        AssignmentPlannedStartTime = assignmentPlannedStartTime
                    };
                }

                return readableIdentifier;
            }
        }

        /// <summary>
        /// Instance shortcut over the static builder using this row's own key and planned start.
        /// </summary>
        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber, AssignmentLineNumber, AssignmentPlannedStartTime);
        }

        /// <summary>
        /// Fills planned start and finish when an incoming record lacks them, working on raw tick
        /// values in the parsed fields before they reach the entity.
        /// </summary>
        public static void UpdateAssignmentBeforeParseUpdate(TableFields primaryChildKeys, TableFields tableFields)
        {
            Field assignmentPlannedStartTime = tableFields.GetField(nameof(AssignmentPlannedStartTime));
            Field assignmentPlannedFinishTime = tableFields.GetField(nameof(AssignmentPlannedFinishTime));

            if ((assignmentPlannedStartTime.Value == null) ||
                (assignmentPlannedFinishTime.Value == null))
            {
                // Key values arrive as strings and are joined with PKS to read the parent
                // Activity, whose key has the order code and activity line number in that form.
                string serviceOrderCode = (string)primaryChildKeys.GetField(nameof(ServiceOrderCode)).Value;
                string activityLineNumber = (string)primaryChildKeys.GetField(nameof(ActivityLineNumber)).Value;
                string pk = serviceOrderCode + PKS + activityLineNumber;

                var activity = CommonAppCore.DataConnection.Read<Activity>(pk);

                //try to use activity to fill in the planned start/finish times
                if (assignmentPlannedStartTime.Value == null &&
                    assignmentPlannedFinishTime.Value == null)
                {
                    assignmentPlannedStartTime.Value = activity.ActivityPlannedStartTime.Value.Ticks;
                    assignmentPlannedFinishTime.Value = activity.ActivityPlannedFinishTime.Value.Ticks;
                }
                else
                {
                    if (assignmentPlannedStartTime.Value == null)
                    {
                        // With only one side missing, it is derived from the other using the
                        // activity's duration; example: finish at 12:00 with a two-hour duration
                        // gives a start at 10:00.
                        DateTime start = new DateTime((long)assignmentPlannedFinishTime.Value) - activity.ActivityDuration;
                        assignmentPlannedStartTime.Value = start.Ticks;
                    }
                    else if (assignmentPlannedFinishTime.Value == null)
                    {
                        DateTime finish = new DateTime((long)assignmentPlannedStartTime.Value) + activity.ActivityDuration;
                        assignmentPlannedFinishTime.Value = finish.Ticks;
                    }
                }
            }
        }

        /// <summary>
        /// One history row per write of an assignment, stored in Assignment_History with its own
        /// auto-increment key so the same assignment Pk can appear many times.
        /// </summary>
        [TableAttribute("Assignment_History")]
        internal class History : Assignment, IHistory
        {
            public History()
            {
                // Each history row is stamped with the UTC time it was created and starts with
                // action New; the writer can change Action afterwards.
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.New;
            }

            [PrimaryKey, AutoIncrement]
            public int HistoryId
            {
                get { return GetValue<int>(); }
                set { SetValue<int>(value); }
            }

            public DateTime? TimeStamp
            {
                get { return GetValue<DateTime?>(); }
                set { SetValue(value); }
            }

            [Column("Action"), MaxLength(10)]
            public string ActionString
            {
                get { return GetValue<string>(nameof(Action)); }
                set { SetValue(nameof(Action), value); }
            }

            [Ignore]
            public HistoryAction Action
            {
                get { return GetEnum<HistoryAction>(); }
                set { SetEnum(value); }
            }

            /// <summary>
            /// Id and Pk only forward to the base members, so history rows read the same composed
            /// Pk and null Id as the assignment they copy.
            /// </summary>
            public override int? Id
            {
                get { return base.Id; }
                set { base.Id = value; }
            }

            public override string Pk
            {
                get { return base.Pk; }
                set { base.Pk = value; }
            }
        }

        /// <summary>
        /// Stored as text through AssignmentStatusString; Unknown is 0 and the rest follow in order
        /// from 1.
        /// </summary>
        public enum Status
        {
            Unknown = 0, Assigned, Rejected, Accepted, Started, Stopped, Completed, Cancelled
        }

        /// <summary>
        /// The three parts of the logical key, in the same order as the unique index columns.
        /// </summary>
        public interface IPrimaryKeys
        {
            string ServiceOrderCode { get; set; }

            int ActivityLineNumber { get; set; }

            int AssignmentLineNumber { get; set; }
        }
    }
}
