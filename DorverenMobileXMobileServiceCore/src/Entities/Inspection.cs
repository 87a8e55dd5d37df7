/*
 * Maps one inspection measurement of a service-order activity to the local SQLite Inspection
 * table, and keeps an Inspection_History table through the nested History type. Each row is found
 * by a composed Pk string and by a unique logical key over order code, activity line, inspection
 * guid and sort line number. Insert and Save look up readable identifiers of the parent service
 * order and activity and pass them to the connection with the entity. Delete and Undo first reload
 * the row through InspectionDeleteModel, whose HasBeenSynced flag comes from the UpSyncQueue
 * table, and that flag decides how the removal is handed to the connection.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Inspection belongs to a service order: GetObjectType and GetObjectPk report the order, and
    /// GetEntityKey reports the inspection guid.
    /// </summary>
    public class Inspection : SubmittableEntity
    {
        /// <summary>
        /// Stored as text through InspectionStatusString, so renaming a member changes what is
        /// written to and read from the column.
        /// </summary>
        public enum Status
        {
            Free,
            MeasuredLocal,
            Measured,
            NotMeasured,
        }

        /// <summary>
        /// Reads always return null, so an inspection is identified by Pk and its logical key,
        /// never by a numeric id.
        /// </summary>
        public override int? Id
        {
            get
            {
                return null;
            }
            set
            {
                // Intentionally unused, so base.Id setter cannot be accessed
            }
        }

        [PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            get
            {
                return GetValue<string>() ?? string.Format(
                    "{0}" + Entity.PKS + "{1}" + Entity.PKS + "{2}",
                    this.ServiceOrderCode, this.ActivityLineNumber, this.InspectionGuid);
            }
            set
            {
                // Once a value is stored here, the getter returns it instead of composing one from
                // the key columns.
                SetValue<string, Entities.ServiceOrder>(nameof(Pk), value);
            }
        }

        /// <summary>
        /// Orders 1 to 4 form one unique index, so only the full four-column combination must be
        /// unique; the same guid may appear with different sort line numbers.
        /// </summary>
        [MaxLength(9)]
        [Indexed(Name = "Inspection_LogicalKey", Order = 1, Unique = true)]
        public string ServiceOrderCode
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        [Indexed(Name = "Inspection_LogicalKey", Order = 2, Unique = true)]
        public int ActivityLineNumber
        {
            get
            {
                return GetValue<int>();
            }
            set
            {
                SetValue(value);
            }
        }

        [MaxLength(50)]
        [Indexed(Name = "Inspection_LogicalKey", Order = 3, Unique = true)]
        public string InspectionGuid
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        [Indexed(Name = "Inspection_LogicalKey", Order = 4, Unique = true)]
        public int SortLineNumber
        {
            get
            {
                return GetValue<int>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// This string form is the stored column, named InspectionStatus, with room for at most 15
        /// characters.
        /// </summary>
        [Column("InspectionStatus"), MaxLength(15)]
        public string InspectionStatusString
        {
            get
            {
                return GetValue<string>("InspectionStatus");
            }
            set
            {
                SetValue<string>("InspectionStatus", value);
            }
        }

        /// <summary>
        /// Not a column; it gives the status as the Status enum for code, while
        /// InspectionStatusString is what the table holds.
        /// </summary>
        [Ignore]
        public Status InspectionStatus
        {
            get
            {
                return GetEnum<Status>();
            }
            set
            {
                SetEnum(value);
            }
        }

        [MaxLength(47)]
        public string ItemCode
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        [MaxLength(30)]
        public string SerialNumber
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        [MaxLength(6)]
        public string MeasurementCode
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        [MaxLength(8)]
        public string PositionCode
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        public DateTime? MeasuredTime
        {
            get
            {
                return GetValue<DateTime?>();
            }
            set
            {
                SetValue(value);
            }
        }

        public double? MeasuredValueNumeric
        {
            get
            {
                return GetValue<double?>();
            }
            set
            {
                SetValue(value);
            }
        }

        public int MeasuredValueAlphaNumeric
        {
            get
            {
                return GetValue<int>();
            }
            set
            {
                SetValue(value);
            }
        }

        public double? PreviousMeasuredValueNumeric
        {
            get
            {
                return GetValue<double?>();
            }
            set
            {
                SetValue(value);
            }
        }

        public int PreviousMeasuredValueAlphaNumeric
        {
            get
            {
                return GetValue<int>();
            }
            set
            {
                SetValue(value);
            }
        }

        public string Text
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        public bool IsAllowedToChange
        {
            get
            {
                return GetValue<bool>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// The date on which the inspection was created
        /// </summary>
        public DateTime? CreationDate
        {
            get
            {
                return GetValue<DateTime?>();
            }
            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// Loads a Inspection object from the DB (based on the inspectionGiud)
        /// </summary>
        public static Inspection Read(IDataConnection connection, string inspectionGiud)
        {
            // Matches on the guid alone; if no row matches the result is null, and if several
            // match only the first one returned is used.
            var query = @"SELECT * FROM Inspection AS INS WHERE INS.InspectionGuid = ?1";

            var parameters = new List<dynamic> { inspectionGiud };

            return connection.Query<InspectionDeleteModel>(query, parameters.ToArray()).FirstOrDefault();
        }

        /// <summary>
        /// Adds HasBeenSynced, which GetLocalDeletionList computes from UpSyncQueue rows so that
        /// Delete can tell whether sync has already taken up the inspection.
        /// </summary>
        public class InspectionDeleteModel : Inspection
        {
            public bool HasBeenSynced
            {
                get
                {
                    return GetValue<bool>();
                }
                set
                {
                    SetValue(value);
                }
            }

            public static List<InspectionDeleteModel> GetLocalDeletionList(IDataConnection connection, string inspectionPk)
            {
                // The LEFT JOIN keeps inspections that have no queue rows, and MAX over the
                // per-row test is 1 if any queue row for the Pk is Sent or Success; with no queue
                // rows TransportStatus is NULL, the test gives 0, and HasBeenSynced is false.
                var query = @"SELECT DISTINCT INS.* ,
                                    MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced
                                 FROM Inspection AS INS LEFT JOIN UpSyncQueue AS USQ ON INS.Pk = USQ.EntityPk
                                 WHERE INS.Pk = ?1
                                 GROUP BY INS.Pk";

                // Order matters: ?1 is the Pk, while ?2 and ?3 are the Sent and Success statuses
                // in the same text form the queue stores.
                var parameters = new List<dynamic>
                {
                    inspectionPk,
                    UpSyncTransportStatus.Sent.EnumToLnString(),
                    UpSyncTransportStatus.Success.EnumToLnString()
                };

                // GROUP BY INS.Pk folds all joined queue rows into one, so the list holds at most
                // one entry per Pk.
                return connection.Query<InspectionDeleteModel>(query, parameters.ToArray()).ToList();
            }
        }

        public static DeleteResult Delete(IDataConnection connection, IPrimaryKey keyObject)
        {
            DeleteResult deleteResult = null;
            var pk = keyObject.Pk;

            // When no row has this Pk, nothing is deleted and the method returns null.
            var entityToDelete = InspectionDeleteModel.GetLocalDeletionList(connection, pk).FirstOrDefault();

            if (entityToDelete != null)
            {
                // The inspection, activity and service order identifiers are only passed on to the
                // connection's delete as descriptive text next to the key values.
                var readableIdentifer = entityToDelete.GetReadableIdentifier(connection);
                var parentIdentifier = Entities.Activity.GetReadableIdentifier(connection, entityToDelete.ServiceOrderCode, entityToDelete.ActivityLineNumber);
                var objectIdentifier = Entities.ServiceOrder.GetReadableIdentifier(connection, entityToDelete.ServiceOrderCode);
                // The delete is queued for LN (the last argument) unless the record was created
                // locally and never picked up by sync. One already Processing or Synced is queued,
                // even if its state is still New.
                deleteResult = connection.Delete<Inspection, Inspection.History>("Inspection", entityToDelete.Pk, "ServiceOrder",
                    entityToDelete.ServiceOrderCode, objectIdentifier, parentIdentifier, readableIdentifer, !(entityToDelete.State == UpdatableEntityState.New && !entityToDelete.HasBeenSynced));
            }

            return deleteResult;
        }

        /// <summary>
        /// Performs the same lookup and delete call as Delete, but always passes false as the last
        /// argument, so the outcome does not depend on State or HasBeenSynced.
        /// </summary>
        public static DeleteResult Undo(IDataConnection connection, IPrimaryKey keyObject)
        {
            DeleteResult deleteResult = null;
            var pk = keyObject.Pk;

            var entityToUndo = InspectionDeleteModel.GetLocalDeletionList(connection, pk).FirstOrDefault();

            if (entityToUndo != null)
            {
                var readableIdentifer = entityToUndo.GetReadableIdentifier(connection);
                var parentIdentifier = Entities.Activity.GetReadableIdentifier(connection, entityToUndo.ServiceOrderCode, entityToUndo.ActivityLineNumber);
                var objectIdentifier = Entities.ServiceOrder.GetReadableIdentifier(connection, entityToUndo.ServiceOrderCode);
                deleteResult = connection.Delete<Inspection, Inspection.History>("Inspection", entityToUndo.Pk, "ServiceOrder",
                    entityToUndo.ServiceOrderCode, objectIdentifier, parentIdentifier, readableIdentifer, false);
            }

            return deleteResult;
        }

        /// <summary>
        /// Hides the inherited CleanHistory. It deletes every history row whose ServiceOrderCode
        /// equals objectPk, then returns how many rows remain in the whole Inspection_History
        /// table, not how many were deleted.
        /// </summary>
        new public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            var sql = "DELETE FROM Inspection_History WHERE ServiceOrderCode = @serviceOrderCode";

            var command = new DataCommand(connection, sql);
            command.Bind("@serviceOrderCode", objectPk);
            command.ExecuteNonQuery();

            return RecordCount.GetRecordCount(connection, "Inspection_History");
        }

        public override string GetObjectType()
        {
            return typeof(ServiceOrder).Name;
        }

        public override string GetObjectPk()
        {
            return this.ServiceOrderCode;
        }

        public override string GetEntityKey()
        {
            return this.InspectionGuid;
        }

        /// <summary>
        /// Numbers new inspections of one order activity in steps of defaultSreplyUnit, starting
        /// above CommonAppCore.LOCAL_KEY_OFFSET. A maximum below the offset, as on the first local
        /// inspection, gives offset + 10; a maximum of offset + 20 gives offset + 30.
        /// </summary>
        public static int GetNewSortLineNumber(IDataConnection connection, string serviceOrderCode, int activityLineNumber)
        {
            var defaultSreplyUnit = 10;

            var query = @"SELECT MAX(INS.SortLineNumber) AS SortLineNumber
                           FROM Inspection AS INS
                           WHERE INS.ServiceOrderCode = ? AND INS.ActivityLineNumber = ?";

            var parameters = new List<dynamic> { serviceOrderCode, activityLineNumber };
            // A MAX aggregate without GROUP BY always returns exactly one row, even when nothing
            // matches, so indexing [0] reads that row.
            var lastSlNumber = connection.Query<Inspection>(query, parameters.ToArray())[0].SortLineNumber;

            return (lastSlNumber < CommonAppCore.LOCAL_KEY_OFFSET ? CommonAppCore.LOCAL_KEY_OFFSET : lastSlNumber) + defaultSreplyUnit;
        }

        /// <summary>
        /// Only an Assignment parent is handled; null or any other type returns false without
        /// querying. It looks for rows changed locally (LocalChangeTime set) whose IsChecked is 0
        /// or NULL.
        /// </summary>
        public static bool HasUncompletedRecords(IDataConnection connection, object parentKeyObject = null)
        {
            var parentKey = parentKeyObject as Assignment;

            if (parentKey == null)
                return false;

            var query = string.Format(@"SELECT ServiceOrderCode FROM Inspection " +
                                       "WHERE COALESCE(IsChecked,0) = 0 AND LocalChangeTime IS NOT NULL AND " +
                                       "ServiceOrderCode = ? AND ActivityLineNumber = ? LIMIT 1");

            // Only the row count matters, and LIMIT 1 stops the scan at the first matching row.
            var assignments = connection.Query<Assignment>(query, parentKey.ServiceOrderCode, parentKey.ActivityLineNumber);

            return assignments.Count > 0;
        }

        /// <summary>
        /// Uses the same filter as HasUncompletedRecords but returns a readable identifier for each
        /// match; a null or non-Assignment parent gives an empty list.
        /// </summary>
        public static List<string> GetUncompletedRecords(IDataConnection connection, object parentKeyObject = null)
        {
            var parentKey = parentKeyObject as Assignment;

            if (parentKey == null)
                return new List<string>();

            var query = string.Format(@"SELECT ServiceOrderCode, ActivityLineNumber, InspectionGuid FROM Inspection " +
                                       "WHERE COALESCE(IsChecked,0) = 0 AND LocalChangeTime IS NOT NULL AND " +
                                       "ServiceOrderCode = ? AND ActivityLineNumber = ?");

            var inspections = connection.Query<Inspection>(query, parentKey.ServiceOrderCode, parentKey.ActivityLineNumber);

            return inspections.Select(x =>
                GetReadableIdentifier(connection, x.ServiceOrderCode, x.ActivityLineNumber, x.InspectionGuid)
            ).ToList();
        }

        /// <summary>
        /// State is set to New before writing so the connection records the row as a fresh local
        /// entity; the service order and activity identifiers go with it.
        /// </summary>
        public WriteResult Insert(IDataConnection connection)
        {
            this.State = UpdatableEntityState.New;

            var parentIdentifier = Entities.ServiceOrder.GetReadableIdentifier(connection, this.ServiceOrderCode);
            var grandParentIdentifier = Entities.Activity.GetReadableIdentifier(connection, this.ServiceOrderCode, this.ActivityLineNumber);
            return connection.Insert<Inspection, History>(this, parentIdentifier, grandParentIdentifier);
        }

        /// <summary>
        /// When autoUpdateLocalChangeTime is true, LocalChangeTime is stamped with UTC now before
        /// the write and the same flag is passed on to the connection. With the default
        /// WriteAction.Update and updateUpSyncQueue false, the row is rewritten without an explicit
        /// queue update.
        /// </summary>
        internal WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Update, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
        {
            if (autoUpdateLocalChangeTime)
            {
                this.LocalChangeTime = DateTimeUtils.GetUtcNow();
            }

            var parentIdentifier = Entities.ServiceOrder.GetReadableIdentifier(connection, this.ServiceOrderCode);
            var grandParentIdentifier = Entities.Activity.GetReadableIdentifier(connection, this.ServiceOrderCode, this.ActivityLineNumber);
            return connection.Write<Inspection, History>(this, writeAction: writeAction,
                objectIdentificationText: parentIdentifier, entityPathIdentificationText: grandParentIdentifier,
                updateUpSyncQueue: updateUpSyncQueue, autoUpdateLocalChangeTime: autoUpdateLocalChangeTime, clearDirtyFields: clearDirtyFields);
        }

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return Inspection.GetReadableIdentifier(connection, ServiceOrderCode, ActivityLineNumber, InspectionGuid);
        }

        /// <summary>
        /// Holds the key columns plus the codes and descriptions of the measurement type and
        /// position, read in one joined query to build display text.
        /// </summary>
        private class InspectionReadableIdentifier : Model
        {
            public string ServiceOrderCode { get; set; }
            public int ActivityLineNumber { get; set; }
            public string InspectionGuid { get; set; }
            public string MeasurementTypeCode { get; set; }
            public string MeasurementPositionCode { get; set; }
            public string MeasurementTypeDescription { get; set; }
            public string MeasurementPositionDescription { get; set; }

            public static InspectionReadableIdentifier GetInspection(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, string inspectionGuid)
            {
                // Both joins are LEFT JOINs, so an unknown measurement or position code still
                // returns the inspection, with NULL descriptions.
                var query = @"SELECT INS.ServiceOrderCode, INS.ActivityLineNumber, INS.InspectionGuid,
                                    INS.MeasurementCode AS MeasurementTypeCode,
                                    INS.PositionCode AS MeasurementPositionCode,
                                    MTP.Description AS MeasurementTypeDescription,
                                    MPO.Description AS MeasurementPositionDescription
                                FROM Inspection AS INS
                                LEFT JOIN MeasurementType AS MTP ON MTP.MeasurementCode = INS.MeasurementCode 
                                LEFT JOIN MeasurementPosition AS MPO ON MPO.PositionCode = INS.PositionCode
                                WHERE INS.ServiceOrderCode = ? AND INS.ActivityLineNumber = ? AND INS.InspectionGuid = ?";

                var inspection = dataConnection.Query<InspectionReadableIdentifier>(query, serviceOrderCode,
                    activityLineNumber, inspectionGuid).FirstOrDefault();

                // When the inspection row itself is missing, an object holding only the passed key
                // values is returned, so callers never receive null from this method.
                if (inspection == null)
                {
                    inspection = new InspectionReadableIdentifier()
                    {
                        ServiceOrderCode = serviceOrderCode,
                        ActivityLineNumber = activityLineNumber,
                        InspectionGuid = inspectionGuid,
                    };
                }

                return inspection;
            }
        }

        /// <summary>
        /// Builds display text in layers. The measurement type part is composed from its code and
        /// description. The position part is added only when the position has a description, and
        /// otherwise stays empty. The two parts are combined under the Inspection type name and
        /// then wrapped as an entity identifier line. Layout and separator are passed unchanged to
        /// every compose call.
        /// </summary>
        public static string GetReadableIdentifier(IDataConnection dataConnection, string serviceOrderCode, int activityLineNumber, string inspectionGuid, ReadableIdentifierType layout = ReadableIdentifierType.Undefined, string customIdentifierSeparator = null)
        {
            var readableIdentifier = "";
            var inspection = InspectionReadableIdentifier.GetInspection(dataConnection, serviceOrderCode, activityLineNumber, inspectionGuid);

            if (inspection != null)
            {
                string mtyIdentifier = Model.ComposeReadableIdentifier(typeof(MeasurementType).Name,
                    inspection.MeasurementTypeCode, inspection.MeasurementTypeDescription,
                    layout, customIdentifierSeparator);
                string mpoIdentifier = "";
                if (!string.IsNullOrEmpty(inspection.MeasurementPositionDescription))
                {
                    mpoIdentifier = Model.ComposeReadableIdentifier(typeof(MeasurementPosition).Name,
                        inspection.MeasurementPositionCode, inspection.MeasurementPositionDescription,
                        layout, customIdentifierSeparator);
                }

                readableIdentifier = Model.ComposeReadableIdentifier(typeof(Inspection).Name, mtyIdentifier, mpoIdentifier,
                        layout, customIdentifierSeparator);

                readableIdentifier = Model.ComposeEntityReadableIdentifierLine(typeof(Inspection).Name, readableIdentifier);
            }

            return readableIdentifier;
        }

        /// <summary>
        /// One call maintains both the Inspection table and its Inspection_History table, and
        /// recreateTables is passed through unchanged.
        /// </summary>
        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            connection.MaintainEditableTable<Inspection, History>(recreateTables);
        }

        /// <summary>
        /// A history row reuses every Inspection column in the separate Inspection_History table
        /// and adds its own auto-increment key, a timestamp and an action.
        /// </summary>
        [SQLite.Table("Inspection_History")]
        internal class History : Inspection, IHistory
        {
            /// <summary>
            /// Every new history row starts with TimeStamp set to UTC now and Action set to Update;
            /// callers overwrite these for other actions.
            /// </summary>
            public History()
                : base()
            {
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.Update;
            }

            /// <summary>
            /// This surrogate key lets the same inspection appear in many history rows, which the
            /// inherited Pk alone would not allow.
            /// </summary>
            [PrimaryKey]
            [AutoIncrement]
            public int HistoryId
            {
                get
                {
                    return GetValue<int>();
                }
                set
                {
                    SetValue(value);
                }
            }

            public DateTime? TimeStamp
            {
                get
                {
                    return GetValue<DateTime?>();
                }
                set
                {
                    SetValue(value);
                }
            }

            /// <summary>
            /// The action is stored as text in a column named Action, limited to 10 characters, and
            /// Action gives it as the HistoryAction enum.
            /// </summary>
            [Column("Action"), MaxLength(10)]
            public string ActionString
            {
                get
                {
                    return GetValue<string>("Action");
                }
                set
                {
                    SetValue<string>("Action", value);
                }
            }

            [Ignore]
            public HistoryAction Action
            {
                get
                {
                    return GetEnum<HistoryAction>();
                }
                set
                {
                    SetEnum(value);
                }
            }

            /// <summary>
            /// Passes through to the Inspection override, so a history row reports the same Id
            /// value as its inspection.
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
            /// Passes through to the Inspection override: a stored value wins, otherwise the key is
            /// composed from order code, activity line and guid.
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
