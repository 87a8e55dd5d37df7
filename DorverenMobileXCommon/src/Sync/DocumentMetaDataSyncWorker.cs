/*
 * Downloads document metadata and document files from the backend into local tables and the
 * documents folder, working from two queue tables. StartDownSyncMetaData checks the DMS preference
 * and a busy flag and can queue new metadata entries. DownSyncMetaData then requests metadata for
 * each pending entry, replaces the local rows and marks the entry processed. Unless the job is
 * cancelled, the run can go on into StartDownSyncDocuments, which queues any selection and lets
 * DownSyncDocuments download each pending file and record a DocumentState for it. Both phases
 * write SyncStatus and SyncJobStatus rows and append their results to the shared JobResult.
 * Initialize must run first to supply the connection and templates.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using TinyMessenger;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Holds the connection and templates given to Initialize and runs the metadata phase and the
    /// download phase against them. The busy flag is an instance field, so it blocks overlapping
    /// metadata runs on this worker only.
    /// </summary>
    public class DocumentDownSyncWorker
    {
        private static readonly object _lock = new object();
        private readonly TinyMessageSubscriptionToken _syncStartedToken;

        /// <summary>
        /// Set while StartDownSyncMetaData runs. A second call that sees it true returns false at
        /// once; the call is not queued.
        /// </summary>
        private bool _isDocumentDownSyncWorkerBusy;

        /// <summary>
        /// Used by the instance methods for every queue, metadata and status read and write. The
        /// static methods take their connection as a parameter instead, and the V2 feature check
        /// reads CommonAppCore.DataConnection rather than this field.
        /// </summary>
        private IDataConnection _dataConnection;
        /// <summary>
        /// Passed to DocumentDownSyncQueue.GetToProcessDocuments each time the download phase reads
        /// its queue.
        /// </summary>
        private List<DocumentTypeTemplate> _documentTypeTemplates;

        public DocumentDownSyncWorker()
        {
            IsInitialLoad = false;
        }

        /// <summary>
        /// Calling this again replaces both values. IsInitialized is not read anywhere in this
        /// class; it is only a flag that callers can check.
        /// </summary>
        public void Initialize(IDataConnection dataConnection, List<DocumentTypeTemplate> documentTypeTemplates)
        {
            _dataConnection = dataConnection;
            _documentTypeTemplates = documentTypeTemplates;

            IsInitialized = true;
        }

        public bool IsInitialized { get; set; }

        public void Dispose()
        {
            // Uses a null-conditional call, so a worker whose token was never set disposes without
            // error.
            _syncStartedToken?.Dispose();
        }

        public bool IsInitialLoad { get; set; }

        /// <summary>
        /// Returns false without doing anything when DMS is off or a run is already active on this
        /// worker, and true after a completed run. Failures reach the caller as exceptions. The
        /// steps run in this order: an optional queue refresh through the CommonAppCore callback,
        /// the insert of the supplied entries, the metadata run, then the optional automatic
        /// document download. jobResult.Value must be non-null, because both phases add a result to
        /// it.
        /// </summary>
        public bool StartDownSyncMetaData(JobResult<List<BackgroundSyncServiceResult>> jobResult, List<DocumentMetaDataDownSyncQueue> businessObjects = null, bool startedManually = false, bool includeAutoDocumentDownload = true, bool refreshDocumentMetaDataQueue = false)
        {
            // Checked before the busy flag, so a company without DMS never sets or clears it.
            if (CommonAppCore.CommonCompanyPreferences.IsDmsImplemented == false)
            {
                return false;
            }
            if (_isDocumentDownSyncWorkerBusy)
            {
                return false;
            }
            // From here on every path must clear the flag again. The normal path clears it near
            // the end, and DownSyncMetaData clears it before rethrowing. An exception thrown
            // anywhere else is caught below, which clears the flag before rethrowing.
            _isDocumentDownSyncWorkerBusy = true;

            BackgroundSyncServiceResult backgroundSyncServiceResult;
            try
            {
                // Runs before the insert and the metadata run, so whatever the callback changes in
                // the queue is seen by this run.
                if (refreshDocumentMetaDataQueue)
                {
                    CommonAppCore.RefreshDocumentMetaDataDownSyncQueueItemsInRangeCallback();
                }

                if (businessObjects != null)
                {
                    // The insert is INSERT OR IGNORE, so an entry that breaks a uniqueness
                    // constraint on the table is dropped instead of failing the run.
                    WriteDocumentMetaDataDownSyncQueue(_dataConnection, businessObjects);
                }
                // Returns a result even when the queue holds no ToProcess entries. In that case no
                // status rows are written and ProcessedRecords is not incremented.
                backgroundSyncServiceResult = DownSyncMetaData(jobResult, startedManually);
                // Added before the document phase runs, so in jobResult.Value the metadata result
                // comes before the result that DownSyncDocuments adds.
                jobResult.Value.Add(backgroundSyncServiceResult);

                // Zero passes this test. A run where no metadata changed, or one that ended with
                // NoConnection or SystemError but threw nothing, still goes on to the download.
                // Only cancellation, the caller's opt-out or a negative count skip it.
                if (!jobResult.IsCancelled && includeAutoDocumentDownload && backgroundSyncServiceResult.ProcessedRecords >= 0)
                {
                    if (CommonAppCore.CommonProfileEnvironmentSettings.IsDocumentsAutoDownload == true)
                    {
                        // A null list skips the document phase. An empty list is still passed on
                        // and takes the selection path, which queues nothing but still works
                        // through any entries already pending in the document queue.
                        var documentMetaDataList = GetDownSyncDocumentsInRange();

                        if (documentMetaDataList != null)
                        {
                            // The bool result is not checked; the metadata run counts as finished
                            // either way.
                            StartDownSyncDocuments(jobResult, documentMetaDataList, startedManually);
                        }
                    }
                }
            }
            catch
            {
                _isDocumentDownSyncWorkerBusy = false;
                throw;
            }
            // Cleared before the finished event is published, so a subscriber that reacts to the
            // event can start a new run on this worker. The event carries only the metadata count.
            _isDocumentDownSyncWorkerBusy = false;
            CommonAppCore.EventBus.PublishAsync(new DocumentMetaDataDownSyncFinished(this, backgroundSyncServiceResult.ProcessedRecords));
            return true;
        }

        /// <summary>
        /// There is no busy flag here, so this can run while a metadata run is active, as it does
        /// when called from StartDownSyncMetaData. With a selection, the items are queued first.
        /// Either way, the entries returned by GetToProcessDocuments are then processed. Returns
        /// false only when DMS is off. Download errors are reported through jobResult, not through
        /// the return value.
        /// </summary>
        public bool StartDownSyncDocuments(JobResult<List<BackgroundSyncServiceResult>> jobResult, List<DocumentMetaData> selection = null, bool startedManually = false)
        {
            if (CommonAppCore.CommonCompanyPreferences.IsDmsImplemented == false)
            {
                return false;
            }
            if (selection != null)
            {
                DownSyncSelectedDocuments(jobResult, selection, startedManually);
            }
            else
            {
                DownSyncDocuments(jobResult, startedManually);
            }
            // Reports jobResult.ProcessedRecords, not the counter on the result that
            // DownSyncDocuments added.
            CommonAppCore.EventBus.PublishAsync(new DocumentDownSyncFinished(this, jobResult.ProcessedRecords, startedManually));
            return true;
        }

        /// <summary>
        /// Deletes every row of the metadata queue table whose status is Processed and leaves rows
        /// with any other status. The document download queue is not touched, and the deleted count
        /// is discarded. The status is compared as the string from Utils.EnumToLnString, the same
        /// conversion the insert below uses.
        /// </summary>
        public static void CleanDocumentDownSyncQueue(IDataConnection dataConnection)
        {
            var sql = "DELETE FROM DocumentMetaDataDownSyncQueue WHERE [Status] = @status";
            var cmd = new DataCommand(dataConnection, sql);
            cmd.Bind("@status", Utils.EnumToLnString(DocumentMetaDataDownSyncQueue.DocumentStatus.Processed));
            var cnt = cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one row per entry, each with its own command. An empty list writes nothing. A
        /// null line reference is stored as an empty string, and the detail reference is always
        /// stored empty. Because of OR IGNORE, duplicates within the list or against existing rows
        /// are skipped instead of throwing.
        /// </summary>
        public static void WriteDocumentMetaDataDownSyncQueue(IDataConnection dataConnection, List<DocumentMetaDataDownSyncQueue> businessObjects)
        {
            var sql = "INSERT OR IGNORE INTO DocumentMetaDataDownSyncQueue ([BusinessObjectType], [BusinessObject], [BusinessObjectLineReference], [BusinessObjectDetailReference], [Action], [Status], [RecordDate])"
                + " VALUES (@businessObjectType, @businessObject, @businessObjectLineReference, @businessObjectDetailReference, @action, @status, @recorddate)";

            foreach (var entity in businessObjects)
            {
                var cmd = new DataCommand(dataConnection, sql);
                cmd.Bind("@businessObjectType", entity.BusinessObjectType);
                cmd.Bind("@businessObject", entity.BusinessObject);
                cmd.Bind("@businessObjectLineReference", entity.BusinessObjectLineReference ?? "");
                cmd.Bind("@businessObjectDetailReference", "");
                cmd.Bind("@status", Utils.EnumToLnString(entity.Status));
                cmd.Bind("@recorddate", entity.RecordDate);

                var nrows = cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// For each document template whose type has a matching parameter and whose key fields
        /// resolve, adds an entry to the in-memory queue and returns how many it added. Key 0
        /// supplies the business object. When the template has more than one key, key 1 supplies
        /// the line reference; later keys are not read. Returns 0 when the templates or the
        /// parameters are null or empty, and the list is then unchanged.
        /// </summary>
        public static int AddDocumentMetaDataDownSyncEntities(List<DocumentMetaDataDownSyncQueue> queue, List<DocumentHubParameter> documentParameters, XmlParseJobTemplate xmlParseJob, TableFields primaryParentKeys)
        {
            var queueAddedItems = 0;

            if (xmlParseJob.DocumentTypeTemplates != null && xmlParseJob.DocumentTypeTemplates.Count > 0)
            {
                if (documentParameters != null && documentParameters.Count > 0)
                {
                    foreach (var documentTemplate in xmlParseJob.DocumentTypeTemplates)
                    {
                        // Reads key 0 unconditionally, so every template needs at least one key. A
                        // ParentKey field takes its value from primaryParentKeys, as GetFieldValue
                        // shows.
                        var busObj = GetFieldValue(xmlParseJob.TableFields, primaryParentKeys, documentTemplate.Keys.List[0].SqlName);

                        // Check if for the doctype exist a parameter
                        if (busObj != null && documentParameters.Exists(x => x.BusinessObjectType == documentTemplate.DocumentType))
                        {
                            var queueEntry = new DocumentMetaDataDownSyncQueue();
                            queueEntry.BusinessObjectType = documentTemplate.DocumentType;
                            queueEntry.BusinessObject = busObj;

                            var exist = false;
                            var add = false;

                            // Example: a template with keys [order] queues an entry only when the
                            // order value is non-empty. With keys [order, line], only the line
                            // value is checked for emptiness here; the order value was checked
                            // only for null above, so an empty order with line "10" still gets
                            // queued.
                            if (documentTemplate.Keys.List.Count == 1)
                            {
                                if (!string.IsNullOrEmpty(busObj))
                                {
                                    add = true;
                                    exist = queue.Exists(x =>
                                        x.BusinessObjectType == queueEntry.BusinessObjectType
                                        && x.BusinessObject == queueEntry.BusinessObject);
                                }
                            }
                            else
                            {
                                var lineRef = GetFieldValue(xmlParseJob.TableFields, primaryParentKeys, documentTemplate.Keys.List[1].SqlName);
                                if (!string.IsNullOrEmpty(lineRef))
                                {
                                    add = true;
                                    queueEntry.BusinessObjectLineReference = lineRef;

                                    exist = queue.Exists(x =>
                                        x.BusinessObjectType == queueEntry.BusinessObjectType
                                        && x.BusinessObject == queueEntry.BusinessObject
                                        && x.BusinessObjectLineReference == queueEntry.BusinessObjectLineReference);
                                }
                            }
                            // add stays false when the needed key is empty. exist blocks an entry
                            // equal to one already in the list, including entries added earlier in
                            // this same loop.
                            if (!exist && add)
                            {
                                queueAddedItems++;
                                // New entries always start as ToProcess and are stamped with the
                                // current UTC time.
                                queueEntry.Status = DocumentMetaDataDownSyncQueue.DocumentStatus.ToProcess;
                                queueEntry.RecordDate = DateTimeUtils.GetUtcNow();
                                queue.Add(queueEntry);
                            }
                        }
                    }
                }
            }
            return queueAddedItems;
        }

        /// <summary>
        /// Reads the ToProcess metadata queue entries. When there are any, it writes an InProgress
        /// sync status and an initial job status sized to the queue, then requests metadata entry
        /// by entry. The first failure or a cancellation stops the loop, and the later entries stay
        /// queued for a later run. At the end, the job and sync status rows get the final status
        /// and count. If anything throws, the result is marked SystemError, the error is logged,
        /// the busy flag is cleared and the exception is rethrown, so this result never reaches the
        /// caller.
        /// </summary>
        private BackgroundSyncServiceResult DownSyncMetaData(JobResult<List<BackgroundSyncServiceResult>> jobResult, bool startedManually = false)
        {
            SyncStatus syncServiceStatus = null;
            SyncJobStatus syncJobStatus = null;

            var backgroundSyncServiceResult = new BackgroundSyncServiceResult(JobTitle.DownloadDocumentMetaData);

            try
            {
                var documentMetaDataDownSyncQueueList = DocumentMetaDataDownSyncQueue.GetToProcessDocumentMetaData(_dataConnection);

                if (documentMetaDataDownSyncQueueList.Count > 0)
                {
                    backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.InProgress;
                    syncServiceStatus = SyncStatus.UpdateSyncStatus(_dataConnection, null, SyncStatus.Type.DocumentMetaDataDownSync, string.Empty, backgroundSyncServiceResult.SyncStatus);
                    // Links the job status to the sync status row just written through its Id,
                    // which is read with .Value and so must be set.
                    syncJobStatus = SyncJobStatus.WriteInitialSyncJobStatus(_dataConnection, syncServiceStatus.Id.Value, SyncJobStatus.Type.DocumentMetaDataDownSync, null, null, documentMetaDataDownSyncQueueList.Count);

                    // The stored row says InProgress. In memory the run starts as Success and is
                    // lowered only by a failure or by cancellation below.
                    backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.Success;

                    // Looked up once per run, so a change of the backend feature takes effect from
                    // the next run.
                    var useDocHubV2 = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "MFS_Document_v2_Available");

                    // Published only when the queue is non-empty. This phase publishes no matching
                    // finish event, unlike DownSyncDocuments.
                    CommonAppCore.PublishStartBackgroundSync(this, null);

                    foreach (var queueEntry in documentMetaDataDownSyncQueueList)
                    {
                        // first check to see if the user triggered a total new sync, if so this thread should stop
                        if (jobResult.CancellationToken != null && jobResult.CancellationToken.IsCancelled)
                        {
                            // Checked before each request, so a request already under way
                            // completes first. Entries not yet reached keep their ToProcess
                            // status.
                            jobResult.IsCancelled = true;
                            Logger.Info("BlockingQueueEnDeQueue", $"DownSyncMetaData is cancelled by jobQueueCancellationToken.IsCancelled{Environment.NewLine}");

                            break;
                        }

                        Logger.Info("BlockingQueueEnDeQueue", $"DownSyncMetaData fetch data from LN{Environment.NewLine}");

                        if (useDocHubV2)
                        {
                            // DocumentHubService request data
                            var bdeResponseData = DocumentMetaDataBdeV2.RequestDocumentMetaData(queueEntry);

                            // A call only counts as a success if it returns data. A successful
                            // call with a null DataArea falls into the error branch and ends the
                            // run. Only element 0 of DataArea is read.
                            if (bdeResponseData.IsSuccess && bdeResponseData.QueryResponse.DataArea != null)
                            {
                                var documentMetaData = bdeResponseData.QueryResponse.DataArea[0];

                                // Remove previous document metadata
                                DocumentMetaData.RemoveDocumentMetaData(_dataConnection, documentMetaData.BusinessObjectType, documentMetaData.BusinessObject, documentMetaData.BusinessObjectLineReference, documentMetaData.BusinessObjectDetailReference);

                                // Create document metadata from the response
                                foreach (var ident in documentMetaData.UniqueIdents.UniqueIdents)
                                {
                                    // Keys come from the response, not from the queue entry. Null
                                    // line and detail references become empty strings, and both
                                    // dates are parsed with their zone information.
                                    var item = new DocumentMetaData()
                                    {
                                        BusinessObjectType = documentMetaData.BusinessObjectType,
                                        BusinessObject = documentMetaData.BusinessObject,
                                        BusinessObjectLineReference = documentMetaData.BusinessObjectLineReference ?? "",
                                        BusinessObjectDetailReference = documentMetaData.BusinessObjectDetailReference ?? "",

                                        Pid = ident.Pid,
                                        FileId = ident.FileId,
                                        DocumentType = ident.DocumentType,
                                        Filename = ident.FileName,
                                        FileSize = ident.FileSize,
                                        MimeType = ident.MimeType,
                                        CreationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(ident.CreationDate),
                                        LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(ident.LastModificationDate),
                                        Dms = ident.Dms,
                                        RecordDate = DateTimeUtils.GetUtcNow()
                                    };

                                    item.Write(_dataConnection);
                                }

                                // Set only after every row is written. An exception partway
                                // through leaves the entry ToProcess, so it is requested again on
                                // the next run.
                                queueEntry.SaveStatus(_dataConnection, DocumentMetaDataDownSyncQueue.DocumentStatus.Processed);

                                backgroundSyncServiceResult.ProcessedRecords += 1;
                            }
                            else
                            {
                                // Connection failure: the error level becomes the error code and
                                // the message fills the text and details. The run is set to
                                // NoConnection and the loop stops.
                                if (bdeResponseData.IsSuccess == false && bdeResponseData.ConnectionResult.IsSuccess == false)
                                {
                                    syncJobStatus.ErrorCode = bdeResponseData.ConnectionResult.ErrorLevel.ToString();
                                    syncJobStatus.ErrorText = MessageResult.GetMessageResult(bdeResponseData.ConnectionResult.Message, true).ToString();
                                    syncJobStatus.ErrorDetails = bdeResponseData.ConnectionResult.Message.ToString();
                                    backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.NoConnection;
                                    backgroundSyncServiceResult.Messages.Add(syncJobStatus.ErrorText);
                                    break;
                                }

                                // Without an ErrorResult, the error fields are not filled here,
                                // and whatever ErrorText the job status already holds is added to
                                // the messages.
                                if (bdeResponseData.QueryResponse != null && bdeResponseData.QueryResponse.ErrorResult != null)
                                {
                                    syncJobStatus.ErrorCode = bdeResponseData.QueryResponse.ErrorResult.MessageCode;
                                    syncJobStatus.ErrorText = MessageResult.GetMessageResult(bdeResponseData.QueryResponse.ErrorResult, true).ToString();
                                    syncJobStatus.ErrorDetails = Utils.ComposeErrorDetails(bdeResponseData.QueryResponse.ErrorResult, 0);
                                    syncJobStatus.ErrorXml = Utils.ComposeErrorXml(bdeResponseData.QueryResponse.ErrorResult);
                                }

                                // Every failure other than a connection failure ends the run as
                                // SystemError, including a success that came back without data.
                                backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.SystemError;
                                backgroundSyncServiceResult.Messages.Add(syncJobStatus.ErrorText);
                                break;
                            }
                        }
                        else
                        {
                            // DocumentHubService request data
                            var bdeResponseData = DocumentMetaDataBde.RequestDocumentMetaData(queueEntry);

                            // Handled the same way as the V2 branch above; only the request type
                            // differs.
                            if (bdeResponseData.IsSuccess && bdeResponseData.QueryResponse.DataArea != null)
                            {
                                var documentMetaData = bdeResponseData.QueryResponse.DataArea[0];

                                // Remove previous document metadata
                                DocumentMetaData.RemoveDocumentMetaData(_dataConnection, documentMetaData.BusinessObjectType, documentMetaData.BusinessObject, documentMetaData.BusinessObjectLineReference, documentMetaData.BusinessObjectDetailReference);

                                // Create document metadata from the response
                                foreach (var ident in documentMetaData.UniqueIdents.UniqueIdents)
                                {
                                    var item = new DocumentMetaData()
                                    {
                                        BusinessObjectType = documentMetaData.BusinessObjectType,
                                        BusinessObject = documentMetaData.BusinessObject,
                                        BusinessObjectLineReference = documentMetaData.BusinessObjectLineReference ?? "",
                                        BusinessObjectDetailReference = documentMetaData.BusinessObjectDetailReference ?? "",

                                        Pid = ident.Pid,
                                        FileId = ident.FileId,
                                        DocumentType = ident.DocumentType,
                                        Filename = ident.FileName,
                                        FileSize = ident.FileSize,
                                        MimeType = ident.MimeType,
                                        CreationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(ident.CreationDate),
                                        LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(ident.LastModificationDate),
                                        Dms = ident.Dms,
                                        RecordDate = DateTimeUtils.GetUtcNow()
                                    };

                                    item.Write(_dataConnection);
                                }
                                queueEntry.SaveStatus(_dataConnection, DocumentMetaDataDownSyncQueue.DocumentStatus.Processed);

                                backgroundSyncServiceResult.ProcessedRecords += 1;
                            }
                            else
                            {
                                if (bdeResponseData.IsSuccess == false && bdeResponseData.ConnectionResult.IsSuccess == false)
                                {
                                    syncJobStatus.ErrorCode = bdeResponseData.ConnectionResult.ErrorLevel.ToString();
                                    syncJobStatus.ErrorText = MessageResult.GetMessageResult(bdeResponseData.ConnectionResult.Message, true).ToString();
                                    syncJobStatus.ErrorDetails = bdeResponseData.ConnectionResult.Message.ToString();
                                    backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.NoConnection;
                                    backgroundSyncServiceResult.Messages.Add(syncJobStatus.ErrorText);
                                    break;
                                }

                                if (bdeResponseData.QueryResponse != null && bdeResponseData.QueryResponse.ErrorResult != null)
                                {
                                    syncJobStatus.ErrorCode = bdeResponseData.QueryResponse.ErrorResult.MessageCode;
                                    syncJobStatus.ErrorText = MessageResult.GetMessageResult(bdeResponseData.QueryResponse.ErrorResult, true).ToString();
                                    syncJobStatus.ErrorDetails = Utils.ComposeErrorDetails(bdeResponseData.QueryResponse.ErrorResult, 0);
                                    syncJobStatus.ErrorXml = Utils.ComposeErrorXml(bdeResponseData.QueryResponse.ErrorResult);
                                }

                                backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.SystemError;
                                backgroundSyncServiceResult.Messages.Add(syncJobStatus.ErrorText);
                                break;
                            }
                        }
                    }

                    // Checked again after the loop, so a cancellation raised after the last entry
                    // still marks the run as cancelled. This replaces any NoConnection or
                    // SystemError status set in the loop.
                    if (jobResult.CancellationToken != null && jobResult.CancellationToken.IsCancelled)
                    {
                        backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.DocumentMetaDataSyncCancelledByNewSync;
                    }

                    // The job row records how the run was started, the final status, the count and
                    // the finish time. The same sync status row created above is then updated.
                    syncJobStatus.JobSpecifications = startedManually ? "manual.start" : "auto.start";
                    syncJobStatus.ProcessedRecords = backgroundSyncServiceResult.ProcessedRecords;
                    syncJobStatus.Status = backgroundSyncServiceResult.SyncStatus;
                    syncJobStatus.FinishTime = DateTimeUtils.GetUtcNow();
                    syncJobStatus.Write(_dataConnection);
                    SyncStatus.UpdateSyncStatus(_dataConnection, syncServiceStatus, SyncStatus.Type.DocumentMetaDataDownSync, string.Empty, backgroundSyncServiceResult.SyncStatus);

                    return backgroundSyncServiceResult;
                }
            }
            catch (Exception e)
            {
                backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.SystemError;
                backgroundSyncServiceResult.Messages.Add(e);
                Logger.Error(e);
                _isDocumentDownSyncWorkerBusy = false;
                throw;
            }
            // Reached only when there were no ToProcess entries. The result keeps the status set
            // by its constructor.
            return backgroundSyncServiceResult;
        }

        /// <summary>
        /// Adds its own result to jobResult first, so the result is there even when the queue is
        /// empty. For each pending entry it reuses or creates a DocumentState, builds the local
        /// path, asks the backend for the remote file name, downloads the file and records size,
        /// status and times. A logical error marks that entry Error and moves on to the next one; a
        /// connection failure stops the loop. Returns the result's IsSuccess, which the callers in
        /// this class ignore.
        /// </summary>
        private bool DownSyncDocuments(JobResult<List<BackgroundSyncServiceResult>> jobResult, bool startedManually = false)
        {
            var backgroundSyncServiceResult = new BackgroundSyncServiceResult(JobTitle.DownloadDocuments);
            jobResult.Value.Add(backgroundSyncServiceResult);

            var documentDownSyncQueueList = DocumentDownSyncQueue.GetToProcessDocuments(_dataConnection, _documentTypeTemplates);

            if (documentDownSyncQueueList.Count > 0)
            {
                var syncServiceStatus = SyncServiceStatus.InProgress;
                var syncStatus = SyncStatus.UpdateSyncStatus(_dataConnection, null, SyncStatus.Type.DocumentDownSync, string.Empty, syncServiceStatus);
                // Written only for a non-empty queue, sized to the number of entries, and linked
                // to the InProgress sync status row just created.
                var syncJobStatus = SyncJobStatus.WriteInitialSyncJobStatus(_dataConnection, syncStatus.Id.Value, SyncJobStatus.Type.DocumentDownSync, null, null, documentDownSyncQueueList.Count);

                // Same backend feature check as in the metadata phase, done once per run.
                var useDocHubV2 = BackendFeature.BackendFeatureExists(CommonAppCore.DataConnection, "MFS_Document_v2_Available");

                // Paired with PublishFinishBackgroundSync after the loop.
                CommonAppCore.PublishStartBackgroundSync(this, null);

                foreach (var queueEntry in documentDownSyncQueueList)
                {
                    // Checked before each entry. The entry already in progress finishes, and the
                    // ones not yet reached are left as they are.
                    if (jobResult.CancellationToken != null && jobResult.CancellationToken.IsCancelled)
                    {
                        Logger.Info("BlockingQueueEnDeQueue", $"DownSyncMetaData is cancelled by jobQueueCancellationToken.IsCancelled{Environment.NewLine}");
                        jobResult.IsCancelled = true;

                        break;
                    }

                    // To check whether the document already have been downloaded. 
                    DocumentState documentState = DocumentState.GetDocumentStateByFileId(_dataConnection, queueEntry.FileId);
                    // A missing state means the file has not been downloaded before. A new state
                    // is filled from the queue entry with a fresh GUID, and its unique filename is
                    // built from the original filename and that GUID, plus the business object and
                    // line reference when UsePrimaryKeyInFilename is set. The new state is written
                    // only after a successful download, so a failed entry gets a new GUID and
                    // filename on its next attempt. An existing state keeps its filename, so a
                    // download again targets the same local path.
                    if (documentState == null)
                    {
                        documentState = Entity.New<DocumentState>();
                        documentState.Fill(queueEntry);

                        documentState.FileUUId = Guid.NewGuid();

                        if (queueEntry.UsePrimaryKeyInFilename)
                        {
                            documentState.UniqueFilename = FileSystem.Current.GetUniqueDocumentFilename(queueEntry.Filename, queueEntry.BusinessObject, queueEntry.BusinessObjectLineReference, documentState.FileUUId, true);
                        }
                        else
                        {
                            documentState.UniqueFilename = FileSystem.Current.GetUniqueDocumentFilename(queueEntry.Filename, "", "", documentState.FileUUId, true);
                        }
                    }

                    // Path is DocumentsPath/<business object type in Pascal
                    // case>/<UniqueFilename>, so each business object type gets its own subfolder.
                    var fullFilename = FileSystem.Current.CombinePath(FileSystem.Current.GetPath(FileSystem.Current.DocumentsPath, Utils.LnEnumToPascalCaseString(queueEntry.BusinessObjectType)), documentState.UniqueFilename);

                    if (useDocHubV2)
                    {
                        // DocumentService request data
                        var documentRequest = DocumentBdeV2.RequestDocumentDownloadData(queueEntry);

                        if (documentRequest.IsSuccess)
                        {
                            // Stored on the entry before the download, so the remote name is kept
                            // even if the download then fails.
                            queueEntry.DownloadAreaFilename = documentRequest.QueryResponse.BdeModel.RemoteFilename;
                            queueEntry.Write(_dataConnection);

                            // .Result blocks this thread until the download finishes. A negative
                            // byte count means the download failed: the entry's status is not
                            // changed, nothing is counted and no state is written.
                            var bytesDownloaded = CommonAppCore.LnWebConnection.DownloadFromServerAsync(fullFilename, documentRequest.QueryResponse.BdeModel.RemoteFilename).Result;

                            if (bytesDownloaded < 0)
                            {
                                continue;
                            }

                            // Counts only files that were actually downloaded.
                            backgroundSyncServiceResult.ProcessedRecords += 1;

                            queueEntry.DownloadedFileSize = bytesDownloaded;
                            queueEntry.Status = DocumentDownSyncQueue.DocumentStatus.Processed;
                            queueEntry.Write(_dataConnection);

                            // The state gets the server's modification date and the local download
                            // time, and is written after the queue entry.
                            documentState.LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(documentRequest.QueryResponse.BdeModel.LastModificationDate);
                            documentState.DocumentDownloadedTime = DateTimeUtils.GetUtcNow();
                            documentState.Write(_dataConnection);
                        }
                        else
                        {
                            // The call reached the server but got an error back. The entry is
                            // marked Error with the server's code and text, the run becomes
                            // LogicalError, and the loop goes on with the next entry.
                            if (documentRequest.ConnectionResult.IsSuccess)
                            {
                                queueEntry.Status = DocumentDownSyncQueue.DocumentStatus.Error;
                                queueEntry.ErrorCode = documentRequest.QueryResponse.ErrorResult.MessageCode;

                                // When the code is "-12" and the entry has no filename, the
                                // NoFileLinkedToDocument label text is used instead of the server
                                // message.
                                if (queueEntry.ErrorCode == "-12" && string.IsNullOrEmpty(queueEntry.Filename))
                                {
                                    queueEntry.ErrorText = CommonAppCore.LabelDictionary["NoFileLinkedToDocument"].MessageText;
                                }
                                else
                                {
                                    queueEntry.ErrorText = MessageResult.GetMessageResult(documentRequest.QueryResponse.ErrorResult, true).ToString();
                                }

                                queueEntry.ErrorDetails = Utils.ComposeErrorDetails(documentRequest.QueryResponse.ErrorResult, 0);
                                queueEntry.ErrorXml = Utils.ComposeErrorXml(documentRequest.QueryResponse.ErrorResult);
                                queueEntry.Write(_dataConnection);
                                backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.LogicalError;
                                backgroundSyncServiceResult.Messages.Add(queueEntry.ErrorText);
                            }
                            else
                            {
                                // No connection: the run becomes NoConnection and the loop stops,
                                // leaving the remaining entries untouched.
                                backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.NoConnection;
                                backgroundSyncServiceResult.Messages.Add(documentRequest.ConnectionResult.Message.ToString());
                                break;
                            }
                        }
                    }
                    else
                    {
                        // DocumentService request data
                        var documentRequest = DocumentBde.RequestDocumentDownloadData(queueEntry);

                        // Same handling as the V2 branch. Here a negative byte count is skipped by
                        // the if rather than by continue, with the same effect.
                        if (documentRequest.IsSuccess)
                        {
                            queueEntry.DownloadAreaFilename = documentRequest.QueryResponse.BdeModel.RemoteFilename;
                            queueEntry.Write(_dataConnection);

                            var bytesDownloaded = CommonAppCore.LnWebConnection.DownloadFromServerAsync(fullFilename, documentRequest.QueryResponse.BdeModel.RemoteFilename).Result;

                            if (bytesDownloaded >= 0)
                            {
                                backgroundSyncServiceResult.ProcessedRecords += 1;

                                queueEntry.DownloadedFileSize = bytesDownloaded;
                                queueEntry.Status = DocumentDownSyncQueue.DocumentStatus.Processed;
                                queueEntry.Write(_dataConnection);

                                documentState.LastModificationDate = DateTimeUtils.ParseDateTimeIncludingZoneInfo(documentRequest.QueryResponse.BdeModel.LastModificationDate);
                                documentState.DocumentDownloadedTime = DateTimeUtils.GetUtcNow();
                                documentState.Write(_dataConnection);
                            }
                        }
                        else if (documentRequest.ConnectionResult.IsSuccess)
                        {
                            queueEntry.Status = DocumentDownSyncQueue.DocumentStatus.Error;
                            queueEntry.ErrorCode = documentRequest.QueryResponse.ErrorResult.MessageCode;

                            if (queueEntry.ErrorCode == "-12" && string.IsNullOrEmpty(queueEntry.Filename))
                            {
                                queueEntry.ErrorText = CommonAppCore.LabelDictionary["NoFileLinkedToDocument"].MessageText;
                            }
                            else
                            {
                                queueEntry.ErrorText = MessageResult.GetMessageResult(documentRequest.QueryResponse.ErrorResult, true).ToString();
                            }

                            queueEntry.ErrorDetails = Utils.ComposeErrorDetails(documentRequest.QueryResponse.ErrorResult, 0);
                            queueEntry.ErrorXml = Utils.ComposeErrorXml(documentRequest.QueryResponse.ErrorResult);
                            queueEntry.Write(_dataConnection);
                            backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.LogicalError;
                            backgroundSyncServiceResult.Messages.Add(queueEntry.ErrorText);
                        }
                        else
                        {
                            backgroundSyncServiceResult.SyncStatus = SyncServiceStatus.NoConnection;
                            backgroundSyncServiceResult.Messages.Add(documentRequest.ConnectionResult.Message.ToString());
                            break;
                        }
                    }
                }

                // When the run neither succeeded nor was cancelled, the status of the run result
                // is stored.
                if (backgroundSyncServiceResult.SyncStatus == SyncServiceStatus.Success)
                {
                    syncServiceStatus = SyncServiceStatus.Success;
                }
                else if (jobResult.IsCancelled)
                {
                    // Success is tested first, so cancellation is recorded only when the result
                    // already holds another status.
                    syncServiceStatus = SyncServiceStatus.DocumentSyncCancelledByNewSync;
                }
                else
                {
                    syncServiceStatus = backgroundSyncServiceResult.SyncStatus;
                }

                syncJobStatus.JobSpecifications = startedManually ? "manual.start" : "auto.start";
                syncJobStatus.ProcessedRecords = backgroundSyncServiceResult.ProcessedRecords;
                // The job row stores the status chosen above, which can differ from the raw result
                // status.
                syncJobStatus.Status = syncServiceStatus;
                syncJobStatus.FinishTime = DateTimeUtils.GetUtcNow();

                syncJobStatus.Write(_dataConnection);
                SyncStatus.UpdateSyncStatus(_dataConnection, syncStatus, SyncStatus.Type.DocumentDownSync, string.Empty, syncServiceStatus);

                CommonAppCore.PublishFinishBackgroundSync(this, null);
            }
            // Reflects the result object. The error details of individual entries stay on their
            // queue rows.
            return backgroundSyncServiceResult.IsSuccess;
        }

        /// <summary>
        /// Returns the field value as text, or null when the key is not in fieldValues or its value
        /// is null. For a field marked ParentKey, the value comes from the same key in
        /// primaryParentKeys, and a key missing there also gives null. Example: key "order" marked
        /// ParentKey with primaryParentKeys holding order = 123 returns "123", whatever the parsed
        /// row holds.
        /// </summary>
        private static string GetFieldValue(TableFields fieldValues, TableFields primaryParentKeys, string key)
        {
            string value = null;
            var field = fieldValues.GetField(key);
            if (field != null)
            {
                // Check if parentkey
                if (field.KeyFieldType == Field.KeyType.ParentKey)
                {
                    var parentKeyField = primaryParentKeys.GetField(key);
                    if (parentKeyField != null && parentKeyField.Value != null)
                    {
                        value = parentKeyField.Value.ToString();
                    }
                }
                else
                {
                    if (field.Value != null)
                    {
                        value = field.Value.ToString();
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Delegates to a callback on CommonAppCore. A null return is treated by
        /// StartDownSyncMetaData as nothing to download.
        /// </summary>
        private List<DocumentMetaData> GetDownSyncDocumentsInRange()
        {
            return CommonAppCore.GetDocumentDownSyncQueueItemsInRangeCallback();
        }

        /// <summary>
        /// Queues each selected item and then runs the normal download, which handles the selected
        /// items together with anything else already pending. The bool it returns comes from
        /// DownSyncDocuments.
        /// </summary>
        private bool DownSyncSelectedDocuments(JobResult<List<BackgroundSyncServiceResult>> jobResult, List<DocumentMetaData> documentMetaDataList, bool startedManually = false)
        {
            WriteDocumentDownSyncQueue(_dataConnection, documentMetaDataList);
            return DownSyncDocuments(jobResult, startedManually);
        }

        private static void WriteDocumentDownSyncQueue(IDataConnection dataConnection, List<DocumentMetaData> documentMetaDataList)
        {
            foreach (var documentMetaData in documentMetaDataList)
            {
                WriteDocumentDownSyncQueue(dataConnection, documentMetaData);
            }
        }

        /// <summary>
        /// Fill copies the metadata onto a new queue entry. The status is then set to ToProcess
        /// whatever Fill left, and the entry is written.
        /// </summary>
        private static void WriteDocumentDownSyncQueue(IDataConnection dataConnection, DocumentMetaData documentMetaData)
        {
            var documentDownSyncQueueEntry = new DocumentDownSyncQueue();
            documentDownSyncQueueEntry.Fill(documentMetaData);
            documentDownSyncQueueEntry.Status = DocumentDownSyncQueue.DocumentStatus.ToProcess;
            documentDownSyncQueueEntry.Write(dataConnection);
        }
    }

    /// <summary>
    /// Request type used for the metadata query when the backend reports the V2 feature. The
    /// XmlType name matches the request name constant below.
    /// </summary>
    [XmlType("MFS_Document_v2")]
    public class DocumentMetaDataBdeV2 : DocumentMetaDataBde
    {
        private const string DOCUMENT_META_DATA_BDE_V2 = "MFS_Document_v2";

        /// <summary>
        /// new hides the base static method. Calls made through this type send the V2 name, while
        /// DocumentMetaDataBde.RequestDocumentMetaData keeps the base request. The type argument
        /// makes the response typed as DocumentMetaDataBdeV2.
        /// </summary>
        public new static LnBdeResponseData<DocumentMetaDataBdeV2> RequestDocumentMetaData(DocumentMetaDataDownSyncQueue queueEntry)
        {
            return DoRequestDocumentMetaData<DocumentMetaDataBdeV2>(queueEntry, DOCUMENT_META_DATA_BDE_V2);
        }
    }
}
