/*
 * Stores one other-cost line under a service-order activity as a SQLite row, identified by service
 * order code, activity line number and other-cost line number. Every property keeps its value in
 * the base class's value store through GetValue/SetValue. Enums and quantities that SQLite cannot
 * map directly are persisted through paired string or flattened columns. The static methods read
 * rows, find unchecked or pending changes, submit pending rows to the up-sync queue, delete with
 * history, and build readable identifiers. The nested History type maps the same columns to the
 * OtherCost_History table, and OtherCostDeleteModel adds a synced flag used when deleting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using static Dorveren.MobileX.Common.Entity;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class OtherCost : Cost , IPrimaryKey
    {
        #region Properties

        [PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            get { return GetValue<string>(nameof(Pk)) 
                ?? $"{ServiceOrderCode}{PKS}{ActivityLineNumber}{PKS}{OtherCostLineNumber}"; }
            set { SetValue<string, ServiceOrder>(nameof(Pk), value); }
        }

        /// <summary>
        /// This property and the next two share the unique index OtherCost_LogicalKey, in orders 1
        /// to 3, so no two rows may have the same service order, activity line and other-cost line.
        /// </summary>
        [Indexed(Name = "OtherCost_LogicalKey", Order = 1, Unique = true)]
        [MaxLength(9)]
        public override string ServiceOrderCode
        {
            get { return GetValue<string>(nameof(ServiceOrderCode)); }
            set { SetValue<string>(nameof(ServiceOrderCode), value); }
        }

        [Indexed(Name = "OtherCost_LogicalKey", Order = 2, Unique = true)]
        public int ActivityLineNumber
        {
            get { return GetValue<int>(nameof(ActivityLineNumber)); }
            set { SetValue<int>(nameof(ActivityLineNumber), value); }
        }

        [Indexed(Name = "OtherCost_LogicalKey", Order = 3, Unique = true)]
        public int OtherCostLineNumber
        {
            get { return GetValue<int>(nameof(OtherCostLineNumber)); }
            set { SetValue<int>(nameof(OtherCostLineNumber), value); } 
        }

        /// <summary>
        /// Backs the OtherCostType column, using the same value key as the enum property below so
        /// both read and write one stored value; the enum property is ignored by SQLite, so only
        /// this string is persisted.
        /// </summary>
        [MaxLength(15)]
        [Column("OtherCostType")]
        public string OtherCostTypeString
        {
            get { return GetValue<string>(nameof(OtherCostType)); }
            set { SetValue<string>(nameof(OtherCostType), value); }
        }

        [Ignore]
        public CostType OtherCostType
        {
            get { return GetEnum<CostType>(nameof(OtherCostType)); }
            set { SetEnum<CostType>(nameof(OtherCostType), value); }
        }

        /// <summary>
        /// Uses the same string-and-enum pairing as OtherCostTypeString, here for the travel type
        /// column.
        /// </summary>
        [MaxLength(15)]
        [Column("OtherCostTravelType")]
        public string OtherCostTravelTypeString
        {
            get { return GetValue<string>(nameof(OtherCostTravelType)); }
            set { SetValue<string>(nameof(OtherCostTravelType), value); }
        }

        [Ignore]
        public TravelType OtherCostTravelType
        {
            get { return GetEnum<TravelType>(nameof(OtherCostTravelType)); }
            set { SetEnum<TravelType>(nameof(OtherCostTravelType), value); }
        }

        [MaxLength(60)]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set { SetValue<string>(nameof(Description), value); }
        }

        [MaxLength(47)]
        public string ItemCode
        {
            get { return GetValue<string>(nameof(ItemCode)); }
            set { SetValue<string>(nameof(ItemCode), value); }
        }

        [MaxLength(30)]
        public string SerialNumberCode
        {
            get { return GetValue<string>(nameof(SerialNumberCode)); }
            set { SetValue<string>(nameof(SerialNumberCode), value); }
        }

        public int EstimatedFrequency
        {
            get { return GetValue<int>(nameof(EstimatedFrequency)); }
            set { SetValue<int>(nameof(EstimatedFrequency), value); }
        }

        /// <summary>
        /// This and the next two properties flatten EstimatedQuantity into three columns; each
        /// getter returns null while no quantity exists.
        /// </summary>
        public double? EstimatedQuantityValue
        {
            get { return EstimatedQuantity?.Value; }
            set
            {
                // A null value with no quantity returns early, so loading a row whose quantity
                // columns are all null leaves EstimatedQuantity null instead of creating an empty
                // object.
                if (value == null && EstimatedQuantity == null) return;
                // Builds a new LnQuantity from the current one plus the changed part, passing null
                // for the arguments that are not being set, then raises change for the flattened
                // name.
                EstimatedQuantity = new LnQuantity(EstimatedQuantity, value);
                RaisePropertyChanged(nameof(EstimatedQuantityValue));
            }
        }

        [MaxLength(3)]
        public string EstimatedQuantityUnitCode
        {
            get { return EstimatedQuantity?.Unit; }
            set
            {
                if (value == null && EstimatedQuantity == null) return;
                EstimatedQuantity = new LnQuantity(EstimatedQuantity, null, value);
                RaisePropertyChanged(nameof(EstimatedQuantityUnitCode));
            }
        }

        [MaxLength(20)]
        public string EstimatedQuantityDisplayFormat
        {
            get { return EstimatedQuantity?.DisplayFormat; }
            set
            {
                if (value == null && EstimatedQuantity == null) return;
                EstimatedQuantity = new LnQuantity(EstimatedQuantity, null, null, value);
                RaisePropertyChanged(nameof(EstimatedQuantityDisplayFormat));
            }
        }

        public int? ActualFrequency
        {
            get { return GetValue<int?>(nameof(ActualFrequency)); }
            set { SetValue<int?>(nameof(ActualFrequency), value); }
        }

        /// <summary>
        /// Flattens ActualQuantity the same way the estimated-quantity properties flatten
        /// EstimatedQuantity.
        /// </summary>
        public double? ActualQuantityValue
        {
            get { return ActualQuantity?.Value; }
            set
            {
                if (value== null && ActualQuantity == null) return;
                ActualQuantity = new LnQuantity(ActualQuantity, value);
                RaisePropertyChanged(nameof(ActualQuantityValue));
            }
        }

        [MaxLength(3)]
        public string ActualQuantityUnitCode
        {
            get { return ActualQuantity?.Unit; }
            set
            {
                if (value == null && ActualQuantity == null) return;
                // A null unit on an existing quantity is passed on as an empty string, unlike the
                // estimated-quantity unit setter, which passes null through.
                ActualQuantity = new LnQuantity(ActualQuantity, null, value ?? "");
                RaisePropertyChanged(nameof(ActualQuantityUnitCode));
            }
        }

        [MaxLength(20)]
        public string ActualQuantityDisplayFormat
        {
            get { return ActualQuantity?.DisplayFormat; }
            set
            {
                if (value == null && ActualQuantity == null) return;
                ActualQuantity = new LnQuantity(ActualQuantity, null, null, value);
                RaisePropertyChanged(nameof(ActualQuantityDisplayFormat));
            }
        }

        /// <summary>
        /// Uses a literal key equal to the property name, so it reads and writes the same stored
        /// value that nameof would give.
        /// </summary>
        public TimeSpan ActualDuration
        {
            get { return GetValue<TimeSpan>("ActualDuration"); }
            set { SetValue("ActualDuration", value); }
        }

        public string OtherCostText
        {
            get { return GetValue<string>("OtherCostText"); }
            set { SetValue("OtherCostText", value); }
        }

        /// <summary>
        /// Not mapped by SQLite; persisted only through the ActualQuantity value, unit and
        /// display-format columns above.
        /// </summary>
        [Ignore]
        public LnQuantity ActualQuantity
        {
            get { return GetValue<LnQuantity>(nameof(ActualQuantity)); }
            set { SetValue(nameof(ActualQuantity), value);  }
        }

        [Ignore]
        public LnQuantity EstimatedQuantity
        {
            get { return GetValue<LnQuantity>(nameof(EstimatedQuantity)); }
            set { SetValue(nameof (EstimatedQuantity), value); }
        }

        /// <summary>
        /// Unknown is 0, so a cost whose type was never set reads as Unknown.
        /// </summary>
        public enum CostType
        {
            Unknown = 0,
            Material = 1,
            Labor = 2,
            Tool = 3,
            Travel = 4,
            Subcontracting = 5,
            HelpDesk = 6,
            Other = 7,
            Rental = 8
        }

        /// <summary>
        /// Members take implicit values from 0 upward, with Unknown as the default.
        /// </summary>
        public enum TravelType
        {
            Unknown = 0,

            Mileage,

            Time,

            Total,

            CoutCharge,

            NotApp
        }

        /// <summary>
        /// Looks the row up by its primary key through the connection.
        /// </summary>
        public static OtherCost Read(IDataConnection connection, string pk)
        {
            return connection.Read<OtherCost>(pk);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Deletes a cost by key and records the deletion against its parent service order; returns
        /// null when the delete model finds no row for the key.
        /// </summary>
        public static DeleteResult Delete(IDataConnection connection, IPrimaryKey keyObject)
        {
            DeleteResult retVal = null;
            OtherCostDeleteModel item = OtherCostDeleteModel.GetLocalDeletionList(connection, keyObject.Pk).FirstOrDefault();

            if (item is null) return retVal;

            // Readable identifiers for the cost, its activity and its service order are collected
            // first so the history record can describe the deleted row.
            string readableIdentifier = item.GetReadableIdentifier(connection);
            string activityReadableIdentifier = Activity.GetReadableIdentifier(connection, item.ServiceOrderCode,
                item.ActivityLineNumber);
            string soReadableIdentifier = ServiceOrder.GetReadableIdentifier(connection, item.ServiceOrderCode);

            // createUpSyncQueue is false only for a row that is still New and has never been
            // synced, so nothing is queued; for example, State New with HasBeenSynced false gives
            // false, while State New with HasBeenSynced true gives true.
            retVal = connection.Delete<OtherCost, History>(
                nameof(OtherCost), item.Pk, nameof(ServiceOrder), item.ServiceOrderCode,
                objectIdentificationText: soReadableIdentifier, entityIdentificationText: readableIdentifier,
                entityPathIdentificationText: activityReadableIdentifier,
                createUpSyncQueue: item.State != UpdatableEntityState.New || item.HasBeenSynced);

            return retVal;
        }

        /// <summary>
        /// Returns null when the parameter has no Pk, and 0 after a delete.
        /// </summary>
        public static int? DeleteOtherCost(IDataConnection connection, OtherCost otherCostParameters)
        {
            int? result = null;

            if (otherCostParameters.Pk != null)
            {
                OtherCost otherCost = connection.Read<OtherCost>(otherCostParameters.Pk);

                // A line number that Model.IsLocallyCreated accepts is deleted from the table
                // directly; any other line goes through CreateDelete with the service order as
                // parent and readable identifiers for the service order, activity and cost.
                if (Model.IsLocallyCreated(otherCost.OtherCostLineNumber))
                {
                    connection.DeleteObject(otherCost);
                }
                else
                {
                    string readableIdentifier = GetReadableIdentifier(connection, otherCost.ServiceOrderCode,
                        otherCost.ActivityLineNumber, otherCost.OtherCostLineNumber);
                    string activityReadableIdentifier = Activity.GetReadableIdentifier(connection,
                        otherCost.ServiceOrderCode, otherCost.ActivityLineNumber);
                    string soReadableIdentifier =
                        ServiceOrder.GetReadableIdentifier(connection, otherCost.ServiceOrderCode);

                    connection.CreateDelete<OtherCost, History>(otherCost, nameof(ServiceOrder),
                        otherCost.ServiceOrderCode, soReadableIdentifier, activityReadableIdentifier,
                        readableIdentifier);
                }

                result = 0;
            }

            return result;
        }
        /// <summary>
        /// Only an Assignment parent is supported; any other parent object, including null, gives
        /// false.
        /// </summary>
        public static bool HasUncompletedRecords(IDataConnection connection, object parentKeyObject = null)
        {
            if (!(parentKeyObject is Assignment assignmentParentKeyObject))
            {
                return false;
            }

            // Matches rows that have a local change but are not checked (IsChecked null or 0) for
            // the assignment's service order and activity; LIMIT 1 is enough because only
            // existence is tested.
            const string query = @"SELECT ServiceOrderCode FROM OtherCost WHERE COALESCE(IsChecked,0) = 0 " +
                                 @"AND LocalChangeTime IS NOT NULL AND ServiceOrderCode = ? AND ActivityLineNumber = ? LIMIT 1";

            var results = connection.Query<Assignment>(query, assignmentParentKeyObject.ServiceOrderCode,
                assignmentParentKeyObject.ActivityLineNumber);
            return results.Count > 0;
        }

        /// <summary>
        /// Applies the same unchecked-with-local-change filter as HasUncompletedRecords and returns
        /// one readable identifier per matching row; a non-Assignment parent gives an empty list.
        /// </summary>
        public static List<string> GetUncompletedRecords(IDataConnection connection, object parentKeyObject = null)
        {
            if (!(parentKeyObject is Assignment assignmentParentKeyObject))
            {
                return new List<string>();
            }

            const string query = @"SELECT ServiceOrderCode, ActivityLineNumber, OtherCostLineNumber FROM OtherCost WHERE COALESCE(IsChecked,0) = 0 " +
                                 @"AND LocalChangeTime IS NOT NULL AND ServiceOrderCode = ? AND ActivityLineNumber = ?";

            return connection
                .Query<OtherCost>(query, assignmentParentKeyObject.ServiceOrderCode, assignmentParentKeyObject.ActivityLineNumber)
                .Select(x => GetReadableIdentifier(connection, x.ServiceOrderCode, x.ActivityLineNumber, x.OtherCostLineNumber))
                .ToList();
        }

        /// <summary>
        /// Saves every row that SubmitQuery selects so that the up-sync queue is updated.
        /// </summary>
        public static void Submit(IDataConnection connection, object entity = null)
        {
            var items = SubmitQuery(connection, entity);
            foreach (var item in items)
            {
                // Insert is used only for a New row that has no queue entry yet; a New row that is
                // already queued, or any other state, is written as an update.
                var writeAction = item.State == UpdatableEntityState.New && item.UpSyncQueueId == null
                    ? WriteAction.Insert
                    : WriteAction.Update;

                // Arguments are updateUpSyncQueue true, autoUpdateLocalChangeTime false and
                // clearDirtyFields true, so the LocalChangeTime that SubmitQuery compared is kept
                // as it was.
                item.Save(connection, writeAction, true, false, true);
            }

            // The EntitySubmitted event is published only when at least one row was submitted.
            if (items.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted(nameof(OtherCost)));
            }
        }

        public static bool SubmitExists(IDataConnection connection)
        {
            // Asks SubmitQuery for at most one row and reports whether it found any.
            return SubmitQuery(connection, null, true).FirstOrDefault() != null;
        }

        private static List<OtherCost> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
        {
            // Selects checked rows with a local change that are either not queued or whose queue
            // entry is older than the change; for example, a queue entry at 10:00 and a row change
            // at 10:05 qualifies. A row whose UpSyncQueueId points to no queue entry fails both
            // conditions and is skipped.
            var query = $"SELECT OCT.* FROM OtherCost AS OCT " +
                        $"LEFT JOIN UpSyncQueue AS USQ ON OCT.UpSyncQueueId = USQ.Id " +
                        $"WHERE OCT.LocalChangeTime IS NOT NULL " +
                        $"AND (OCT.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < OCT.LocalChangeTime)) " +
                        $"AND COALESCE(OCT.IsChecked,0) > 0";

            // With oneRecord set, LIMIT 1 stops the query after the first matching row.
            if (oneRecord) query += " LIMIT 1 ";

            return connection.Query<OtherCost>(query);
        }

        /// <summary>
        /// Removes the history rows whose ServiceOrderCode equals objectPk and returns the number
        /// of rows left in the whole history table.
        /// </summary>
        public static int CleanHistory(IDataConnection connection, string objectPk)

        {
            string cleanupQuery = $"DELETE FROM {nameof(OtherCost)}_History WHERE ServiceOrderCode = @serviceOrderCode";
            var query = new DataCommand(connection, cleanupQuery);
            query.Bind("@serviceOrderCode", objectPk);
            query.ExecuteNonQuery();
            return RecordCount.GetRecordCount(connection, $"{nameof(OtherCost)}_History");
        }
        #endregion

        #region IUpdatable

        /// <summary>
        /// Marks the entity New before inserting, and passes the service order and activity
        /// identifiers to the insert together with the history type.
        /// </summary>
        public WriteResult Insert(IDataConnection connection)
        {
            State = UpdatableEntityState.New;
            string readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            string activityReadableIdentifier =
                Activity.GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);

            return connection.Insert<OtherCost, History>(this, readableIdentifier,
                activityReadableIdentifier, WriteAction.Default);
        }

        /// <summary>
        /// By default LocalChangeTime is stamped with the current UTC time before writing, which
        /// makes the row eligible for SubmitQuery once it is checked; the same flag is also passed
        /// to Write.
        /// </summary>
        internal WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
        {
            if (autoUpdateLocalChangeTime)
            {
                LocalChangeTime = DateTimeUtils.GetUtcNow();
            }

            string readableIdentifier = ServiceOrder.GetReadableIdentifier(connection, ServiceOrderCode);
            string activityReadableIdentifier = Activity.GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber);

            return connection.Write<OtherCost, History>(this, readableIdentifier,
                activityReadableIdentifier, writeAction,
                updateUpSyncQueue, autoUpdateLocalChangeTime, clearDirtyFields, true);
        }

        /// <summary>
        /// Removes this row directly through the connection; unlike the static Delete, it passes no
        /// history or up-sync arguments.
        /// </summary>
        public int? Delete(IDataConnection connection)
        {
            return connection.DeleteObject(this);
        }
        #endregion

        #region IModel

        /// <summary>
        /// Returns only the other-cost line number, not the full composite key.
        /// </summary>
        public override string GetEntityKey()
        {
            return OtherCostLineNumber.ToString();
        }

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber, OtherCostLineNumber);
        }

        /// <summary>
        /// Builds the identifier from the cost's Description, formatted by
        /// ComposeEntityReadableIdentifierLine under the OtherCost entity name.
        /// </summary>
        public static string GetReadableIdentifier(IDataConnection dataConnection,
            string serviceOrderCode, int activityLineNumber, int otherCostLineNumber,
            ReadableIdentifierType layout = ReadableIdentifierType.CodeAndDescription, string customIdentifierSeparator = null)
        {
            string result = "";

            // GetOtherCost always returns an object; when no row matches, its Description is null
            // and that null is what gets composed.
            var otherCostHeaderLine = OtherCostReadableIdentifier.GetOtherCost(dataConnection,
                serviceOrderCode, activityLineNumber, otherCostLineNumber);
            if (!(otherCostHeaderLine is null))
            {
                result = otherCostHeaderLine.Description;
                result = ComposeEntityReadableIdentifierLine(nameof(OtherCost), result);
            }

            return result;
        }
        
        #endregion

        #region Maintenance
        /// <summary>
        /// Maintains the OtherCost table together with its History table, recreating them when
        /// recreateTables is set.
        /// </summary>
        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            connection.MaintainEditableTable<OtherCost, History>(recreateTables);
        }
        #endregion

        #region Delete Model

        /// <summary>
        /// Extends OtherCost with HasBeenSynced, which is filled by the query below and read by the
        /// static Delete.
        /// </summary>
        public class OtherCostDeleteModel : OtherCost
        {
            public bool HasBeenSynced
            {
                get { return GetValue<bool>(nameof(HasBeenSynced)); }
                set { SetValue<bool>(nameof(HasBeenSynced), value); }
            }

            public static List<OtherCostDeleteModel> GetLocalDeletionList(IDataConnection connection, string otherCostPk)
            {
                // The numbered parameters ?1 to ?3 must match the argument order below. The LEFT
                // JOIN gathers every queue entry for the cost, and MAX over the boolean gives 1
                // when any entry has status Error or Success. With no queue entries the expression
                // is 0, so HasBeenSynced is false. GROUP BY keeps one row per cost.
                const string query = "SELECT DISTINCT OCT.* , " +
                                     "MAX(USQ.TransportStatus IS NOT NULL AND " +
                                     "(USQ.TransportStatus = ?2 OR " +
                                     "USQ.TransportStatus = ?3)) AS HasBeenSynced " +
                                     "FROM OtherCost AS OCT " +
                                     "LEFT JOIN UpSyncQueue AS USQ ON OCT.Pk = USQ.EntityPk " +
                                     "WHERE OCT.Pk = ?1 " +
                                     "GROUP BY OCT.Pk";
                return connection.Query<OtherCostDeleteModel>(query, otherCostPk,
                        Utils.EnumToLnString(UpSyncTransportStatus.Error),
                        Utils.EnumToLnString(UpSyncTransportStatus.Success))
                    .ToList();
            }
        }
        #endregion

        #region Readableidentifier Model

        /// <summary>
        /// A small projection that reads only the key columns and Description for building readable
        /// identifiers.
        /// </summary>
        private class OtherCostReadableIdentifier : Model
        {
            public string ServiceOrderCode { get; set; }

            public int ActivityLineNumber { get; set; }

            public int OtherCostLineNumber { get; set; }

            public string Description { get; set; }

            public static OtherCostReadableIdentifier GetOtherCost(IDataConnection dataConnection,
                string serviceOrderCode, int activityLineNumber, int otherCostLineNumber)
            {
                const string query =
                    "SELECT ServiceOrderCode, ActivityLineNumber, OtherCostLineNumber, Description " +
                    "FROM OtherCost AS OCT " +
                    "WHERE OCT.ServiceOrderCode = ? AND OCT.ActivityLineNumber = ? AND OCT.OtherCostLineNumber = ?";
                var result = dataConnection.Query<OtherCostReadableIdentifier>(query,
                    serviceOrderCode, activityLineNumber, otherCostLineNumber).FirstOrDefault();
                // When no row matches, a key-only object is returned so callers never get null.
                if (result is null)
                {
                    result = new OtherCostReadableIdentifier {
                        ServiceOrderCode = serviceOrderCode,
                        ActivityLineNumber = activityLineNumber,
                        OtherCostLineNumber = otherCostLineNumber
                    };
                }
                return result;
            }
        }
        #endregion

        #region History Class

        /// <summary>
        /// Maps to the OtherCost_History table; each new instance is stamped with the current UTC
        /// time and defaults to the Delete action.
        /// </summary>
        [Table(nameof(OtherCost) + "_" + nameof(History))]
        internal class History : OtherCost, IHistory
        {
            public History()
            {
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.Delete;
            }

            #region Properties

            /// <summary>
            /// Auto-incremented key that identifies each history entry.
            /// </summary>
            [PrimaryKey]
            [AutoIncrement]
            public int HistoryId
            {
                get { return GetValue<int>(nameof(HistoryId)); }
                set { SetValue<int>(nameof(HistoryId), value); }
            }

            public DateTime? TimeStamp
            {
                get { return GetValue<DateTime?>(nameof(TimeStamp)); }
                set { SetValue<DateTime?>(nameof(TimeStamp), value); }
            }

            /// <summary>
            /// Backs the Action column with the same string-and-enum pairing as the cost type
            /// properties, so only the string is stored.
            /// </summary>
            [Column(nameof(Action))]
            [MaxLength(10)]
            public string ActionString
            {
                get { return GetValue<string>(nameof(Action)); }
                set { SetValue<string>(nameof(Action), value); }
            }

            [Ignore]
            public HistoryAction Action
            {
                get { return GetEnum<HistoryAction>(nameof(Action)); }
                set { SetEnum<HistoryAction>(nameof(Action), value); }
            }

            /// <summary>
            /// Pk and Id are overridden only to pass through to the base implementation.
            /// </summary>
            public override string Pk
            {
                get { return base.Pk; }
                set { base.Pk = value; }
            }

            public override int? Id
            {
                get { return base.Id; }
                set { base.Id = value; }
            }
            #endregion
        }
        #endregion
    }
}
