/*
 * Stores one hours-accounting line, labor or travel time told apart by CostType, in a local SQLite
 * table keyed by a composite logical key, with the invoice and tax amounts flattened into separate
 * columns. SaveTaskDuration is the client-side write path: it updates only Duration and StartTime
 * on an existing line, or inserts a new line with a local key. Lines are split by IsChecked: those
 * still at 0 and locally changed count as uncompleted, and those above 0 that changed since their
 * last queue entry are picked up by SubmitQuery and pushed to the up-sync queue by Submit. Insert,
 * Save and Delete all go through connection methods typed with the nested History class, passing
 * readable identifiers of the service order, the activity and the line.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorveren.MobileX.Common.Interfaces;
using CoveredByEnum = Dorveren.MobileX.MobileService.Core.Entities.Cost.CoveredByEnum;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Entity backed by a value store (GetValue/SetValue keyed by property name), so a pair such as
    /// CostType and CostTypeString reads and writes one shared slot.
    /// </summary>
    public class HoursAccounting : SubmittableEntity
    {
        /// <summary>
        /// This value is passed by the device or treklink to the server when the TRAVEL request acknowledge is received.
        /// In the server HoursAccounting/ Delete is called with the ActivityLineNumber and this value to delete all the Hours Accounts of this VIEW.
        /// </summary>
        public const int DUMMY_COST_LINE_OR_TRAVEL_LINE = 999999;
        /// <summary>
        /// The numeric Id is always null and assignments to it are dropped, so rows are found only
        /// by the string Pk.
        /// </summary>
        public override int? Id
        {
            get { return null; }
            set { }
        }
        #region Logical key fields
        /// <summary>
        /// Primary key of the local table; it is limited to 255 characters, so long order codes or
        /// engineer ids make the composed key longer.
        /// </summary>
        [PrimaryKey, MaxLength(255)]
        public override string Pk
        {
            // When no key was stored, the key is built from six fields joined by PKS, in the order
            // order code, activity line, engineer, year, period, line number. For example "SO1",
            // 10, "E7", 5, 3, 2 gives SO1, 10, E7, 5, 3 and 2 with PKS between each pair. This
            // order differs from the unique index order, where Year and Period come before the
            // engineer.
            get { return GetValue<string>() ?? string.Format("{0}{6}{1}{6}{2}{6}{3}{6}{4}{6}{5}", ServiceOrderCode, ActivityLineNumber, ServiceEngineerId, Year, Period, HoursAccountingLineNumber, PKS); }
            set { SetValue<string, ServiceOrder>(nameof(Pk), value); }
        }

        /// <summary>
        /// Foreign key to the ServiceOrder entity.
        /// </summary>
        [MaxLength(9), Indexed("HoursAccounting_LogicalKey", 1, Unique = true)]
        public string ServiceOrderCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Foreign key to the Activity entity. Logical key field.
        /// </summary>
        [Indexed("HoursAccounting_LogicalKey", 2, Unique = true)]
        public int ActivityLineNumber
        {
            // Second part of the unique logical index; ActivityLineNumber is also the second value
            // in the composed Pk.
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Foreign key to the Calendar entity. Logical key field.
        /// </summary>
        [Indexed("HoursAccounting_LogicalKey", 3, Unique = true)]
        public int? Year
        {
            // Year and Period are nullable; SQLite treats NULLs as distinct in a unique index, so
            // rows with NULL here are not rejected as duplicates.
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Foreign key to the Calendar entity. Logical key field.
        /// </summary>
        [Indexed("HoursAccounting_LogicalKey", 4, Unique = true)]
        public int? Period
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Foreign key to the Task entity. Logical key field.
        /// </summary>
        [MaxLength(9), Indexed("HoursAccounting_LogicalKey", 5, Unique = true)]
        public string ServiceEngineerId
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Tracking number of a single entry; the logical key field.
        /// </summary>
        [Indexed("HoursAccounting_LogicalKey", 6, Unique = true)]
        public int HoursAccountingLineNumber
        {
            // Sixth index part; SaveTaskDuration treats a value of 0 or below as meaning the row
            // does not yet exist.
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }
        #endregion

        #region Other non-key fields
        /// <summary>
        /// Tracking number of a single task or travelling entry.
        /// </summary>
        public int? LaborLineNumber
        {
            // Nullable, unlike TravelLineNumber, which reads as 0 when it was never set.
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        public int TravelLineNumber
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [MaxLength(6)]
        public string DepartmentCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [MaxLength(8)]
        public string ServiceTaskCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [MaxLength(6)]
        public string LaborTypeCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public DateTime? OriginalStartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public DateTime? StartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        public string TimeZone
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Not a column; it reads and writes the StartTime slot through GetDisplayDateTime and
        /// SetUtcDateTime, so screens can use display time while StartTime holds the stored value.
        /// </summary>
        [Ignore]
        public DateTime? StartDisplayTime
        {
            get { return GetDisplayDateTime(nameof(StartTime)); }
            set { SetUtcDateTime(nameof(StartTime), value); }
        }

        public TimeSpan Duration
        {
            get { return GetValue<TimeSpan>(); }
            set { SetValue(value); }
        }

        public bool IsTravelStart
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Not a column; it is persisted through the three InvoiceAmount* properties below, which
        /// rebuild it one part at a time when a row is loaded.
        /// </summary>
        [Ignore]
        public LnAmount InvoiceAmount
        {
            get { return GetValue<LnAmount>(); }
            set { SetValue(value); }
        }

        public double? InvoiceAmountValue
        {
            // A missing amount reads as a null value rather than 0.
            get { return InvoiceAmount != null ? InvoiceAmount.Value : (double?)null; }
            set
            {
                // A null value applied to an amount that is also null is skipped, so loading a row
                // whose amount columns are all NULL leaves InvoiceAmount null instead of creating
                // an empty LnAmount.
                if (value != null || InvoiceAmount != null)
                {
                    // A new LnAmount is built from the current amount with only the value part
                    // given; currency and display format are supplied through their own setters.
                    InvoiceAmount = new LnAmount(InvoiceAmount, value);
                }
            }
        }

        [MaxLength(3)]
        public string InvoiceAmountCurrencyCode
        {
            get { return InvoiceAmount != null ? InvoiceAmount.Currency : (string)null; }
            set
            {
                if (value != null || InvoiceAmount != null)
                {
                    // Same pattern as the value setter, but only the currency part is given.
                    InvoiceAmount = new LnAmount(InvoiceAmount, currency: value);
                }
            }
        }

        [MaxLength(20)]
        public string InvoiceAmountDisplayFormat
        {
            get { return InvoiceAmount != null ? InvoiceAmount.DisplayFormat : (string)null; }
            set
            {
                if (value != null || InvoiceAmount != null)
                {
                    // Same pattern, with only the display format given.
                    InvoiceAmount = new LnAmount(InvoiceAmount, displayFormat: value);
                }
            }
        }

        /// <summary>
        /// Mirrors InvoiceAmount: not a column, and persisted through the three TaxAmount*
        /// properties.
        /// </summary>
        [Ignore]
        public LnAmount TaxAmount
        {
            get { return GetValue<LnAmount>(); }
            set { SetValue(value); }
        }

        public double? TaxAmountValue
        {
            get { return TaxAmount != null ? TaxAmount.Value : (double?)null; }
            set
            {
                // A null value is applied only when a tax amount already exists, so an all-NULL
                // row keeps TaxAmount null.
                if (value != null || TaxAmount != null)
                {
                    TaxAmount = new LnAmount(TaxAmount, value);
                }
            }
        }

        [MaxLength(3)]
        public string TaxAmountCurrencyCode
        {
            get { return TaxAmount != null ? TaxAmount.Currency : (string)null; }
            set
            {
                if (value != null || TaxAmount != null)
                {
                    // Only the currency part is given; the other parts come from the existing
                    // TaxAmount.
                    TaxAmount = new LnAmount(TaxAmount, currency: value);
                }
            }
        }

        [MaxLength(20)]
        public string TaxAmountDisplayFormat
        {
            get { return TaxAmount != null ? TaxAmount.DisplayFormat : (string)null; }
            set
            {
                if (value != null || TaxAmount != null)
                {
                    // Only the display format part is given; the other parts come from the
                    // existing TaxAmount.
                    TaxAmount = new LnAmount(TaxAmount, displayFormat: value);
                }
            }
        }

        public string HoursAccountingText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool Approved
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool Processed
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The table column is named CostType and holds the string form; it shares the CostType
        /// slot with the enum property below.
        /// </summary>
        [ColumnAttribute("CostType"), MaxLength(15)]
        public string CostTypeString
        {
            // GetReadableIdentifier compares this stored string with Utils.EnumToLnString of the
            // enum value.
            get { return GetValue<string>(nameof(CostType)); }
            set { SetValue(nameof(CostType), value); }
        }

        [Ignore]
        public HoursAccountingCostType CostType
        {
            // Enum view over the same slot as CostTypeString; it is ignored by the table mapping.
            get { return GetEnum<HoursAccountingCostType>(nameof(CostType)); }
            set { SetEnum(nameof(CostType), value); }
        }

        /// <summary>
        /// The CoveredBy column holds the string form and shares its slot with the CoveredBy enum
        /// property.
        /// </summary>
        [ColumnAttribute("CoveredBy"), MaxLength(15)]
        public string CoveredByString
        {
            get { return GetValue<string>(nameof(CoveredBy)); }
            set { SetValue(nameof(CoveredBy), value); }
        }

        [Ignore]
        public CoveredByEnum CoveredBy
        {
            get { return GetEnum<CoveredByEnum>(nameof(CoveredBy)); }
            set { SetEnum(nameof(CoveredBy), value, true); }
        }
        #endregion

        /// <summary>
        /// The parameters object serves as both input and output: in the insert branch its
        /// HoursAccountingLineNumber is overwritten with the new local key.
        /// </summary>
        public static WriteResult SaveTaskDuration(IDataConnection connection, HoursAccounting hoursAccountingParameters)
        {
            WriteResult result;

            // For performance sees DCM-1659, when HoursAccounting record already exist, just update the values from the View screen
            // In general, an HoursAccounting record always exist because it is created by Activity.HandleTravelRecordStart/End or Activity.HandleTaskStart/Stop
            if (hoursAccountingParameters.HoursAccountingLineNumber > 0)
            {
                // The Pk comes from the parameters, so it is either a stored key or one composed
                // from their key fields; the stored row is read so that only the two
                // client-maintained fields change.
                HoursAccounting hoursAccountingUpdate = connection.Read<HoursAccounting>(hoursAccountingParameters.Pk);
                // Only Duration and StartTime are maintained by the client. All other properties must not be read/updated to limit specialist crash data loss
                hoursAccountingUpdate.Duration = hoursAccountingParameters.Duration;
                hoursAccountingUpdate.StartTime = hoursAccountingParameters.StartTime; // StartTime is not sent back from client and the transport cannot null out property values on the server side. Is null from client.
                result = hoursAccountingUpdate.Save(connection, updateUpSyncQueue: false); // No autosubmit when saving ServiceOrder during RequestTimer
            }
            else
            {
                #region Not expected to happen but included for robustness
                // To be safe: Create a HoursAccounting record and save it because it will still be submitted without duration to Insert iLN and linenumber into the record.

                HoursAccounting hoursAccountingInsert = UpdatableEntity.New<HoursAccounting>(hoursAccountingParameters);
                // The row receives a local integer key in place of a server line number.
                hoursAccountingInsert.HoursAccountingLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(connection);
                // The new number is copied back so the caller's object now addresses the inserted
                // row.
                hoursAccountingParameters.HoursAccountingLineNumber = hoursAccountingInsert.HoursAccountingLineNumber;
                // Insert marks the row New, so Submit later sends it as an insert.
                result = hoursAccountingInsert.Insert(connection);
                #endregion
            }
            // The result is the write result of whichever branch ran.
            return result;
        }

        /// <summary>
        /// determines if there are any HoursAccounting for the given Assignment 
        /// that needs to be processed by the background sync, besides the one(s) 
        /// that hasn't been finished (locally) yet
        /// </summary>
        /// <param name="connection">active connection</param>
        /// <param name="parentKeyObject">the Assignment (obtained from keyObject.Pk)</param>
        /// <returns>false if there are no finished HoursAccount's</returns>
        public static bool HasUncompletedRecords(IDataConnection connection, object parentKeyObject = null)
        {
            // Null or any non-Assignment argument gives false.
            Assignment assignment = parentKeyObject as Assignment;

            if (assignment == null)
            {
                return false;
            }

            // Matches lines of this order and activity that were changed locally but not yet
            // checked (IsChecked NULL or 0). LIMIT 1 is used because only existence matters.
            string query = string.Format(
                @"SELECT ServiceOrderCode FROM HoursAccounting " +
                "WHERE COALESCE(IsChecked,0) = 0 AND LocalChangeTime IS NOT NULL AND ServiceOrderCode = ? AND ActivityLineNumber = ? LIMIT 1");

            // The Count is 0 or 1 because of the LIMIT.
            return connection.Query<Assignment>(query, assignment.ServiceOrderCode, assignment.ActivityLineNumber).Count > 0;
        }

        /// <summary>
        /// determines which HoursAccounting for the given Assignment that has been finished 
        /// but hasn't been processed by the background sync
        /// </summary>
        /// <param name="connection">active connection</param>
        /// <param name="parentKeyObject">the Assignment (obtained from keyObject.Pk)</param>
        /// <returns>a list of readable identifiers of the HoursAccounting</returns>
        public static List<string> GetUncompletedRecords(IDataConnection connection, object parentKeyObject = null)
        {
            // Null or any non-Assignment argument gives an empty list.
            Assignment assignment = parentKeyObject as Assignment;

            if (assignment == null)
            {
                return new List<string>();
            }

            // Same filter as HasUncompletedRecords, without a limit, and it selects only the three
            // fields needed to describe each line.
            string query = string.Format(
                @"SELECT ServiceOrderCode, ActivityLineNumber, HoursAccountingLineNumber FROM HoursAccounting " +
                "WHERE COALESCE(IsChecked,0) = 0 AND LocalChangeTime IS NOT NULL AND ServiceOrderCode = ? AND ActivityLineNumber = ?");

            // Each match becomes a readable identifier; a line that is neither labor nor travel,
            // or a travel line with no StartTime, yields an empty string in the list.
            return connection.Query<HoursAccounting>(query, assignment.ServiceOrderCode, assignment.ActivityLineNumber)
                .Select(x => GetReadableIdentifier(connection, x.ServiceOrderCode, x.ActivityLineNumber, x.HoursAccountingLineNumber)).ToList();
        }

        /// <summary>
        /// Hides the base Submit; callers reach this version only through the HoursAccounting type.
        /// </summary>
        public new static void Submit(IDataConnection connection, object entity = null)
        {
            // Only checked lines changed since their last queue entry are returned; see
            // SubmitQuery.
            var recordsToSubmit = SubmitQuery(connection, entity);

            foreach (HoursAccounting tsh in recordsToSubmit)
            {
                // DirtyFields is a semicolon-separated list of changed property names; null is
                // treated as no changes.
                var onChangeFields = (tsh.DirtyFields ?? "").Split(';');
                // A Duration set to zero on purpose becomes one tick, the smallest non-zero
                // TimeSpan, so the change is still sent.
                if (tsh.Duration == TimeSpan.Zero && onChangeFields.Contains(nameof(tsh.Duration)))
                {
                    // mobilex.sysid is ignored if it contains the value '0001-01-01T00:00:00.0000000'
                    tsh.Duration = new TimeSpan(1);
                }

                WriteAction writeAction;
                // Insert applies only to a new row that has never been queued; a queued row or one
                // that came from the server is sent as an update.
                if (tsh.State == UpdatableEntityState.New && !tsh.UpSyncQueueId.HasValue)
                {
                    writeAction = WriteAction.Insert;
                }
                else
                {
                    writeAction = WriteAction.Update;
                }

                // LocalChangeTime is left unchanged so the new queue entry is not seen as older
                // than the row, and dirty fields are cleared once queued.
                tsh.Save(connection, writeAction, updateUpSyncQueue: true, autoUpdateLocalChangeTime: false, clearDirtyFields: true);
            }

            // The event is published only when at least one line was queued; PublishAsync is not
            // awaited.
            if (recordsToSubmit.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(HoursAccounting)));
            }
        }

        public new static bool SubmitExists(IDataConnection connection)
        {
            // Uses the LIMIT 1 form of the query, so at most one row is loaded.
            return SubmitQuery(connection, oneRecord: true).FirstOrDefault() != null;
        }

        /// <summary>
        /// A row qualifies when it is checked, changed locally, and either never queued or its
        /// queue entry is older than its change. For example, if the queue entry time is T1 and the
        /// row time is T2 with T1 &lt; T2, the row is queued again. A row whose UpSyncQueueId
        /// points to a missing queue entry does not match.
        /// </summary>
        private static List<HoursAccounting> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
        {
            // only submit tasks that were marked as finished. CoaleshIsChecked ensures that NULL is viewed as 0 so everything doesn't need to be updated.
            string query = @"SELECT HRA.* FROM HoursAccounting AS HRA LEFT JOIN UpSyncQueue AS USQ ON HRA.UpSyncQueueId = USQ.Id " + 
                @"WHERE HRA.LocalChangeTime IS NOT NULL AND (HRA.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < HRA.LocalChangeTime)) " +
                @"AND COALESCE(HRA.IsChecked,0) > 0";

            // submit only the first record found, useful when checking if records exist
            if (oneRecord)
            {
                // Appended after the WHERE clause; the query has no ORDER BY, so which row comes
                // first is not defined.
                query += " LIMIT 1 ";
            }

            return connection.Query<HoursAccounting>(query);
        }

        /// <summary>
        /// Removes the history records of the given service order and returns the number of remaining history records.
        /// </summary>
        /// <param name="connection">active connection</param>
        /// <param name="objectPk">the service order code</param>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            // Removes history rows for this service order only.
            string query = "DELETE FROM HoursAccounting_History WHERE ServiceOrderCode = @serviceOrderCode";
            DataCommand command = new DataCommand(connection, query);
            command.Bind("@serviceOrderCode", objectPk);
            command.ExecuteNonQuery();

            // The count covers the whole history table, including rows for other service orders.
            return RecordCount.GetRecordCount(connection, "HoursAccounting_History");
        }

        #region HoursAccounting Methods

        public WriteResult Insert(IDataConnection connection)
        {
            // The state is set before writing, so the connection treats the row as new.
            State = UpdatableEntityState.New;

            // Readable identifiers of the parent order and activity are passed along for the
            // history and queue records.
            var readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            var activityReadableIdentifier = Activity.GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);

            return connection.Insert<HoursAccounting, History>(this, readableIdentifier, activityReadableIdentifier);
        }

        internal WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
        {
            // By default each save stamps LocalChangeTime with the current UTC time; Submit turns
            // this off so queue ordering stays consistent.
            if (autoUpdateLocalChangeTime)
            {
                LocalChangeTime = DateTimeUtils.GetUtcNow();
            }

            var readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            var activityReadableIdentifier = Activity.GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);

            // The flags are passed through unchanged; WriteAction.Default leaves the choice
            // between insert and update to the connection.
            return connection.Write<HoursAccounting, History>(this, readableIdentifier, activityReadableIdentifier, writeAction, updateUpSyncQueue, autoUpdateLocalChangeTime, clearDirtyFields);
        }

        #endregion

        #region Delete methods
        public static DeleteResult Delete(IDataConnection connection, IPrimaryKey keyObject)
        {
            DeleteResult rv = null;
            // The Pk matches at most one row, because the query groups by HRA.Pk. When no row is
            // found, the method returns null and nothing is deleted.
            HoursAccountingDeleteModel hoursAccount = HoursAccountingDeleteModel.GetLocalDeletionList(connection, keyObject.Pk).FirstOrDefault();
            if (hoursAccount != null)
            {
                string logicalKey = hoursAccount.GetReadableIdentifier(connection);
                string activityReadableIdentifier = Activity.GetReadableIdentifier(connection, hoursAccount.ServiceOrderCode, hoursAccount.ActivityLineNumber);
                var readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, hoursAccount.ServiceOrderCode);
                // The last flag is true when the row is not in New state or any of its queue
                // entries was Sent or Queued.
                rv = connection.Delete<HoursAccounting, History>(nameof(HoursAccounting), hoursAccount.Pk, nameof(ServiceOrder), hoursAccount.ServiceOrderCode, readableIdentifier, activityReadableIdentifier, logicalKey, hoursAccount.State != UpdatableEntityState.New || hoursAccount.HasBeenSynced);
            }
            return rv;
        }

        /// <summary>
        /// Projection of a row that adds the computed HasBeenSynced column used by Delete.
        /// </summary>
        public class HoursAccountingDeleteModel : HoursAccounting
        {
            public bool HasBeenSynced
            {
                get { return GetValue<bool>(); }
                set { SetValue(value); }
            }

            public static  List<HoursAccountingDeleteModel> GetLocalDeletionList(IDataConnection connection, string hoursAccountingPk)
            {
                // The LEFT JOIN keeps rows that have no queue entries. MAX over the boolean
                // expression gives 1 when any entry is Sent or Queued, and 0 otherwise or NULL
                // when there are none. ?1, ?2 and ?3 are bound in the order of the arguments.
                var query =
                    @"SELECT DISTINCT HRA.* , MAX(USQ.TransportStatus IS NOT NULL AND 
                        (USQ.TransportStatus = ?2 OR 
                         USQ.TransportStatus = ?3)) AS HasBeenSynced FROM HoursAccounting AS HRA 
                        LEFT JOIN UpSyncQueue AS USQ ON HRA.Pk = USQ.EntityPk
                        WHERE HRA.Pk = ?1 GROUP BY HRA.Pk";

                return connection.Query<HoursAccountingDeleteModel>(query, hoursAccountingPk, Utils.EnumToLnString(UpSyncTransportStatus.Sent), Utils.EnumToLnString(UpSyncTransportStatus.Queued)).ToList();
            }
        }
        #endregion

        #region HoursAccounting Virtual Abstract Methods
        /// <summary>
        /// History and queue entries are filed under the parent service order, not under this
        /// entity.
        /// </summary>
        public override string GetObjectType()
        {
            return nameof(ServiceOrder);
        }

        public override string GetObjectPk()
        {
            return ServiceOrderCode;
        }

        /// <summary>
        /// Only the line number is used; the other key parts come from the object type and object
        /// Pk.
        /// </summary>
        public override string GetEntityKey()
        {
            return HoursAccountingLineNumber.ToString();
        }

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber, HoursAccountingLineNumber);
        }
        #endregion

        #region HoursAccounting Static Abstract Methods
        /// <summary>
        /// A labor line yields a Task line built from the task code and description. A travel line
        /// yields a Travel line with its start as a long date-time, or empty text when there is no
        /// start. Any other cost type gives an empty string.
        /// </summary>
        public static string GetReadableIdentifier(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, int hoursAccountingLineNumber, ReadableIdentifierType layout = default, string customIdentifierSeparator = null)
        {
            string readableIdentifier = string.Empty;

            // Never null, because a missing row returns a keys-only object whose CostType is null.
            var hoursAccounting = HoursAccountingReadableIdentifier.GetHoursAccounting(dataConnection, serviceOrderCode, activityLineNumber, hoursAccountingLineNumber);

            if (hoursAccounting != null)
            {
                if (hoursAccounting.CostType == Utils.EnumToLnString(HoursAccountingCostType.Labo))
                {
                    var taskIdentifier = Model.ComposeReadableIdentifier(nameof(Task), hoursAccounting.ServiceTaskCode, hoursAccounting.ServiceTaskDescription);
                    readableIdentifier = Model.ComposeEntityReadableIdentifierLine("Task", taskIdentifier);
                }
                else if (hoursAccounting.CostType == Utils.EnumToLnString(HoursAccountingCostType.Trav))
                {
                    if (hoursAccounting.StartTime.HasValue)
                    {
                        string travelText = hoursAccounting.StartTime.Value.GetDisplayDateTime(DateTimeUtils.DateTimeFormat.LongDateTime);
                        readableIdentifier = Model.ComposeEntityReadableIdentifierLine("Travel", travelText);
                    }
                }
            }

            return readableIdentifier;
        }
        #endregion

        /// <summary>
        /// Maintenance for the HoursAccounting Table
        /// </summary>
        /// <param name="connection">active connection</param>
        /// <param name="recreateTables">Indicates if the tables should be dropped and recreated</param>
        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            // Maintain the core table for the entity
            connection.MaintainEditableTable<HoursAccounting, History>(recreateTables);
        }


        /// <summary>
        /// Read-only projection used only to build readable identifiers; ServiceTaskDescription
        /// comes from the joined ServiceTask table.
        /// </summary>
        private class HoursAccountingReadableIdentifier : Model
        {
            public string ServiceOrderCode { get; set; }
            public int ActivityLineNumber { get; set; }
            public int HoursAccountingLineNumber { get; set; }
            public string ServiceTaskDescription { get; set; }
            public string ServiceTaskCode { get; set; }
            public string CostType { get; set; }
            public DateTime? StartTime { get; set; }

            public static HoursAccountingReadableIdentifier GetHoursAccounting(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, int hoursAccountingLineNumber)
            {
                // The LEFT JOIN keeps the line when its task code has no ServiceTask row, leaving
                // the description null.
                string hoursAccountingCommand =
                    @"SELECT ServiceOrderCode, ActivityLineNumber, HoursAccountingLineNumber, CostType, StartTime, HRA.ServiceTaskCode, STK.Description AS ServiceTaskDescription FROM HoursAccounting AS HRA
                    LEFT JOIN ServiceTask AS STK
                    ON STK.ServiceTaskCode = HRA.ServiceTaskCode
                    WHERE HRA.ServiceOrderCode = ? AND HRA.ActivityLineNumber = ? AND HRA.HoursAccountingLineNumber = ?";

                var hoursAccountingIdentifier = dataConnection.Query<HoursAccountingReadableIdentifier>(hoursAccountingCommand, serviceOrderCode, activityLineNumber, hoursAccountingLineNumber).FirstOrDefault();

                // The fallback object carries only the keys, so the caller produces an empty
                // identifier.
                if (hoursAccountingIdentifier == null)
                {
                    hoursAccountingIdentifier = new HoursAccountingReadableIdentifier
                    {
                        ServiceOrderCode = serviceOrderCode,
                        ActivityLineNumber = activityLineNumber,
                        HoursAccountingLineNumber = hoursAccountingLineNumber
                    };
                }

                return hoursAccountingIdentifier;
            }
        }

        /// <summary>
        /// History tables declared as nested classes will be automatically maintained with the core tables
        /// </summary>

        [TableAttribute("HoursAccounting_History")]
        internal class History : HoursAccounting, IHistory
        {
            /// <summary>
            /// Each history row is stamped with the current UTC time and defaults to a Delete
            /// action until the writer sets another.
            /// </summary>
            public History()
            {
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.Delete;
            }

            /// <summary>
            /// Auto-incremented key for history rows, so several snapshots of the same line can
            /// coexist.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public int HistoryId
            {
                get { return GetValue<int>(); }
                set { SetValue(value); }
            }

            public DateTime? TimeStamp
            {
                get { return GetValue<DateTime?>(); }
                set { SetValue(value); }
            }

            /// <summary>
            /// String column named Action; it shares its slot with the Action enum property.
            /// </summary>
            [ColumnAttribute("Action"), MaxLength(10)]
            public string ActionString
            {
                get { return GetValue<string>(nameof(Action)); }
                set { SetValue(nameof(Action), value); }
            }

            [Ignore]
            public HistoryAction Action
            {
                get { return GetEnum<HistoryAction>(nameof(Action)); }
                set { SetEnum(nameof(Action), value); }
            }


            /// <summary>
            /// Delegates to HoursAccounting, so a history row's Id is also always null.
            /// </summary>
            public override int? Id
            {
                get
                {
                    return base.Id;
                }

                set
                {
                    base.Id = value;
                }
            }

            /// <summary>
            /// Delegates to HoursAccounting, so a history row keeps the stored or composed logical
            /// key of the line it records.
            /// </summary>
            public override string Pk
            {
                get
                {
                    return base.Pk;
                }

                set
                {
                    base.Pk = value;
                }
            }
        }
    }
}
