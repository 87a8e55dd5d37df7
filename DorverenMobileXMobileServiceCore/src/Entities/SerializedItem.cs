/*
 * Stores serialized items (an item code plus a serial number) in a local SQLite table whose
 * property values sit in the base entity's named-value store. Lookup helpers read by the two key
 * parts, by a combined key string or by a serial-number pattern. Insert, Save and Delete go
 * through the data connection with the nested History type, so each change pairs the main row with
 * the SerializedItem_History table. The combined key from GetSerializedItemPk is shared by the Pk
 * fallback, GetObjectPk, GetEntityKey, the readable identifier and the combined-key SQL, so all
 * five agree on one format. GenerateDependentObjects collects location address codes that sync
 * must also fetch.
 */
#nullable disable annotations
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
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
    public class SerializedItem : SubmittableEntity
    {
        public const string EntityName = nameof(SerializedItem);

        #region Table Structure

        [SQLite.PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            // When no Pk has been stored, the key is derived from ItemCode and SerialNumber, so a
            // new item has a usable key once both parts are set.
            get => GetValue<string>(nameof(Pk)) ?? GetSerializedItemPk(ItemCode, SerialNumber);
            set => base.SetValue<string, ServiceOrder>(nameof(Pk), value);
        }


        public override int? Id
        {
            get => GetValue<int?>(nameof(Id));
            set => SetNewValue(value, (nameof(Id)));
        }

        /// <summary>
        /// ItemCode (order 1) and SerialNumber (order 2) make up one unique index, so the table can
        /// hold only one row per pair; GetSerializedItem relies on this when it takes the first
        /// match.
        /// </summary>
        [MaxLength(47)]
        [SQLite.Indexed(Name = "SerializedItem_LogicalKey", Unique = true, Order = 1)]
        public string ItemCode { get => GetValue<string>(nameof(ItemCode)); set => SetNewValue(value, (nameof(ItemCode))); }
        [MaxLength(30)]
        [SQLite.Indexed(Name = "SerializedItem_LogicalKey", Unique = true, Order = 2)]
        [Column("SerialNumber")]
        public string SerialNumber { get => GetValue<string>(nameof(SerialNumber)); set => SetNewValue(value, (nameof(SerialNumber))); }
        [MaxLength(100)]
        public string Description { get => GetValue<string>(nameof(Description)); set => SetNewValue(value, (nameof(Description))); }


        /// <summary>
        /// StatusString is the persisted column named "Status", and it reads and writes the same
        /// stored key as the Status enum below, so either property sees changes made through the
        /// other.
        /// </summary>
        [SQLite.Column(nameof(Status))]
        [MaxLength(255)]
        public string StatusString { get => GetValue<string>(nameof(Status)); set => SetValue(nameof(Status), value); }

        /// <summary>
        /// SQLite ignores the enum form; only its string twin above reaches the table.
        /// </summary>
        [SQLite.Ignore]
        public SerializedItemStatus Status { get => GetEnum<SerializedItemStatus>(nameof(Status)); set => SetEnum(nameof(Status), value); }

        public bool DummySerialNumber { get => GetValue<bool>(nameof(DummySerialNumber)); set => SetValue(nameof(DummySerialNumber), value); }
        [MaxLength(30)]
        public string AlternateSerialNumber { get => GetValue<string>(nameof(AlternateSerialNumber)); set => SetNewValue(value, (nameof(AlternateSerialNumber))); }
        [MaxLength(47)]
        public string TopItem { get => GetValue<string>(nameof(TopItem)); set => SetNewValue(value, (nameof(TopItem))); }
        [MaxLength(30)]
        public string TopSerialNumber { get => GetValue<string>(nameof(TopSerialNumber)); set => SetNewValue(value, (nameof(TopSerialNumber))); }
        [MaxLength(30)]
        public string LotCode { get => GetValue<string>(nameof(LotCode)); set => SetNewValue(value, (nameof(LotCode))); }
        [MaxLength(22)]
        public bool IsServiceItem { get => GetValue<bool>(nameof(IsServiceItem)); set => SetNewValue(value, (nameof(IsServiceItem))); }

        /// <summary>
        /// These three image properties are plain auto-properties, so unlike the other columns they
        /// bypass the GetValue/SetValue store.
        /// </summary>
        public string ImageUUId { get; set; }
        [MaxLength(36)]
        public string ImageStandardUUId { get; set; }
        public DateTime? ImageLastModificationDate { get; set; }
        [MaxLength(9)]
        public string SoldToContactCode { get => GetValue<string>(nameof(SoldToContactCode)); set => SetNewValue(value, (nameof(SoldToContactCode))); }
        [MaxLength(9)]
        public string TechnicalContactCode { get => GetValue<string>(nameof(TechnicalContactCode)); set => SetNewValue(value, (nameof(TechnicalContactCode))); }
        [MaxLength(9)]
        public string InUseByContactCode { get => GetValue<string>(nameof(InUseByContactCode)); set => SetNewValue(value, (nameof(InUseByContactCode))); }
        [MaxLength(9)]
        public string OperatorContactCode { get => GetValue<string>(nameof(OperatorContactCode)); set => SetNewValue(value, (nameof(OperatorContactCode))); }
        [MaxLength(9)]
        public string LocationAddressCode { get => GetValue<string>(nameof(LocationAddressCode)); set => SetNewValue(value, (nameof(LocationAddressCode))); }
        [MaxLength(30)]
        public string LocationInformation { get => GetValue<string>(nameof(LocationInformation)); set => SetNewValue(value, (nameof(LocationInformation))); }
        [MaxLength(9)]
        public string OwnerCode { get => GetValue<string>(nameof(OwnerCode)); set => SetNewValue(value, (nameof(OwnerCode))); }
        [MaxLength(9)]
        public string InUseByBusinessPartner { get => GetValue<string>(nameof(InUseByBusinessPartner)); set => SetNewValue(value, (nameof(InUseByBusinessPartner))); }
        [MaxLength(9)]
        public string InstallationGroupCode { get => GetValue<string>(nameof(InstallationGroupCode)); set => SetNewValue(value, (nameof(InstallationGroupCode))); }

        /// <summary>
        /// Same split as Status: the string form is the stored column "ActualLocationType" and
        /// shares its stored key with the enum property.
        /// </summary>
        [SQLite.Column(nameof(ActualLocationType))]
        [MaxLength(20)]
        public string ActualLocationTypeString
        {
            get => GetValue<string>(nameof(ActualLocationType));
            set => SetValue(nameof(ActualLocationType), value);
        }

        [SQLite.Ignore]
        public SerializedItemLocationType ActualLocationType
        {
            get => GetEnum<SerializedItemLocationType>(nameof(ActualLocationType));
            // SetEnum also receives the string property's name here, unlike the Status setter.
            set => SetEnum(nameof(ActualLocationType), value, nameof(ActualLocationTypeString));
        }

        [MaxLength(6)]
        public string ActualLocationCode { get => GetValue<string>(nameof(ActualLocationCode)); set => SetNewValue(value, (nameof(ActualLocationCode))); }
        public DateTime? InstallationTime { get => GetValue<DateTime?>(nameof(InstallationTime)); set => SetNewValue(value, (nameof(InstallationTime))); }

        #endregion Table Structure

        #region Getters & Setters

        /// <summary>
        /// The interpolated string yields a format pattern "{0}", PKS, "{1}", which string.Format
        /// then fills. For item "A" and serial "7" the result is "A", then PKS, then "7". Null
        /// arguments become empty text.
        /// </summary>
        public static string GetSerializedItemPk(string item, string serialNumber)
        {
            return string.Format($"{{0}}{PKS.ToString()}{{1}}", item, serialNumber);
        }

        public static SerializedItem GetSerializedItem(IDataConnection connection, string item,
            string serialNumber)
        {
            // The ?1 and ?2 placeholders bind item and serialNumber by position; the first row is
            // returned, or null when none match.
            string sql = "SELECT * FROM SerializedItem WHERE ItemCode = ?1 AND SerialNumber = ?2 ";
            List<SerializedItem> table =
                connection.Query<SerializedItem>(sql, item, serialNumber);
            if (table != null && table.Count > 0)
            {
                return table[0];
            }

            return null;
        }

        public static List<SerializedItem> SearchSerialNumber(IDataConnection connection,
            string serialNumber, string filterItem = null, string filterSql = null)
        {
            // serialNumber is used as a LIKE pattern, so callers add wildcards themselves; with
            // none, the match is a whole-value comparison. filterSql is inserted verbatim inside
            // parentheses and must be a complete boolean SQL expression.
            string sql = "SELECT SRI.* FROM SerializedItem AS SRI WHERE " +
                         "SRI.SerialNumber LIKE @serialNumber " +
                         (filterItem != null ? "AND SRI.ItemCode = @itemCode" : "") + " " +
                         (filterSql != null ? "AND (" + filterSql + ")" : "");

            var dataCommand = new DataCommand(connection, sql);

            dataCommand.Bind("@serialNumber", serialNumber);

            // @itemCode is bound only when its condition was added to the SQL above, so binding
            // and text always line up.
            if (filterItem != null)
            {
                dataCommand.Bind("@itemCode", filterItem);
            }

            return dataCommand.ExecuteQuery<SerializedItem>();
        }

        public static SerializedItem GetSerializedItemFromCombinedKey(IDataConnection connection,
            string itemSerialNumber)
        {
            // The concatenation rebuilds the same shape as GetSerializedItemPk inside SQL, so a
            // key made by that method finds its row here.
            string sql = "SELECT * FROM SerializedItem " + "WHERE (ItemCode || '" +
                         PKS.ToString() + "' || SerialNumber) = ?1 ";
            List<SerializedItem> table = connection.Query<SerializedItem>(sql, itemSerialNumber);
            if (table != null && table.Count > 0)
            {
                return table[0];
            }

            return null;
        }

        #endregion Getters & Setters

        #region CRUD

        public static bool Exists(IDataConnection dataConnection, string item, string serialNumber)
        {
            return GetSerializedItem(dataConnection, item, serialNumber) != null;
        }

        public static bool SerializedItemsExist(IDataConnection dataConnection, string item)
        {
            // LIMIT 1 is enough because only the presence of some row for the item matters, not
            // which one or how many.
            string sql = "SELECT Pk FROM SerializedItem WHERE ItemCode = ?1 " + " LIMIT 1";
            var serializedItem = dataConnection.Query<SerializedItem>(sql, item).FirstOrDefault();
            return serializedItem != null;
        }

        public WriteResult Insert(IDataConnection connection)
        {
            // The state is set to New before the identifier is built and the row is written, so
            // the write sees the entity as new.
            State = UpdatableEntityState.New;
            string readableIdentifier = GetReadableIdentifier(connection);
            return connection.Insert<SerializedItem, History>
            (
                this,
                readableIdentifier, null,
                WriteAction.Insert, true, false, !LocalChangeTime.HasValue, true);
        }

        public WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Update,
            bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
        {

            // The timestamp is set here before the write, and the same flag is also passed on to
            // Write.
            if (autoUpdateLocalChangeTime)
            {
                LocalChangeTime = DateTimeUtils.GetUtcNow();
            }

            // The job-queue log lines bracket the write, so a START with no READY shows a write
            // that did not finish.
            Logger.JobQueue("START WRITE INSTALLATION UPDATE");
            string readableIdentifier = GetReadableIdentifier(connection);

            var result = connection.Write<SerializedItem, History>
            (
                //Mandatory parameters
                this, readableIdentifier,

                //Optional parameters
                entityPathIdentificationText: null, writeAction,
                updateUpSyncQueue, autoUpdateLocalChangeTime, clearDirtyFields
            );

            Logger.JobQueue("READY WRITE INSTALLATION UPDATE");
            return result;
        }

        /// <summary>
        /// Delete object from DB.
        /// </summary>
        public static DeleteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
        {
            // Result stays null when no row matches the key, so callers must treat null as nothing
            // deleted.
            DeleteResult result = null;

            // The deletion model comes from a grouped query on Pk, so at most one row is expected
            // and its HasBeenSynced flag is filled in.
            SerializedItemDeleteModel installationToBeDeleted =
                SerializedItemDeleteModel.GetLocalDeletionList(connection, objectKey.Pk).FirstOrDefault();

            if (installationToBeDeleted != null)
            {
                string readableIdentifier =
                    installationToBeDeleted.GetReadableIdentifier(connection);

                result = connection.Delete<SerializedItem, History>
                (
                    //Mandatory parameters
                    "Installation",
                    installationToBeDeleted.Pk,

                    //Optional parameters
                    "Installation",
                    installationToBeDeleted.Pk,
                    readableIdentifier,
                    null, null,
                    installationToBeDeleted.State != UpdatableEntityState.New || installationToBeDeleted.HasBeenSynced,
                    false);
            }

            return result;
        }

        /// <summary>
        /// Derives from Installation and adds the HasBeenSynced column produced by the query below.
        /// </summary>
        public class SerializedItemDeleteModel : Installation
        {
            public bool HasBeenSynced
            {
                get => GetValue<bool>(nameof(HasBeenSynced));
                set => SetValue(nameof(HasBeenSynced), value);
            }

            public static List<SerializedItemDeleteModel> GetLocalDeletionList(IDataConnection connection,
                string serializedItemPk)
            {
                // The LEFT JOIN keeps items that have no queue entries; for them the IS NOT NULL
                // test is false and the flag is 0. MAX over the per-entry boolean gives 1 if any
                // entry is Waiting or Queued: entries in another status and Queued give 0 and 1,
                // so 1. GROUP BY collapses the joined rows back to one row per Pk.
                string sqlCommand = "SELECT DISTINCT SIM.* , " +
                                    "MAX(USQ.TransportStatus IS NOT NULL " +
                                    "AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) " +
                                    "AS HasBeenSynced " +
                                    "FROM SerializedItem AS SIM " +
                                    "LEFT JOIN UpSyncQueue AS USQ ON SIM.Pk = USQ.EntityPk " +
                                    "WHERE SIM.Pk = ?1 " + "GROUP BY SIM.Pk";

                return
                    connection.Query<SerializedItemDeleteModel>(sqlCommand, serializedItemPk,
                        UpSyncTransportStatus.Waiting.EnumToLnString(),
                        UpSyncTransportStatus.Queued.EnumToLnString()).ToList();
            }
        }

        #endregion CRUD

        #region Methods

        public override string GetObjectType()
        {
            return nameof(SerializedItem);
        }

        /// <summary>
        /// The object Pk is always recomputed from the two key parts and never read from the stored
        /// Pk value.
        /// </summary>
        public override string GetObjectPk()
        {
            return GetSerializedItemPk(ItemCode, SerialNumber);
        }

        public override string GetEntityKey()
        {
            return GetSerializedItemPk(ItemCode, SerialNumber);
        }

        /// <summary>
        /// Deletes every history row for the object, then returns the count that RecordCount
        /// reports for the whole history table, not the number of rows removed.
        /// </summary>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            string sql = "DELETE FROM SerializedItem_History WHERE Pk = @pk";
            var cmd = new DataCommand(connection, sql);
            cmd.Bind("@pk", objectPk);
            cmd.ExecuteNonQuery();
            return RecordCount.GetRecordCount(connection, "SerializedItem_History");
        }

        /// <summary>
        /// Holds just the two key parts used to build the readable identifier line.
        /// </summary>
        private class SerializedItemReadableIdentifier : Model
        {
            public string ItemCode { get; set; }
            public string SerialNumber { get; set; }

            public static SerializedItemReadableIdentifier GetSerializedItem(IDataConnection dataConnection,
                SerializedItem serializedItem)
            {
                return new SerializedItemReadableIdentifier
                {
                    ItemCode = serializedItem.ItemCode,
                    SerialNumber = serializedItem.SerialNumber
                };
            }
        }

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            // Uses the Code layout with no custom separator.
            return GetReadableIdentifier(connection, ReadableIdentifierType.Code, null);

        }

        public string GetReadableIdentifier(IDataConnection dataConnection, ReadableIdentifierType layout = ReadableIdentifierType.Code, string customIdentifierSeparator = null)
        {
            SerializedItemReadableIdentifier serializedItemReadableIdentifier =
                    SerializedItemReadableIdentifier.GetSerializedItem(dataConnection, this);

            // The line pairs the entity name with the combined key, e.g. "SerializedItem" with
            // "A", PKS, "7" for item A and serial 7.
            return ComposeEntityReadableIdentifierLine(nameof(SerializedItem),
                    GetSerializedItemPk(serializedItemReadableIdentifier.ItemCode,
                    serializedItemReadableIdentifier.SerialNumber));
        }

        #endregion Methods

        #region TableMaintenance

        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            // Maintains the main table and its history table together, recreating them when
            // recreateTables is true.
            connection.MaintainEditableTable<SerializedItem, SerializedItem.History>(recreateTables);
        }


        #endregion TableMaintenance

        #region DependentObjects

        /// <summary>
        /// Returns an empty dictionary unless the back end reports the "InstallationGroups"
        /// feature. Otherwise it selects location address codes under
        /// Address.GetAddressFieldNotExistsSql's condition, keeping items that have an installation
        /// group, or have none but have an owner or in-use-by partner and are their own top item.
        /// </summary>
        public static SynchronizationDict GenerateDependentObjects(List<string[]> objectKeys)
        {
            var dependentObjects = new SynchronizationDict();

            //We check if the back-end is compatible before adding objects to the synch queue.
            if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "InstallationGroups"))
            {
                string objectType = nameof(Address);
                SortedSet<string> addressCodes = new SortedSet<string>();

                string sql =
                    "SELECT SIM.LocationAddressCode FROM SerializedItem AS SIM WHERE"
                    + Address.GetAddressFieldNotExistsSql("SIM.LocationAddressCode")
                    + " AND ((NOT (SIM.InstallationGroupCode = '' OR SIM.InstallationGroupCode IS NULL)) OR ((SIM.InstallationGroupCode = '' OR SIM.InstallationGroupCode IS NULL) " +
                    "    AND ((SIM.OwnerCode <> '' AND SIM.OwnerCode IS NOT NULL) OR (SIM.InUseByBusinessPartner <> '' AND SIM.InUseByBusinessPartner IS NOT NULL)) " +
                    "    AND SIM.ItemCode = SIM.TopItem AND SIM.SerialNumber = SIM.TopSerialNumber)) " +
                    (objectKeys == null
                        ? ""
                        : "AND SIM.ItemCode = ?1 AND SIM.SerialNumber = ?2");
                if (objectKeys == null)
                {
                    // With no keys, every qualifying row is scanned and its non-empty address code
                    // is collected.
                    foreach (SerializedItem serializedItem in CommonAppCore.DataConnection.Query<SerializedItem>(sql))
                    {
                        if (!string.IsNullOrEmpty(serializedItem.LocationAddressCode) &&
                            !addressCodes.Contains(serializedItem.LocationAddressCode))
                        {
                            addressCodes.Add(serializedItem.LocationAddressCode);
                        }
                    }
                }
                else if (objectKeys != null)
                {
                    // Each key array is read as [0] = ItemCode and [1] = SerialNumber; a key with
                    // no qualifying row is skipped.
                    foreach (var installationPk in objectKeys)
                    {
                        SerializedItem serializedItem =
                            CommonAppCore.DataConnection.Query<SerializedItem>
                                (sql, installationPk[0], installationPk[1]).FirstOrDefault();
                        if (serializedItem != null && !string.IsNullOrEmpty(serializedItem.LocationAddressCode) &&
                            !addressCodes.Contains(serializedItem.LocationAddressCode))
                        {
                            addressCodes.Add(serializedItem.LocationAddressCode);
                        }
                    }
                }

                // The sorted set removes duplicates, so each address code is added once and in
                // sorted order.
                foreach (string addressCode in addressCodes)
                {
                    dependentObjects.Add(objectType, addressCode);
                }
            }

            return dependentObjects;
        }
        #endregion

        #region HistoryTable

        /// <summary>
        /// This table name is the one CleanHistory deletes from.
        /// </summary>
        [Table(nameof(SerializedItem) + "_History")]
        internal class History : SerializedItem, Common.IHistory
        {
            public History()
            {
                // Every new history record is stamped with the current UTC time and starts with an
                // Unknown action until the writer sets one.
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.Unknown;
            }

            /// <summary>
            /// The auto-incremented HistoryId is the history table's own key, so one item Pk can
            /// have many history rows.
            /// </summary>
            [SQLite.PrimaryKey]
            [SQLite.AutoIncrement]
            public int HistoryId
            {
                get => GetValue<int>(nameof(HistoryId));
                set => SetValue(nameof(HistoryId), value);
            }

            public DateTime? TimeStamp
            {
                get => GetValue<DateTime?>(nameof(TimeStamp));
                set => SetValue(nameof(TimeStamp), value);
            }

            /// <summary>
            /// The stored "Action" column shares its key with the Action enum, following the same
            /// pattern as Status.
            /// </summary>
            [SQLite.Column(nameof(Action))]
            [MaxLength(10)]
            public string ActionString
            {
                get => GetValue<string>(nameof(Action));
                set => SetValue(nameof(Action), value);
            }

            [SQLite.Ignore]
            public HistoryAction Action
            {
                get => GetEnum<HistoryAction>(nameof(Action));
                set => SetEnum(nameof(Action), value);
            }

            /// <summary>
            /// Id and Pk simply forward to the base class, so a history row computes its Pk
            /// fallback from ItemCode and SerialNumber just as the main entity does.
            /// </summary>
            public override int? Id
            {
                get => base.Id;
                set => base.Id = value;
            }

            public override string Pk
            {
                get => base.Pk;
                set => base.Pk = value;
            }
        }

        #endregion        
    }
}
