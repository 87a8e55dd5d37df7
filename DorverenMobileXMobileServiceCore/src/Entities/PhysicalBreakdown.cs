/*
 * Maps one node of a physical breakdown, keyed by parent item, parent serial number and position,
 * onto a local SQLite table with a parallel history table. Properties read and write a shared
 * value store through GetValue/SetNewValue/SetValue. The LnQuantity complex value is not a column
 * and is persisted through three flat Quantity* properties. Local edits are stamped with
 * LocalChangeTime by Save. Submit then selects rows changed since their up-sync queue entry and
 * re-saves each with updateUpSyncQueue so it is queued for upload. Delete first reads the row's
 * queue history to decide whether the removal must also be uploaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// This class is the mapper between "PhysicalBreakdown" in LN and the "PhysicalBreakdown" database table in Mobile X.<BR />
    /// Table description: Physical breakdown structure<BR />
    /// This entity is part of the build environment and not included as AV
    /// </summary>
    public class PhysicalBreakdown : SubmittableEntity
    {
        public const string EntityName = nameof(PhysicalBreakdown);

        #region Data Properties

        /// <summary>
        /// Id always reads as null and writes are dropped; rows are identified by the string Pk
        /// instead.
        /// </summary>
        public override int? Id
        {
            get
            {
                return null;
            }
            set
            {
                // Ignore
            }
        }

        /// <summary>
        /// The primary key on this class, contains a concatenation of the parent item, serial number and position 
        /// </summary>
        [PrimaryKey, MaxLength(255)]
        public override String Pk
        {
            get
            {
                // A stored Pk wins; when none is stored the key is computed from the logical key
                // fields, e.g. ParentItem "A", ParentSerialNumber "S1", Position 2 gives "A" + PKS
                // + "S1" + PKS + "2".
                return GetValue<String>("Pk") ?? GetPhysicalBreakdownPk(ParentItem, ParentSerialNumber, Position);
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Item code of the top item
        /// </summary>        
        [MaxLength(47), Indexed(Name = "PhysicalBreakdown_LogicalKey", Order = 1, Unique = true)]
        public String ParentItem
        {
            // ParentItem is column 1 of the unique PhysicalBreakdown_LogicalKey index and, with
            // ParentSerialNumber and Position, also feeds the computed Pk, so changing any of the
            // three changes the key.
            get
            {
                return GetValue<String>("ParentItem");
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Serial number of the top item
        /// </summary>       
        [MaxLength(30), Indexed(Name = "PhysicalBreakdown_LogicalKey", Order = 2, Unique = true)]
        public String ParentSerialNumber
        {
            get
            {
                return GetValue<String>("ParentSerialNumber");
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Technical position
        /// </summary>       
        [Indexed(Name = "PhysicalBreakdown_LogicalKey", Order = 3, Unique = true)]
        public Int32 Position {
            // Position is the third column of the unique logical key; GetEntityKey returns it as
            // text.
            get {
                return GetValue<Int32>("Position");
            }
            set {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Item code
        /// </summary>   
        [MaxLength(47), Indexed(Name = "PhysicalBreakdown_Item", Order = 1, Unique = false)]
        public String Item {
            // Item and SerialNumber form the non-unique PhysicalBreakdown_Item index that
            // GetPhysicalBreakdownViaSerial filters on.
            get
            {
                return GetValue<String>("Item");
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Serial number
        /// </summary>
        [MaxLength(30), Indexed(Name = "PhysicalBreakdown_Item", Order = 2, Unique = false)]
        public String SerialNumber {
            get
            {
                return GetValue<String>("SerialNumber");
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Reference designator
        /// </summary>
        [MaxLength(16)]
        public String ReferenceDesignator {
            get
            {
                return GetValue<String>("ReferenceDesignator");
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Description
        /// </summary>
        [MaxLength(30)]
        public String Description {
            get
            {
                return GetValue<String>("Description");
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Installed quantity value
        /// </summary>
        public Double? QuantityValue {
            get
            {
                // Reads through the Quantity complex value and gives null when no quantity exists.
                if (Quantity != null)
                {
                    return Quantity.Value;
                }

                return null;
            }
            set
            {
                // When both the new value and the current Quantity are null, nothing happens, so
                // clearing an absent quantity neither creates an LnQuantity nor raises a change.
                // Otherwise a new LnQuantity is built from the current one with only the value
                // argument set, and the flat property name is raised explicitly for listeners
                // bound to QuantityValue.
                if (value != null || Quantity != null)
                {                    
                        Quantity = new LnQuantity(Quantity, value: value, displayFormat:null, unit:null);
                        this.RaisePropertyChanged("QuantityValue");                  
                }
            }
        }

        /// <summary>
        /// UnitCode of the installed quantity value
        /// </summary>
        [MaxLength(3)]
        public String QuantityUnitCode {
            get
            {
                if (Quantity != null)
                {
                    return Quantity.Unit;
                }
                return null;
            }
            set
            {
                // Same pattern as QuantityValue: only the unit argument is passed to the
                // LnQuantity constructor, and nothing happens when both the new unit and Quantity
                // are null.
                if (value != null || Quantity != null)
                {
                    Quantity = new LnQuantity(Quantity, unit: value, displayFormat: null, value: null);
                    this.RaisePropertyChanged("QuantityUnitCode");
                }
            }
        }

        /// <summary>
        /// Display format of the installed quantity value
        /// </summary>
        [MaxLength(20)]
        public String QuantityDisplayFormat {
            get
            {
                if (Quantity != null)
                {
                    return Quantity.DisplayFormat;
                }
                return null;
            }
            set
            {
                // Same pattern again, passing only the display format.
                if (value != null || Quantity != null)
                {
                    Quantity = new LnQuantity(Quantity, displayFormat: value, unit: null, value: null);
                    this.RaisePropertyChanged("QuantityDisplayFormat");
                }
            }
        }

        /// <summary>
        /// Lot
        /// </summary>
        [MaxLength(20)]
        public String Lot {
            get
            {
                return GetValue<String>("Lot");
            }
            set
            {
                SetNewValue(value);
            }
        }

        /// <summary>
        /// Status
        /// Valid values: installed , avail , inprep , maint , instored , occnw , oldre , onway , reserv , samp , scrap , unknown 
        /// </summary>
        [Column("Status"), MaxLength(30)]
        public String StatusString {
            // StatusString and the Status enum share the "Status" storage key. StatusString is the
            // persisted column holding the LN text, while Status is an ignored enum view over the
            // same value.
            get
            {
                return GetValue<String>("Status");
            }
            set
            {
                SetValue("Status", value);
            }
        }

        /// <summary>
        /// Status
        /// </summary>
        [Ignore]
        public InstallationStatus Status {
            get
            {
                // Converts the stored "Status" text to InstallationStatus; setting it overwrites
                // the text that StatusString persists.
                return GetEnum<InstallationStatus>("Status");
            }
            set
            {
                SetEnum("Status", value);
            }
        }

        /// <summary>
        /// Timestamp of status
        /// </summary>
        public DateTime? StatusTime {
            get
            {
                return GetValue<DateTime?>("StatusTime");
            }
            set
            {
                SetNewValue(value);
            }
        }

        #endregion

        #region Complex Property Support

        /// <summary>
        /// Installed quantity value ("Quantity" in LN)
        /// </summary>
        [Ignore]
        public LnQuantity Quantity
        {
            get
            {
                // Ignored by the table mapping; its parts reach the database only through
                // QuantityValue, QuantityUnitCode and QuantityDisplayFormat.
                return GetValue<LnQuantity>("Quantity");
            }
            set
            {
                SetValue("Quantity", value);
            }
        }

        #endregion


        #region Local Database Methods

        public WriteResult Insert(IDataConnection connection)
        {
            // Marks the row as new before writing. The readable identifier is then built from the
            // current field values, so fields must be set before Insert is called.
            State = UpdatableEntityState.New;
            // Set readable identifier, used when syncing data
            String readableIdentifier = GetReadableIdentifier(connection);

            return connection.Insert<PhysicalBreakdown, PhysicalBreakdown.History>(this, readableIdentifier);
        }

        public WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
        {
            // Stamps the UTC change time that SubmitQuery compares against the queue entry. Submit
            // passes false so the change time that selected the row is kept.
            if (autoUpdateLocalChangeTime)
            {
                this.LocalChangeTime = DateTimeUtils.GetUtcNow();
            }

            Logger.JobQueue("START WRITE PHYSICAL BREAKDOWN UPDATE");

            // Set readable identifier, used when syncing data
            String readableIdentifier = GetReadableIdentifier(connection);            

            // Writes the row and its history snapshot together; the write action and flags are
            // passed through unchanged.
            WriteResult writeResult = connection.Write<PhysicalBreakdown, PhysicalBreakdown.History>(this, readableIdentifier, writeAction: writeAction, updateUpSyncQueue: updateUpSyncQueue, autoUpdateLocalChangeTime: autoUpdateLocalChangeTime, clearDirtyFields: clearDirtyFields);

            Logger.JobQueue("READY WRITE PHYSICAL BREAKDOWN UPDATE");

            return writeResult;

        }

        public static DeleteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
        {

            DeleteResult writeResult = null;

            // Loads the row with its HasBeenSynced flag by Pk; when no row has that Pk nothing is
            // deleted and null is returned.
            PhysicalBreakdownDeleteModel entity = PhysicalBreakdownDeleteModel.GetLocalDeletionList(connection, objectKey.Pk).FirstOrDefault();
        
            if (entity != null)
            {
                String readableIdentifier = entity.GetReadableIdentifier(connection);

                // A delete is queued for upload when the row was not created locally or has
                // already been synced.
                writeResult = connection.Delete<PhysicalBreakdown, PhysicalBreakdown.History>("PhysicalBreakdown", entity.Pk, "PhysicalBreakdown", entity.Pk, readableIdentifier, null, null, entity.State != UpdatableEntityState.New || entity.HasBeenSynced);
            
            }

            return writeResult;
        }

        public static void Submit(IDataConnection connection, Object entity = null)
        {
            List<PhysicalBreakdown> submittableEntities = SubmitQuery(connection, entity);

            foreach (PhysicalBreakdown submittableEntity in submittableEntities)
            {
                WriteAction action;            
                // Example: a row still in state New with no UpSyncQueueId is inserted. A row
                // loaded from sync, or one already queued once, is updated so its existing queue
                // entry is reused.
                if (submittableEntity.State != UpdatableEntityState.New || submittableEntity.UpSyncQueueId != null)
                {
                    // Entity should be Updated
                    action = WriteAction.Update;
                }
                else
                {
                    // Entity should be Inserted
                    action = WriteAction.Insert;
                }
                // The local change time is not refreshed here, so the row's LocalChangeTime is not
                // moved by the submit itself; dirty fields are cleared once the row is queued.
                submittableEntity.Save(connection, writeAction: action, updateUpSyncQueue: true, autoUpdateLocalChangeTime: false, clearDirtyFields: true);
            }

            // The EntitySubmitted event is published only when at least one row was submitted.
            if (submittableEntities.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted("PhysicalBreakdown"));
            }
        }

        public static Boolean SubmitExists(IDataConnection connection)
        {
            // Adds LIMIT 1 so that checking for pending work reads at most one row.
            return SubmitQuery(connection, oneRecord: true).FirstOrDefault() != null;
        }

        private static List<PhysicalBreakdown> SubmitQuery(IDataConnection connection, Object entity = null, Boolean oneRecord = false)
        {
            string query;
            // Selects changed rows that were either never queued or whose queue entry is older
            // than the latest local change. Example: queue time T and row time T+5s selects the
            // row, while equal times do not, because the comparison is strict. If UpSyncQueueId
            // points to a missing queue row, USQ.Id is null and the row is not selected.
            query =
                "SELECT PBR.*"
                + " FROM PhysicalBreakdown AS PBR"
                + " LEFT JOIN UpSyncQueue AS USQ ON USQ.Id = PBR.UpSyncQueueId"
                + " WHERE PBR.LocalChangeTime IS NOT NULL AND (PBR.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < PBR.LocalChangeTime))";

            if (oneRecord)
            {
                query += " LIMIT 1 ";
            }
            return connection.Query<PhysicalBreakdown>(query);
        }

        public static PhysicalBreakdown GetPhysicalBreakdownViaSerial(IDataConnection connection, String itemCode, String serialNumber)
        {
            String query =
                            "SELECT PBR.*"
                            + " FROM PhysicalBreakdown as PBR"
                            + " WHERE PBR.Item = ?1 AND PBR.SerialNumber = ?2 AND PBR.Status <> ?3 LIMIT 1";
            // Rows whose status is the LN text for Removed are skipped. With several matches LIMIT
            // 1 returns one, and which one is not fixed because the query has no ORDER BY.
            return connection.Query<PhysicalBreakdown>(query, itemCode, serialNumber, Utils.EnumToLnString(InstallationStatus.Removed)).FirstOrDefault();    
        }

        /// <summary>
        /// Adds the computed HasBeenSynced column that Delete uses to decide whether a removal must
        /// be uploaded.
        /// </summary>
        public class PhysicalBreakdownDeleteModel : PhysicalBreakdown {
            
            public Boolean HasBeenSynced
            {
                get
                {
                    return GetValue<Boolean>("HasBeenSynced");
                }
                set
                {
                    SetValue("HasBeenSynced", value);
                }
            }

            public static List<PhysicalBreakdownDeleteModel> GetLocalDeletionList(IDataConnection connection, String physicalBreakdownPk)
            {
                // Joins every queue entry for the Pk, and MAX yields 1 if any entry has Success or
                // Ignore status, otherwise 0. With no queue entries TransportStatus is null, the
                // IS NOT NULL test fails and the result is 0. GROUP BY collapses the join to one
                // row per Pk.
                string query =
                    "SELECT DISTINCT PBR.*"
                    + " , MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced"
                    + " FROM PhysicalBreakdown AS PBR"
                    + " LEFT JOIN UpSyncQueue AS USQ ON PBR.Pk = USQ.EntityPk"
                    + " WHERE PBR.Pk = ?1"
                    + " GROUP BY PBR.Pk";
                return connection.Query<PhysicalBreakdownDeleteModel>(query, physicalBreakdownPk, Utils.EnumToLnString(UpSyncTransportStatus.Success), Utils.EnumToLnString(UpSyncTransportStatus.Ignore)).ToList();

            }
        }

        public static void DeleteAllIfApplicable(IDataConnection dataConnection)
        {
            // Runs only while the PerformanceImprovements feature is active. The table is then
            // emptied when the PhysicalBreakdown feature is off and no feature data update for it
            // is pending.
            if (!FeatureActive.Instance.IsActive("PerformanceImprovements"))
                return;

            Boolean isContentAssistTable = !FeatureActive.Instance.IsActive("PhysicalBreakdown")
                                           && !FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "PhysicalBreakdown");

            if (isContentAssistTable)
            {
                dataConnection.DeleteAll<PhysicalBreakdown>();
            }
        }

        public static String GetPhysicalBreakdownPk(String parentItem, String parentSerialNumber, Int32 position)
        {
            // In C# a null part concatenates as empty text, so (null, "S1", 0) gives PKS + "S1" +
            // PKS + "0".
            return parentItem + Entity.PKS + parentSerialNumber + Entity.PKS + position;
        }
        #endregion

        #region Implement IIdentifiableEntity

        public override String GetObjectType()
        {
            return "PhysicalBreakdown";
        }

        public override String GetObjectPk()
        {
            // Always recomputes the key from the fields, unlike the Pk getter, which prefers a
            // stored value.
            return GetPhysicalBreakdownPk(ParentItem, ParentSerialNumber, Position);
        }

        public override string GetEntityKey()
        {
            return Position + "";
        }

        public static Int32 CleanHistory(IDataConnection connection, String objectPk)
        {
            var pk = objectPk;
            // Removes every history snapshot for the given Pk. The returned count is what
            // RecordCount reports for the history table afterwards, not the number of rows
            // deleted.
            var command = new DataCommand(connection, "DELETE FROM PhysicalBreakdown_History WHERE Pk = @pk");
            command.Bind("@pk", pk);
            command.ExecuteNonQuery();

            return RecordCount.GetRecordCount(connection, "PhysicalBreakdown_History");
        }


        #endregion
        #region ReadableIdentifier

        public override String GetReadableIdentifier(IDataConnection connection)
        {
            // Uses the Code layout with no custom separator.
            return GetReadableIdentifier(connection, ReadableIdentifierType.Code, null);
        }

        /// <summary>
        /// Builds a detailled readable identifier from the PhysicalBreakdown entity
        /// </summary>
        /// <param name="dataConnection">the dataconnection</param>
        /// <param name="layout">in the basic readable identifier basic commonlabel is shown in opposit to Descriptive with the translated label</param>
        public String GetReadableIdentifier(IDataConnection dataConnection, ReadableIdentifierType layout = ReadableIdentifierType.Code, String customIdentifierSeparator = null)
        {
            // The detail is built only from this entity's own fields; the connection is passed
            // along but not queried for it.
            PhysicalBreakdownReadableIdentifier physicalBreakdownReadableIdentifierDetail =
                PhysicalBreakdownReadableIdentifier.GetPhysicalBreakdown(dataConnection,
                    this);

            // The parent part and the item part are composed into one identifier, then wrapped as
            // an entity line tagged "PhysicalBreakdown".
            String key = Model.ComposeReadableIdentifier(typeof(PhysicalBreakdown).Name, physicalBreakdownReadableIdentifierDetail.Parent, physicalBreakdownReadableIdentifierDetail.Description, layout, customIdentifierSeparator);
            key = Model.ComposeEntityReadableIdentifierLine("PhysicalBreakdown", key);

            return key;
        }

        private class PhysicalBreakdownReadableIdentifier : Model
        {
            public String Parent { get; set; } 
            public String Description { get; set; }

            public static PhysicalBreakdownReadableIdentifier GetPhysicalBreakdown(IDataConnection dataConnection, PhysicalBreakdown physicalBreakdown)
            {
                PhysicalBreakdownReadableIdentifier readableIdentifier = new PhysicalBreakdownReadableIdentifier();
                // Null parts become empty text before Trim, so a null ParentItem with "S1" and
                // position 3 gives "S1 3". A missing middle part leaves a double inner space, as
                // in "A  3".
                readableIdentifier.Parent = (physicalBreakdown.ParentItem + " " + physicalBreakdown.ParentSerialNumber + " " + physicalBreakdown?.Position).Trim();
                readableIdentifier.Description = (physicalBreakdown.Item + " " + physicalBreakdown.SerialNumber).Trim();

                return readableIdentifier;
            }

        }

        #endregion

        #region Table maintenance

        [TableAttribute("PhysicalBreakdown_History")]
        internal class History : PhysicalBreakdown, IHistory
        {

            public History()
            {
                // Each new snapshot is stamped with the current UTC time, and its action defaults
                // to New until the writer changes it.
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.New;
            }

            /// <summary>
            /// HistoryId is the auto-increment key of the history table, so several snapshots can
            /// share one Pk.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public Int32 HistoryId
            {
                get { return GetValue<Int32>("HistoryId"); }
                set { SetValue("HistoryId", value); }
            }

            public DateTime? TimeStamp
            {
                get
                {
                    return GetValue<DateTime?>("TimeStamp");
                }
                set
                {
                    SetValue("TimeStamp", value);
                }
            }

            /// <summary>
            /// ActionString persists the "Action" value as text, and the ignored Action enum reads
            /// and writes the same key.
            /// </summary>
            [Column("Action"), MaxLength(10)]
            public String ActionString
            {
                get
                {
                    return GetValue<String>("Action");
                }
                set
                {
                    SetValue("Action", value);
                }
            }

            [Ignore]
            public HistoryAction Action
            {
                get
                {
                    return GetEnum<HistoryAction>("Action");
                }
                set
                {
                    SetEnum("Action", value);
                }
            }

            /// <summary>
            /// Delegates to PhysicalBreakdown, so a snapshot's Id stays null and its Pk falls back
            /// to the computed key.
            /// </summary>
            public override Int32? Id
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

            public override String Pk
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



        public static void TableMaintenance(IDataConnection connection, Boolean recreateTables)
        {
            // Maintains the main table and its history table together, recreating them when
            // recreateTables is true.
            connection.MaintainEditableTable<PhysicalBreakdown, History>(recreateTables);
        }
        #endregion
    }
}
