/*
 * Holds the outcome of sync runs. SyncServiceResult gathers a foreground sync's per-phase
 * statuses, its per-job results in a dictionary keyed by string, its down-synced entities and an
 * untyped message. BackgroundSyncServiceResult records one background job's status,
 * processed-record count, exception and messages. Both start in the Success state with empty
 * collections.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.LnConnection;

namespace Dorveren.MobileX.Common.Sync
{
    public class SyncServiceResult
    {
        public const string LONG_DOWN_SYNC_JOB = "LongDownSyncJob";
        public const string UP_SYNC_JOB = "UpSyncJob";
        public const string DOWN_SYNC_JOB = "DownSyncJob";
        public const string PARSE_JOB = "ParseJob";
        public const string DEPENDENT_SYNC_JOB = "DependentSYncJob";

        public SyncServiceStatus OverallSyncStatus { get; set; }
        public SyncServiceStatus UpSyncStatus { get; set; }
        public SyncServiceStatus ImageSyncStatus { get; set; }
        public SyncServiceStatus DownSyncStatus { get; set; }
        public Dictionary<string, SyncJobResult> SyncJobResults { get; set; }

        public int? DownSyncStatusId { get; set; }

        public List<SyncJobResult.ProcessedEntity> DownSyncEntities { get; set; }
        public object Message { get; set; }
        public LnWebConnectionResult LnWebConnectionResult { get; set; }
        public bool IsInitialLoad { get; set; }
        public bool IsLongDownSync { get; set; }
        public bool IsMigrationResult { get; set; }

        public SyncServiceResult()
        {
            // Only the overall status is set here; UpSyncStatus, ImageSyncStatus and
            // DownSyncStatus keep the enum's default value until assigned.
            OverallSyncStatus = SyncServiceStatus.Success;
            DownSyncEntities = new List<SyncJobResult.ProcessedEntity>();
            SyncJobResults = new Dictionary<string, SyncJobResult>();
        }
        public MessageResult GetMessageResult()
        {
            return MessageResult.GetMessageResult(Message, false);
        }
    }

    public class BackgroundSyncServiceResult
    {
        public string JobTitleLabelCode { get; set; }
        public SyncServiceStatus SyncStatus { get; set; }
        public int ProcessedRecords { get; set; }
        public System.Exception Exception { get; set; }
        public LnWebConnectionResult LnWebConnectionResult { get; set; }
        public List<object> Messages { get; set; }

        public BackgroundSyncServiceResult(JobTitle jobTitleLabelCode)
        {
            // Builds the label key by appending ".job.title" to the enum's LN string form, so a
            // value whose form is "Sync" yields "Sync.job.title".
            JobTitleLabelCode = Utils.EnumToLnString(jobTitleLabelCode) + ".job.title";
            SyncStatus = SyncServiceStatus.Success;
            ProcessedRecords = 0;
            Messages = new List<object>();
        }

        public bool IsSuccess
        {
            get
            {
                // Only these four statuses count as failure; Success and every other status make
                // IsSuccess true.
                return !(SyncStatus == SyncServiceStatus.Error || SyncStatus == SyncServiceStatus.Inactive || SyncStatus == SyncServiceStatus.Error_Ign_Now || SyncStatus == SyncServiceStatus.Error_Ign_Later);
            }
        }
    }
}
