using Dorveren.MobileX.Common.Sync;
using SQLite;
using System;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// One row per sync job, linked to the sync run that started it through SyncStatusId, and
    /// rewritten as the job moves forward.
    /// </summary>
    public class SyncJobStatus : Entity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncJobStatus"/> class.
        /// </summary>
        public SyncJobStatus()
        {
            // A new job starts as Undetermined with nothing processed, and
            // WriteInitialSyncJobStatus replaces the status with InProgress.
            Status = SyncServiceStatus.Undetermined;
            ProcessedRecords = 0;
        }

        /// <summary>
        /// Gets the Id.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public override int? Id
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Points to the Sync Status Id that initated the dwons ync in the first place
        /// </summary>
        public int SyncStatusId
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// String version of <see cref="SyncType"/>.
        /// </summary>
        /// <value>
        /// Maximum Length: 30
        /// </value>
        [MaxLength(30)]
        [Column("SyncType")]
        public string SyncTypeString
        {
            get { return GetValue<string>("SyncType"); }
            set { SetValue("SyncType", value); }
        }

        /// <summary>
        /// Gets or sets the type of the Job.
        /// </summary>
        [Ignore]
        public SyncJobStatus.Type SyncType
        {
            get { return GetEnum<SyncJobStatus.Type>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// Spawned job name
        /// </summary>
        public string JobName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The filter for the Down Sync used to create 
        /// </summary>
        /// <value>
        /// Maximum Length: 10,000
        /// </value>
        [MaxLength(10000)]
        public string Filter
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Number of total Records in the sync job at start
        /// </summary>
        [Ignore]
        public int MetaDataRecordCount { get; set; }

        /// <summary>
        /// The processed records so far
        /// </summary>
        public int ProcessedRecords
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The skipped records so far
        /// </summary>
        public int SkippedRecords
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the Last Successful Committed Entity key 
        /// </summary>
        /// <value>
        /// Maximum Length: 100
        /// </value>
        [MaxLength(100)]
        public string LastCommittedKey
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Any specific download Instructions for Down Sync Type Jobs
        /// </summary>
        [MaxLength(1000)]
        public string JobSpecifications
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// String version of <see cref="Status"/>.
        /// </summary>
        /// <value>
        /// Maximum Length: 20
        /// </value>
        [MaxLength(20)]
        [Column("Status")]
        public string StatusString
        {
            get { return GetValue<string>("Status"); }
            set { SetValue("Status", value); }
        }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        [Ignore]
        public SyncServiceStatus Status
        {
            get { return GetEnum<SyncServiceStatus>(); }
            set { SetEnum(value); }
        }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        public DateTime? StartTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the finish time.
        /// </summary>
        public DateTime? FinishTime
        {
            get { return GetValue<DateTime?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        /// <value>
        /// Maximum length: 20
        /// </value>
        [MaxLength(20)]
        public string ErrorCode
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the error text.
        /// </summary>
        /// <value>
        /// Maximum Length: 200
        /// </value>
        [MaxLength(200)]
        public string ErrorText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the error details.
        /// </summary>
        /// <value>
        /// Maximum Length: 10,000
        /// </value>
        [MaxLength(10000)]
        public string ErrorDetails
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the error xml
        /// </summary>
        public string ErrorXml
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Gets or sets the record date.
        /// </summary>
        public DateTime RecordDate
        {
            get { return GetValue<DateTime>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Defines the type of sync job represented by this status record
        /// </summary>
        public enum Type
        {
            Unknown,
            DownSync,
            DownSyncParse,
            UpSync,
            ImageSync,
            DocumentMetaDataDownSync,
            DocumentDownSync,
            LabelDownSync,
        }

        /// <summary>
        /// Writes the initial sync job status.
        /// </summary>
        /// <param name="connection">The database connection to use.</param>
        /// <param name="syncStatusId">The sync status id that started this whole sync.</param>
        /// <param name="syncType">Type of the sync.</param>
        /// <param name="jobName">The job name</param>
        /// <returns>
        /// A reference to the initial <see cref="SyncJobStatus"/>.
        /// </returns>
        public static SyncJobStatus WriteInitialSyncJobStatus(IDataConnection connection, int syncStatusId, Type syncType = Type.DownSync, string jobName = null, string filter = null, int metaDataRecordCount = 0)
        {
            SyncJobStatus initialStatus = new SyncJobStatus()
            {
                SyncType = syncType,
                SyncStatusId = syncStatusId,
                Status = SyncServiceStatus.InProgress,
                StartTime = DateTimeUtils.GetUtcNow(),
                JobName = jobName,
                Filter = filter,
                MetaDataRecordCount = metaDataRecordCount
            };
            
            // Write stamps RecordDate and fills in Id, so the returned instance can be updated in
            // place later.
            initialStatus.Write(connection);
            return initialStatus;
        }

        /// <summary>
        /// Updates the sync status with the results.
        /// </summary>
        /// <param name="syncJobResult">
        /// The sync result.
        /// </param>
        public void UpdateSyncStatus(IDataConnection connection, SyncJobResult syncJobResult)
        {
            this.Status = syncJobResult.Status;
            this.FinishTime = DateTimeUtils.GetUtcNow();
            // ProcessedRecords is overwritten with the result's total, not added to it.
            // SkippedRecords is left unchanged.
            this.ProcessedRecords = syncJobResult.TotalProcessed;
            this.Write(connection);
        }

        /// <summary>
        /// Gets the latest recorded processed ServiceOrder count
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="syncStatusId"></param>
        /// <returns></returns>
        public static int GetProcessedServiceOrderCount(IDataConnection connection, int syncStatusId)
        {
            int processedServiceOrderCount = 0;
            // The job name 'ServiceOrder' is matched as fixed text, so jobs written with any other
            // JobName are not counted.
            var sqlStatement = "SELECT ProcessedRecords FROM SyncJobStatus " +
                               "WHERE SyncStatusId = ? AND SyncType = ? AND JobName = 'ServiceOrder'";
            var results = connection.Query<SyncJobStatus>(sqlStatement, syncStatusId, Utils.EnumToLnString(Type.DownSync));
            // Returns 0 when no row matches. If several match, the first row returned is used,
            // with no ordering, so "latest" is not guaranteed.
            if (results.Count > 0)
            {
                processedServiceOrderCount = results.FirstOrDefault().ProcessedRecords;
            }

            return processedServiceOrderCount;
        }


        /// <summary>
        /// Writes this instance.
        /// The database connection to use.
        /// <returns>The entity PK</returns>
        /// </summary>
        public int? Write(IDataConnection connection)
        {
            // Every write refreshes RecordDate in UTC, so it shows the last change and not when
            // the job was created.
            RecordDate = DateTimeUtils.GetUtcNow();
            connection.WriteObject(this);
            return Id;
        }
    }
}
