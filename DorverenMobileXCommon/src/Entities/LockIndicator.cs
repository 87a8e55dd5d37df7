using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// The LockIndicatorEntity.
    /// </summary>
    public class LockIndicator : UpdatableEntity
    {
        /// <summary>
        /// Creates a new instance of a <see cref="LockIndicator"/>.
        /// </summary>
        public LockIndicator() : base()
        {
            // The constructor stamps RecordDate, and Insert stamps it again right before the row
            // is written.
            RecordDate = DateTimeUtils.GetUtcNow();
        }

        /// <summary>
        /// Gets the Id. The Id is the primary key on the LockIndicator SQL table.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the ObjectType.
        /// </summary>
        /// <value>
        /// Maximum Length: 40
        /// </value>
        [MaxLength(40)]
        [Indexed(Name = "LockIndicator_LockKey", Order = 1, Unique = true)]
        public string ObjectType
        {
            // The four LockKey columns together form one unique index, so a second lock with the
            // same ObjectType, ObjectPk, EntityType and EntityPk is rejected by the table itself.
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the ObjectPk. When LN sends the Lock message it also sends the object PK as a string in LngMessageId.
        /// </summary>
        [Indexed(Name = "LockIndicator_LockKey", Order = 2, Unique = true)]
        public string ObjectPk
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the EntityType.
        /// </summary>
        /// <value>
        /// Maximum Length: 40
        /// </value>
        [MaxLength(40)]
        [Indexed(Name = "LockIndicator_LockKey", Order = 3, Unique = true)]
        public string EntityType
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the EntityPk. When LN sends the Lock message it also sends the object PK as a string in LngMessageId.
        /// </summary>
        [Indexed(Name = "LockIndicator_LockKey", Order = 4, Unique = true)]
        public string EntityPk
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        ///  Gets or sets the RecordDate.
        /// </summary>
        public DateTime? RecordDate
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Inserts a lock in the database only if the object is not yet locked
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="objectType"></param>
        /// <param name="objectPk"></param>
        /// <param name="entityType"></param>
        /// <param name="entityPk"></param>
        /// <returns></returns>
        public static WriteResult UniqueInsert(IDataConnection connection, string objectType, string objectPk, string entityType, string entityPk)
        {
            WriteResult result = new WriteResult();
            // Reading first avoids violating the unique LockKey index, but the check and the
            // insert are separate steps, not one atomic operation.
            string sql = "SELECT * FROM LockIndicator WHERE ObjectType=? AND ObjectPk=? AND EntityType=? AND EntityPk=? LIMIT 1";
            List<LockIndicator> resultCollection = connection.Query<LockIndicator>(sql, objectType, objectPk, entityType, entityPk);

            // When the lock already exists, the WriteResult comes back at its default state and
            // nothing is written or published.
            if (resultCollection.Count == 0)
            {
                result = Insert(connection, objectType, objectPk, entityType, entityPk);
            }

            return result;
        }

        /// <summary>
        /// Inserts a new record.
        /// </summary>
        /// <param name="connection">The data connection.</param>
        /// <param name="objectType"></param>
        /// <param name="objectPk"></param>
        /// <param name="entityType"></param>
        /// <param name="entityPk"></param>
        /// <returns>
        /// The <see cref="WriteResult"/>.
        /// </returns>
        private static WriteResult Insert(IDataConnection connection, string objectType, string objectPk, string entityType, string entityPk)
        {
            LockIndicator lock_ = new LockIndicator()
            {
                ObjectType = objectType,
                ObjectPk = objectPk,
                EntityType = entityType,
                EntityPk = entityPk
            };
            return lock_.Insert(connection);
        }

        /// <summary>
        /// Inserts the value of this object in the database
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public WriteResult Insert(IDataConnection connection)
        {
            WriteResult result = new WriteResult();
            // This stamp is what DeleteSuccessfulUpSyncs compares against. Only UpSyncQueue rows
            // recorded at or after this moment can release the lock.
            RecordDate = DateTimeUtils.GetUtcNow();
            connection.Insert(this);
            // The event is published only after a row received an Id. Without an Id the result
            // stays at its default state and no event is raised.
            if (Id.HasValue)
            {
                result.WriteState = WriteState.Written;
                result.Id = Id.Value;
                //Publish Lock Data change Event so that we are able to refresh task bar icons.
                CommonAppCore.EventBus.Publish(new LockDataChanged(this));
            }

            return result;
        }

        /// <summary>
        /// Deletes all the locks where the transport status or requeue status have been successful and the record date is older that the record date of the most rceent tranport status
        /// Advanced Join between LockIndicator and UpSyncQueue where they refer to the same object type and entity and also to the same ObjectPK and EntityPk
        /// Where the transport status or the requequeue status equals 0 are all locks that at least SOMEONE has requested to upsync
        /// Where the transport status or the requequeue status equlas 2 are the locks that at least one transport status OR requeue status was successful
        /// Therefore any of the locks in with 0 exclude the ones with 2, leaving ONLY those with 2. Also added that the UpSyncQueue.RecordDate >= the LockIndicator.RecordDate to be safe.
        /// Returns the count of deleted locks.
        /// </summary>
        /// <param name="connection">the connection used to query</param>
        /// <returns>count of deleted locks</returns>
        public static int DeleteSuccessfulUpSyncs(IDataConnection connection)
        {
            // A lock is deleted when at least one UpSyncQueue row for its object and entity,
            // written at or after the lock, has succeeded or been deleted by requeue. No such row
            // may still be pending. ObjectPk is not part of the join, so the match uses
            // ObjectType, EntityType and EntityPk only.
            string sqlStatement =
                        "DELETE FROM LockIndicator " +
                        "WHERE Id IN (" +
                        " SELECT DISTINCT LIR.Id" +
                        " FROM LockIndicator AS LIR" +
                        " LEFT JOIN UpSyncQueue AS USQ ON USQ.ObjectName = LIR.ObjectType AND USQ.Entity = LIR.EntityType AND USQ.EntityPk = LIR.EntityPk" +
                        " WHERE (USQ.TransportStatus = @status OR COALESCE(USQ.RequeueStatus,'') = @requeuestatus)" +
                        " AND USQ.RecordDate >= LIR.RecordDate" +
                        " AND LIR.Id NOT IN (" +
                        " SELECT DISTINCT LIR.Id" +
                        " FROM LockIndicator AS LIR" +
                        " LEFT JOIN UpSyncQueue AS USQ ON USQ.ObjectName = LIR.ObjectType AND USQ.Entity = LIR.EntityType AND USQ.EntityPk = LIR.EntityPk" +
                        " WHERE (USQ.TransportStatus <> @status AND COALESCE(USQ.RequeueStatus,'') <> @requeuestatus)" +
                        " AND USQ.RecordDate >= LIR.RecordDate" +
                        " )" +
                        " )";

            DataCommand cmd = new DataCommand(connection, sqlStatement);
            // Statuses are bound as the same strings that are stored, by using EnumToLnString.
            cmd.Bind("@status", Utils.EnumToLnString(UpSyncTransportStatus.Success));
            cmd.Bind("@requeuestatus", Utils.EnumToLnString(UpSyncRequeueStatus.Deleted));

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the Locks Data base on the object type.
        /// </summary>
        /// <param name="connection">The connection used to query.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="objectPk">The object pk.</param>
        /// <returns>Deleted record count.</returns>
        public static int DeleteByObject(IDataConnection connection, string objectType, string objectPk)
        {
            string sqlStatement = "DELETE FROM LockIndicator WHERE [ObjectType] = @objectType AND [ObjectPk] = @objectPk";

            DataCommand cmd = new DataCommand(connection, sqlStatement);
            cmd.Bind("@objectType", objectType);
            cmd.Bind("@objectPk", objectPk);

            var resultCount = cmd.ExecuteNonQuery();

            // The refresh event is published only when rows were actually removed, and it is not
            // awaited, so the method returns without waiting for listeners.
            if (resultCount > 0)
                CommonAppCore.EventBus.PublishAsync(new RefreshTaskBarIcons(new LockIndicator()));

            return resultCount;
        }

        /// <summary>
        /// Deletes the Locks Data base on the entity type.
        /// </summary>
        /// <param name="connection">The connection used to query.</param>
        /// <param name="entityType">Type of the entity.</param>
        /// <param name="entityPk">The entity pk.</param>
        /// <returns>Deleted record count.</returns>
        public static int DeleteByEntity(IDataConnection connection, string entityType, string entityPk)
        {
            string sqlStatement = "DELETE FROM LockIndicator WHERE [EntityType] = @entityType AND [EntityPk] = @entityPk";

            DataCommand cmd = new DataCommand(connection, sqlStatement);
            cmd.Bind("@entityType", entityType);
            cmd.Bind("@entityPk", entityPk);

            var resultCount = cmd.ExecuteNonQuery();

            if (resultCount > 0)
                CommonAppCore.EventBus.PublishAsync(new RefreshTaskBarIcons(new LockIndicator()));

            return resultCount;
        }

        /// <summary>
        /// Checks whether a lock object exists for the conditions passed in
        /// </summary>
        /// <param name="objectType"></param>
        /// <param name="objectPk"></param>
        /// <returns></returns>
        public static bool IsLocked(string objectType = null, string objectPk = null)
        {
            // If either argument is null, both are ignored and the check asks whether any lock
            // exists at all.
            if (objectType == null || objectPk == null)
                return IsLocked();

            string sql = "SELECT Id FROM LockIndicator WHERE ObjectType = ? AND ObjectPk = ? LIMIT 1";
            return CommonAppCore.DataConnection.Query<LockIndicator>(sql, objectType, objectPk).Count > 0;
        }

        /// <summary>
        /// Checks whether a lock object exists for the conditions passed in
        /// </summary>
        /// <returns></returns>
        private static bool IsLocked()
        {
            string sql = "SELECT Id FROM LockIndicator LIMIT 1";
            return CommonAppCore.DataConnection.Query<LockIndicator>(sql).Count > 0;
        }
    }
}
