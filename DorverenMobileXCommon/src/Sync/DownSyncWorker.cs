/*
 * Runs one down-sync pass: it builds a list of download jobs from the job templates, refreshes
 * document hub parameters, then works through the templates in order, requesting each job's data
 * from the backend in filter batches and storing every received XML chunk in the DownSyncCache
 * table. Jobs come from one of three sources: server sync objects, a single object name with an
 * optional key, or an xml parse job name. A per-job SyncJobStatus record is created before each
 * request. The chunk callback and the status helpers then update it through the shared
 * _syncJobStatus and _lastProcessedJobPrimaryKey fields. Progress and start/finish events go to
 * the application event bus, and a cancellation request aborts the running list request and
 * surfaces as CancelledByUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using System.Threading.Tasks;

using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.LnConnection;

using Dorveren.LN.WebClient.Bde;
using TinyMessenger;

namespace Dorveren.MobileX.Common.Sync
{
    //
    // Class: DownSyncWorker
    //
    public class DownSyncWorker
    {
        // Members
        private string _jobName;
        /// <summary>
        /// Templates for the current run; the job list is built from these, and their order also
        /// decides the order in which jobs are processed.
        /// </summary>
        private List<DownSyncJobTemplate> _downSyncJobTemplateList;
        /// <summary>
        /// Jobs built by one of the PrepairJobList overloads; each call replaces this list rather
        /// than appending to it.
        /// </summary>
        private List<DownSyncJob> _downSyncJobList = new List<DownSyncJob>();
        /// <summary>
        /// Job currently being processed; BdeTimer_Elapsed reads its object name, so it must be set
        /// before that handler can run.
        /// </summary>
        private DownSyncJob _currentDownSyncJob = null;
        /// <summary>
        /// When true, the sync objects behind a job's filter keys are removed from
        /// DownSyncObjectQueue once their data has been requested or handled.
        /// </summary>
        private bool _updateDownSyncObjectQueue = false;
        /// <summary>
        /// Ticks added by BdeTimer_Elapsed on top of the real record count; reset to zero before
        /// each server request.
        /// </summary>
        private int _bdeProgressCounter = 0;

        /// <summary>
        /// Event bus subscription token kept by the worker.
        /// </summary>
        private TinyMessageSubscriptionToken _eventBusToken = null;
        /// <summary>
        /// Record progress of the current server request; reset before each batch request and
        /// advanced once per stored record.
        /// </summary>
        private Progress _downSyncDataRequestProgress;

        /// <summary>
        /// Status record of the job in progress; stays null for ParseOnly runs, and the
        /// UpdateSyncJobStatus helpers require it to be set.
        /// </summary>
        private SyncJobStatus _syncJobStatus = null;
        /// <summary>
        /// Primary key of the last record stored; written to the status record as LastCommittedKey
        /// on every status update.
        /// </summary>
        private string _lastProcessedJobPrimaryKey = null;
        private int _syncStatusId;

        /// <summary>
        /// Checked inside the chunk callback; a cancellation aborts the backend list request and
        /// throws OperationCanceledException.
        /// </summary>
        private CancellationToken _cancellationToken;
        private CancellationTokenSource _cancellationTokenSource;

        private IDataConnection _connection;

        //
        // Function: DownSync
        //
        public async Task<SyncJobResult> DownSyncAsync(
            string jobName,
            List<SyncObject> syncObjects,
            int syncStatusId,
            List<DownSyncJobTemplate> downSyncJobTemplateList,
            CancellationTokenSource cancellationTokenSource,
            DownSyncAction downSyncAction,
            bool forceInitialLoad = false,
            bool startedManually = false,
            string xmlParseJobName = null,
            string objectName = null,
            string objectKey = null,
            bool updateDownSyncObjectQueue = false
            )
        {
            // All run-wide settings are stored in fields before DoDownSyncAsync starts, because
            // the chunk callback and the queued jobs read them instead of taking parameters.
            _jobName = jobName;
            _syncStatusId = syncStatusId;

            _cancellationTokenSource = cancellationTokenSource;
            _cancellationToken = _cancellationTokenSource.Token;

            _updateDownSyncObjectQueue = updateDownSyncObjectQueue;

            SyncJobResult result = new SyncJobResult();
            SyncJobResult processDownSyncCacheResult = new SyncJobResult();

            try
            {
                // Any exception thrown here or in the chunk callbacks ends the whole run and is
                // turned into a status by the catch blocks below.
                result = await DoDownSyncAsync(
                    syncObjects,
                    downSyncJobTemplateList,
                    forceInitialLoad,
                    startedManually,
                    downSyncAction,
                    xmlParseJobName,
                    objectName,
                    objectKey
                    );

                result.AddProcessedEntities(processDownSyncCacheResult.ProcessedEntities);

                // A run that processed at least one entity is reported as Success whenever its
                // status compares at or below CancelledByUser in the enum order.
                if (result.ProcessedEntities.Count > 0 && result.Status <= SyncServiceStatus.CancelledByUser)
                {
                    result.Status = SyncServiceStatus.Success;
                }
            }
            catch (OperationCanceledException ocEx)
            {
                Logger.Error(ocEx);

                // On cancellation, Commit(false) is called on the shared data connection before
                // CancelledByUser is reported.
                CommonAppCore.DataConnection.Commit(false);
                result.Status = SyncServiceStatus.CancelledByUser;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);

                // Any other failure becomes SystemError, with the exception itself kept as the
                // message.
                result.Status = SyncServiceStatus.SystemError;
                result.Message = ex;
            }

            return result;
        }

        //
        // Function: DoDownSyncAsync
        //
        private async Task<SyncJobResult> DoDownSyncAsync(
            List<SyncObject> syncObjects,
            List<DownSyncJobTemplate> downSyncJobTemplateList,
            bool forceInitialLoad,
            bool startedManually,
            DownSyncAction downSyncAction,
            string xmlParseJobName = null,
            string objectName = null,
            string objectKey = null
        )
        {
            // Builds the job list, processes the jobs in template order, and stops at the first
            // job whose status is neither Success nor NoSyncData.
            SyncJobResult result = new SyncJobResult();

            Logger.Sync("Down sync started.");

            CommonAppCore.EventBus.PublishAsync(new DownSyncInitializationStarted(this, null));

            _downSyncJobTemplateList = downSyncJobTemplateList;

            _connection = CommonAppCore.DataConnection;

            // Get sync delay value for test.
            int iSyncDelayForTest = 0;
            // The SyncDelayForTest command line argument, if present, goes to the Progress object;
            // the delay stays 0 otherwise.
            CommandLineArgs.TryGetIntArg(CommandLineArgs.SupportedArg.SyncDelayForTest, ref iSyncDelayForTest);
            _downSyncDataRequestProgress = new Progress(iSyncDelayForTest);

            // The xml parse and single-object branches skip the NoSyncData check and the
            // DownSyncStarted event, so they go straight to processing whatever job the name
            // matched.
            if (xmlParseJobName != null)
            {
                // xml parse request creates only jobList containing a single xmlParse job
                PrepairJobList(xmlParseJobName);
            }
            else if (objectName != null)
            {
                // A name without a matching template gives an empty job list; the loop then runs
                // no job and the result ends as NoSyncData.
                PrepairJobList(objectName, objectKey);
            }
            else
            {
                Logger.Sync("Request DownSync info / statistics.");

                if (syncObjects != null && forceInitialLoad)
                {
                    Logger.Info("LatestChangesLogResult requested an initial load.");
                }

                if (syncObjects != null)
                {
                    PrepairJobList(syncObjects, downSyncAction, forceInitialLoad);
                }

                // Because && binds tighter than ||, this reads as null sync objects OR (no sync
                // objects AND no jobs). A null list returns NoConnection. An empty list with an
                // initial load still continues, since that branch adds a job per template with a
                // record count of 0.
                if (syncObjects == null || syncObjects.Count() == 0 && _downSyncJobList.Count() == 0)
                {
                    result.Status = SyncServiceStatus.NoSyncData;

                    if (syncObjects == null)
                    {
                        result.Status = SyncServiceStatus.NoConnection;
                    }

                    return result;
                }

                Logger.Sync("Start DownSync with IsInitialLoad = {0}.", forceInitialLoad);

                CommonAppCore.EventBus.PublishAsync(new DownSyncStarted(this, _downSyncJobList, forceInitialLoad));
            }

            int successfulDownSyncJobs = 0;

            // Document hub parameters are refreshed before any job runs; its boolean result is not
            // checked here.
            await DownSyncDocumentHubParameters(forceInitialLoad, downSyncAction);

            DocumentDownSyncWorker.CleanDocumentDownSyncQueue(_connection);

            bool noSyncDataAllJobs = true;

            // cycle through request items
            foreach (DownSyncJobTemplate jobTemplate in downSyncJobTemplateList)
            {
                // Upload-only templates are skipped, and so are templates for which PrepairJobList
                // built no job.
                if (jobTemplate.SyncDirection != Direction.Up)
                {
                    DownSyncJob downSyncJob = _downSyncJobList.FirstOrDefault(x => x.JobName == jobTemplate.JobName);

                    if (downSyncJob != null)
                    {
                        downSyncJob.DownSyncAction = downSyncAction;
                        _currentDownSyncJob = downSyncJob;

                        Logger.Sync("Start process job: {0}", downSyncJob.JobName);

                        // Each job gets a fresh status record in ProcessDownSyncJobAsync, so
                        // _syncJobStatus always refers to the job handled in this iteration.
                        SyncJobResult downSyncJobResult = await ProcessDownSyncJobAsync(downSyncJob, forceInitialLoad, downSyncAction, objectName, objectKey);

                        // This stays true if every job returned NoSyncData or if no job ran at
                        // all, for example when all templates are upload-only.
                        if (downSyncJobResult.Status != SyncServiceStatus.NoSyncData)
                        {
                            noSyncDataAllJobs = false;
                        }

                        // NoSyncData counts as a successful job: its entities are collected and
                        // its table-clean method runs, like a Success.
                        if (downSyncJobResult.Status == SyncServiceStatus.Success || downSyncJobResult.Status == SyncServiceStatus.NoSyncData)
                        {
                            result.ProcessedEntities.AddRange(downSyncJobResult.ProcessedEntities);
                            // Overwritten for every successful job, so the last successful job's
                            // status id is what the result carries.
                            result.SyncJobStatusId = downSyncJobResult.SyncJobStatusId;

                            UpdateDownSyncQueue(downSyncJobResult.ProcessedEntities, downSyncAction, result.SyncJobStatusId);

                            // Reads XmlParseJobTemplate.TableName directly, so every processed
                            // template is expected to have an XmlParseJobTemplate.
                            CommonAppCore.EntityExecutionFactory.ProcessCleanTableMethod(downSyncJob.Template.XmlParseJobTemplate.TableName);
                            successfulDownSyncJobs += 1;
                        }
                        else
                        {
                            // The first failing job's status and message become the run's result,
                            // and the break leaves any remaining templates unprocessed.
                            result.Status = downSyncJobResult.Status;
                            result.Message = downSyncJobResult.Message;
                            break;
                        }
                    }
                }
            }

            if (noSyncDataAllJobs)
            {
                result.Status = SyncServiceStatus.NoSyncData;
            }

            if (result.Status == SyncServiceStatus.Success)
            {
                // Only after a fully successful run, and only when the profile setting is on, are
                // processed cache rows deleted, except those for ServiceOrder.
                if (CommonAppCore.CommonProfileEnvironmentSettings.MustRemoveProcessedDownSyncData.GetValueOrDefault())
                {
                    DataCommand dataCmd = new DataCommand(_connection, "DELETE FROM DownSyncCache WHERE [ObjectName] <> 'ServiceOrder' AND [SyncStatus] = @status");
                    dataCmd.Bind("@status", DownSyncCache.Status.Processed.EnumToLnString());
                    dataCmd.ExecuteNonQuery();
                }
            }

            return result;
        }

        //
        // Function: UpdateDownSyncQueue
        //
        private void UpdateDownSyncQueue(List<SyncJobResult.ProcessedEntity> processedEntities, DownSyncAction downSyncAction, int? syncJobStatusId)
        {
            // Queue entries are marked as down-synced only when the run was fed from
            // DownSyncQueue; there is one call per processed entity name, using the run's status
            // id.
            if (downSyncAction == DownSyncAction.ObjectsFromDownSyncQueue)
            {
                foreach (SyncJobResult.ProcessedEntity processedEntity in processedEntities)
                {
                    DownSyncQueue.SetStatusToDownSynced(CommonAppCore.DataConnection, processedEntity.Name, syncJobStatusId);
                }
            }
        }

        //
        // Function: PrepairJobList
        //
        private void PrepairJobList(List<SyncObject> syncObjects, DownSyncAction downSyncAction, bool initialLoad)
        {
            // Non-initial loads add a job only for templates that have matching sync objects with
            // an Action. Initial loads add a job for every template.
            _downSyncJobList = new List<DownSyncJob>();

            foreach (DownSyncJobTemplate downSyncJobTemplate in _downSyncJobTemplateList)
            {
                if (initialLoad)
                {
                    int iRecordCount = 0;
                    // For an initial load only the template's first job type is matched, so
                    // JobTypes must have at least one entry. The first matching object supplies
                    // the record count; a missing object or a null RecordCount gives 0.
                    SyncObject syncObject = syncObjects.FirstOrDefault(x => x.ObjectType == downSyncJobTemplate.JobTypes[0].XmlName);

                    if (syncObject != null)
                    {
                        iRecordCount = syncObject.RecordCount ?? 0;
                    }

                    _downSyncJobList.Add(new DownSyncJob(downSyncJobTemplate, iRecordCount));
                    Logger.Sync("Job {0} with {1} records initialized.", downSyncJobTemplate.JobName, iRecordCount);
                }
                else
                {
                    List<SyncObject> jobSyncObjects = new List<SyncObject>();
                    foreach (Field jobType in downSyncJobTemplate.JobTypes)
                    {
                        // Sync objects without an Action are ignored. Objects for all of the
                        // template's job types are merged into one list.
                        List<SyncObject> jobTypeSynObjects = syncObjects.Where(x => x.ObjectType == jobType.XmlName && x.Action != null).ToList();

                        if (jobTypeSynObjects.Count > 0)
                        {
                            jobSyncObjects.AddRange(jobTypeSynObjects);
                        }
                    }

                    Logger.Sync("Job {0} with {1} filter keys.", downSyncJobTemplate.JobName, jobSyncObjects.Count());

                    List<FilterKeysList> filterKeysList = null;

                    // With no matching objects filterKeysList stays null and no job is added for
                    // this template.
                    if (jobSyncObjects.Count() > 0)
                    {
                        filterKeysList = new List<FilterKeysList>();

                        // Templates with KeyNames convert each object through the helper;
                        // otherwise, if a BeforeDataRequestCallback exists, the three raw keys are
                        // used. With neither, the list stays empty but non-null.
                        if (downSyncJobTemplate.KeyNames != null)
                        {
                            foreach (SyncObject jobSyncObject in jobSyncObjects)
                            {
                                FilterKeysList newTableRowKeys = SynchronizationObjectsHelper.ConvertSyncObjectToFilterKeyList(jobSyncObject, downSyncJobTemplate);

                                // Add new data row to the returned list
                                filterKeysList.Add(newTableRowKeys);
                            }
                        }
                        else if (downSyncJobTemplate.BeforeDataRequestCallback != null)
                        {
                            foreach (SyncObject jobSyncObject in jobSyncObjects)
                            {
                                // The SyncObject is stored with its keys so that it can later be
                                // removed from DownSyncObjectQueue after its data has been
                                // requested.
                                FilterKeysList newTableRowKeys = new FilterKeysList();
                                newTableRowKeys.Action = jobSyncObject.Action;
                                newTableRowKeys.Keys.Add(new FilterKey(jobSyncObject.Key1));
                                newTableRowKeys.Keys.Add(new FilterKey(jobSyncObject.Key2));
                                newTableRowKeys.Keys.Add(new FilterKey(jobSyncObject.Key3));
                                newTableRowKeys.SyncObject = jobSyncObject;
                                filterKeysList.Add(newTableRowKeys);
                            }
                        }
                    }

                    // An empty but non-null list still creates a job; DoRequestServerDataAsync
                    // then skips the server call because FilterKeys.Count is 0.
                    if (filterKeysList != null)
                    {
                        DownSyncJob downSyncJob = new DownSyncJob(downSyncJobTemplate, filterKeysList);
                        _downSyncJobList.Add(downSyncJob);
                        Logger.Sync("Job {0} with {1} records initialized.", downSyncJobTemplate.JobName, jobSyncObjects.Count());
                    }
                }
            }
        }

        //
        // Function: PrepairJobList
        //
        private void PrepairJobList()
        {
            // Builds one job for each template by its own JobName, with no filter keys, so each
            // job requests its data unfiltered.
            _downSyncJobList = new List<DownSyncJob>();

            foreach (DownSyncJobTemplate downSyncJobTemplate in _downSyncJobTemplateList)
            {
                _downSyncJobList.AddRange(DoPrepairJobList(downSyncJobTemplate.JobName));
            }
        }

        //
        // Function: PrepairJobList
        //
        private void PrepairJobList(string objectName, string objectKey = null)
        {
            // Replaces the job list with at most one job, the one for the template whose JobName
            // equals objectName.
            _downSyncJobList = DoPrepairJobList(objectName, objectKey);
        }

        /// <summary>
        /// Returns a one-job list for the first template whose JobName equals objectName, or an
        /// empty list when no template matches.
        /// </summary>
        private List<DownSyncJob> DoPrepairJobList(string objectName, string objectKey = null)
        {
            List<DownSyncJob> downSyncJobList = new List<DownSyncJob>();

            DownSyncJobTemplate downSyncJobTemplate = _downSyncJobTemplateList.FirstOrDefault(x => x.JobName == objectName);

            // Template found?
            if (downSyncJobTemplate != null)
            {
                List<FilterKeysList> filterKeysList = null;

                // Without a key the job keeps null filter keys. With a key, all key parts form a
                // single filter row.
                if (objectKey != null)
                {
                    // Setup Keylist as "data row" collection
                    filterKeysList = new List<FilterKeysList>();

                    // Split on separator
                    string[] arrValuesList;

                    // build list from key with pks
                    List<FilterKey> filterKeyList = new List<FilterKey>();

                    if (downSyncJobTemplate.FilterCreateKeyListCallback != null)
                    {
                        // A template callback can split the key itself; otherwise it is split on
                        // Entity.PKS, so "A" + PKS + "B" yields the two filter keys A and B.
                        arrValuesList = downSyncJobTemplate.FilterCreateKeyListCallback(objectKey);
                    }
                    else
                    {
                        arrValuesList = objectKey.Split(Entity.PKS);
                    }

                    foreach (string value in arrValuesList)
                    {
                        filterKeyList.Add(new FilterKey(value));
                    }

                    // Assume all keys refer to objects that must be reloaded.
                    filterKeysList.Add(new FilterKeysList(DownSyncCache.Action.Change.EnumToLnString(), filterKeyList));
                }

                downSyncJobList.Add(new DownSyncJob(downSyncJobTemplate, filterKeysList));
            }

            return downSyncJobList;
        }

        //
        // Function: ProcessDownSyncJobAsync
        //
        private async Task<SyncJobResult> ProcessDownSyncJobAsync(DownSyncJob downSyncJob, bool isInitialLoad, DownSyncAction downSyncAction, string objectName = null, string objectKey = null)
        {
            // Reset first, so that a ParseOnly run, which writes no status record, cannot report
            // the previous job's status id.
            _syncJobStatus = null;
            SyncJobResult result = new SyncJobResult();

            if (downSyncAction != DownSyncAction.ParseOnly)
            {
                _lastProcessedJobPrimaryKey = null;

                // An initial status record is written before any request, with the job's expected
                // record count; later updates rewrite this same object.
                _syncJobStatus = SyncJobStatus.WriteInitialSyncJobStatus(
                    _connection,
                    _syncStatusId,
                    SyncJobStatus.Type.DownSync,
                    downSyncJob.JobName,
                    "",
                    downSyncJob.RecordCount
                );

                Logger.Sync("Start retrieving data for job: {0}", downSyncJob.JobName);

                if (downSyncJob.Template.BeforeDataRequestCallback != null)
                {
                    // The callback receives the fresh result and its return value replaces it; its
                    // status decides whether the server request below happens.
                    result = downSyncJob.Template.BeforeDataRequestCallback(result, isInitialLoad);
                    
                    // DummyTable update status
                    if (downSyncJob.Template.XmlParseJobTemplate.IsDummyTable)
                    {
                        // Dummy tables get no server request, so their status record is finished
                        // here from the callback's outcome.
                        if (result.Status == SyncServiceStatus.Success)
                        {
                            UpdateSyncJobStatusToSuccess();
                        }
                        else
                        {
                            UpdateSyncJobStatusToError(MessageResult.GetMessageResult(result.Message, false));
                        }
                    }
                }

                if (result.Status == SyncServiceStatus.Success)
                {
                    // Data is requested only for real, backend-supported tables that have a parse
                    // template; the response then sets the result.
                    if (downSyncJob.Template.XmlParseJobTemplate != null
                        && !downSyncJob.Template.XmlParseJobTemplate.IsDummyTable 
                        && downSyncJob.Template.IsFunctionalitySupportedByBackend
                        )
                    {
                        IDownSyncWorkerResponse downSyncWorkerResponse = await RequestServerDataAsync(downSyncJob, isInitialLoad);
                        result.SetResultFromDownSyncWorkerResponse(downSyncWorkerResponse, true);
                    }
                    else if (_updateDownSyncObjectQueue && downSyncJob.FilterKeys != null && downSyncJob.FilterKeys.Count > 0)
                    {
                        // Remove keys from down sync queue in transaction but only if the sync of objects are there's no xmlparsejob for the object
                        List<SyncObject> syncObjects = downSyncJob.FilterKeys.Select(x => x.SyncObject).ToList();

                        // When there is nothing to download, the job's sync objects are still
                        // removed from DownSyncObjectQueue through the job queue, using the sync
                        // and block-foreground flags.
                        CommonAppCore.JobQueue.RunJob(
                            "RemoveFilterKeysFromDownSyncObjectQueue", _jobName,
                            () => DownSyncObjectQueue.RemoveSyncObjectsInTransaction(_connection, syncObjects, downSyncJob.Template), new string[] { JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG }
                        );
                    }
                }
            }

            if (result.Status == SyncServiceStatus.Success)
            {
                // Queue-driven runs and dummy tables record the table name as a processed entity
                // here; UpdateDownSyncQueue then uses these names.
                if (downSyncAction == DownSyncAction.ObjectsFromDownSyncQueue)
                {
                    result.AddProcessedEntity(downSyncJob.Template.XmlParseJobTemplate.TableName);
                }
                else if (downSyncJob.Template.XmlParseJobTemplate.IsDummyTable)
                {
                    result.AddProcessedEntity(downSyncJob.Template.XmlParseJobTemplate.TableName);
                }

                if (_syncJobStatus != null)
                {
                    result.SyncJobStatusId = _syncJobStatus.Id;
                }
            }

            return result;
        }

        //
        // Function: UpdateSyncJobStatusToSuccess
        //
        private void UpdateSyncJobStatusToSuccess()
        {
            // LastCommittedKey records how far the job got; the status becomes Success with a UTC
            // finish time and is written through the shared connection.
            _syncJobStatus.LastCommittedKey = _lastProcessedJobPrimaryKey;

            _syncJobStatus.Status = SyncServiceStatus.Success;
            _syncJobStatus.FinishTime = DateTimeUtils.GetUtcNow();
            _syncJobStatus.Write(_connection);
        }

        //
        // Function: UpdateSyncJobStatusToInProgress
        //
        private void UpdateSyncJobStatusToInProgress()
        {
            // Called from the progress callback during storage, so the key written here is the
            // last record stored so far.
            _syncJobStatus.LastCommittedKey = _lastProcessedJobPrimaryKey;

            _syncJobStatus.Status = SyncServiceStatus.InProgress;
            _syncJobStatus.Write(_connection);
        }

        //
        // Function: UpdateSyncJobStatusToError
        //
        private void UpdateSyncJobStatusToError(MessageResult messageResult)
        {
            _syncJobStatus.LastCommittedKey = _lastProcessedJobPrimaryKey;

            // Any error reported this way becomes SystemError. A message result adds the fixed
            // code 99999 and the message joined with its inner message.
            _syncJobStatus.Status = SyncServiceStatus.SystemError;

            if (messageResult != null)
            {
                _syncJobStatus.ErrorCode = "99999";
                _syncJobStatus.ErrorDetails = messageResult.Message + messageResult.InnerMessage;
            }

            _syncJobStatus.Write(_connection);
        }

        //
        // Function: RequestServerDataAsync
        //
        private async Task<IDownSyncWorkerResponse> RequestServerDataAsync(DownSyncJob downSyncJob, bool isInitialLoad)
        {
            // Sends the job's request in filter batches until no batch remains. A final
            // FilterCount of -99 marks a failed request, which becomes SystemError.
            CommonAppCore.EventBus.PublishAsync(new DownSyncDataRequestStarted(this, downSyncJob.JobName, downSyncJob.GetObjectName()));

            Dictionary<string, string> unprocessedKeys = null;

            // For incremental loads, processed cache rows for the object are removed first
            // (keeping the last processed ones when KeepObjectInCache is set). The keys still
            // unprocessed are then handed to the store step.
            if (!isInitialLoad)
            {
                int deletedRecordCount = 0;

                if (downSyncJob.Template.KeepObjectInCache)
                {
                    deletedRecordCount = DownSyncCache.RemoveAllButLastProcessedItems(_connection, downSyncJob.GetObjectName());
                }
                else
                {
                    deletedRecordCount = DownSyncCache.RemoveAllProcessedItems(_connection, downSyncJob.GetObjectName());
                }

                if ( deletedRecordCount > 0)
                {
                    Logger.Sync("{0} processed records deleted for {1} from DownSyncCache.", deletedRecordCount, downSyncJob.GetObjectName());
                }
                                
                List<DownSyncCache> unprocessedItems = DownSyncCache.GetUnprocessedItems(_connection, downSyncJob.GetObjectName());
                if (unprocessedItems.Count > 0)
                {
                    unprocessedKeys = new Dictionary<string, string>();

                    foreach (DownSyncCache item in unprocessedItems)
                    {
                        // Keys map to themselves, so the dictionary works as a lookup set and a
                        // duplicate cache row for the same key just overwrites its entry.
                        unprocessedKeys[item.PrimaryKeyValue] = item.PrimaryKeyValue;
                    }
                }
            }

            int filterPosition = 0;
            int filterCount = 0;

            IDownSyncWorkerResponse downSyncWorkerResponse;

            do
            {
                // Each pass starts where the previous batch ended: batch counts 50, 30 and then -1
                // give positions 0, 50 and 80, and the -1 ends the loop.
                filterPosition += filterCount;
                downSyncWorkerResponse = await DoRequestServerDataAsync(downSyncJob, isInitialLoad, unprocessedKeys, filterPosition);
                filterCount = downSyncWorkerResponse.FilterCount;
            } while (filterCount > 0);

            // -99 is set by DoRequestServerDataAsync when the backend response is not successful.
            if (downSyncWorkerResponse.FilterCount == -99)
            {
                downSyncWorkerResponse.SyncServiceStatus = SyncServiceStatus.SystemError;
            }

            return downSyncWorkerResponse;
        }

        //
        // Function: DoRequestServerDataAsync
        //
        private async Task<IDownSyncWorkerResponse> DoRequestServerDataAsync(
            DownSyncJob downSyncJob,
            bool isInitialLoad,
            Dictionary<string, string> unprocessedKeys,
            int filterPosition
        )
        {
            // Builds one BDE list request for the batch starting at filterPosition and streams the
            // result chunks into the cache. It returns a FilterCount where -1 means the request is
            // complete, -99 means it failed, and a positive number is the size of the batch just
            // sent.
            BDERequestData<object> bdeRequestData = new BDERequestData<object>(downSyncJob.Template.BdeName);

            int filterCount = -1;

            LnBdeResponse response = new LnBdeResponse();

            DataAreaReceived dataAreaReceived;

            // A key-based filter is used when the job has filter keys or the template defines a
            // FilterElement. Only otherwise is the callback-built initial load filter used.
            if (downSyncJob.FilterKeys != null || !string.IsNullOrWhiteSpace(downSyncJob.Template.FilterElement))
            {
                filterCount = downSyncJob.PrepairFilterExpression(filterPosition);
                bdeRequestData.Filter = downSyncJob.GetFilterExpression();
            }
            else if (downSyncJob.Template.FilterExpressionCallback != null)
            {
                FilterExpression filterExpression = downSyncJob.Template.FilterExpressionCallback();

                if (filterExpression == null)
                {
                    // When the callback yields no filter, the method returns without a server call
                    // and without updating the status record.
                    return new DownSyncWorkerResponse(response);
                }

                downSyncJob.PrepairInitialLoadFilterExpression(filterExpression, downSyncJob.Template.BdeName);
                bdeRequestData.Filter = downSyncJob.GetInitialLoadFilterExpression();
            }

            if (downSyncJob.Template.BdeModel != null)
            {
                bdeRequestData.BdeModel = downSyncJob.Template.BdeModel;
                // Extends the readable filter description that is kept on the job next to the real
                // filter.
                downSyncJob.FilterExpressionString +=
                    (downSyncJob.FilterExpressionString.Length > 0 ? " + " : "") + "Defined by BdeModel object"
                ;
            }

            if (downSyncJob.Template.FilterParametersCallback != null)
            {
                // The callback receives the current batch count via FilterCriteriaCount and may
                // change it; the value read back drives batching.
                downSyncJob.FilterCriteriaCount = filterCount;
                string listData = downSyncJob.Template.FilterParametersCallback(downSyncJob, filterPosition, SyncService.MAX_SYNC_FILTER_SIZE);
                filterCount = downSyncJob.FilterCriteriaCount;

                // The callback's list data is wrapped in an element named after the BDE and sent
                // as the request's DataArea.
                string dataArea = string.Format("<DataArea><{0}>{1}</{0}></DataArea>", downSyncJob.Template.BdeName, listData);
                bdeRequestData.DataArea = dataArea;
                if (downSyncJob.Template.FilterParametersCallbackContainsWhereClause)
                {
                    // When the callback data already carries the where clause, the separate filter
                    // is dropped.
                    bdeRequestData.Filter = null;
                }
                downSyncJob.FilterExpressionString +=
                    (downSyncJob.FilterExpressionString != null && downSyncJob.FilterExpressionString.Length > 0 ? " + " : "")
                    + downSyncJob.Template.DataArea
                ;
            }

            if (downSyncJob.RecordCount > 0)
            {
                // An iterator fetch size is set only when a record count is known.
                bdeRequestData.IteratorFetchSize = downSyncJob.GetEffectiveIteratorFetchSize();
            }

            if (downSyncJob.Template.AutoSelectionAttributes)
            {
                bdeRequestData.AddSelectionAttributes(downSyncJob.Template.GetAutoSelectionAttributes());
            }

            if (downSyncJob.Template.SelectionAttributes != null)
            {
                bdeRequestData.AddSelectionAttributes(downSyncJob.Template.SelectionAttributes);
            }

            // Progress restarts for this batch with the job's total and the current position, and
            // the timer tick count restarts with it.
            _downSyncDataRequestProgress.Reset(downSyncJob.RecordCount, filterPosition);
            _bdeProgressCounter = 0;

            Logger.Sync("Start database transaction.");

            // Runs for each data chunk the backend streams. When cancellation is requested it
            // first cancels the server list, then throws; DownSyncAsync turns that into
            // CancelledByUser.
            dataAreaReceived = new DataAreaReceived((XmlReader reader) =>
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    CommonAppCore.LnWebConnection.BdeWebClient.CancelList();
                    _cancellationToken.ThrowIfCancellationRequested();
                }

                Logger.SyncTiming("Start processing data chunck.");
                reader.MoveToContent();

                CommonAppCore.JobQueue.RunJob("ProcessServerDataChunk", _jobName,
                    () =>
                    {
                        Logger.Sync("Chunk of data retrieved from server.");
                        // ReadOuterXml is called inside the queued action, so the chunk is only
                        // captured if that action runs while the reader is still positioned on
                        // this element.
                        ProcessServerDataChunk(downSyncJob, reader.ReadOuterXml(), unprocessedKeys, isInitialLoad);
                    }, new string[] { JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG });

                Logger.SyncTiming("Finished processing data chunck.");
                return;
            });

            // A job with an empty filter key list makes no server call; a null list means an
            // unfiltered request.
            if (downSyncJob.FilterKeys == null || downSyncJob.FilterKeys.Count > 0)
            {
                Logger.SyncTiming("Start request for {0} using ExecuteRawListAsync. Total: {1}, ChuckSize: {2}", downSyncJob.JobName, downSyncJob.RecordCount, bdeRequestData.IteratorFetchSize);
                response = await CommonAppCore.LnWebConnection.ExecuteRawListAsync(bdeRequestData, dataAreaReceived);
                Logger.SyncTiming("Finished request using ExecuteRawListAsync." + Environment.NewLine);

                if (!response.IsSuccess)
                {
                    // A failed response sets -99, which stops the batching loop. The message is
                    // taken from the query error or, without a query response, from the
                    // connection-lost label.
                    filterCount = -99;
                    if (response.QueryResponse != null)
                    {
                        MessageResult messageResult = MessageResult.GetMessageResult(response.QueryResponse.ErrorResult, false);
                        Logger.Sync(messageResult.Message + " - " + messageResult.InnerMessage);
                    }
                    else
                    {
                        Logger.Sync(CommonAppCore.LabelDictionary["SyncConnectionLost", nameof(SyncServiceStatus)].MessageText + " - " + response.GetMessageResult(true)?.ToString());
                    }
                }
                else if (_updateDownSyncObjectQueue && downSyncJob.FilterKeys != null && downSyncJob.FilterKeys.Count > 0)
                {
                    // A count of -1 means this was the last batch, so every remaining key is
                    // taken: with 120 keys at position 100 the range holds the last 20.
                    int indexCount = filterCount == -1 ? downSyncJob.FilterKeys.Count() - filterPosition : filterCount;
                    List<FilterKeysList> filterKeys = downSyncJob.FilterKeys.GetRange(filterPosition, indexCount);

                    List<SyncObject> syncObjects = filterKeys.Select(x => x.SyncObject).ToList();

                    CommonAppCore.JobQueue.RunJob(
                        "RemoveFilterKeysFromDownSyncObjectQueue", _jobName,
                        () => DownSyncObjectQueue.RemoveSyncObjectsInTransaction(_connection, syncObjects, downSyncJob.Template), new string[] { JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG }
                    );
                }
            }

            // Only a completed request finishes the status record and publishes the finished
            // event; intermediate batches leave the status in progress.
            if (filterCount == -1)
            {
                // Completed request
                if (isInitialLoad)
                {
                    // Remove duplicate records with a type of 'update' if there is also a record with a type of 'add' for them on initial loads
                    DownSyncCache.RemoveDuplicateUnprocessedItems(_connection, downSyncJob.GetObjectName());
                }

                UpdateSyncJobStatusToSuccess();
                int totalCount = _downSyncDataRequestProgress.Count;
                CommonAppCore.EventBus.PublishAsync(new DownSyncDataRequestFinished(this, totalCount, downSyncJob.GetObjectName()));
            }

            IDownSyncWorkerResponse downSyncWorkerResponse = new DownSyncWorkerResponse(response);
            downSyncWorkerResponse.FilterCount = filterCount;
            return downSyncWorkerResponse;
        }


        //
        // Function: ProcessServerDataChunk
        //
        private void ProcessServerDataChunk(DownSyncJob downSyncJob, string xmlChunk, Dictionary<string, string> unprocessedKeys, bool isInitialLoad)
        {
            // Store data in the database
            List<XElement> responseRecords = XElement.Parse(xmlChunk).Elements(downSyncJob.GetRootElementName()).ToList();

            // Runs once per stored record: it tracks the last primary key, counts the record and
            // advances progress. Each progress step writes an in-progress status and publishes a
            // progress event.
            Action<object, string, int, int> processedRecordCallback =
            (record, primaryKey, count, total) =>
            {
                _lastProcessedJobPrimaryKey = primaryKey;
                // Increase processed records
                _syncJobStatus.ProcessedRecords += 1;

                // Next step for progress
                _downSyncDataRequestProgress.Next(() =>
                {
                    // Update progress in jobstatus
                    UpdateSyncJobStatusToInProgress();

                    // Publish progress
                    CommonAppCore.EventBus.PublishAsync(new DownSyncDataRequestProgress(this, _downSyncDataRequestProgress, downSyncJob.GetObjectName()));
                    return true;
                });
            };

            // Only the direct child elements named by the job's root element name are stored. A
            // missing status id is passed as 0.
            DownSyncCache.StoreDownloadedRecords(CommonAppCore.DataConnection, downSyncJob.Template, responseRecords, _syncJobStatus.Id ?? 0, processedRecordCallback, unprocessedKeys, isInitialLoad);
        }

        //
        // Function: GetSeparatedFieldValueString
        //
        private string GetSeparatedFieldValueString(XElement element, TableFields primaryKeys)
        {
            // Joins the values of the key fields that have an XmlName, each followed by
            // Entity.PKS, and then cuts the final character. If no field has an XmlName, Remove
            // gets -1 and throws ArgumentOutOfRangeException; a missing element throws
            // NullReferenceException.
            var sb = new StringBuilder();

            foreach (var field in primaryKeys.List)
            {
                if (!string.IsNullOrEmpty(field.XmlName))
                {
                    sb.Append(element.Element(field.XmlName).Value + Entity.PKS);
                }
            }

            // Remove last separator characters
            sb.Remove(sb.Length - 1, 1);

            // {Array of separator separated values}
            return sb.ToString();
        }

        //
        // Function: GetSeparatedFieldValueString
        //
        private string GetSeparatedFieldValueString(List<string> keyValues, TableFields primaryKeys)
        {
            // Same join as above, but it takes the values in order from keyValues, using one value
            // for each key field that has an XmlName. If there are fewer values than such fields,
            // the indexer throws ArgumentOutOfRangeException.
            var sb = new StringBuilder();

            int i = 0;
            foreach (var field in primaryKeys.List)
            {
                if (!string.IsNullOrEmpty(field.XmlName))
                {
                    sb.Append(keyValues[i] + Entity.PKS);
                    i += 1;
                }
            }

            // Remove last separator characters
            sb.Remove(sb.Length - 1, 1);

            // {Array of separator separated values}
            return sb.ToString();
        }

        //
        // Function: DownSyncDocumentHubParameters
        //
        private async Task<bool> DownSyncDocumentHubParameters(bool isInitialLoad, DownSyncAction downSyncAction)
        {
            // Returns true on every path; any failure inside the backend requests propagates as an
            // exception instead.
            bool success = true;

            // Don't do anything when the user has signed out.
            if (CommonAppCore.IsSigningOut)
            {
                return success;
            }

            if (downSyncAction == DownSyncAction.ParseOnly)
            {
                return success;
            }

            // Refreshes only when DMS is implemented and the last check is missing, more than a
            // day old, or this is an initial load.
            if (CommonAppCore.CommonCompanyPreferences.IsDmsImplemented)
            {
                // If last check was more then a day ago, do the down sync. 
                if (CommonAppCore.CommonProfileEnvironmentSettings.DocumentHubParametersCheckDate == null
                    || CommonAppCore.CommonProfileEnvironmentSettings.DocumentHubParametersCheckDate <
                    DateTimeUtils.GetUtcNow().AddDays(-1)
                    || isInitialLoad
                    )
                {
                    List<DocumentDmsBusinessObjectType> businessObjectSettings;

                    // The v2 settings request is used when the backend reports the
                    // MFS_Document_v2_Available feature.
                    if (BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "MFS_Document_v2_Available"))
                    {
                        businessObjectSettings = await DocumentDmsSettingBdeV2.RequestBusinessObjectSettings (
                        CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId
                    );
                    }
                    else
                    {
                        businessObjectSettings = await DocumentDmsSettingBde.RequestBusinessObjectSettings(
                        CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId
                    );
                    }
                    

                    // The check date is stamped only after settings were received, so a null
                    // answer makes the next run try again.
                    if (businessObjectSettings != null)
                    {
                        DocumentHubParameter.UpdateDocumentHubParameters(CommonAppCore.DataConnection, businessObjectSettings);
                        CommonAppCore.CommonProfileEnvironmentSettings.DocumentHubParametersCheckDate = DateTimeUtils.GetUtcNow();
                    }
                }
            }

            return success;
        }

        //
        // Function: BdeTimer_Elapsed
        //
        private void BdeTimer_Elapsed(object stateInfo)
        {
            // Each tick adds one to the counter and publishes a progress event whose count is the
            // real count plus the ticks: 40 records after 3 ticks reports 43 of the same total.
            _bdeProgressCounter += 1;

            Progress p = new Progress(0)
            {
                Count = _downSyncDataRequestProgress.Count + _bdeProgressCounter,
                TotalCount = _downSyncDataRequestProgress.TotalCount,
                ReportingInterval = 1f
            };

            CommonAppCore.EventBus.PublishAsync(new DownSyncDataRequestProgress(this, p, _currentDownSyncJob.GetObjectName()));
        }
    }
}
