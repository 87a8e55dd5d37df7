/*
 * Uploads locally queued changes from the UpSyncQueue table to the LN server and records the
 * outcome of each row. UpSyncAsync wraps DoUpSyncAsync, which first settles rows left in the Sent
 * state by an earlier run. It then groups the remaining rows by TransactionId and sends each
 * eligible group through UpSyncTransactionAsync as one BDE change request with its own transport
 * id. Rows marked for delete are handled after all sends: their local entities are reverted and a
 * fresh down sync is queued. UpdateUpSyncQueue writes every status change and copies it to child
 * rows, and _syncJobStatus must exist before any transaction is sent.
 */
using System;
using Dorveren.MobileX.Common.Lib;
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.LN.WebClient.Bde;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Threading;
using System.Threading.Tasks;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Instances keep per-run state in fields, so one instance should drive one run at a time.
    /// </summary>
    public class UpSyncWorker
    {
        /// <summary>
        /// Id of the overall sync run, passed into the sync job status row created when the first
        /// transaction is sent.
        /// </summary>
        private int _syncStatusId;
        /// <summary>
        /// Created lazily by DoUpSyncAsync on the first sendable item; UpSyncTransactionAsync and
        /// UpdateUpSyncQueue read its Id, so they run only after it is set.
        /// </summary>
        private SyncJobStatus _syncJobStatus;
        /// <summary>
        /// Method name in a PreProcessingFields entry that ExecutePreProcessingMethod maps to a
        /// file upload.
        /// </summary>
        public const string PRE_PROCESS_UPLOAD_FILE = "UploadFile";
        /// <summary>
        /// Stored from the caller for the duration of a run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Entry point for one up sync run: it stores the run id and token, then delegates to
        /// DoUpSyncAsync. A null objectName syncs the whole queue; otherwise only rows with that
        /// ObjectName and objectKey as PrimaryKeyValue are considered.
        /// </summary>
        public async Task<SyncJobResult> UpSyncAsync(List<DownSyncJobTemplate> downSyncJobTemplateList, int syncStatusId, CancellationTokenSource cancellationTokenSource, bool startedManually = false, string objectName = null, string objectKey = null)
        {
            _syncStatusId = syncStatusId;
            _cancellationTokenSource = cancellationTokenSource;

            SyncJobResult result = new SyncJobResult();

            try
            {
                result = await DoUpSyncAsync(downSyncJobTemplateList, startedManually, objectName, objectKey);
            }
            catch (Exception ex)
            {
                // On any exception, listeners get an UpSyncFinished event with SystemError, then
                // the exception is rethrown, so the caller never receives the result object built
                // here.
                Logger.Error(ex);
                result.Status = SyncServiceStatus.SystemError;
                result.Message = ex;
                CommonAppCore.EventBus.PublishAsync(new UpSyncFinished(this, result.Status));
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns Undetermined, NoSyncData, NoConnection, Success or LogicalError; TotalProcessed
        /// counts queue rows of successful transactions, not transactions.
        /// </summary>
        private async Task<SyncJobResult> DoUpSyncAsync(List<DownSyncJobTemplate> downSyncJobTemplateList, bool startedManually, string objectName = null, string objectKey = null)
        {
            SyncJobResult result = new SyncJobResult();

            CommonAppCore.EventBus.PublishAsync(new UpSyncInitializationStarted(this));
            result.Status = SyncServiceStatus.Undetermined;

            // Quick exit before any network call when nothing matching the filter is queued.
            if (!UpSyncQueue.HasUpSyncItems(objectName, objectKey))
            {
                result.Status = SyncServiceStatus.NoSyncData;
                return result;
            }

            // check for One2One connection and reinit if needed
            if (!await CommonAppCore.HandleDeviceRegistrationAsync())
            {
                result.Status = SyncServiceStatus.NoConnection;
                return result;
            }

            int lastSuccessfulTransportId = 0;
            // The server reports, per device registration, the last transport id it accepted;
            // numbering for this run continues from that value.
            LnLocnResponse locnResponse = await CommonAppCore.LnWebConnection.RetrieveLastLocn(CommonAppCore.CommonCompanyPreferences.DeviceRegistrationId);

            if (locnResponse.IsSuccess)
            {
                lastSuccessfulTransportId = locnResponse.LocnResponse.Value;
            }
            else
            {
                // A value of -1 means the server no longer knows this device: after forced
                // re-registration numbering restarts at 0.
                if (locnResponse.LocnResponse == -1)
                {
                    // One2One server created device record was deleted, register the device again
                    if (!await CommonAppCore.HandleDeviceRegistrationAsync(true))
                    {
                        result.Status = SyncServiceStatus.NoConnection;
                        return result;
                    }
                    lastSuccessfulTransportId = 0;
                }
                else
                {
                    result.Status = SyncServiceStatus.NoConnection;
                    return result;
                }
            }

            // check for tp-php-connection-failed-without-retry
            HandleBrokenConnectionItem(lastSuccessfulTransportId);

            // Rows are ordered by LocalChangeTime then Id, the same order the earlier/later
            // predicates below rely on.
            List<UpSyncQueue> upSyncQueue = GetUpSyncQueue(lastSuccessfulTransportId, objectName, objectKey);

            // Transport ids go up only on success, so a failed transaction's id is reused by the
            // next one; with last id 7, the first send uses 8, and after a failure the next send
            // uses 8 again.
            int nextTransportId = lastSuccessfulTransportId + 1;
            int successfullyProcessed = 0;

            if (upSyncQueue.Count == 0)
            {
                result.Status = SyncServiceStatus.NoSyncData;
            }
            else
            {
                // Guards the one-time creation of the sync job status row and the start events.
                bool isFirstUpSyncItem = true;
                SyncType syncTypeInTransaction = SyncType.Undetermined;
                List<UpSyncQueue> upSyncTransactionQueue = new List<UpSyncQueue>();
                DownSyncJobTemplate downSyncJobTemplate = null;

                // Counts transactions attempted, not rows; it drives progress events and decides
                // whether the job status row gets updated.
                int recordCounter = 0;

                // Collected during the loop and handled after all sends, so the items still in the
                // queue decide whether a delete can be finalized.
                List<UpSyncQueue> markedForDeleteItems = new List<UpSyncQueue>();

                foreach (var upSyncItem in upSyncQueue)
                {
                    // A row qualifies when it is Queued with no requeue status, or when its
                    // requeue status is Requeue.
                    bool syncItem = false;

                    // needed in case of craches
                    // error, without requeue status => nothing to do => skip it
                    if (string.IsNullOrEmpty(upSyncItem.RequeueStatusString))
                    {
                        if (upSyncItem.TransportStatus == UpSyncTransportStatus.Queued)
                        {
                            syncItem = true;
                        }
                    }
                    else // handle, requeue information
                    {
                        if (upSyncItem.RequeueStatus == UpSyncRequeueStatus.Requeue)
                        {
                            syncItem = true;
                        }

                        // Transport id -1 takes the row out of normal transport numbering until
                        // the marked-for-delete handling after the loop.
                        if (upSyncItem.RequeueStatus == UpSyncRequeueStatus.MarkForDelete)
                        {
                            upSyncItem.UpdateTransportId(
                                CommonAppCore.DataConnection,
                                -1);
                            markedForDeleteItems.Add(upSyncItem);
                        }
                    }

                    if (syncItem)
                    {
                        // 1) always take the newest version of the UpSyncQueue entry

                        var objectsWithTheSameKey = upSyncQueue.Where(
                            x => x.ObjectName == upSyncItem.ObjectName &&
                                 x.PrimaryKeyValue == upSyncItem.PrimaryKeyValue &&
                                 ((x.LocalChangeTime < upSyncItem.LocalChangeTime) ||
                                 ((x.LocalChangeTime == upSyncItem.LocalChangeTime) &&
                                  (x.Id < upSyncItem.Id))));

                        // Later entries in the same transaction. If any exist, this row is
                        // skipped, so a transaction is sent once, when the loop reaches its last
                        // row, and then all its rows are gathered together.
                        var childObjectsWithTheSameKey = upSyncQueue.Where(
                            x => x.TransactionId == upSyncItem.TransactionId &&
                            ((x.LocalChangeTime > upSyncItem.LocalChangeTime) ||
                             ((x.LocalChangeTime == upSyncItem.LocalChangeTime) &&
                              (x.Id > upSyncItem.Id))));

                        // when create and followup update is happening then the tp-php-connection-failed-without-retry
                        // the create sending still not successful, but we have an update in the queue
                        // we handle these cases in the upsync
                        if ((upSyncItem.TransportStatus == UpSyncTransportStatus.Error) &&
                            string.IsNullOrEmpty(upSyncItem.RequeueStatusString))
                        {
                            syncItem = false;
                        }
                        else if (objectsWithTheSameKey.Where(x => ((x.TransportStatus == UpSyncTransportStatus.Error) && string.IsNullOrEmpty(x.RequeueStatusString))).FirstOrDefault() != null)
                        {
                            syncItem = false;
                        }
                        // standard nested objects like contacts no longer show up in the main list as they are assigned to a parent ID
                        else if (upSyncItem.ParentId != null)
                        {
                            syncItem = false;
                        }

                        if (childObjectsWithTheSameKey.FirstOrDefault() != null)
                        {
                            syncItem = false;
                        }

                        // 2) modifiy the sending order based on the processing flags

                        if (upSyncItem.ProcessFlags != null)
                        {
                            if (upSyncItem.ProcessFlags.Split(new[] {';'}).Any(x => x == Utils.EnumToLnString(UpSyncProcessingFlag.PredecessorDependent)))
                            {
                                // For PredecessorDependent rows, an earlier same-key entry that is
                                // neither Success nor MarkForDelete makes this row wait; its
                                // transport id is set to -1.
                                var depedentOnPredecessors = objectsWithTheSameKey
                                    .Where(x => (x.TransportStatus != UpSyncTransportStatus.Success) && (x.RequeueStatus != UpSyncRequeueStatus.MarkForDelete))
                                    .FirstOrDefault();

                                if (depedentOnPredecessors != null)
                                {
                                    syncItem = false;
                                    upSyncItem.UpdateTransportId(CommonAppCore.DataConnection, -1);
                                }
                            }
                        }
                    }

                    if (syncItem)
                    {
                        if (isFirstUpSyncItem)
                        {
                            // The total passed here is the whole queue row count, including rows
                            // that end up skipped, so progress may not reach the total.
                            _syncJobStatus = SyncJobStatus.WriteInitialSyncJobStatus(CommonAppCore.DataConnection, _syncStatusId, SyncJobStatus.Type.UpSync, nameof(UpSyncQueue), null, upSyncQueue.Count);
                            result.Status = SyncServiceStatus.Success;
                            CommonAppCore.EventBus.PublishAsync(new UpSyncStarted(this, upSyncQueue.Count));
                            // Emits 0 of total before the first send, so listeners see the start
                            // of progress.
                            CommonAppCore.EventBus.PublishAsync(new UpSyncProgress(this, recordCounter, upSyncQueue.Count));
                            lastSuccessfulTransportId = upSyncItem.TransactionId.Value;
                            isFirstUpSyncItem = false;
                        }

                        syncTypeInTransaction = upSyncItem.SyncType;
                        // The template is found by matching its JobName to the row's ObjectName;
                        // its BdeName and parse template are used for the send.
                        downSyncJobTemplate = downSyncJobTemplateList.Where(x => x.JobName == upSyncItem.ObjectName).FirstOrDefault();

                        recordCounter++;

                        // the queue is ordered by TransactionId so we take the elements which have the same transactionId
                        foreach (var upSyncQueueItem in upSyncQueue.Where(x => x.TransactionId == upSyncItem.TransactionId))
                        {
                            upSyncTransactionQueue.Add(upSyncQueueItem);
                        }

                        var transactionResult = await UpSyncTransactionAsync(upSyncTransactionQueue, downSyncJobTemplate, nextTransportId, syncTypeInTransaction);

                        if (transactionResult.IsSuccess)
                        {
                            nextTransportId++;
                            successfullyProcessed += upSyncTransactionQueue.Count;
                        }
                        else
                        {
                            // Once LogicalError is set it stays; NoConnection can still be
                            // replaced by a later LogicalError.
                            if (result.Status != SyncServiceStatus.LogicalError)
                            {
                                // A failed upload during preprocessing that reports lost
                                // connection counts as NoConnection rather than a logical error.
                                if ((transactionResult.PreProcessingResult != null) 
                                    && (transactionResult.PreProcessingResult.UpSyncStatus == SyncServiceStatus.NoConnection 
                                    || (transactionResult.PreProcessingResult.UploadToServerResult?.IsConnectionLost ?? false)))
                                {
                                    result.Status = SyncServiceStatus.NoConnection;
                                }
                                else
                                {
                                    result.Status = SyncServiceStatus.LogicalError;
                                }
                            }
                        }
                        
                        CommonAppCore.EventBus.PublishAsync(new UpSyncProgress(this, recordCounter, upSyncQueue.Count));

                        // The list is reused for the next transaction, so it has to be cleared
                        // here.
                        upSyncTransactionQueue.Clear();

                        lastSuccessfulTransportId = upSyncItem.TransactionId.Value;
                        syncTypeInTransaction = upSyncItem.SyncType;
                    }
                }

                if (markedForDeleteItems.Count > 0)
                {
                    foreach (var markedForDeleteItem in markedForDeleteItems)
                    {
                        // Evaluated lazily over the in-memory rows, so status changes made inside
                        // the transaction below are visible to it.
                        var upSyncObjectItems = upSyncQueue.Where(x => x.ObjectName == markedForDeleteItem.ObjectName && x.PrimaryKeyValue == markedForDeleteItem.PrimaryKeyValue);

                        // A delete is finalized only when no other entry for the same key is still
                        // pending; entries already Success, MarkForDelete or Deleted do not block
                        // it.
                        if (upSyncObjectItems.Where(x => (x.TransportStatus != UpSyncTransportStatus.Success) && (x.RequeueStatus != UpSyncRequeueStatus.MarkForDelete) && (x.RequeueStatus != UpSyncRequeueStatus.Deleted)).FirstOrDefault() == null)
                        {
                            // Reverting entities and queueing the down sync happen in one database
                            // transaction, so they are stored together or not at all.
                            CommonAppCore.DataConnection.RunInTransaction(() =>
                            {
                                HandleMarkDeleted(result, CommonAppCore.DataConnection, markedForDeleteItem);

                                // check if there are still objects in the queue with the same key
                                if (upSyncObjectItems.Count(x => x.TransportStatus == UpSyncTransportStatus.Success) == 0)
                                {
                                    // When no cached down sync object for this key can be set to
                                    // ToProcess (zero rows updated), local updates are reverted
                                    // and the object is requested from the server again.
                                    if (DownSyncCache.UpdateStatusOfLastCachedObjectKey(CommonAppCore.DataConnection, markedForDeleteItem.ObjectName, markedForDeleteItem.PrimaryKeyValue, DownSyncCache.Status.ToProcess) == 0)
                                    {
                                        HandleRestore(result, CommonAppCore.DataConnection, markedForDeleteItem);

                                        downSyncJobTemplate = downSyncJobTemplateList.FirstOrDefault(x => x.JobName == markedForDeleteItem.ObjectName);

                                        if (downSyncJobTemplate.FilterCreateKeyListCallback != null)
                                        {
                                            // The callback maps the primary key to up to three
                                            // down sync keys; a null return queues nothing.
                                            var dsKeys = downSyncJobTemplate.FilterCreateKeyListCallback(markedForDeleteItem.PrimaryKeyValue);
                                            if (dsKeys != null)
                                            {
                                                DownSyncObjectQueue.AddDownSyncObject(CommonAppCore.DataConnection, markedForDeleteItem.ObjectName, dsKeys[0], dsKeys.Length > 1 ? dsKeys[1] : null, dsKeys.Length > 2 ? dsKeys[2] : null);
                                            }
                                        }
                                        else
                                        {
                                            // Without a callback, the keys come from splitting the
                                            // object name and primary key through the templates.
                                            var eo = SynchronizationObjectsHelper.ConvertObjectNameAndPrimaryKeyToSyncObject(markedForDeleteItem.ObjectName,
                                                                                 markedForDeleteItem.PrimaryKeyValue,
                                                                                 downSyncJobTemplateList);
                                            DownSyncObjectQueue.AddDownSyncObject(CommonAppCore.DataConnection, markedForDeleteItem.ObjectName, eo.Key1, eo.Key2, eo.Key3);
                                        }
                                    }
                                }
                            });
                        }
                    }
                }

                result.TotalProcessed = successfullyProcessed;

                // Runs once per run after all sends and deletes, whatever their outcome.
                LockIndicator.DeleteSuccessfulUpSyncs(CommonAppCore.DataConnection);

                if (recordCounter > 0)
                {
                    // Guarded by recordCounter because _syncJobStatus exists only after a
                    // transaction was attempted.
                    _syncJobStatus.UpdateSyncStatus(CommonAppCore.DataConnection, result);
                }

                // This relies on the ordering of SyncServiceStatus values: statuses of Undetermined or below
                // are treated as "nothing happened" when no item succeeded.
                if (successfullyProcessed == 0 && result.Status <= SyncServiceStatus.Undetermined)
                {
                    // For example, a queue whose rows were all blocked or marked for delete leaves
                    // the status at Undetermined and is reported as NoSyncData.
                    result.Status = SyncServiceStatus.NoSyncData;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends one transaction: every row is prepared into a single DataArea element and sent
        /// under nextTransportId. IsSuccess is true only when the server accepted the change;
        /// otherwise the rows are written as Queued or Error.
        /// </summary>
        private async Task<UpSynTransactionResult> UpSyncTransactionAsync(List<UpSyncQueue> upSyncQueue, DownSyncJobTemplate downSyncJobTemplate, int nextTransportId, SyncType syncType)
        {
            bool hasAutoLogicKeysError = false;
            UpSynTransactionResult result = new UpSynTransactionResult();
            var dataArea = new XElement("DataArea");
            foreach (var upSyncItem in upSyncQueue)
            {
                // The first item whose key replacement or preprocessing fails stops the loop, and
                // the batch is not sent. Key replacement failures are recorded on their own items.
                result.IsSuccess = TryReplaceAutoLogicKeys(upSyncItem);
                hasAutoLogicKeysError = !result.IsSuccess;

                if (result.IsSuccess && upSyncItem.PreProcessingFields != null)
                {
                    result.PreProcessingResult = await DoPreProcessing(upSyncItem);
                }

                if (result.IsSuccess)
                {
                    // Each row's Data is an XML fragment appended as a child of the shared
                    // DataArea element.
                    dataArea.Add(GetBdeDataAreaXml(upSyncItem.Data, downSyncJobTemplate));

                    // Rows are written as Sent with the transport id before the request goes out;
                    // if the run breaks off, HandleBrokenConnectionItem settles them on the next
                    // run by comparing with the server's last id.
                    UpdateUpSyncQueue(upSyncItem, _syncJobStatus.Id.GetValueOrDefault(), UpSyncTransportStatus.Sent, nextTransportId);
                }
                else
                {
                    break;
                }
            }
            if (result.IsSuccess)
            {
                // The first row decides whether the server response is kept: only a locally
                // created entity (state New) needs the returned keys.
                LnBdeResponseData<ExecuteChangeResult> response = await SendUpSyncItemAsync(downSyncJobTemplate.BdeName, dataArea.ToString(), nextTransportId, syncType, upSyncQueue[0].UpdatableEntityState == UpdatableEntityState.New);

                if ((response != null) && (response.IsSuccess))
                {
                    // response CreateResult is not null, try to get the autologicalkey -> remote idnr mapping
                    UpdateAutoLogicalKeys(upSyncQueue, downSyncJobTemplate, response);

                    UpdateUpSyncQueues(upSyncQueue, nextTransportId);
                }
                else
                {
                    bool isFirstResult = true;

                    foreach (var upSyncItem in upSyncQueue)
                    {
                        // No query response together with a failed connection means the request
                        // may not have been processed, so rows with a message go back to Queued
                        // with transport id 0 and can be sent again.
                        if ((response.QueryResponse == null) && (response.ConnectionResult != null) && !response.ConnectionResult.IsSuccess)
                        {
                            result.IsSuccess = false;

                            if (response.ConnectionResult.Message != null)
                            {
                                if (isFirstResult)
                                {
                                    Logger.Sync("Upsync error TransportId:{0} Id:{1} Object:{2}, PrimaryKeyValue:{3}",
                                                new object[]
                                                {
                                                    nextTransportId, upSyncItem.Id, upSyncItem.ObjectName,
                                                    upSyncItem.PrimaryKeyValue
                                                });
                                    isFirstResult = false;
                                }

                                UpdateUpSyncQueue(upSyncItem,
                                    _syncJobStatus.Id.GetValueOrDefault(),
                                    UpSyncTransportStatus.Queued, 0,
                                    new ResultMessage { MessageText = MessageResult.GetMessage(response.ConnectionResult.Message) });
                            }
                        }
                        else
                        {
                            // Otherwise the server rejected the change; each row becomes Error
                            // with the server's error result, and only the first row is logged.
                            if (isFirstResult)
                            {
                                Logger.Sync("Upsync error TransportId:{0} Id:{1} Object:{2}, PrimaryKeyValue:{3}",
                                    new object[]
                                    {
                                        nextTransportId, upSyncItem.Id, upSyncItem.ObjectName,
                                        upSyncItem.PrimaryKeyValue
                                    });
                                isFirstResult = false;
                            }

                            UpdateUpSyncQueue(upSyncItem, _syncJobStatus.Id.GetValueOrDefault(), UpSyncTransportStatus.Error, 0, response.QueryResponse?.ErrorResult);
                        }
                    }

                    result.IsSuccess = false;
                }
            }
            else
            {
                bool isFirstResult = true;

                foreach (var upSyncItem in upSyncQueue)
                {
                    // Rows that TryReplaceAutoLogicKeys already wrote as Error keep their own
                    // message; rows written as Sent earlier in this call are turned into Error
                    // with transport id 0.
                    if (upSyncItem.TransportStatus != UpSyncTransportStatus.Error)
                    {
                        bool isPreProcessingInit = result.PreProcessingResult != null;
                        // Unexpected means key replacement failed, or preprocessing ran without
                        // producing an upload exception to report.
                        bool isUnexpectedError = hasAutoLogicKeysError || 
                                (isPreProcessingInit && (result.PreProcessingResult.UploadToServerResult == null || result.PreProcessingResult.UploadToServerResult.UploadException == null));

                        // A lost connection during upload leaves the row as it is, so it is not
                        // turned into an error.
                        if (isPreProcessingInit && !isUnexpectedError && result.PreProcessingResult.UploadToServerResult.IsConnectionLost)
                        {
                            continue;
                        }

                        if (isUnexpectedError || isPreProcessingInit)
                        {
                            // put the error only for the first happened upsycitem, the rest should be just be turned into error with
                            // no further info.
                            if (isFirstResult)
                            {
                                var resultMessage = new ResultMessage();
                                if (isUnexpectedError)
                                {
                                    // The user gets a generic try-again label because there is no
                                    // specific cause to show.
                                    resultMessage.MessageText = CommonAppCore.LabelDictionary["UnexpectedErrorTryAgain"].LabelText;
                                    resultMessage.MessageDetails = new List<Message>();
                                }
                                else
                                {
                                    // The upload exception's message becomes the text, and its
                                    // inner message becomes the single detail entry.
                                    resultMessage.MessageText = MessageResult.GetMessage(result.PreProcessingResult.UploadToServerResult.UploadException);
                                    resultMessage.MessageDetails = new List<Message>();
                                    resultMessage.MessageDetails.Add(new Message() { MessageText = MessageResult.GetInnerMessage(result.PreProcessingResult.UploadToServerResult.UploadException), MessageDetails = new List<Message>() });
                                }
                                
                                UpdateUpSyncQueue(upSyncItem, _syncJobStatus.Id.GetValueOrDefault(), UpSyncTransportStatus.Error, 0, resultMessage);
                                Logger.Sync("Upsync error TransportId:{0} Id:{1} Object:{2}, PrimaryKeyValue:{3}",
                                                new object[]
                                                {
                                                    nextTransportId, upSyncItem.Id, upSyncItem.ObjectName,
                                                    upSyncItem.PrimaryKeyValue
                                                });
                                isFirstResult = false;
                            }
                            else
                            {
                                UpdateUpSyncQueue(upSyncItem, _syncJobStatus.Id.GetValueOrDefault(), UpSyncTransportStatus.Error, 0);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs only for a transaction whose first row is a Create and whose response kept raw XML.
        /// It records, for each auto logical key, the key the server assigned.
        /// </summary>
        private static void UpdateAutoLogicalKeys(List<UpSyncQueue> upSyncQueue, DownSyncJobTemplate downSyncJobTemplate, LnBdeResponseData<ExecuteChangeResult> response)
        {
            // update upsyncqueue when AutoLogicalKey was used -> UserADefinedCreate could work as well like this
            if ((upSyncQueue.Count > 0) && (upSyncQueue[0].EntitySyncType == SyncType.Create) && (!string.IsNullOrEmpty(response.RawXml)))
            {
                string localPk = null;
                try
                {
                    // The raw DataArea is cut out of a larger response, so the xsi namespace
                    // declaration is added back to its opening tag; without it, xsi-prefixed
                    // attributes would fail to parse.
                    string xmlnsxsiq = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";

                    XElement responseXml = XElement.Parse(response.RawXml.Replace("<DataArea>", "<DataArea " + xmlnsxsiq + ">"));
                    // Fills the template's primary key fields from the response element named by
                    // the template, then composes the key string passed on as remoteObjectPk.
                    downSyncJobTemplate.XmlParseJobTemplate.PrimaryKeys.SetFieldValues(responseXml.Element(downSyncJobTemplate.XmlParseJobTemplate.XmlElementName));
                    localPk = downSyncJobTemplate.XmlParseJobTemplate.PrimaryKeys.ComposePrimairyKeyValue();
                    UpdateAutLogicalKeyRecursively(downSyncJobTemplate.XmlParseJobTemplate, upSyncQueue, localPk, responseXml, false);

                    if (downSyncJobTemplate.XmlParseJobTemplate.SubJobs != null)
                    {
                        foreach (XmlParseJobTemplate subjob in downSyncJobTemplate.XmlParseJobTemplate.SubJobs)
                        {
                            UpdateAutLogicalKeyRecursively(subjob, upSyncQueue, localPk, responseXml, false);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any parse or lookup failure is only logged, so the transaction still counts
                    // as successful and its rows are still marked Success.
                    Logger.Info("Although the upSyncQueue.KeyAttribute is present, the remoteLineNumber could not be extracted from the response..RawXml");
                }
            }
        }

        /// <summary>
        /// Walks the template tree. For each AutoLogicalKey field it takes the first matching
        /// element anywhere in the response and records it for every row, then recurses into those
        /// rows' child queue rows. For child rows isChildUpSyncQueueItem is true, which stops a
        /// second descent into sub jobs.
        /// </summary>
        private static void UpdateAutLogicalKeyRecursively(XmlParseJobTemplate subjob, List<UpSyncQueue> upSyncQueue, string remoteObjectPk, XElement responseXml, bool isChildUpSyncQueueItem = false)
        {
            foreach (Field f in subjob.PrimaryKeys.List.Where(x => (x.KeyFieldType == Field.KeyType.AutoLogicalKey)))
            {
                // Descendants searches the whole response, so with several elements of that name
                // only the first is used.
                XElement autoLogicalKeyElement = responseXml.Descendants(f.XmlName).FirstOrDefault();

                if (autoLogicalKeyElement != null)
                {
                    foreach (UpSyncQueue upSyncItem in upSyncQueue)
                    {
                        UpdateRemoteKeyInAutoLogicalKeyTranslation(subjob, remoteObjectPk, responseXml, autoLogicalKeyElement, upSyncItem);

                        List<UpSyncQueue> childUpSyncItems = UpSyncQueue.GetUpSyncQueueChildren(upSyncItem);

                        if (childUpSyncItems?.Count > 0)
                        {
                            UpdateAutLogicalKeyRecursively(subjob, childUpSyncItems, remoteObjectPk, responseXml, true);
                        }
                    }
                }
            }

            if ((subjob.SubJobs != null) && (!isChildUpSyncQueueItem))
            {
                foreach (XmlParseJobTemplate subSubJob in subjob.SubJobs)
                {
                    UpdateAutLogicalKeyRecursively(subSubJob, upSyncQueue, remoteObjectPk, responseXml, false);
                }
            }
        }

        /// <summary>
        /// Stores, for the template's table and the row's EntityKey, the link between the value
        /// found in the response and the composed remote key.
        /// </summary>
        private static void UpdateRemoteKeyInAutoLogicalKeyTranslation(XmlParseJobTemplate subjob, string remoteObjectPk, XElement responseXml, XElement autoLogicalKeyElement, UpSyncQueue upSyncItem)
        {
            if (autoLogicalKeyElement != null)
            {
                string autoLogicalObjectPk = autoLogicalKeyElement.Value;

                // we get our autologicalkey and new idnr mapping
                AutoLogicalKeyTranslation.UpdateEntityRemoteKey(
                    CommonAppCore.DataConnection,
                    subjob.TableName,
                    upSyncItem.EntityKey,
                    autoLogicalObjectPk,
                    remoteObjectPk);
            }
        }

        /// <summary>
        /// Marks every row of an accepted transaction as Success under its transport id and logs
        /// each one.
        /// </summary>
        private void UpdateUpSyncQueues(List<UpSyncQueue> upSyncQueue, int nextTransportId)
        {
            foreach (var upSyncItem in upSyncQueue)
            {
                UpdateUpSyncQueue(upSyncItem, _syncJobStatus.Id.GetValueOrDefault(), UpSyncTransportStatus.Success, nextTransportId);
                Logger.Sync("Upsync successful TransportId:{0} Id:{1} Object:{2}, PrimaryKeyValue:{3}",
                        new object[]
                        {
                                    nextTransportId, upSyncItem.Id, upSyncItem.ObjectName,
                                    upSyncItem.PrimaryKeyValue
                        });
            }
        }

        /// <summary>
        /// Replaces each AutoLogicalKey placeholder in the row's XML with the remote key recorded
        /// for it. It returns false when any placeholder has no remote key yet.
        /// </summary>
        private bool TryReplaceAutoLogicKeys(UpSyncQueue upSyncItem)
        {
            bool result = true;
            int replacedKeys = 0;

            XElement doc = XElement.Parse(upSyncItem.Data);

            var autoLogicalKeys = doc.Descendants("AutoLogicalKey");
            if (autoLogicalKeys.Count() != 0)
            {
                // ToList takes a snapshot first, because SetValue on the parent removes the
                // placeholder element from the tree being enumerated.
                foreach (var autoLogicalKey in autoLogicalKeys.ToList())
                {
                    if (autoLogicalKey != null)
                    {
                        var parent = autoLogicalKey.Parent;
                        var usedKey = AutoLogicalKeyTranslation.GetUsedKey(CommonAppCore.DataConnection, autoLogicalKey.Value);

                        if ((usedKey != null) && (usedKey.RemoteKey != null))
                        {
                            // SetValue replaces all content of the parent, so an element holding
                            // only an AutoLogicalKey child ends up holding the remote key as plain
                            // text.
                            parent.SetValue(usedKey.RemoteKey);
                            replacedKeys++;
                        }
                        else
                        {
                            // The failure is written straight away with an edit-before-create
                            // label, and the loop goes on, so all placeholders of the row are
                            // tried.
                            upSyncItem.TransportStatus = UpSyncTransportStatus.Error;
                            upSyncItem.ErrorText = CommonAppCore.LabelDictionary["UpSyncValidationEditBeforeCreate"].LabelText;
                            upSyncItem.ErrorDetails = CommonAppCore.LabelDictionary["UpSyncValidationEditBeforeCreate"].LabelText;
                            upSyncItem.Write(CommonAppCore.DataConnection, CommandStatus.Complete, false);

                            result = false;
                        }
                    }
                }

                if (replacedKeys > 0)
                {
                    // Data is rewritten only when at least one key was replaced; otherwise the
                    // stored XML stays unchanged.
                    upSyncItem.Data = doc.ToString();
                }

                // An entity-specific callback can do further replacements; it runs only when the
                // row had placeholders at all.
                var xmlParseJobTemplate = XmlParseJobTemplate.GetTemplateForTable(upSyncItem.Entity);

                xmlParseJobTemplate?.TryCustomReplaceAutoLogicKeysCallback?.Invoke(upSyncItem);
            }

            return result;
        }

        /// <summary>
        /// Runs each preprocessing entry of a row and writes the produced value back into the row's
        /// XML. It returns the result of the last entry that had arguments.
        /// </summary>
        private async Task<PreProcessingResult> DoPreProcessing(UpSyncQueue upSyncItem)
        {
            PreProcessingResult result = new PreProcessingResult();

            // Entries are comma-separated; each has colon-separated parts: type, entity, target
            // element, method, then one or more element names whose values become the arguments.
            var preProcFields = upSyncItem.PreProcessingFields.Split(new[] {','});
            
            foreach (var preProcField in preProcFields)
            {
                var preProcElements = preProcField.Split(new[] { ':' });
                // Entries with fewer than five parts are skipped silently.
                if (preProcElements.Count() >= 5)
                {
                    var preProcType = preProcElements[0];
                    var preProcEntity = preProcElements[1];
                    var preProcTarget = preProcElements[2];
                    var preProcMethod = preProcElements[3];

                    List<string> args = new List<string>();
                    for (int i = 4; i < preProcElements.Count(); i++)
                    {

                        // Arguments collect the values of every element with the given name, in
                        // document order, across all named elements.
                        foreach (var element in XElement.Parse(upSyncItem.Data).Descendants(preProcElements[i]))
                        {
                            args.Add(element.Value);
                        }
                    }

                    // An entry whose named elements are all absent from Data runs nothing.
                    if (args.Count > 0)
                    {
                        result = await ExecutePreProcessingMethod(preProcType, preProcMethod, args.ToArray());

                        if (result.IsSuccess)
                        {
                            // inject new result to parent element
                            var doc = XElement.Parse(upSyncItem.Data);
                            var targetElement = doc.Descendants(preProcTarget).FirstOrDefault();
                            if (targetElement == null)
                            {
                                // With no existing target element, a new one is added under the
                                // first element named by the entity part.
                                doc.Descendants(preProcEntity).FirstOrDefault().Add(new XElement(preProcTarget, result.NewValue));
                            }
                            else
                            {
                                targetElement.Value = result.NewValue;
                            }

                            upSyncItem.Data = doc.ToString();
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Dispatches on the method part of a preprocessing entry; a method other than UploadFile
        /// returns an empty result.
        /// </summary>
        private async Task<PreProcessingResult> ExecutePreProcessingMethod(string preProcType, string ImplementedMethod, string[] args)
        {
            PreProcessingResult result = new PreProcessingResult();
            switch (ImplementedMethod)
            {
                case PRE_PROCESS_UPLOAD_FILE:
                    // The file is looked up under the documents path in a subfolder named by the
                    // type part, using the first argument as file name.
                    string filePath = Path.Combine(FileSystem.Current.GetPath(FileSystem.Current.DocumentsPath, preProcType), args[0]);
                    result.UploadToServerResult = await CommonAppCore.LnWebConnection.UploadToServerAsync(filePath);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Parses the row's XML into an element for the DataArea; the template is not used in the
        /// parsing.
        /// </summary>
        private XElement GetBdeDataAreaXml(string xml, DownSyncJobTemplate downSyncJobTemplate)
        {
            return XElement.Parse(xml);
        }

        /// <summary>
        /// Sends the DataArea as one change request under the given transport id. It returns a new
        /// response object holding the connection result, the captured raw XML and any server
        /// error.
        /// </summary>
        private async Task<LnBdeResponseData<ExecuteChangeResult>> SendUpSyncItemAsync(string bdeName, string dataArea, int transportId, SyncType syncType, bool isLocallyCreated = false)
        {
            string rawXml = null;
            
            var result = new LnBdeResponseData<ExecuteChangeResult>();

            // The callback runs while ExecuteChangeAsync reads the response and stores the outer
            // XML of the DataArea in rawXml through the closure.
            var customXmlReader = new DataAreaReceived((reader) =>
            {
                reader.MoveToContent();
                rawXml = reader.ReadOuterXml();
            });

            // Locn carries the transport id, which the server reports back in later runs through
            // RetrieveLastLocn.
            var request = new BDERequestData<object>(bdeName) { DataAreaCallback = customXmlReader,
                DiscardResponseData = !isLocallyCreated,
                DataArea = dataArea,
                Locn = transportId
            };
            var response = 
                await CommonAppCore.LnWebConnection.ExecuteChangeAsync(request, syncType);
            // When the call returns null, an empty response object is returned, with no connection
            // result or query response.
            if (response != null)
            {
                result.ConnectionResult = response.ConnectionResult;
                result.DiscardResponseData = !isLocallyCreated;
                result.RawXml = rawXml;
                if (response.QueryResponse != null)
                {
                    if (result.QueryResponse == null)
                    {
                        result.QueryResponse = new BDEResponseData<ExecuteChangeResult>();
                    }

                    result.QueryResponse.ErrorResult = response.QueryResponse.ErrorResult;
                }
            }
                
            return result;
            
        }

        /// <summary>
        /// Finalizes a marked-for-delete row and its children by setting them to Deleted. Created
        /// entities are reverted locally; only the top-level row is added to the result's processed
        /// entities.
        /// </summary>
        private void HandleMarkDeleted(SyncJobResult result, IDataConnection dataConnection, UpSyncQueue upSyncItem)
        {
            upSyncItem.RequeueStatus = UpSyncRequeueStatus.Deleted;
            upSyncItem.Write(dataConnection, CommandStatus.Complete, false);

            if (upSyncItem.EntitySyncType == SyncType.Create)
            {
                dataConnection.RevertEntity(upSyncItem.Entity, upSyncItem.EntityPk);
                result.AddProcessedEntity(upSyncItem.ObjectName, upSyncItem.PrimaryKeyValue);
            }

            // now also the childs
            List<UpSyncQueue> childUpSyncItems = UpSyncQueue.GetUpSyncQueueChildren(upSyncItem);
            if (childUpSyncItems != null)
            {
                foreach (var childUpSyncItem in childUpSyncItems)
                {
                    childUpSyncItem.RequeueStatus = UpSyncRequeueStatus.Deleted;
                    childUpSyncItem.Write(dataConnection, CommandStatus.Complete, false);

                    if (childUpSyncItem.EntitySyncType == SyncType.Create)
                    {
                        dataConnection.RevertEntity(childUpSyncItem.Entity, childUpSyncItem.EntityPk);
                    }
                }
            }
        }

        /// <summary>
        /// Reverts locally updated entities of the row and its children, so the down sync queued
        /// afterwards can fill them again; created entities are handled in HandleMarkDeleted.
        /// </summary>
        private void HandleRestore(SyncJobResult result, IDataConnection dataConnection, UpSyncQueue upSyncItem)
        {
            if (upSyncItem.EntitySyncType == SyncType.Update)
            {
                dataConnection.RevertEntity(upSyncItem.Entity, upSyncItem.EntityPk);
                result.AddProcessedEntity(upSyncItem.ObjectName, upSyncItem.PrimaryKeyValue);
            }

            // now also the childs
            List<UpSyncQueue> childUpSyncItems = UpSyncQueue.GetUpSyncQueueChildren(upSyncItem);
            if (childUpSyncItems != null)
            {
                foreach (var childUpSyncItem in childUpSyncItems)
                {
                    if (childUpSyncItem.EntitySyncType == SyncType.Update)
                    {
                        dataConnection.RevertEntity(childUpSyncItem.Entity, childUpSyncItem.EntityPk);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a status change to a row and copies the same status, transport id and error
        /// fields to all its child rows, so parent and children always stay in step.
        /// </summary>
        private void UpdateUpSyncQueue(UpSyncQueue upSyncItem, int syncJobStatusId, UpSyncTransportStatus status, int transportId, ResultMessage resultMessage = null, bool updateRetryCount = true)
        {
            upSyncItem.SyncJobStatusId = syncJobStatusId;
            upSyncItem.TransportStatus = status;

            // remove the status flag
            if (status == UpSyncTransportStatus.Error)
            {
                // Clearing the requeue status makes an Error row count as failed without requeue,
                // which blocks later changes for the same key.
                upSyncItem.RequeueStatusString = null;
            }

            if (status != UpSyncTransportStatus.Success)
            {
                // For non-success states the given transport id is always written, so Queued or
                // Error with 0 resets the row's transport id.
                upSyncItem.TransportId = transportId;

                // Error fields change only when a message is supplied; otherwise earlier error
                // text stays on the row.
                if (resultMessage != null)
                {
                    upSyncItem.ErrorCode = resultMessage.MessageCode;
                    upSyncItem.ErrorText = resultMessage.MessageText;
                    upSyncItem.ErrorDetails = Utils.ComposeErrorDetails(resultMessage);
                    upSyncItem.ErrorXml = Utils.ComposeErrorXml(resultMessage);
                }
            }
            // For Success a positive id is written; Success with 0 keeps the id the row already
            // had.
            if (transportId > 0)
            {
                upSyncItem.TransportId = transportId;
            }
            upSyncItem.Write(CommonAppCore.DataConnection, CommandStatus.Complete, updateRetryCount);

            // write child object values
            List<UpSyncQueue> childUpSyncItems = UpSyncQueue.GetUpSyncQueueChildren(upSyncItem);
            if (childUpSyncItems != null)
            {
                foreach (var childUpSyncItem in childUpSyncItems)
                {
                    childUpSyncItem.SyncJobStatusId = upSyncItem.SyncJobStatusId;
                    childUpSyncItem.TransportStatus = upSyncItem.TransportStatus;
                    childUpSyncItem.RequeueStatusString = upSyncItem.RequeueStatusString;
                    childUpSyncItem.TransportId = upSyncItem.TransportId;
                    childUpSyncItem.ErrorCode = upSyncItem.ErrorCode;
                    childUpSyncItem.ErrorText = upSyncItem.ErrorText;
                    childUpSyncItem.ErrorDetails = upSyncItem.ErrorDetails;
                    childUpSyncItem.ErrorXml = upSyncItem.ErrorXml;
                    childUpSyncItem.Write(CommonAppCore.DataConnection, CommandStatus.Complete, updateRetryCount);
                }
            }
        }

        /// <summary>
        /// Returns false only for an Activity create that has no child rows; every other row
        /// passes.
        /// </summary>
        private bool IsActivityWithAssignmentsCorrect(UpSyncQueue upSyncItem, List<UpSyncQueue> childs)
        {
            bool result = true;

            if (upSyncItem.Entity == "Activity" && upSyncItem.EntitySyncType == SyncType.Create)
            {
                if ((childs == null) || (childs.Count == 0))
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the queued rows for the optional object filter by delegating to GetQueuedItems.
        /// </summary>
        private List<UpSyncQueue> GetUpSyncQueue(int lastSuccessfulTransportId, string objectName = null, string objectKey = null)
        {
            return GetQueuedItems(objectName, objectKey);
        }

        // check the up sync items with the state tp-php-connection-failed-without-retry
        private void HandleBrokenConnectionItem(int lastSuccessfulTransportId)
        {
            // get the items in the sent state as there might be an broken connection
            string sqlt = "SELECT * FROM UpSyncQueue WHERE TransportStatus = ? " +
                                                     "AND TransportId >= ?";

            // Rows still Sent with a transport id at or above the server's last id were cut off in
            // an earlier run: an equal id was accepted by the server, and a higher one was not.
            var transactions = 
                CommonAppCore.DataConnection.Query<UpSyncQueue>(sqlt,
                    Utils.EnumToLnString(UpSyncTransportStatus.Sent),
                    lastSuccessfulTransportId);

            foreach (var transaction in transactions)
            {
                // if the transportid is the same as the last successful one => set status to successfully
                if (transaction.TransportId == lastSuccessfulTransportId)
                {
                    // For example, with last id 7, a Sent row with id 7 becomes Success, and one
                    // with id 8 goes back to Queued with id 0.
                    transaction.TransportStatus = UpSyncTransportStatus.Success;
                    transaction.Write(CommonAppCore.DataConnection, CommandStatus.Complete, false);
                }
                else
                {
                    // else reset the status and the transportid
                    transaction.TransportStatus = UpSyncTransportStatus.Queued;
                    transaction.TransportId = 0;
                    transaction.Write(CommonAppCore.DataConnection, CommandStatus.Complete, false);
                }
            }
        }

        private List<UpSyncQueue> GetQueuedItems(string objectName = null, string objectKey = null)
        {
            // Excludes rows already sent successfully, rows finalized as Deleted (a null requeue
            // status compares as empty), and child rows, which travel with their parent.
            string sql = "SELECT * FROM UpSyncQueue WHERE TransportStatus <> ? AND (COALESCE(RequeueStatus,'') <> ?) AND ParentId IS NULL";
            if (objectName != null)
            {
                // The object filter compares both the name and the primary key value, so objectKey
                // only takes effect together with objectName.
                sql += " AND [ObjectName] = ? AND [PrimaryKeyValue] = ?";
            }
            sql += " ORDER BY LocalChangeTime, Id";

            var upSyncItems =
                CommonAppCore.DataConnection.Query<UpSyncQueue>(sql,
                    Utils.EnumToLnString(UpSyncTransportStatus.Success),
                    Utils.EnumToLnString(UpSyncRequeueStatus.Deleted), objectName, objectKey);
            return upSyncItems;
        }

        /// <summary>
        /// Response type that keeps the whole incoming element as a raw XML string instead of
        /// mapping it to properties.
        /// </summary>
        public class ExecuteChangeResult : IXmlSerializable
        {
            public string RawXml { get; set; }

            /// <summary>
            /// Returns null from GetSchema, as is usual for IXmlSerializable types.
            /// </summary>
            public XmlSchema GetSchema()
            {
                return null;
            }

            public void ReadXml(XmlReader reader)
            {
                RawXml = reader.ReadOuterXml();
            }

            /// <summary>
            /// Serializing writes nothing, since the type is only read from responses.
            /// </summary>
            public void WriteXml(XmlWriter writer)
            {
            }
        }
    }
}
