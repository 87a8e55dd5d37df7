using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using Debug = System.Diagnostics.Debug;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Represents a(n) <see cref="Hours"/> entry for a user.
    /// </summary>
    /// <remarks>
    /// On the corporate system, hour registrations are stored in tables SFBTANI and SFBTANC 
    /// depending on whether the timesheet has been exported. Transaction type 05 is stored in 
    /// SFBTANI, while 85 is stored in SFBTANC. A work order is stored as both the header (05) 
    /// and detail (85) transactions.
    /// <para>
    /// Table SFBTANI does not allow multiple transactions with the same key (Employee Number, 
    /// Registration Date, Sequence Number, and Transaction Type - which means ID numbers can't 
    /// be generated locally. Users are never aware of the Sequence Number used in the tables, 
    /// so the HoursLineNumber field was used instead.
    /// </para>
    /// </remarks>
    public class Hours : SubmittableEntity
    {
        #region SQLite fields.

        /// <summary>
        /// Not used. Setting to null to avoid confusion.
        /// </summary>
        public override int? Id
        {
            // This always returns null and discards any value that is set. Records are identified
            // by Pk instead.
            get { return null; }
            set { } // Intentionally blank - should not be set.
        }

        /// <summary>
        /// The record's primary key. Composed of: Employee Number, Year, Period, Transaction Type, and Hours line number.
        /// </summary>
        /// <remarks>
        /// Attributes are added in accordance to SQLite's documentation<br />
        /// <see href="https://github.com/praeclarum/sqlite-net#nuget-package" />
        /// </remarks>
        [PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            // Getter and Setter logic are mirror images of each other.
            get
            {
                // When no Pk is stored, it is built from the logical key. For example, E1, 2024,
                // 3, the transaction type string and line 7 give
                // "E1{PKS}2024{PKS}3{PKS}{type}{PKS}7".
                return GetValue<string>(nameof(Pk))
                    ?? string.Format($"{"{0}"}{Entity.PKS}{"{1}"}{Entity.PKS}{"{2}"}{Entity.PKS}{"{3}"}{Entity.PKS}{"{4}"}", Employee, Year, Period, TransactionTypeString, HoursLineNumber);
            }
            set { SetValue<string, Hours>(nameof(Pk), value); }
        }

        /// <summary>
        /// The Employee number the record belongs to. Part of this record's logical key.
        /// </summary>
        [Indexed(Name = "Hours_LogicalKey", Order = 1, Unique = true)]
        [MaxLength(9)]
        public string Employee
        {
            get { return GetValue<string>(nameof(Employee)); }
            set { SetValue<string>(nameof(Employee), value); }
        }

        /// <summary>
        /// The Year the record was booked against. Part of this record's logical key.
        /// </summary>
        [Indexed(Name = "Hours_LogicalKey", Order = 2, Unique = true)]
        public int? Year
        {
            get { return GetValue<int?>(nameof(Year)); }
            set { SetValue<int?>(nameof(Year), value); }
        }

        /// <summary>
        /// The Period within the year the record was booked against. Part of this record's logical key.
        /// </summary>
        [Indexed(Name = "Hours_LogicalKey", Order = 3, Unique = true)]
        public int? Period
        {
            get { return GetValue<int?>(nameof(Period)); }
            set { SetValue<int?>(nameof(Period), value); }
        }

        /// <summary>
        /// Used by SQLite for saving <see cref="TransactionType"/>.
        /// </summary>
        [Column(nameof(TransactionType)), Indexed(Name = "Hours_LogicalKey", Order = 4, Unique = true), MaxLength(15)]
        public string TransactionTypeString
        {
            // Both this string and the enum read and write the same "TransactionType" value slot.
            // That slot is stored in the column named TransactionType.
            get { return GetValue<string>(nameof(TransactionType)); }
            set { SetValue(nameof(TransactionType), value, nameof(TransactionTypeString)); }
        }

        /// <summary>
        /// Not stored in SQLite.
        /// </summary>
        [Ignore]
        public TransactionType TransactionType
        {
            get { return GetEnum<TransactionType>(nameof(TransactionType)); }
            set { SetEnum(nameof(TransactionType), value, nameof(TransactionTypeString)); }
        }

        /// <summary>
        /// The line number of the hours record within the timesheet. Part of this record's logical key.
        /// </summary>
        [Indexed(Name = "Hours_LogicalKey", Order = 5, Unique = true)]
        public int HoursLineNumber
        {
            get { return GetValue<int>(nameof(HoursLineNumber)); }
            set { SetValue<int>(nameof(HoursLineNumber), value); }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The <see cref="LaborType"/> code for the hours.
        /// </summary>
        [MaxLength(6)]
        public string LaborTypeCode
        {
            get { return GetValue<string>(nameof(LaborTypeCode)); }
            set { SetValue<string>(nameof(LaborTypeCode), value); }
        }

        /// <summary>
        /// The <see cref="System.DateTime"/>/ when the hours were registered. This is the Date shown to the user.
        /// </summary>
        public DateTime? RegistrationDate
        {
            get { return GetValue<DateTime?>(nameof(RegistrationDate)); }
            set { SetValue<DateTime?>(nameof(RegistrationDate), value); }
        }

        /// <summary>
        /// The original <see cref="DateTime"/> that the hours were registered, used for reporting.
        /// </summary>
        public DateTime? OriginalStartTime
        {
            get { return GetValue<DateTime?>(nameof(OriginalStartTime)); }
            set { SetValue<DateTime?>(nameof(OriginalStartTime), value); }
        }

        /// <summary>
        /// The current <see cref="DateTime"/> that the hours were registered.
        /// If no value has been set, this should be the same as <see cref="OriginalStartTime"/>.
        /// </summary>
        public DateTime? StartTime
        {
            get { return GetValue<DateTime?>(nameof(StartTime)); }
            set { SetValue<DateTime?>(nameof(StartTime), value); }
        }

        /// <summary>
        /// the amount of time elapsed for the hours.
        /// </summary>
        public TimeSpan Duration
        {
            get { return GetValue<TimeSpan>(nameof(Duration)); }
            set
            {
                SetValue<TimeSpan>(nameof(Duration), value);
                // Changing the duration also raises EntityMustUpdate, so listeners can react to
                // the change.
                RaiseEntityMustUpdate(this, new EventArgs());
            }
        }

        /// <summary>
        /// <see langword="true"/> if the hours have been approved, otherwise <see langword="false"/>.
        /// </summary>
        public bool Approved
        {
            get { return GetValue<bool>(nameof(Approved)); }
            set { SetValue<bool>(nameof(Approved), value); }
        }

        /// <summary>
        /// <see langword="true"/> if the hours have been processed, otherwise <see langword="false"/>.
        /// </summary>
        public bool Processed
        {
            get { return GetValue<bool>(nameof(Processed)); }
            set { SetValue<bool>(nameof(Processed), value); }
        }

        /// <summary>
        /// the description of the <see cref="Activity"/> the hours registration is attached to.
        /// </summary>
        /// <remarks>
        /// Max length imposed by transaction structure from LN.
        /// </remarks>
        [MaxLength(30)]
        public string ActivityDescription
        {
            get { return GetValue<string>(nameof(ActivityDescription)); }
            set { SetValue<string>(nameof(ActivityDescription), value); }
        }

        /// <summary>
        /// the code for the <see cref="GeneralTask"/> related to the hours.
        /// </summary>
        [MaxLength(8)]
        public string GeneralTaskCode
        {
            get { return GetValue<string>(nameof(GeneralTaskCode)); }
            set { SetValue<string>(nameof(GeneralTaskCode), value); }
        }

        /// <summary>
        /// Used by SQLite for saving <see cref="ServiceHoursCostType"/>.
        /// </summary>
        [Column(nameof(ServiceHoursCostType)), MaxLength(15)]
        public string ServiceHoursCostTypeString
        {
            // This shares the "ServiceHoursCostType" slot with the enum property below.
            get { return GetValue<string>(nameof(ServiceHoursCostType)); }
            set { SetValue<string>(nameof(ServiceHoursCostType), value); }
        }

        /// <summary>
        /// The <see cref="ServiceHoursCostType"/> of the hours; Only used when the <see cref="Hours"/> are for <see cref="TransactionType.Callout"/>.
        /// </summary>
        [Ignore]
        public ServiceHoursCostType ServiceHoursCostType
        {
            get { return GetEnum<ServiceHoursCostType>(nameof(ServiceHoursCostType)); }
            set { SetEnum<ServiceHoursCostType>(nameof(ServiceHoursCostType), value, false); }
        }

        /// <summary>
        /// the code for the <see cref="ServiceTask"/> related to the hours.
        /// </summary>
        [MaxLength(8)]
        public string ServiceTaskCode
        {
            get { return GetValue<string>(nameof(ServiceTaskCode)); }
            set { SetValue<string>(nameof(ServiceTaskCode), value); }
        }

        /// <summary>
        /// the <see cref="ServiceOrder"/> the hours are related to.
        /// </summary>
        [MaxLength(9)]
        public string ServiceOrderCode
        {
            get { return GetValue<string>(nameof(ServiceOrderCode)); }
            set { SetValue<string>(nameof(ServiceOrderCode), value); }
        }

        /// <summary>
        /// the <see cref="Activity"/> related to the hours.
        /// </summary>
        public int ActivityLineNumber
        {
            get { return GetValue<int>(nameof(ActivityLineNumber)); }
            set { SetValue<int>(nameof(ActivityLineNumber), value); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Inserts the current instance into the database.
        /// </summary>
        /// <param name="connection">The connection to perform the operation with.</param>
        /// <returns>The result of the insert operation.</returns>
        public WriteResult Insert(IDataConnection connection)
        {
            // The state is set before the write so the insert is recorded as a new local row.
            State = UpdatableEntityState.New;

            // This should only be happening on the Hours List for adding new Hours.
            var parentReadableIdentifier = ServiceOrder.GetReadableIdentifier(connection, this.ServiceOrderCode);

            // Note the actual ACTION parameter does not indicate the UpSync task (effectively the remote LN behavior) which semantically should be an update as
            // the row already exists remotely. The Hours database action and the sync task are effectively different and unrelated properties.
            return connection.Insert<Hours, History>(this, parentReadableIdentifier);
        }

        /// <summary>
        /// Saves the current instance to the database.
        /// </summary>
        /// <param name="connection">The connection to perform the operation with.</param>
        /// <param name="writeAction">Indicates the execution path to take when an exception occurs.</param>
        /// <param name="updateUpSyncQueue"><see langword="true"/> if the UpSyncQueue table should be immediately updated, otherwise <see langword="false"/>.</param>
        /// <param name="autoUpdateLocalChangeTime"><see langword="true"/> if the write operation should automatically set <see cref="Entity.LocalChangeTime"/> during update, otherwise <see langword="false"/>.</param>
        /// <param name="clearDirtyFields"><see langword="true"/> if the dirty set should be cleared after the update, otherwise <see langword="false"/>.</param>
        /// <returns>The result of the update operation.</returns>
        public WriteResult Save(IDataConnection connection, WriteAction writeAction = default(WriteAction), bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
        {
            // When autoUpdateLocalChangeTime is false, as in Submit, the existing change time is
            // kept.
            if (autoUpdateLocalChangeTime)
            {
                this.LocalChangeTime = DateTimeUtils.GetUtcNow();
            }

            Logger.JobQueue("START WRITE HOURS UPDATE");
            // The label is built from the row as it is stored before the write.
            var readableIdentifier = this.GetReadableIdentifier(connection);
            var result = connection.Write<Hours, History>(this, readableIdentifier, writeAction: writeAction, updateUpSyncQueue: updateUpSyncQueue, autoUpdateLocalChangeTime: autoUpdateLocalChangeTime, clearDirtyFields: clearDirtyFields);
            Logger.JobQueue("READY WRITE HOURS UPDATE");
            return result;
        }

        /// <summary>
        /// Deletes the provided <see cref="IPrimaryKey"/> from the database.
        /// </summary>
        /// <param name="connection">The connection to perform the operation with.</param>
        /// <param name="keyObject">the primary key being deleted.</param>
        /// <returns>The result of the delete operation.</returns>
        public static DeleteResult Delete(IDataConnection connection, IPrimaryKey keyObject)
        {
            DeleteResult result = null;
            // Only the first match is used. Because the query groups by Pk, there is at most one
            // row.
            var hours = HoursDeleteModel.GetLocalDeletionList(connection, keyObject.Pk).FirstOrDefault();
            if (hours != null)
            {
                var entityReadableIdentifier = hours.GetReadableIdentifier(connection);
                var activityParentReadableIdentifier = Activity.GetReadableIdentifier(connection, hours.ServiceOrderCode, hours.ActivityLineNumber);
                var orderParentReadableIdentifier = ServiceOrder.GetReadableIdentifier(connection, hours.ServiceOrderCode);
                // The final argument is true if the row exists remotely, meaning it is not a
                // pending insert or it has already been sent. It is false only for local-only
                // inserts.
                result = connection.Delete<Hours, History>(nameof(Hours), hours.Pk, nameof(Hours), hours.Employee, orderParentReadableIdentifier, activityParentReadableIdentifier, entityReadableIdentifier, hours.State != UpdatableEntityState.New || hours.HasBeenSynced);
            }

            // This returns null when no row exists for the key.
            return result;
        }

        /// <summary>
        /// Allows for Hours specific changes to be made to downsynced data before Parsing occurs.
        /// </summary>
        /// <param name="connection">The active connection to the database.</param>
        /// <param name="downSyncCache">The downsync data being parsed.</param>
        /// <param name="isUndoParseAction">True if this action is being performed as an "Undo" action, otherwise false.</param>
        /// <param name="objectKey">The Entity's primary key value if the Entity has been externally updated</param>
        public static void PreParseDelete(IDataConnection connection, List<DownSyncCache> downSyncCache, bool isUndoParseAction, string objectKey)
        {
            // Undo parses skip the delete entirely. Removing rows during an undo would discard
            // data the undo needs to restore.
            if (!isUndoParseAction)
            {
                // The cache is only pruned when no objectKey is given. When a single entity is
                // being updated by key, nothing here is deleted.
                if (string.IsNullOrEmpty(objectKey))
                {
                    // Grouping by FilterKeyValue, which has Employee and RegistrationDate as its values.
                    var groupedData = downSyncCache.GroupBy(x => x.FilterKeyValue);
                    // For each group, grab the first as they will all be the same.
                    foreach (var specificData in groupedData)
                    {
                        var first = specificData.First();
                        var keyValue = first.FilterKeyValue;
                        if (!string.IsNullOrWhiteSpace(keyValue))
                        {
                            string[] splitKeys;
                            if (PKS == ':')
                            {
                                // With ':' as the separator, the split stops at two parts, so any
                                // ':' inside a time portion stays in the second part. For example,
                                // "E1:2024-01-02 10:00" gives "E1" and "2024-01-02 10:00".
                                splitKeys = keyValue.Split(new char[] { PKS }, 2);
                            }
                            else
                            {
                                // This split is not limited, so only the first two parts are used
                                // below. A third part is ignored.
                                splitKeys = keyValue.Split(new char[] { PKS });
                            }

                            // Rows that have a LockIndicator entry are kept, so locked hours
                            // survive a fresh download. Every other row for this employee and date
                            // is removed before the new data is parsed in.
                            var sql = "DELETE FROM {0} WHERE [Employee] = @employee AND RegistrationDate = @registrationdate AND Pk NOT IN ( SELECT HRS.Pk FROM Hours AS HRS JOIN LockIndicator AS LIR ON LIR.ObjectPk = HRS.Pk )";
                            var hoursSql = string.Format(sql, "Hours");
                            var hoursCommand = new DataCommand(connection, hoursSql);
                            Logger.JobQueue("HOURS DELETED");
                            // The split is assumed to give at least two parts. If it gives fewer,
                            // splitKeys[1] throws an IndexOutOfRangeException.
                            hoursCommand.Bind("@employee", splitKeys[0]);
                            hoursCommand.Bind("@registrationdate", DateTimeUtils.FormatDateToSqliteTicks(splitKeys[1]));
                            hoursCommand.ExecuteNonQuery();

                            // The same command and bound parameters are reused, so history rows
                            // are cleared with the same filter. The lock subquery still reads the
                            // Hours table, which has already been pruned at this point.
                            hoursCommand.CommandText = string.Format(sql, "Hours_History");
                            hoursCommand.ExecuteNonQuery();
                        }
                    }


                }

            }
        }

        /// <summary>
        /// Check if there is a lock record for Hours
        /// </summary>
        /// <param name="connection">The active connection to the database.</param>
        /// <param name="employeeCode">The readable code for the employee.</param>
        /// <returns></returns>
        public static bool CheckHoursLock(IDataConnection connection, string employeeCode = null)
        {
            var isHoursLocked = false;
            // This checks for any lock on an Hours object. employeeCode is not used, so a lock on
            // any employee's hours counts.
            var sql = $"SELECT Id FROM {nameof(LockIndicator)} WHERE ObjectType = ?1 LIMIT 1";
            if (connection.Query<LockIndicator>(sql, nameof(Hours)).Count > 0)
            {
                isHoursLocked = true;
            }
            return isHoursLocked;
        }

        /// <summary>
        /// Gets the result of calling GetType().Name for this instance.
        /// </summary>
        /// <returns></returns>
        public override string GetObjectType()
        {
            return nameof(Hours);
        }

        /// <summary>
        /// Gets the primary key for the row in the object's editable table.
        /// </summary>
        /// <returns></returns>
        public override string GetObjectPk()
        {
            return Pk;
        }

        /// <summary>
        /// Redefines the entity key used in LockIndicators for Hours. 
        /// <para>Only the HoursLineNumber should be included for the Hours entity key.</para>
        /// </summary>
        /// <returns>The string representation of the EntityKey.</returns>
        public override string GetEntityKey()
        {
            // The lock entity key is only the line number. Hours rows with the same line number
            // therefore share one entity key.
            return HoursLineNumber.ToString();
        }

        /// <summary>
        /// Performs any needed operations prior to synchronizing.
        /// </summary>
        /// <param name="connection">The connection to perform the presync operations with.</param>
        /// <param name="entity">(optional) A specific Hours.</param>
        public static void Submit(IDataConnection connection, object entity = null)
        {
            // When entity is passed it is not used by SubmitQuery, so every pending row is always
            // submitted.
            var editedRecords = SubmitQuery(connection, entity);

            foreach (var record in editedRecords)
            {
                // A row only counts as a new insert if it is in the Insert state and has never
                // been queued. Once it has a queue entry, resubmitting it is an update.
                var writeAction = record.State == UpdatableEntityState.New && record.UpSyncQueueId == null ? WriteAction.Insert : WriteAction.Update;
                // LocalChangeTime is left unchanged so the queue entry can record the same time.
                // If it were refreshed, SubmitQuery would find the row newer than its queue entry
                // again and resubmit it.
                record.Save(connection, writeAction, updateUpSyncQueue: true, autoUpdateLocalChangeTime: false, clearDirtyFields: true);
            }

            // Notify of submission with objects that need upsync. 
            if (editedRecords.Count > 0)
            {
                // The event is only published when at least one row was saved, so an empty submit
                // stays silent.
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(Hours)));
            }
        }

        /// <summary>
        /// Checks if submittable Entities exist using <see cref="SubmitQuery(IDataConnection, object, bool)"/>
        /// <para>For this Hours specific override, check <see cref="Submit(IDataConnection, object)"/> to check the changed data compared to what was queued</para>
        /// </summary>
        /// <param name="connection">The active DataConnection used to perform the needed database operations needed by older presync patches.</param>
        /// <returns><see langword="true"/> if entities that needs upsync objects to be created exist, otherwise <see langword="false"/>.</returns>
        public static bool SubmitExists(IDataConnection connection)
        {
            var editedRecords = SubmitQuery(connection, oneRecord: true);
            // The query is limited to one row, and existence is judged by whether that row comes
            // back.
            return editedRecords.FirstOrDefault() != null;
        }

        /// <summary>
        /// Grabs the Entity records requiring to be Submitted
        /// </summary>
        /// <param name="connection">Active connection to the database.</param>
        /// <param name="entity">(optional) A specific entity.</param>
        /// <param name="oneRecord">Whether to return one record. This will add a LIMIT.</param>
        /// <returns></returns>
        private static List<Hours> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
        {
            // This selects rows with a local change that either were never queued or were changed
            // after their queue entry was written. If a row's UpSyncQueueId points to a queue row
            // that no longer exists, USQ.Id is NULL and the row is not selected.
            var selectQuery = "SELECT HRS.* FROM Hours AS HRS LEFT JOIN UpSyncQueue AS USQ ON HRS.UpSyncQueueId = USQ.Id WHERE HRS.LocalChangeTime IS NOT NULL AND (HRS.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < HRS.LocalChangeTime))";
            if (oneRecord)
            {
                selectQuery += " LIMIT 1 ";
            }
            return connection.Query<Hours>(selectQuery);
        }

        /// <summary>
        /// Cleans the History table by deleting all History records for the provided Pk. <b>This is done after an
        /// object has been synced.</b>
        /// </summary>
        /// <param name="connection">The connection to perform the operation with.</param>
        /// <param name="objectPk">The primary key of the object to clear history records for.</param>
        /// <returns>The number of history records remaining.</returns>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            var pkToQuery = objectPk;

            // Check AutoLogicalKeyTranslation table for a MobilePk and remote Pk match. If they both exist, we'll use the newly updated Pk for the auto-update table
            // Otherwise default to using the MobilePk generic EntityPk key used
            var autoQuery = $"SELECT * FROM {nameof(AutoLogicalKeyTranslation)} WHERE {nameof(AutoLogicalKeyTranslation.EntityType)} = ?1 AND {nameof(AutoLogicalKeyTranslation.RemoteObjectPk)} = ?2 AND {nameof(AutoLogicalKeyTranslation.State)} <> ?3";
            // Rows in the Error state are excluded, so a failed key translation falls back to the
            // Pk that was passed in.
            var autoUpdatedPk = connection.Query<AutoLogicalKeyTranslation>(autoQuery, nameof(Hours), objectPk, LocalRemoteKeyState.Error.EnumToLnString()).FirstOrDefault();
            if (autoUpdatedPk != null)
                pkToQuery = autoUpdatedPk.ObjectPk;

            // History rows are stored under the local Pk. A remote Pk is therefore translated
            // first, otherwise the delete would match nothing.
            var query = $"DELETE FROM {nameof(Hours)}_{nameof(Hours.History)} WHERE {nameof(Hours.Pk)} = @pk";
            var command = new DataCommand(connection, query);
            command.Bind("@pk", pkToQuery);
            command.ExecuteNonQuery();

            // The count covers the whole history table, not only this Pk.
            return RecordCount.GetRecordCount(connection, $"{nameof(Hours)}_{nameof(Hours.History)}");
        }

        /// <summary>
        /// Model used to determine whether a Hours record has already been synced before deleting it.
        /// </summary>
        public class HoursDeleteModel : Hours
        {
            /// <summary>
            /// <see langword="true"/> if the hours have been sent by the upsync, otherwise <see langword="false"/>.
            /// </summary>
            public bool HasBeenSynced
            {
                get { return GetValue<bool>(nameof(HasBeenSynced)); }
                set { SetValue<bool>(nameof(HasBeenSynced), value); }
            }

            /// <summary>
            /// Gets the local Hours records for the provided Pk, together with their sync status.
            /// </summary>
            /// <param name="connection">The active connection to the database.</param>
            /// <param name="hoursAccountingPk">The primary key of the hours.</param>
            /// <returns>The matching records.</returns>
            public static List<HoursDeleteModel> GetLocalDeletionList(IDataConnection connection, string hoursAccountingPk)
            {
                // MAX over the joined queue rows turns the flag into a yes/no value for each Pk.
                // It is 1 if any queue entry has one of the two bound transport statuses. Rows
                // with no queue entry get 0.
                var sql = "SELECT DISTINCT HRS.* , MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced FROM Hours AS HRS LEFT JOIN UpSyncQueue AS USQ ON HRS.Pk = USQ.EntityPk WHERE HRS.Pk = ?1 GROUP BY HRS.Pk";
                // The bound values match ?2 and ?3 in the query above, in that order.
                return connection.Query<HoursDeleteModel>(sql, hoursAccountingPk, UpSyncTransportStatus.Success.EnumToLnString(), UpSyncTransportStatus.Sent.EnumToLnString()).ToList();
            }
        }

        /// <summary>
        /// Private model used to map the readableIdentifier of a Hours object.
        /// </summary>
        private class HoursReadableIdentifier : Model
        {
            public DateTime StartTime { get; set; }
            public string ServiceTaskCode { get; set; }
            public string ServiceTaskDescription { get; set; }
            public string GeneralTaskCode { get; set; }
            public string GeneralTaskDescription { get; set; }
            public string LaborTypeCode { get; set; }
            public string LaborTypeDescription { get; set; }

            public static HoursReadableIdentifier GetHours(IDataConnection dataConnection, string pk)
            {
                var sql = $"SELECT HRS.*, STK.Description AS ServiceTaskDescription, GTK.Description AS GeneralTaskDescription, LTP.Description AS LaborTypeDescription FROM Hours AS HRS LEFT JOIN ServiceTask AS STK ON STK.ServiceTaskCode = HRS.ServiceTaskCode LEFT JOIN GeneralTask AS GTK ON GTK.GeneralTaskCode = HRS.GeneralTaskCode LEFT JOIN LaborType AS LTP ON LTP.LaborTypeCode = HRS.LaborTypeCode WHERE HRS.Pk = ?1";
                return dataConnection.Query<HoursReadableIdentifier>(sql, pk).FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets a string to identify the entity/activity to the end user. <b>Used most frequently in errors.</b>
        /// ReadableIdentifiers should be build from the most unique <b>Pk</b> of the object's top most parent.
        /// </summary>
        /// <param name="connection">Active database connection</param>
        /// <returns>A string used to identify the</returns>
        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return GetReadableIdentifier(connection, Pk);
        }

        /// <summary>
        /// Gets a string to identify the entity/activity to the end user. <b>Used most frequently in errors.</b>
        /// ReadableIdentifiers should be build from the most unique <b>Pk</b> of the object's top most parent.
        /// </summary>
        /// <param name="dataConnection">Active database connection.</param>
        /// <param name="pk">The top-most object's Pk.</param>
        /// <param name="layout">The layout that indicates how the customIdentifierSeparator is used to link parent and child entities.
        /// <para>If <see langword="null"/>, defaults to <see cref="ReadableIdentifierType.Undefined"/>.</para></param>
        /// <param name="customIdentifierSeparator">The string used to link parent and child entities.
        /// <para>If both <paramref name="layout"/> and <see langword="customIdentifierSeparator"/> are <see langword="null"/>, uses the default separator.</para></param>
        /// <returns>A string used to identify the entity.</returns>
        public static string GetReadableIdentifier(IDataConnection dataConnection, string pk, ReadableIdentifierType layout = ReadableIdentifierType.Undefined, string customIdentifierSeparator = null)
        {
            // If no row matches the Pk, an empty string is returned.
            var readableIdentifier = "";

            var hours = HoursReadableIdentifier.GetHours(dataConnection, pk);
            if (hours != null)
            {

                var dash = " - ";

                // The date always comes first. Each part that has a code adds its own trailing " -
                // " separator.
                readableIdentifier += DateTimeUtils.FormatDateTime(hours.StartTime, DateTimeUtils.DateTimeFormat.ShortDate);
                readableIdentifier += dash;

                // A part is only added when its code is not null. A code whose lookup finds no
                // description still adds a part.
                if (hours.ServiceTaskCode != null)
                {
                    readableIdentifier += Model.ComposeReadableIdentifier(nameof(ServiceTask), hours.ServiceTaskCode, hours.ServiceTaskDescription, layout, customIdentifierSeparator);
                    readableIdentifier += dash;
                }

                if (hours.GeneralTaskCode != null)
                {
                    readableIdentifier += Model.ComposeReadableIdentifier(nameof(GeneralTask), hours.GeneralTaskCode, hours.GeneralTaskDescription, layout, customIdentifierSeparator);
                    readableIdentifier += dash;
                }

                // The labor type is last and adds no trailing dash. If it is null, the label ends
                // with " - ".
                if (hours.LaborTypeCode != null)
                {
                    readableIdentifier += Model.ComposeReadableIdentifier(nameof(LaborType), hours.LaborTypeCode, hours.LaborTypeDescription, layout, customIdentifierSeparator);
                }

                readableIdentifier = Model.ComposeEntityReadableIdentifierLine("Hours", readableIdentifier);
            }

            return readableIdentifier;
        }


        /// <summary>
        /// Performs needed Table Maintenance for Hours.
        /// </summary>
        /// <param name="connection">The connection to perform the presync operations with.</param>
        /// <param name="recreateTables">
        /// Whether to recreate tables that require recreation on module startup, or
        /// only recreate/update non-schema changes
        /// </param>
        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            connection.MaintainEditableTable<Hours, History>(recreateTables);
        }

        #endregion

        /// <summary>
        /// Represents a history model for the hours.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Reviewed.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.NamingRules", "SA1300:Element should begin with upper-case letter", Justification = "Reviewed.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:File should only contain one type", Justification = "Reviewed and allowed in this instance.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Readability", "RCS1205:Order named arguments according to the order of parameters.", Justification = "Disables the rule so not all arguments have to be passed in.")]
        [TableAttribute(nameof(Hours) + "_" + nameof(History))]
        internal class History : Hours, IHistory
        {
            public History()
            {
                // Each new history row is stamped with the current UTC time and defaults to an
                // Update action.
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.Update;
            }

            #region SQLite fields

            /// <summary>
            /// History rows have their own auto-increment key, so one Pk can have many history
            /// rows.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public int HistoryId
            {
                get { return GetValue<int>(nameof(HistoryId)); }
                set { SetValue<int>(nameof(HistoryId), value); }
            }

            public DateTime? TimeStamp
            {
                get { return GetValue<DateTime?>(nameof(TimeStamp)); }
                set { SetValue(nameof(TimeStamp), value); }
            }

            [Column(nameof(Action)), MaxLength(10)]
            public string ActionString
            {
                get { return GetValue<string>(nameof(Action)); }
                set { SetValue<string>(nameof(Action), value); }
            }

            [Ignore]
            public HistoryAction Action
            {
                get { return GetEnum<HistoryAction>(nameof(Action)); }
                set { SetEnum(nameof(Action), value, false); }
            }

            #endregion

            #region Access modifier adjustments

            /// <summary>
            /// These overrides only forward to the base class.
            /// </summary>
            public override string Pk
            {
                get => base.Pk;
                set => base.Pk = value;
            }

            public override int? Id
            {
                get => base.Id;
                set => base.Id = value;
            }

            #endregion
        }
    }
}
