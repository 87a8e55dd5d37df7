/*
 * Parses cached down-sync data into the local store, using one XmlParser per job template, and
 * records which tables were processed. ParseAsync saves the status id, template list and
 * cancellation source in fields. DoParseAsync then keeps only the templates whose table has
 * pending object types in DownSyncCache, publishes DownSyncParsingStarted with that job count,
 * parses the jobs in order, and publishes DownSyncParsingFinished with the final status. In
 * queue-driven sync, each table that was parsed or had nothing to parse is flagged as updated and
 * marked parsed in the DownSyncQueue. IsInitialized only reports whether Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Sync
{
    public class ParseWorker
    {
        public ParseWorker()
        {
            IsInitialized = false;
        }

        /// <summary>
        /// Stores the connection and sets IsInitialized. DoParseAsync later replaces the stored
        /// connection with CommonAppCore.DataConnection, so parsing uses the shared connection
        /// either way.
        /// </summary>
        public void Initialize(IDataConnection dataConnection)
        {
            _dataConnection = dataConnection;
            IsInitialized = true;
        }

        public void Dispose()
        {
        }

        public bool IsInitialized { get; set; }

        /// <summary>
        /// Wraps DoParseAsync so that errors become a status instead of propagating. A user
        /// cancellation yields CancelledByUser, and any other exception yields SystemError with the
        /// exception as the message. In both cases the returned result is the fresh one created
        /// here, so entities processed before the exception are not reported.
        /// </summary>
        public async Task<SyncJobResult> ParseAsync(string jobName, LatestChangesLog latestChangesLogParameters, int syncStatusId, List<DownSyncJobTemplate> downSyncJobTemplateList, CancellationTokenSource cancellationTokenSource, SyncAction syncAction, bool forceInitialLoad = false, bool startedManually = false, string xmlParseJobName = null, string objectName = null, string objectKey = null)
        {
            // These are kept in fields because DoParseAsync reads them instead of taking them as
            // arguments, and a second call on the same instance overwrites them.
            _syncStatusId = syncStatusId;
            _downSyncJobTemplateList = downSyncJobTemplateList;
            _cancellationTokenSource = cancellationTokenSource;

            SyncJobResult syncJobResult = new SyncJobResult();
            SyncJobResult parseSyncServiceResult = new SyncJobResult();
            try
            {
                syncJobResult = await DoParseAsync(jobName, latestChangesLogParameters, forceInitialLoad, startedManually, syncAction, xmlParseJobName, false, objectName, objectKey);
            }
            catch (SyncCancelledByUserException ex)
            {
                Logger.Error(ex);
                syncJobResult.Status = SyncServiceStatus.CancelledByUser;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                syncJobResult.Status = SyncServiceStatus.SystemError;
                syncJobResult.Message = ex;
            }

            return syncJobResult;
        }

        private IDataConnection _dataConnection;
        private List<DownSyncJobTemplate> _downSyncJobTemplateList;
        private int _syncStatusId;
        private CancellationTokenSource _cancellationTokenSource;

        private async Task<SyncJobResult> DoParseAsync(string jobName, LatestChangesLog latestChangesLogResult, bool forceInitialLoad, bool startedManually, SyncAction syncAction, string xmlParseJobName = null, bool isUndoAction = false, string objectName = null, string objectKey = null)
        {
            var syncJobResult = new SyncJobResult();

            Logger.Sync("Parse started.");

            _dataConnection = CommonAppCore.DataConnection;

            syncJobResult.Status = SyncServiceStatus.InProgress;
            syncJobResult.Status = SyncServiceStatus.Success;

            // Object types with cached data waiting to be parsed; a job whose table is not among
            // them has nothing to parse.
            var objectTypesToParse = DownSyncCache.GetToProcessObjectTypes(CommonAppCore.DataConnection);

            List<DownSyncJobTemplate> processedJobs = new List<DownSyncJobTemplate>();

            //Remove from the parsing jobs list the XmlParseJobs that don't have a corresponding object file to be parsed => saves us time  ;)
            foreach (var item in _downSyncJobTemplateList)
            {
                // A job is kept only when its table has cached data and, if objectName is given,
                // its JobName equals objectName. For example, objectName "Orders" keeps only the
                // job named Orders, even if other tables have data.
                if (objectTypesToParse.Any(x => x.ObjectName == item.XmlParseJobTemplate.TableName))
                {
                    if (objectName == null || objectName == item.JobName)
                    {
                        processedJobs.Add(item);
                        continue;
                    }
                }

                //Empty File
                if (syncAction == SyncAction.DownSyncBasedOnDownSyncQueue)
                {
                    // Every job not kept, whether it lacks data or fails the objectName filter, is
                    // still reported as processed and marked parsed when the sync is driven by the
                    // down-sync queue, so its queue entry does not stay pending.
                    syncJobResult.AddProcessedEntity(item.XmlParseJobTemplate.TableName);
                    UpdateDownSyncQueue(syncAction, new List<SyncJobResult.ProcessedEntity>()
                    {
                        new SyncJobResult.ProcessedEntity() {Name = item.XmlParseJobTemplate.TableName}
                    });
                }
            }

            // SyncProgressDataRetainer takes this count as the total for parse progress.
            CommonAppCore.EventBus.PublishAsync(new DownSyncParsingStarted(this, processedJobs.Count));

            foreach (var downSyncJobTemplate in processedJobs)
            {
                // A new parser is built for each template, carrying the job name, connection,
                // cancellation source, status id and flags; ParseFromCache does the actual work
                // for that template.
                XmlParser parser = new XmlParser(jobName, _dataConnection, _cancellationTokenSource, downSyncJobTemplate.XmlParseJobTemplate, downSyncJobTemplate, _syncStatusId, downSyncJobTemplate.JobName, syncAction, forceInitialLoad, startedManually);
                var parseSyncServiceResult = parser.ParseFromCache(downSyncJobTemplate, isUndoAction, objectKey);
                if (parseSyncServiceResult.Status == SyncServiceStatus.Success)
                {
                    // If ProcessedEntities is null, rows is null and rows > 0 is false, so the
                    // result is treated like an empty file.
                    var rows = parseSyncServiceResult?.ProcessedEntities?.Count;

                    if (rows > 0)
                    {
                        syncJobResult.AddProcessedEntities(parseSyncServiceResult?.ProcessedEntities);
                        UpdateDownSyncQueue(syncAction, parseSyncServiceResult?.ProcessedEntities);
                    }

                    //Empty file
                    else if (syncAction == SyncAction.DownSyncBasedOnDownSyncQueue)
                    {
                        syncJobResult.AddProcessedEntity(downSyncJobTemplate.XmlParseJobTemplate.TableName);
                        UpdateDownSyncQueue(syncAction, new List<SyncJobResult.ProcessedEntity>()
                        {
                            new SyncJobResult.ProcessedEntity(){Name = downSyncJobTemplate.XmlParseJobTemplate.TableName}
                        });
                    }
                }
                else
                {
                    // The first failing job stops the loop. Later jobs are not parsed, and the
                    // failing status and message become the overall result, while entities from
                    // earlier jobs stay recorded.
                    syncJobResult.Status = parseSyncServiceResult.Status;
                    syncJobResult.Message = MessageResult.GetMessageResult(parseSyncServiceResult.Message, true);
                    break;
                }
            }

            // Published on both success and failure, carrying the final status.
            CommonAppCore.EventBus.PublishAsync(new DownSyncParsingFinished(this, syncJobResult.Status));

            return syncJobResult;
        }

        /// <summary>
        /// Does nothing outside queue-driven sync. Otherwise, for each entity name, it flags the
        /// feature data as updated and then sets the queue entry to parsed, in that order.
        /// </summary>
        private void UpdateDownSyncQueue(SyncAction SyncAction, List<SyncJobResult.ProcessedEntity> processedEntities)
        {
            //Update DDBISQ
            if (SyncAction == SyncAction.DownSyncBasedOnDownSyncQueue)
            {
                foreach (var entry in processedEntities)
                {
                    FeatureDataUpdate.SetObjectsUpdated(CommonAppCore.DataConnection, entry.Name);
                    DownSyncQueue.SetStatusToParsed(CommonAppCore.DataConnection, entry.Name);
                }
            }
        }
    }
}
