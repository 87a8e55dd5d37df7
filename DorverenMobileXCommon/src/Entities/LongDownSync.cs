using System;
using System.Linq;
using SQLite;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Tracks a long download run. At most one run should be InProgress, and StartNew keeps that
    /// rule by removing the current one first.
    /// </summary>
    public class LongDownSync : Entity
    {
        /// <summary>
        /// PK of entity
        /// </summary>
		[PrimaryKey]
        [AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// LN String of <see cref="Status"/>
        /// </summary>
        [MaxLength(30)]
        [Column("LongSyncStatus")]
        public String LongSyncStatusString
        {
            get { return GetValue<String>("LongSyncStatus"); }
            set { SetValue("LongSyncStatus", value); }
        }

        /// <summary>
        /// <see cref="Status"/> of the Long Down Sync
        /// </summary>
        [Ignore]
        public Status LongSyncStatus
        {
            get { return GetEnum<Status>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// The server End Time.
        /// </summary>
        public DateTime? ServerEndTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// If the DownSync stop was initiated through an Initial Load
        /// </summary>
        public bool InitialLoad
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        
        /// <summary>
        /// Ends the long Down sync
        /// </summary>
        /// <param name="connection">The connection</param>
        public void End(IDataConnection connection)
        {
            // This writes back the same row with Ended status, so the finished run stays in the
            // table, unlike in-progress runs, which StartNew deletes.
            LongSyncStatus = Status.Ended;
            connection.WriteObject(this);
        }

        /// <summary>
        /// Deletes the active LongDownSync if any and Starts a new LongDownSync.
        /// Always use this method to start a new LongDownSync
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="serverEndTime">The server end timestamp.</param>
        /// <param name="initialLoad">if set to <c>true</c> [initial load].</param>
        public static void StartNew(IDataConnection connection, DateTime serverEndTime, bool initialLoad)
        {
            // Erase in progress LongDownSync
            RemoveInProgress(connection);

            // Create new LongDownSync
            LongDownSync newLongDownSync = new LongDownSync
            {
                LongSyncStatus = Status.InProgress,
                ServerEndTime = serverEndTime,
                InitialLoad = initialLoad
            };

            // Starting a new run deletes the previous InProgress row without ending it, so that
            // earlier run leaves no Ended record behind.
            connection.WriteObject(newLongDownSync);
        }

        /// <summary>
        /// Removes any Long Down Sync in progress
        /// </summary>
        /// <param name="connection">The Connection</param>
        public static void RemoveInProgress(IDataConnection connection)
        {
            var sqlStatement = "SELECT LDS.* " +
                                "FROM LongDownSync AS LDS " +
                                "WHERE LongSyncStatus = ?1";

            // In-progress rows are deleted, not marked Ended, so IsInProgress and GetInProgress
            // stop seeing them right away.
            var inProgressCollection = connection.Query<LongDownSync>(sqlStatement, Utils.EnumToLnString(Status.InProgress));
            foreach (var inProgress in inProgressCollection)
            {
                // Deleting each row found also clears any extra InProgress rows that might exist,
                // not only the first one.
                connection.DeleteObject(inProgress);
            }
        }

        
        /// <summary>
        /// Checks whether there is a Long Down In Progress
        /// </summary>
        /// <param name="connection">The connection</param>
        /// <returns></returns>
        public static bool IsInProgress(IDataConnection connection)
        {
            // Only the Id is selected because the check needs nothing but whether a row exists.
            var sqlStatement = "SELECT LDS.Id " +
                                "FROM LongDownSync AS LDS " +
                                "WHERE LongSyncStatus = ?1 " +
                                "LIMIT 1";

            var inProgress = connection.Query<LongDownSync>(sqlStatement, Utils.EnumToLnString(Status.InProgress)).FirstOrDefault();

            return (inProgress != null);
        }

        /// <summary>
        /// Gets the Long Down In Progress
        /// </summary>
        /// <param name="connection">The connection</param>
        /// <returns>The Long Down in progress</returns>
        public static LongDownSync GetInProgress(IDataConnection connection)
        {
            var sqlStatement = "SELECT LDS.* " +
                                "FROM LongDownSync AS LDS " +
                                "WHERE LongSyncStatus = ?1 " +
                                "LIMIT 1";

            // If several rows were InProgress, LIMIT 1 with no ORDER BY returns whichever one
            // SQLite reads first. Null means no run is active.
            return connection.Query<LongDownSync>(sqlStatement, Utils.EnumToLnString(Status.InProgress)).FirstOrDefault();
        }

        /// <summary>
        /// Defines the status of the Long Down Sync
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// The LongDown is in progress
            /// </summary>
            InProgress,
            /// <summary>
            /// The LongDown has ended
            /// </summary>
            Ended
        }
    }
}
