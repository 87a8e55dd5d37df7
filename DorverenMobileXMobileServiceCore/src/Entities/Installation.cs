/*
 * Holds one installation line of an installation group as a SQLite row, plus an
 * Installation_History table written alongside each change. Insert, Save and Delete hand the
 * record to the data connection together with a readable identifier built from the group code,
 * item and serial number. Submit picks rows whose local change time is newer than their upload
 * queue entry and saves them again with queue updating on, then publishes an EntitySubmitted
 * event. Delete reads the row with a computed sync flag first, because that flag decides how the
 * connection removes it. Table clearing is gated by feature flags shared with InstallationGroup.
 */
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
    public class Installation : SubmittableEntity
    {
        #region Base Properties

        // - see: https://www.sqlite.org/lang_createtable.html#rowid
        public override int? Id { get { return null; } set { } }


        [PrimaryKey]
        [MaxLength(255)]
        public override string Pk
        {
            get { return GetValue<string>(nameof(Pk)) ?? GetInstallationPk(InstallationGroupCode, Line); }
            set { SetValue<string, InstallationGroup>(nameof(Pk), value); }
        }

        /// <summary>
        /// The three Indexed attributes share the name Installation_LogicalKey, so group code, item
        /// and serial number form one composite index in orders 1 to 3; Line is not part of it.
        /// </summary>
        [MaxLength(9)]
        [Indexed(Name = "Installation_LogicalKey", Order = 1)]
        public string InstallationGroupCode
        {
            get { return GetValue<string>(nameof(InstallationGroupCode)); }
            set { SetNewValue(value, nameof(InstallationGroupCode)); }
        }

        public int Line
        {
            get { return GetValue<int>(nameof(Line)); }
            set { SetNewValue(value, nameof(Line)); }
        }

        [MaxLength(47)]
        [Indexed(Name = "Installation_LogicalKey", Order = 2)]
        public string Item
        {
            get { return GetValue<string>(nameof(Item)); }
            set { SetNewValue(value, nameof(Item)); }
        }

        [MaxLength(30)]
        [Indexed(Name = "Installation_LogicalKey", Order = 3)]
        public string SerialNumber
        {
            get { return GetValue<string>(nameof(SerialNumber)); }
            set { SetNewValue(value, nameof(SerialNumber)); }
        }

        public int NumberOfItems
        {
            get { return GetValue<int>(nameof(NumberOfItems)); }
            set { SetNewValue(value, nameof(NumberOfItems)); }
        }

        [Column("Status"), MaxLength(30)]
        public string StatusString
        {
            // StatusString is the stored "Status" column and reads and writes the same value key
            // as the ignored Status enum, so both properties always show one value.
            get { return GetValue<string>(nameof(Status)); }
            set { SetValue(nameof(Status), value); }
        }

        [Ignore]
        public InstallationStatus Status
        {
            get { return GetEnum<InstallationStatus>(nameof(Status)); }
            set { SetEnum(nameof(Status), value); }
        }

        public DateTime? StatusTime
        {
            get { return GetValue<DateTime?>(nameof(StatusTime)); }
            set { SetNewValue(value, nameof(StatusTime)); }
        }

        #endregion

        #region Local Commands

        /// <summary>
        /// Insert the model in the standard entity state
        /// </summary>
        /// <param name="connection"></param>
        /// <returns>WriteResult</returns>
        public WriteResult Insert(IDataConnection connection)
        {
            // The state is forced to New here, so callers need not set it before inserting.
            State = UpdatableEntityState.New;
            string readableIdentifier = GetReadableIdentifier(connection);
            return connection.Insert<Installation, History>(this, readableIdentifier);
        }

        public WriteResult Save(IDataConnection connection, WriteAction writeAction = WriteAction.Default, bool updateUpSyncQueue = false, bool autoUpdateLocalChangeTime = true, bool clearDirtyFields = false)
        {
            // Stamping LocalChangeTime is what makes the row match SubmitQuery later; the same
            // flag is passed on to Write.
            if (autoUpdateLocalChangeTime) LocalChangeTime = DateTimeUtils.GetUtcNow();
            Logger.JobQueue("START WRITE INSTALLATION UPDATE");
            string readableIdentifier = GetReadableIdentifier(connection);
            var response =  connection.Write<Installation, History>(this, readableIdentifier, writeAction: writeAction, updateUpSyncQueue: updateUpSyncQueue, autoUpdateLocalChangeTime: autoUpdateLocalChangeTime, clearDirtyFields: clearDirtyFields);
            Logger.JobQueue("READY WRITE INSTALLATION UPDATE");
            return response;
        }

        /// <summary>
        /// Delete the model physically from the db only if it states are New...
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="objectKey"></param>
        /// <returns></returns>
        public static DeleteResult Delete(IDataConnection connection, IPrimaryKey objectKey)
        {
            DeleteResult deleteResult = null;
            // At most one row can match the Pk, and it carries the computed HasBeenSynced flag;
            // when none is found nothing is deleted and null is returned.
            var entity = InstallationDeleteModel.GetLocalDeletionList(connection, objectKey.Pk).FirstOrDefault();
            if (entity != null)
            {
                string readableIdentifier = entity.GetReadableIdentifier(connection);
                // The final argument is false only for a record that is still New and has no queue
                // entry in Error or Queued status, and true in every other case.
                deleteResult = connection.Delete<Installation, History>("Installation", entity.Pk, "InstallationGroup", entity.InstallationGroupCode, readableIdentifier, null, null, !(entity.State == UpdatableEntityState.New && !entity.HasBeenSynced));
            }
            return deleteResult;
        }

        /// <summary>
        /// Submit local modifications to server...
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="entity"></param>
        public static void Submit(IDataConnection connection, object entity = null)
        {
            var submitQuery = SubmitQuery(connection, entity);
            foreach (var record in submitQuery)
            {
                // A record that is not New, or already has an UpSyncQueueId, is written as Update;
                // only a New record with no queue id uses Default.
                var writeAction = record.State != UpdatableEntityState.New || record.UpSyncQueueId.HasValue ? WriteAction.Update : WriteAction.Default;
                // Arguments: queue updating on, automatic change time off so the stamp that
                // selected the row is kept, and dirty fields cleared.
                record.Save(connection, writeAction, true, false, true);
            }
            // The event is published only when at least one record was saved.
            if (submitQuery.Count > 0)
            {
                CommonAppCore.EventBus.PublishAsync(new EntitySubmitted("Installation"));
            }
        }

        public static bool SubmitExists(IDataConnection connection)
        {
            return SubmitQuery(connection, oneRecord: true).FirstOrDefault() != null;
        }

        private static List<Installation> SubmitQuery(IDataConnection connection, object entity = null, bool oneRecord = false)
        {
            // A row is picked when it has a local change time and either has no queue id, or its
            // queue entry exists and is older than the row's change time; a queue id pointing to a
            // missing queue row excludes the row.
            string query = @"SELECT INS.* FROM Installation AS INS LEFT JOIN UpSyncQueue AS USQ ON USQ.Id = INS.UpSyncQueueId WHERE INS.LocalChangeTime IS NOT NULL AND (INS.UpSyncQueueId IS NULL OR (USQ.Id IS NOT NULL AND USQ.LocalChangeTime < INS.LocalChangeTime))";
            if (oneRecord) query += " LIMIT 1 ";
            return connection.Query<Installation>(query);
        }

        #endregion
        #region Table Maintenance

        public static void DeleteAllIfApplicable(IDataConnection dataConnection)
        {
            // Nothing happens unless PerformanceImprovements is active; the table is then emptied
            // only when the InstallationView feature is neither active nor waiting in a feature
            // data update.
            if (!FeatureActive.Instance.IsActive("PerformanceImprovements")) return;
            bool hasInstallationLookup = FeatureActive.Instance.IsActive("InstallationView") || FeatureDataUpdate.ToUpdateFeatureExists(dataConnection, "InstallationView");
            if (!hasInstallationLookup)
                dataConnection.DeleteAll<Installation>();
        }

        /// <summary>
        /// Adds the computed HasBeenSynced column that Delete uses to choose how the row is
        /// removed.
        /// </summary>
        public class InstallationDeleteModel : Installation
        {
            public bool HasBeenSynced
            {
                get { return GetValue<bool>(nameof(HasBeenSynced)); }
                set { SetValue(nameof(HasBeenSynced), value); }
            }

            public static List<InstallationDeleteModel> GetLocalDeletionList(IDataConnection connection, string installationPk)
            {
                // The LEFT JOIN keeps installations with no queue rows; for them the IS NOT NULL
                // test makes the expression 0, and MAX over all joined rows gives 1 if any entry
                // has status ?2 (Error) or ?3 (Queued).
                string query = @"SELECT DISTINCT 
                     INS.* 
                   , MAX(USQ.TransportStatus IS NOT NULL AND (USQ.TransportStatus = ?2 OR USQ.TransportStatus = ?3)) AS HasBeenSynced
                FROM Installation AS INS
                LEFT JOIN UpSyncQueue AS USQ ON INS.Pk = USQ.EntityPk
                WHERE INS.Pk = ?1
                GROUP BY INS.Pk";
                return connection.Query<InstallationDeleteModel>(query, new object[] { installationPk, UpSyncTransportStatus.Error.EnumToLnString(), UpSyncTransportStatus.Queued.EnumToLnString() }).ToList();
            }
        }

        #endregion

        #region Maintenance (Optional)

        /// <summary>
        /// Reporting the group as object type and its code as object pk files each installation
        /// under its InstallationGroup; the line number serves as entity key.
        /// </summary>
        public override string GetObjectType() { return "InstallationGroup"; }

        /// <summary>
        /// Specify the object pk for this entity
        /// </summary>
        /// <returns></returns>
        public override string GetObjectPk() { return this.InstallationGroupCode; }

        /// <summary>
        /// Specify the entity key as displayed in data updates
        /// </summary>
        /// <returns></returns>
        public override string GetEntityKey() { return this.Line.ToString(); }
        public static string GetInstallationPk(string installationGroupCode, int line) { return $"{installationGroupCode}{Entity.PKS}{line}"; }
        /// <summary>
        /// Every history row of the given group code is removed, and the count returned is of all
        /// rows left in Installation_History, across every group.
        /// </summary>
        public static int CleanHistory(IDataConnection connection, string objectPk)
        {
            var pk = objectPk;
            string deleteExcessHistory = "DELETE FROM Installation_History WHERE InstallationGroupCode = @pk";
            var deleteCommand = new DataCommand(connection, deleteExcessHistory);
            deleteCommand.Bind("@pk", pk);
            deleteCommand.ExecuteNonQuery();
            return RecordCount.GetRecordCount(connection, "Installation_History");
        }

        #endregion

        #region Additional Information

        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return GetReadableIdentifier(connection, default(ReadableIdentifierType), null);
        }

        /// <summary>
        /// The description is Item and SerialNumber joined by a space and trimmed, so item "P1"
        /// with an empty serial gives "P1"; the composed text is then wrapped as an Installation
        /// entity line.
        /// </summary>
        public string GetReadableIdentifier(IDataConnection dataConnection, ReadableIdentifierType layout = default(ReadableIdentifierType), string customIdentifierSeparator = null)
        {
            var readableIdentifier = InstallationReadableIdentifier.GetInstallation(dataConnection, this);
            string identifier = Model.ComposeReadableIdentifier(nameof(Installation), readableIdentifier.InstallationGroupCode, readableIdentifier.Description, layout, customIdentifierSeparator);
            identifier = Model.ComposeEntityReadableIdentifierLine("Installation", identifier);
            return identifier;
        }

        private class InstallationReadableIdentifier : Model
        {
            public string InstallationGroupCode { get; set; }
            public string Description { get; set; }

            public static InstallationReadableIdentifier GetInstallation(IDataConnection dataConnection, Installation installation)
            {
                var readableIdentifier = new InstallationReadableIdentifier();
                readableIdentifier.InstallationGroupCode = installation.InstallationGroupCode;
                readableIdentifier.Description = (installation.Item + " " + installation.SerialNumber).Trim();
                return readableIdentifier;
            }
        }

        #endregion
        #region History Entity

        /// <summary>
        /// Shares every Installation column and adds an auto-increment HistoryId, a timestamp and
        /// an action; new entries default to the current UTC time and Update.
        /// </summary>
        [Table("Installation_History")]
        internal class History : Installation, IHistory
        {
            #region IHistory implementation

            public History()
            {
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.Update;
            }

            [PrimaryKey, AutoIncrement]
            public int HistoryId
            {
                get { return GetValue<int>(nameof(HistoryId)); }
                set { SetValue(nameof(HistoryId), value); }
            }

            public DateTime? TimeStamp
            {
                get { return GetValue<DateTime?>(nameof(TimeStamp)); }
                set { SetValue(nameof(TimeStamp), value); }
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
                get { return GetEnum<HistoryAction>(nameof(Action)); }
                set { SetEnum(nameof(Action), value); }
            }

            #region Properties of the building blocks (ObjectBase, Entity, UpdatableEntity)

            /// <summary>
            /// These overrides only forward to Installation's accessors, so Id stays null and Pk
            /// keeps its derived fallback in history rows.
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

            #endregion

            #endregion
        }

        public static void TableMaintenance(IDataConnection connection, bool recreateTables)
        {
            // Maintains the Installation table and its history table together, recreating them
            // when recreateTables is true.
            connection.MaintainEditableTable<Installation, Installation.History>(recreateTables);
        }

        #endregion
    }
}
