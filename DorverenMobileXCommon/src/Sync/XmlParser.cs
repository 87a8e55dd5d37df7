/*
 * Moves downloaded records from the DownSyncCache table into local SQL tables, guided by a tree of
 * XmlParseJobTemplate nodes that each map one XML element to one table, with sub jobs for nested
 * elements. ParseFromCache counts the waiting cache rows and ParseCacheInParts pages through them.
 * Each page runs in DoParseFromCache inside Parse, as one queued job and one transaction. For each
 * record, the stored rows for its key are deleted across the tree, then the XML is inserted
 * recursively unless lock indicators protect an entity. Handled cache rows are marked Parsed or
 * Processed, and a SyncJobStatus row tracks the count, the last key and the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;
using BaseClassInstances = Dorveren.MobileX.Common.BaseClassInstances;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// The status row, the last key and the current result are fields shared by every method of an
    /// instance, and each ParseFromCache call updates them.
    /// </summary>
    public class XmlParser
    {
        /// <summary>
        /// Used only as the job name given to JobQueue.RunJob. Status rows and the skipped-record
        /// lookup use _templateJobName instead.
        /// </summary>
        private string _jobName;
        /// <summary>
        /// Written into the status row, and matched against DownSyncCache.ObjectName when
        /// WrapUpParser counts the rows still waiting.
        /// </summary>
        private string _templateJobName;
        private IDataConnection _dataConnection;
        private XmlParseJobTemplate _xmlParseJob;
        private DownSyncJobTemplate _downSyncJob;
        /// <summary>
        /// Status row for this run. It is written as InProgress at construction, rewritten on each
        /// intermediate commit, and finalised by WrapUpParser.
        /// </summary>
        private SyncJobStatus _parseSyncJobStatus;
        private AsyncProgress _asyncProgress;
        private Progress<AsyncProgress> _progressHandler = new Progress<AsyncProgress>();
        /// <summary>
        /// Caches, per table name, whether a history table exists, so each table is checked against
        /// the connection only once.
        /// </summary>
        private Dictionary<string, bool> _hasHistoryTableDict = new Dictionary<string, bool>();

        private CancellationToken _cancellationToken;
        /// <summary>
        /// Separator-joined key of the last root record inserted or deleted. It is stored as
        /// LastCommittedKey on intermediate commits and at wrap-up.
        /// </summary>
        private string _lastProcessedPrimaryKey;
        private SyncAction _syncAction;

        /// <summary>
        /// Also true for runs driven by the down sync queue. In this mode, blocking, lock and
        /// autological-key checks are skipped, and stored rows are deleted before insert only when
        /// the template can handle identical records.
        /// </summary>
        private bool _isInitialLoad;
        /// <summary>
        /// A manually started run, like an initial load, parses even the entities that the
        /// ParseController reports as blocked.
        /// </summary>
        private bool _startedManually;
        /// <summary>
        /// Runs as a prepared command cached under one name, so every cache-row status update in a
        /// page reuses it until DisposePreparedInsertQueries is called.
        /// </summary>
        private string _setProcessedCommandText = "UPDATE DownSyncCache SET [SyncStatus] = @syncstatus WHERE Id = @id";

        private CancellationTokenSource _cancellationTokenSource;
        private TranslateAutologicalKeyWorker _translateAutologicalKeyWorker;
        private List<DocumentHubParameter> _documentHubParameters;
        /// <summary>
        /// Caches the descendant table names per table, filled by GetChildEntityList.
        /// </summary>
        private Dictionary<string, List<string>> _childEntityListDict = new Dictionary<string, List<string>>();
        /// <summary>
        /// Caches the ancestor table names per table, filled by GetParentEntityList.
        /// </summary>
        private Dictionary<string, List<string>> _parentEntityListDict = new Dictionary<string, List<string>>();
        /// <summary>
        /// Result of the current ParseFromCache call; DoParseFromCache adds every processed key to
        /// it.
        /// </summary>
        private SyncJobResult _syncJobResult;

        public XmlParser(string jobName, IDataConnection dataConnection, CancellationTokenSource cancellationTokenSource, 
            XmlParseJobTemplate xmlParseJob, DownSyncJobTemplate downSyncJob, int syncStatusId, string templateJobName, SyncAction syncAction, bool isInitialLoad, bool startedManually)
        { 
            // downSyncJob is not necesseraly == xmlParseJob.downsyncJob, that is why we need it
            _jobName = jobName;
            _dataConnection = dataConnection;
            _xmlParseJob = xmlParseJob;
            _downSyncJob = downSyncJob;
            _templateJobName = templateJobName;
            _syncAction = syncAction;
            _isInitialLoad = isInitialLoad || syncAction == SyncAction.DownSyncBasedOnDownSyncQueue;
            _startedManually = startedManually;
            _parseSyncJobStatus = new SyncJobStatus
            {
                SyncStatusId = syncStatusId,
                SyncType = SyncJobStatus.Type.DownSyncParse,
                Status = SyncServiceStatus.InProgress,
                JobName = _templateJobName,
                StartTime = DateTime.UtcNow
            };

            // The status row is written before any parsing, so the run shows as InProgress even if
            // a later step throws.
            _parseSyncJobStatus.Write(_dataConnection);
            // Sets SqlFieldType on the readable fields of the root template and of every nested
            // sub job before any record is parsed.
            AddSqlColumnInfoRecursive(_xmlParseJob);

            _cancellationTokenSource = cancellationTokenSource;
            _cancellationToken = _cancellationTokenSource.Token;
            // Progress reports are forwarded to the event bus, tagged with the root template's
            // table name.
            _progressHandler.ProgressChanged += (s, e) => {
                CommonAppCore.EventBus.PublishAsync<XmlParsingReport>(new XmlParsingReport(s, e, xmlParseJob.TableName));
            };

            int syncDelayForTest = 0;
            // SyncDelayForTest stays 0 unless the command-line argument is present. The value goes
            // to AsyncProgress together with the cancellation token.
            CommandLineArgs.TryGetIntArg(CommandLineArgs.SupportedArg.SyncDelayForTest, ref syncDelayForTest);
            _asyncProgress = new AsyncProgress(_progressHandler, _cancellationToken, syncDelayForTest);

            // Determine if the connected server supports the Documenthub functionality. Only needed if AddEntityToDocumentDownSyncQueue = true
            _documentHubParameters = DocumentHubParameter.GetDocumentHubParameters(_dataConnection, true);

            // The worker is bound to the root template. DoParseFromCache uses it to resolve local
            // keys before a downloaded record replaces them.
            _translateAutologicalKeyWorker = new TranslateAutologicalKeyWorker(_dataConnection, _xmlParseJob);
        }

        /// <summary>
        /// Walks the template tree depth first, typing each node before its sub jobs.
        /// </summary>
        private void AddSqlColumnInfoRecursive(XmlParseJobTemplate xmlParseJob)
        {
            AddSqlColumnInfo(xmlParseJob);
            if (xmlParseJob.SubJobs != null)
            {
                foreach (var subJob in xmlParseJob.SubJobs)
                {
                    AddSqlColumnInfoRecursive(subJob);
                }
            }
        }
        /// <summary>
        /// Looks up the SqlName of each field in the column-type map of the table; WriteOnly fields
        /// are skipped. A missing column throws inside the try and is logged. sqlFieldTypeStr then
        /// stays null, so the TryParse below fails and the field keeps its previous SqlFieldType.
        /// </summary>
        private void AddSqlColumnInfo(XmlParseJobTemplate xmlParseJob)
        {
            Dictionary<string, string> tempTableInfo = _dataConnection.GetColumnTypes(xmlParseJob.TableName);

            if (xmlParseJob.TableFields != null)
            {
                foreach (Field field in xmlParseJob.TableFields.List)
                {
                    if (field.SyncAction != Field.SyncType.WriteOnly)
                    {
                        // Search for the sqlname of the field (not case sensitive)
                        Field.SqlValueType result;
                        string sqlFieldTypeStr = null;
                        try
                        {
                            sqlFieldTypeStr = tempTableInfo[field.SqlName];
                        }
                        catch (Exception e)
                        {
                            Logger.Error(string.Format("Table field ({0}) not found, skipped to strongly type this field.", field.SqlName));
                            Logger.Error(e);
                        }

                        // Parse the value and try to enumerate the type.
                        if (Enum.TryParse(sqlFieldTypeStr, out result))
                        {
                            // Only a column type string that matches a SqlValueType member name is
                            // applied; any other string leaves the field untouched.
                            field.SqlFieldType = result;
                        }
                    }
                }
            }
        }

        

        /// <summary>
        /// Finalises the status row. It counts this template job's cache rows still at ToProcess
        /// (blocked rows, or rows from pages that were never reached) and stores that count as
        /// SkippedRecords. It also stores the last key, the outcome and the finish time, then
        /// commits so the status is kept.
        /// </summary>
        private void WrapUpParser(SyncServiceStatus result)
        {
            // Any record left in DownSyncCache with sqlstatus.TOPROCESS would be processed in the next downsync
            var skippedRecordQuery = @"SELECT DSC.PrimaryKeyValue 
                        FROM DownSyncCache AS DSC
                        WHERE DSC.[SyncStatus] = ? AND DSC.ObjectName = ?";

            // The query returns only PrimaryKeyValue; only the number of rows is used.
            var skippedRecords = _dataConnection.Query<DownSyncCache>(skippedRecordQuery, new object[] { Utils.EnumToLnString(DownSyncCache.Status.ToProcess), _templateJobName });

            var downSyncResult = SyncServiceStatus.Undetermined;
            // Copies the outcome into downSyncResult by its enum name.
            Enum.TryParse<SyncServiceStatus>(result.ToString(), out downSyncResult);

            _parseSyncJobStatus.LastCommittedKey = this._lastProcessedPrimaryKey;
            _parseSyncJobStatus.SkippedRecords = skippedRecords.Count();
            _parseSyncJobStatus.Status = downSyncResult;
            _parseSyncJobStatus.FinishTime = DateTime.UtcNow;
            _parseSyncJobStatus.Write(_dataConnection);
            _dataConnection.Commit();
        }

        /// <summary>
        /// The setter replaces the connection used by every later query, command and commit of this
        /// instance.
        /// </summary>
        public IDataConnection DataConnection 
        {
            get { return _dataConnection; }
            set { _dataConnection = value; }
        }

        public XmlParseJobTemplate XmlParseJob
        {
            get { return _xmlParseJob; }
            set { _xmlParseJob = value; }
        }

        /// <summary>
        /// Exposes the template job name, not the jobName passed to the constructor.
        /// </summary>
        public string JobName
        {
            get { return _templateJobName; }
            set { _templateJobName = value; }
        }

        /// <summary>
        /// Entry point for one parse run. An undo of a partial download selects rows at Reparse,
        /// any other run selects rows at ToProcess. Rows are always filtered on the root template's
        /// table name, or on its element name when TableName is null. The count sizes the progress
        /// and the paging. Exceptions are logged and rethrown, so the ready event is published only
        /// when the run ends normally.
        /// </summary>
        public SyncJobResult ParseFromCache(DownSyncJobTemplate jobTemplate, bool isUndoParseAction = false, string objectKey = null)
        {
            // objectKey is only passed in case of undo partial download
            XmlParseJobTemplate xmlParseJob = jobTemplate.XmlParseJobTemplate;
            
            // START PARSING
            SyncServiceStatus result = SyncServiceStatus.Success;
            var tableOrElementName = xmlParseJob.TableName ?? xmlParseJob.XmlElementName;
            _syncJobResult = new SyncJobResult();

            try
            {
                Logger.SyncTiming("Start Parsing {0}.", xmlParseJob.TableName ?? xmlParseJob.XmlElementName);

                string querySyncStatus = isUndoParseAction ? Utils.EnumToLnString(DownSyncCache.Status.Reparse) : Utils.EnumToLnString(DownSyncCache.Status.ToProcess);
                var sqlCountQuery = @"SELECT COUNT() FROM DownSyncCache AS DSC WHERE DSC.[SyncStatus] = ?1 AND DSC.ObjectName = ?2";
                var numberOfRecords = _dataConnection.ExecuteScalar<int>(sqlCountQuery, new object[] { querySyncStatus, tableOrElementName });

                Logger.SyncParse("Started parsing {0} with {1} records.", tableOrElementName, numberOfRecords);

                Logger.SyncTiming("Record count query executed. Count = {0}.", numberOfRecords);
                var maxQueryResultSize = xmlParseJob.GetEffectiveCommitTreshold(numberOfRecords);

                // Example: 5000 waiting rows on a background sync give pages of 100, so up to 50
                // pages, each in its own transaction. An initial load uses the template's
                // effective threshold instead.
                var commitTreshold = _isInitialLoad ? maxQueryResultSize : 100; // only shortcut for an initial sync 
                _asyncProgress.Reset(numberOfRecords, tableOrElementName);
                result = ParseCacheInParts(tableOrElementName, objectKey, jobTemplate, querySyncStatus, isUndoParseAction, numberOfRecords, commitTreshold);
                Logger.SyncParse("Parsing {0} finished.", tableOrElementName);
                Logger.SyncTiming("Finished Parsing" + Environment.NewLine);

                // Runs after success and also after a user cancel, whose already committed records
                // stay in the tables; any other status skips it.
                if (xmlParseJob.AfterParseCallback != null && (result == SyncServiceStatus.Success || result == SyncServiceStatus.CancelledByUser))
                {
                    xmlParseJob.AfterParseCallback();
                    Logger.SyncTiming("Finished After Parse Callback" + Environment.NewLine);
                }

                CommonAppCore.EventBus.PublishAsync<XmlParsingReady>(new XmlParsingReady(this, result));
                _syncJobResult.Status = result;
                return _syncJobResult;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads and parses the cache page by page until done reaches numberOfRecords, or until a
        /// page fails or is cancelled. The OFFSET is the running count of skipped rows, not of done
        /// rows. Parsed rows leave the selected status, so only rows skipped for blocking remain
        /// ahead of the unread ones. Example: 250 rows, pages of 100, and 4 blocked rows in page
        /// one; page two then uses OFFSET 4.
        /// </summary>
        private SyncServiceStatus ParseCacheInParts(string objectName, string objectKey, DownSyncJobTemplate jobTemplate, string syncStatus, bool isUndoParseAction, int numberOfRecords, int maxQueryResultSize)
        {
            SyncServiceStatus result = SyncServiceStatus.Success;

            // With an objectKey, only the cache entries of that primary key are selected.
            var restrictQuery = objectKey != null ? " AND DSC.PrimaryKeyValue = ?5" : "";

            var selectionQuery = @"SELECT DISTINCT DSC.* FROM DownSyncCache AS DSC WHERE DSC.[SyncStatus] = ?1 AND DSC.ObjectName = ?2" + restrictQuery + " ORDER BY Id LIMIT ?3 OFFSET ?4";

            int done = 0;
            int skipped = 0;
            do
            {
                // don't parse blocked entities from background threads
                if (!_isInitialLoad && !_startedManually && _downSyncJob.JobDataType == JobDataType.TransactionalData && CommonAppCore.ParseController.IsObjectBlocked(objectName) == true)
                {
                    // When the whole object type is blocked for a background transactional run,
                    // paging stops at once and the rows keep their status. WrapUpParser still
                    // runs, with the last result.
                    break;
                }
                
                // ORDER BY Id keeps the row order the same across iterations, which the
                // skipped-count offset depends on.
                List<DownSyncCache> downSyncList = _dataConnection.Query<DownSyncCache>(selectionQuery, new object[] { syncStatus, objectName, maxQueryResultSize, skipped, objectKey });
                Logger.SyncTiming("Selection query executed (Done: {0}, Limit: {1}, Offset: {2}).", done, maxQueryResultSize, skipped);

                if (downSyncList.Count() > 0)
                {
                    int skippedInPart;
                    result = DoParseFromCache(downSyncList, jobTemplate, isUndoParseAction, objectKey, out skippedInPart);
                        // not considering the skipped in the calculation of 'done' as the skipped items also will be reset with next iteration and should be counted agian
                    if (result == SyncServiceStatus.Success)
                    {
                        // After each successful page, every Processed row of this object name is
                        // removed. Rows marked Parsed are not matched and remain.
                        if (!_downSyncJob.KeepObjectInCache)
                        {
                            // not the central nor templatejob name is used here, evenmore: the objectName paramenter is the Parent's objectname
                            var deleteFromCache = @"DELETE FROM DownSyncCache WHERE [ObjectName] = @objectname AND [SyncStatus] = @syncstatus";

                            var deleteFromCacheCommand = new DataCommand(_dataConnection, deleteFromCache);
                            deleteFromCacheCommand.Bind("@objectname", objectName);
                            deleteFromCacheCommand.Bind("@syncstatus", Utils.EnumToLnString(DownSyncCache.Status.Processed));
                            deleteFromCacheCommand.ExecuteNonQuery();
                        }
                        else
                        {
                            // delete the lockindicartors in the undo of a partial download
                            if (isUndoParseAction)
                            {
                                // In an undo run the cache entries are kept, and the object's lock
                                // indicators are removed instead.
                                LockIndicator.DeleteByObject(_dataConnection, objectName, objectKey);
                            }
                        }
                        // Skipped rows move the offset forward only after a successful page.
                        skipped += skippedInPart;
                    }
                }
                // done grows by the full page size even for a short or empty page, so the loop
                // always reaches numberOfRecords.
                done += maxQueryResultSize;
            }
            while (done < numberOfRecords && result == SyncServiceStatus.Success);

            // Runs whenever the loop ends normally, whether it completed, was blocked, or a page
            // returned a non-success status.
            WrapUpParser(result);

            return result;
        }

        /// <summary>
        /// Parses one page as a single Parse job. The lambda runs BeforeParseCallback on the whole
        /// page, then handles each cache row as either a delete or an insert/update, marks the row,
        /// and records it in _syncJobResult. skipped reports the rows left untouched because their
        /// key or filter key is blocked; those rows keep their status for a later run.
        /// </summary>
        private SyncServiceStatus DoParseFromCache(List<DownSyncCache> downSyncList, DownSyncJobTemplate jobTemplate, bool isUndoParseAction, string objectKey, out int skipped)
        {
            XmlParseJobTemplate xmlParseJob = jobTemplate.XmlParseJobTemplate;
            int skips = 0;

            var result = Parse(() =>
            {
                // Call the business logic before parsing to enrich the downsync data
                if (xmlParseJob.BeforeParseCallback != null)
                {
                    // Receives the whole page before any row is handled, together with the undo
                    // flag and objectKey.
                    xmlParseJob.BeforeParseCallback(downSyncList, isUndoParseAction, objectKey);
                }

                foreach (var downsync in downSyncList)
                {
                    // don't parse blocked entities from background threads
                    if (!_isInitialLoad && !_startedManually && _downSyncJob.JobDataType == JobDataType.TransactionalData && (
                        CommonAppCore.ParseController.IsPkBlocked(downsync.ObjectName, downsync.PrimaryKeyValue) == true ||
                        (downsync.PrimaryKeyValue != downsync.FilterKeyValue && CommonAppCore.ParseController.IsPkBlocked(downsync.ObjectName, downsync.FilterKeyValue) == true)
                        )
                        )
                    {
                        // A row is blocked if its own key is blocked, or its filter key when that
                        // differs from the primary key. Such rows are neither parsed nor marked.
                        skips++;
                        continue;
                    }

                    List<LockIndicator> locks = null;
                    // Locks are consulted only for transactional data outside initial loads;
                    // otherwise locks stays null and nothing is protected.
                    if (_downSyncJob.JobDataType == JobDataType.TransactionalData && !_isInitialLoad)
                    {
                        // Retrieve the locks that are already stored in the LockIndicator table
                        locks = GetObjectLocks(XmlParseJob.TableName, downsync.PrimaryKeyValue);
                    }

                    // A delete removes the stored rows of the whole template tree only when the
                    // template handles deletions and no lock exists for the object. The image
                    // queue is still called, with an empty list when nothing was deleted.
                    if (downsync.SyncAction == DownSyncCache.Action.Delete)
                    {
                        var imageDownSyncQueueItems = new List<ImageDownSyncQueue>();

                        if (xmlParseJob.MustHandleDeletedRecords)
                        {
                            if (locks == null || locks.Count() == 0)
                            {
                                DeleteSqlFromFilterKeys(_xmlParseJob, jobTemplate.KeyNames, downsync.PrimaryKeyValue, imageDownSyncQueueItems, 0);
                            }
                        }
                        SaveImageKeys(_xmlParseJob, imageDownSyncQueueItems, true);
                    }
                    else
                    {
                        // Retrieve the autologicalkeys that are already stored in the AutoLogicalKeyTranslation table
                        List<AutoLogicalKeyTranslation> autoLogicalKeys = null;
                        if (_downSyncJob.JobDataType == JobDataType.TransactionalData && !_isInitialLoad)
                        {
                            var selectQuery = @"SELECT * FROM AutoLogicalKeyTranslation AS ALK WHERE ObjectType = ?1 AND RemoteObjectPk = ?2 AND State <> ?3";
                            // Loads only the translations not yet Completed for this table and
                            // remote key. The same list is later passed to the delete and insert
                            // steps.
                            autoLogicalKeys = _dataConnection.Query<AutoLogicalKeyTranslation>(selectQuery, new object[] { XmlParseJob.TableName, downsync.PrimaryKeyValue, Utils.EnumToLnString(LocalRemoteKeyState.Completed) });
                            if (autoLogicalKeys != null && autoLogicalKeys.Count() > 0)
                            {
                                // Before XmlParser update any remote key values, the autological keys that would be overruled need to be resolved
	                            // for this object (the object that is about to be updated). The purpose of this is to update any FK references with the 
	                            // actual remote key before the record is parsed (this was triggered when the new record received has the same
	                            // key values locally as an existing one).
                                _translateAutologicalKeyWorker.TranslateAutologicalKeysForObject(downsync.PrimaryKeyValue, autoLogicalKeys);

                                // After the AutoLogicalKeys are translated, the GetObjectLocks function needs to be executed to make sure that
                                // the lock values are up-to-date
                                locks = GetObjectLocks(XmlParseJob.TableName, downsync.PrimaryKeyValue);
                            }
                        }

                        // Adds the XML Schema instance declaration to the bare opening tag of the
                        // root element, so <Order> becomes <Order xmlns:xsi=...>. A root tag that
                        // already carries attributes is not matched.
                        var nsParameter = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
                        string newXml = null;
                        bool tryNotExecute = false;
                        try
                        {
                            newXml = downsync.Xml.Replace(string.Concat("<", _xmlParseJob.XmlElementName, ">"), string.Concat("<", _xmlParseJob.XmlElementName, " ", nsParameter, ">"));
                        }
                        catch (Exception e)
                        {
                            if (downsync.Xml == null)
                            {
                                // A null Xml makes Replace throw. That case becomes an exception
                                // tagged ObjectTooLargeToDownload in Data, which Parse recognises
                                // and commits on instead of rolling back.
                                var errormsg = CommonAppCore.MessageDictionary["ObjectTooLargeToDownload", downsync.ObjectName + " " + downsync.PrimaryKeyValue];
                                Logger.Error(errormsg + "; " + e.Message);
                                Exception exception = new Exception(errormsg, e);
                                exception.Data[0] = "ObjectTooLargeToDownload";
                                tryNotExecute = true;
                                throw exception;
                            }
                            Logger.Error(e);
                            throw;
                        }
                        finally
                        {
                            // The finally marks the row as handled before the exception leaves, so
                            // the commit in Parse stops the row from being selected again.
                            if (tryNotExecute == true)
                            {
                                SetDownSyncCacheToProcessed(downsync);
                            }
                        }

                        // Malformed XML throws here. The exception reaches Parse, which rolls back
                        // the whole page.
                        XElement xml = XElement.Parse(newXml);

                        // Starts empty; level 0 of UpdateSqlFromXmlElement fills it from the root
                        // element's key fields.
                        var primaryKeys = new TableFields();
                        var documentDownSyncQueue = new List<DocumentMetaDataDownSyncQueue>();

                        var retVal = new ObjectParseResult();
                        retVal = UpdateSqlFromXmlElement(retVal, _xmlParseJob, xml, downsync.PrimaryKeyValue, primaryKeys, 0, locks, autoLogicalKeys, documentDownSyncQueue);

                        // retInt is 1 when a row was inserted or sub elements were visited.
                        // Translations whose State is Completed after this record are then
                        // published and saved one by one.
                        if (retVal.retInt > 0 && !_isInitialLoad && autoLogicalKeys != null && autoLogicalKeys.Count() > 0)
                        {
                            // another autlogicalkey has been completely saved because to downloaded entities wit ha FK references had been parsed first
                            // so the FK references could be updated directly with the new remote key value
                            var translatedKeysList = autoLogicalKeys.Where(x => x.State == LocalRemoteKeyState.Completed).ToList();
                            if (translatedKeysList != null && translatedKeysList.Count() > 0)
                            {
                                // send the list of completed autotranslations to publish the event on the eventbus
                                CommonAppCore.EventBus.Publish<AutoLogicalKeyTranslationExecuted>(new AutoLogicalKeyTranslationExecuted("UpSyncWorker", translatedKeysList));
                                foreach (var key in translatedKeysList)
                                {
                                    _dataConnection.WriteObject(key);
                                }
                            }
                        }
                    }

                    // Every row that is not skipped is marked here, whichever branch ran, inside
                    // the same transaction as its table changes.
                    SetDownSyncCacheToProcessed(downsync);
                    _syncJobResult.AddProcessedEntity(_xmlParseJob.TableName, downsync.PrimaryKeyValue);
                }
                
                // Releases the prepared commands, including the status update, at the end of each
                // page. Returning 1, never a negative value, makes Parse commit.
                DataCommand.DisposePreparedInsertQueries();
                return 1;
            });

            skipped = skips;
            return result;
        }

        /// <summary>
        /// Marks a cache row Parsed when the down sync job has a GenerateDependentObjectsCallback
        /// and the run is not an initial load; otherwise marks it Processed. Either status takes
        /// the row out of the ToProcess and Reparse selections. The values follow the order of the
        /// parameters in the command text.
        /// </summary>
        private void SetDownSyncCacheToProcessed(DownSyncCache item)
        {
            object[] values = new object[2];

            PreparedInsertCommandWrapper insertcommand = DataCommand.GetPreparedInsertCommand(_dataConnection, _setProcessedCommandText, "XmlParserSetDownSyncCacheToProcessed");
            if (_downSyncJob.GenerateDependentObjectsCallback != null && !_isInitialLoad)
            {
                values[0] = Utils.EnumToLnString(DownSyncCache.Status.Parsed);
            }
            else
            {
                values[0] = Utils.EnumToLnString(DownSyncCache.Status.Processed);
            }
            values[1] = item.Id;
            insertcommand.ExecuteNonQuery(values);
        }

        /// <summary>
        /// Runs parsingMethod as a JobQueue job with the sync flag and the flag that blocks
        /// foreground jobs, inside a transaction. A negative return rolls back and any other value
        /// commits. A cancel commits what was written and gives CancelledByUser. The
        /// oversized-object marker commits and rethrows. Any other exception rolls back and
        /// rethrows.
        /// </summary>
        private SyncServiceStatus Parse(Func<int> parsingMethod)
        {
            SyncServiceStatus result = SyncServiceStatus.Success;
            CommonAppCore.JobQueue.RunJob("ParseCachePart", _jobName, () =>
            {
                try
                {
                    Logger.SyncTiming("Starting Transaction.");
                    _dataConnection.TryBeginTransaction();
                    Logger.SyncTiming("Finished Transaction.");

                    if (parsingMethod() < 0)
                    {
                        _dataConnection.Rollback();
                    }
                    else
                    {
                        Logger.SyncTiming("Start Committing.");
                        _dataConnection.Commit();
                        Logger.SyncTiming("Finished Committing.");
                    }
                }
                catch (OperationCanceledException oce)
                {
                    Logger.Error(oce);
                    // Committing on cancel keeps the records parsed before the cancel, together
                    // with their cache status updates.
                    _dataConnection.Commit();
                    result = SyncServiceStatus.CancelledByUser;
                }
                catch (Exception e)
                {
                    // Matches the marker that DoParseFromCache sets in Data for a cache row
                    // without XML.
                    if (e.Data[0] == "ObjectTooLargeToDownload")
                    {
                        _dataConnection.Commit();
                        result = SyncServiceStatus.SystemError;
                        throw;
                    }
                    // the else inplied
                    Logger.Error(e);
                    _dataConnection.Rollback();
                    throw;
                }
            }, JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG);

            return result;
        }

        
        /// <summary>
        /// Parses the sibling elements that match one template, threading the shared result through
        /// each call. A null primaryKeys gives each element its own empty key set. This happens for
        /// discarded levels, whose elements keep the unchanged recursion level and read their own
        /// keys.
        /// </summary>
        private ObjectParseResult UpdateSqlFromXmlElements(ObjectParseResult parseResult, XmlParseJobTemplate xmlParseJob, IEnumerable<XElement> xmlElements, string objectKey, TableFields primaryKeys, int recursionLevel, List<LockIndicator> locks, List<AutoLogicalKeyTranslation> autoLogicalKeys, List<DocumentMetaDataDownSyncQueue> documentDownSyncQueue)
        {
            try
            {
                foreach (XElement xmlElement in xmlElements)
                {
                    TableFields fields = primaryKeys ?? new TableFields();
                    parseResult = UpdateSqlFromXmlElement(parseResult, xmlParseJob, xmlElement, objectKey, fields, recursionLevel, locks, autoLogicalKeys, documentDownSyncQueue);
                }
            }
            catch (Exception e)
            {
                // Detected a PRIMARY KEY value that could not be read (and 
                // therefore could not be written to SQL).  Log specific error
                // to the error log.
                Logger.Error(e);
                throw;
            }
            return parseResult;
        }


		/// <summary>
		/// Writes one element and, recursively, its children. A DiscardThisLevel template writes
		/// nothing and passes its children through with its DownSyncAction. Otherwise the key set
		/// is built: at level 0 it is read from the XML, below that it is the parent's keys plus
		/// this level's own. Level 0 clears the stored rows, the row is inserted unless locked, and
		/// sub jobs recurse with the extended keys.
		/// </summary>
		private ObjectParseResult UpdateSqlFromXmlElement(ObjectParseResult parseResult, XmlParseJobTemplate xmlParseJob, XElement xmlElement, string objectKey, TableFields primaryKeys, int recursionLevel, List<LockIndicator> locks, List<AutoLogicalKeyTranslation> autoLogicalKeys, List<DocumentMetaDataDownSyncQueue> documentDownSyncQueue)
        {
            var imageDownSyncQueueItems = new List<ImageDownSyncQueue>();

            if (xmlParseJob.DiscardThisLevel)
            {
                if (xmlParseJob.SubJobs != null)
                {
                    foreach (XmlParseJobTemplate subXmlParseJob in xmlParseJob.SubJobs)
                    {
                        var xmlElements = xmlElement.Elements(subXmlParseJob.XmlElementName);
                        // The action is set on the shared sub-template object, so it stays for the
                        // later records parsed with this template.
                        subXmlParseJob.DownSyncAction = xmlParseJob.DownSyncAction;
                        parseResult = UpdateSqlFromXmlElements(parseResult, subXmlParseJob, xmlElements, objectKey, null, recursionLevel, locks, autoLogicalKeys, documentDownSyncQueue);
                    }
                }
            }
            else
            {
                try
                {
                    TableFields newPrimaryKeys; // For possible translation of PK

                    if (recursionLevel == 0)
                    {
                        if(_cancellationToken != null)
                        {
                            // Cancellation is checked once per root record, before anything of
                            // that record is written.
                            if (_cancellationToken.IsCancellationRequested) _cancellationToken.ThrowIfCancellationRequested();
                        }

                        foreach (Field field in xmlParseJob.PrimaryKeys.List)
                        {
                            // Each key field is read from the child element named by its XmlName.
                            // A missing element throws here; the catch below logs the exception
                            // and rethrows it.
                            primaryKeys.AddKeyField(field, xmlElement.Element(field.XmlName).Value);
                        }
                        _lastProcessedPrimaryKey = primaryKeys.GetSeparatedSqlFieldValues();
                        Logger.SyncParse("Records deleted and inserted for object {0}, key {1}", _templateJobName, _lastProcessedPrimaryKey);
                    }

                    var tableFields = xmlParseJob.TableFields.SetFieldValues(xmlElement);

                    // Starts from the parent's keys; below level 0 this level's own key fields are
                    // added. Example: a root Order keyed OrderNo 42 with a child Line keyed LineNo
                    // 3 gives the Line row the keys OrderNo 42 and LineNo 3.
                    newPrimaryKeys = new TableFields(primaryKeys);


                    // Runs after the values are read and before this element's delete and insert.
                    xmlParseJob.BeforeUpdateCallback?.Invoke(newPrimaryKeys, tableFields);

                    if (recursionLevel == 0)
                    {
                        // remove any record where primary keys match // in case of included tables this even will be executed as much times as includes in the full nested hierarcy
                        if (!_isInitialLoad || xmlParseJob.CanHandleIdenticalRecords)
                        {
                            // Deletion runs only at the root and covers the whole template tree,
                            // so stored child rows absent from the new payload do not remain. On
                            // initial loads it runs only for templates that set
                            // CanHandleIdenticalRecords.
                            DeleteSqlFromXmlElement(xmlParseJob, objectKey, primaryKeys, imageDownSyncQueueItems, 0, locks, autoLogicalKeys);
                        }
                    }
                    else
                    {
                        // store the primarykeys to the new dictionary (in case of included tables)
                        if (xmlParseJob.PrimaryKeys != null)
                        {
                            foreach (Field field in xmlParseJob.PrimaryKeys.List)
                            {
                                newPrimaryKeys.AddKeyField(field, xmlElement.Element(field.XmlName).Value);
                            }
                        }
                    }

                    // check if the element and/or its subelements have to be inserted/updated
                    bool shouldInsertElementOnParse = true;
                    bool shouldInsertSubElementsOnParse = true;
                    if (_downSyncJob.JobDataType == JobDataType.TransactionalData && !_isInitialLoad)
                    {
                        // A locked entity is not inserted, but its sub elements still are;
                        // ShouldInsertElementOnParse returns true for the second flag in every
                        // case.
                        var result = ShouldInsertElementOnParse(xmlParseJob.TableName, objectKey, locks, autoLogicalKeys, newPrimaryKeys.ComposePrimairyKeyValue());
                        shouldInsertElementOnParse = result.Item1;
                        shouldInsertSubElementsOnParse = result.Item2;
                    }

                    if (shouldInsertElementOnParse)
                    {
                        // Determine Insert statement and parameters
                        if (DataCommand.ExecuteInsertQuery(_dataConnection, xmlParseJob.TableName, newPrimaryKeys, tableFields, "XmlParser" + xmlParseJob.TableName) > 0)
                        {
                            // The shared flag and AfterUpdateCallback apply only when the insert
                            // wrote rows.
                            parseResult.retInt = 1;

                            xmlParseJob.AfterUpdateCallback?.Invoke(newPrimaryKeys, tableFields);
                        }

                        // At the root, the images of the rows just deleted are compared with the
                        // new field values; below level 0 the list stays empty.
                        SaveImageKeys(xmlParseJob, imageDownSyncQueueItems);
                        DocumentDownSyncWorker.AddDocumentMetaDataDownSyncEntities(documentDownSyncQueue, _documentHubParameters, xmlParseJob, primaryKeys);
                    }

					
                    if (recursionLevel == 0)
                    {
                        // Progress counts root records only.
                        _asyncProgress.Next();
                    }

                    if (shouldInsertSubElementsOnParse && xmlParseJob.SubJobs != null)
                    {
                        foreach (XmlParseJobTemplate subXmlParseJob in xmlParseJob.SubJobs)
                        {
                            var xmlElements = xmlElement.Elements(subXmlParseJob.XmlElementName);
                            // this is recursion...
                            parseResult =  UpdateSqlFromXmlElements(parseResult, subXmlParseJob, xmlElements, objectKey, newPrimaryKeys, recursionLevel = recursionLevel + 1, locks, autoLogicalKeys, documentDownSyncQueue); 
                            // The recursive call above passes recursionLevel + 1 by assigning it;
                            // this decrement restores the level, which the level-0 checks below
                            // depend on.
                            recursionLevel--;
                        }
                        // Set even when no child row was inserted, so a record whose template has
                        // sub jobs always counts as changed.
                        parseResult.retInt = 1;
                    }

                    if (recursionLevel == 0)
                    {
                        // Commit the add of_documentdownsyncqueue list .. in one command to sqlite.
                        DocumentDownSyncWorker.WriteDocumentMetaDataDownSyncQueue(_dataConnection, documentDownSyncQueue);

                        // ProcessedRecords in the status row counts root records, whether inserted
                        // or deleted.
                        _parseSyncJobStatus.ProcessedRecords++;

                        // When TryNext reports true, the status row is rewritten with the last key
                        // and TryCommit is called, so a long page saves progress partway through.
                        if (_dataConnection.TryNext())
                        {
                            _parseSyncJobStatus.LastCommittedKey = _lastProcessedPrimaryKey;
                            _parseSyncJobStatus.Status = SyncServiceStatus.InProgress;
                            _parseSyncJobStatus.Write(_dataConnection);

                            _dataConnection.TryCommit();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    throw;
                }
            }
            return parseResult;
        }

        /// <summary>
        /// Queues images only for templates that define image sizes. For a delete, every given
        /// image is queued with the Delete action. Otherwise ImageWorker builds the changed items
        /// from the template's current field values and the deleted images, and each item keeps its
        /// own action. Each item becomes one ImageDownSyncQueue row at ToProcess, stamped with the
        /// current UTC time.
        /// </summary>
        private void SaveImageKeys(XmlParseJobTemplate xmlParseJob, List<ImageDownSyncQueue> deletedImages, bool isDeleteParseAction = false)
        {
            if (xmlParseJob.ImageSizes != null && xmlParseJob.ImageSizes.Count > 0)
            {
                var addChangedImageDownSyncQueueItems = new List<ImageDownSyncQueue>();
                if (isDeleteParseAction)
                {
                    addChangedImageDownSyncQueueItems = deletedImages;
                }
                else
                {
                    addChangedImageDownSyncQueueItems = ImageWorker.CreateChangedImageDownSyncQueueItems(xmlParseJob.TableName, xmlParseJob.TableFields, deletedImages);
                }

                foreach (var imageItem in addChangedImageDownSyncQueueItems)
                {
                    var itemAction = isDeleteParseAction ? Utils.EnumToLnString(ImageDownSyncQueue.ImageAction.Delete) : Utils.EnumToLnString(imageItem.Action);
                    var addQuery = "INSERT INTO ImageDownSyncQueue ([ObjectName], [ImageUUId], [ImageStandardUUId], [ImageModificationDate], [Action], [Status], [RecordDate]) VALUES (@objectname, @imageuuid, @imagestandarduuid, @imagemodificationdate, @action, @status, @recorddate)";

                    DataCommand addImageToQueue = new DataCommand(_dataConnection, addQuery);
                    addImageToQueue.Bind("@objectname", xmlParseJob.TableName);
                    addImageToQueue.Bind("@imageuuid", imageItem.ImageUUId);
                    addImageToQueue.Bind("@imagestandarduuid", imageItem.ImageStandardUUId);
                    addImageToQueue.Bind("@imagemodificationdate", imageItem.ImageModificationDate);
                    addImageToQueue.Bind("@action", itemAction);
                    addImageToQueue.Bind("@status", Utils.EnumToLnString(ImageDownSyncQueue.ImageStatus.ToProcess));
                    addImageToQueue.Bind("@recorddate", DateTimeUtils.GetUtcNow());
                    addImageToQueue.ExecuteNonQuery();
                }
            }
        }






        /// <summary>
        /// Looks up the table name plus the connection's history postfix once per table name, and
        /// caches the result for this instance.
        /// </summary>
        private bool HasHistoryTable(string tableName)
        {
            if (_hasHistoryTableDict.ContainsKey(tableName))
            {
                return _hasHistoryTableDict[tableName];
            }

            bool result = this._dataConnection.TableExists(tableName + _dataConnection.GetHistoryTablePostFix());
            _hasHistoryTableDict.Add(tableName, result);
            return result;
        }

        /// <summary>
        /// Searches the down sync job's template tree breadth first, level by level, so the
        /// shallowest node with that table name wins. Returns null when no node matches.
        /// </summary>
        private XmlParseJobTemplate GetEntityParseJob(string tableName)
        {
            if (_downSyncJob.XmlParseJobTemplate.TableName == tableName)
            {
                return _downSyncJob.XmlParseJobTemplate;
            }

            List<XmlParseJobTemplate> list = new List<XmlParseJobTemplate>();
            list.Add(_downSyncJob.XmlParseJobTemplate);
            while (list.Count > 0)
            {
                List<XmlParseJobTemplate> track = new List<XmlParseJobTemplate>();

                foreach (XmlParseJobTemplate subList in list)
                {
                    if (subList.TableName == tableName)
                    {
                        return subList;
                    }

                    if (subList.SubJobs != null)
                    {
                        track.AddRange(subList.SubJobs);
                    }
                }
                list = track;
            }

            return null;
        }

        /// <summary>
        /// The descendant list is computed once per table name and cached.
        /// </summary>
        private List<string> GetChildEntityList(string tableName)
        {
            if (_childEntityListDict.ContainsKey(tableName))
            {
                return _childEntityListDict[tableName];
            }

            List<string> childEntities = new List<string>();
            GetChildEntitiesFromSubJobs(GetEntityParseJob(tableName), ref childEntities);
            _childEntityListDict.Add(tableName, childEntities);
            return childEntities;
        }

        /// <summary>
        /// Collects every descendant table name depth first, each parent before its children.
        /// Example: A with sub jobs B (which has child C) and D gives B, C, D.
        /// </summary>
        private void GetChildEntitiesFromSubJobs(XmlParseJobTemplate xmlParseJob, ref List<string> childEntities)
        {
            if (xmlParseJob.SubJobs != null)
            {
                foreach (XmlParseJobTemplate subJob in xmlParseJob.SubJobs)
                {
                    childEntities.Add(subJob.TableName);
                    GetChildEntitiesFromSubJobs(subJob, ref childEntities);
                }
            }
        }

        /// <summary>
        /// Gives the table names from the root down to the direct parent. The root table and
        /// unknown names get an empty list. The result is cached.
        /// </summary>
        private List<string> GetParentEntityList(string tableName)
        {
            if (_parentEntityListDict.ContainsKey(tableName))
            {
                return _parentEntityListDict[tableName];
            }

            List<string> parentEntities = GetPathToEntityList(_downSyncJob.XmlParseJobTemplate, tableName);
            if (parentEntities == null)
            {
                parentEntities = new List<string>();
            }
            _parentEntityListDict.Add(tableName, parentEntities);
            return parentEntities;
        }

        /// <summary>
        /// Searches depth first and returns the table names from xmlParseJob down to the parent of
        /// the first match, or null when nothing matches. Example: C under B under A yields A, B.
        /// </summary>
        private List<string> GetPathToEntityList(XmlParseJobTemplate xmlParseJob, string tableName)
        {
            if (xmlParseJob.SubJobs == null)
            {
                return null;
            }

            foreach (XmlParseJobTemplate subJob in xmlParseJob.SubJobs)
            {
                if (subJob.TableName == tableName)
                {
                    List<string> retVal = new List<string>();
                    retVal.Add(xmlParseJob.TableName);
                    return retVal;
                }

                List<string> pathToJob = GetPathToEntityList(subJob, tableName);
                if (pathToJob != null)
                {
                    pathToJob.Insert(0, xmlParseJob.TableName);
                    return pathToJob;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the key fields of a deleted record from its cache key, then deletes it across
        /// the template tree. Key parts are taken in template order. Literal-string fields use
        /// their fixed value and take no part. DateTime fields take three parts when the separator
        /// is a colon, because the value itself contains colons. Fields with a FieldName take one
        /// part. Example: separator ':' and key X:10:30:00 with fields Code and a DateTime field
        /// give X and 10:30:00.
        /// </summary>
        private int DeleteSqlFromFilterKeys(XmlParseJobTemplate xmlParseJob, TableFields latestChangesLogKeys, string objectKey, List<ImageDownSyncQueue> deletedImages, int recursionLevel)
        {
            var keys = objectKey.Split(Entity.PKS);
            var primaryKeys = new TableFields();
            int k = 0;
            foreach (Field field in xmlParseJob.PrimaryKeys.List)
            {
                if (field.SpecialFieldType == Field.SpecialValueType.LiteralString)
                {
                    primaryKeys.AddKeyField(field, field.SpecialFieldTypeValue.ToString());
                }
                else if (field.SpecialFieldType == Field.SpecialValueType.DateTime && Entity.PKS == ':')
                {
                    primaryKeys.AddKeyField(field, keys[k] + ":" + keys[k+1] + ":" + keys[k+2]);
                    k += 3;
                }
                else if (!String.IsNullOrEmpty(field.FieldName))
                {
                    primaryKeys.AddKeyField(field, keys[k]);
                    k++;
                }
            }

            _lastProcessedPrimaryKey = primaryKeys.GetSeparatedSqlFieldValues();
            Logger.SyncParse("Records deleted for object {0}, key {1}", _templateJobName, _lastProcessedPrimaryKey);

            xmlParseJob.BeforeUpdateCallback?.Invoke(primaryKeys, xmlParseJob.TableFields);

            // Empty lock and translation lists make the delete unconditional and skip the
            // local-key second pass. The caller reaches this only when no lock was found.
            DeleteSqlFromXmlElement(xmlParseJob, objectKey, primaryKeys, deletedImages, 0, new List<LockIndicator>(), new List<AutoLogicalKeyTranslation>());
            _parseSyncJobStatus.ProcessedRecords++;

            // Same intermediate commit as in the insert path, recording the deleted key as last
            // committed.
            if (this._dataConnection.TryNext())
            {
                _parseSyncJobStatus.LastCommittedKey = _lastProcessedPrimaryKey;
                _parseSyncJobStatus.Status = SyncServiceStatus.InProgress;
                _parseSyncJobStatus.Write(_dataConnection);
                this._dataConnection.TryCommit();
            }

            return 1;
        }

        /// <summary>
        /// Deletes depth first, children before their parent. For transactional data outside
        /// initial loads, matching rows are selected and deleted one by one, with their history
        /// rows, unless locked. Otherwise rows are deleted in bulk by all key fields. At the root,
        /// a non-completed translation of this remote key repeats the delete with the local key.
        /// Returns -1 in every path.
        /// </summary>
        private int DeleteSqlFromXmlElement(XmlParseJobTemplate xmlParseJob, string objectKey, TableFields primaryKeys, List<ImageDownSyncQueue> deletedImages, int recursionLevel, List<LockIndicator> locks, List<AutoLogicalKeyTranslation> autoLogicalKeys)
        {
            int retVal = -1;
            if (xmlParseJob.SubJobs != null)
            {
                foreach (XmlParseJobTemplate subXmlParseJob in xmlParseJob.SubJobs)
                {
                    // Children receive the same root key set, so child tables are matched on the
                    // root's key columns.
                    DeleteSqlFromXmlElement(subXmlParseJob, objectKey, primaryKeys, deletedImages, recursionLevel + 1, locks, autoLogicalKeys);
                }
            }

            if (_downSyncJob.JobDataType == JobDataType.TransactionalData && !_isInitialLoad)
            {
                #region Delete one record
                var tableName = xmlParseJob.TableName;
                string sqlQuery;

                IEnumerable<BaseClassInstances.TransactionalEntityInstance> results;
                if (recursionLevel == 0)
                {
                    sqlQuery = string.Format("SELECT * FROM {0} WHERE [Pk] = ?1", tableName);
                    results = _dataConnection.Query<BaseClassInstances.TransactionalEntityInstance>(sqlQuery, objectKey);
                }
                else
                {
                    sqlQuery = string.Format("SELECT * FROM {0} WHERE", tableName);
                    object[] parameters = new object[primaryKeys.List.Count];
                    for (int i = 0; i < primaryKeys.List.Count; i++)
                    {
                        // Example: keys OrderNo and LineNo give SELECT * FROM T WHERE [OrderNo] =
                        // ?1 AND [LineNo] = ?2. The table and column names are formatted into the
                        // text, and the values are bound.
                        sqlQuery += string.Format("{0} [{1}] = ?{2}", (i > 0 ? " AND" : ""), primaryKeys.List[i].SqlName, (i + 1).ToString());
                        parameters[i] = primaryKeys.List[i].Value;
                    }

                    results = _dataConnection.Query<BaseClassInstances.TransactionalEntityInstance>(sqlQuery, parameters);
                }

                foreach (var result in results)
                {
                    if (ShouldDeleteElementOnParse(tableName, objectKey, locks, autoLogicalKeys, result.Pk))
                    {
                        // Images are collected before the row is removed, so they can be queued
                        // for deletion afterwards.
                        deletedImages.AddRange(ImageWorker.GetImageDownSyncQueueItems(_dataConnection, xmlParseJob, primaryKeys));
                        DeleteSqlFromXmlElementDeleteRecord(tableName, result.Pk);
                        if (HasHistoryTable(tableName))
                        {
                            DeleteSqlFromXmlElementDeleteRecord(tableName + _dataConnection.GetHistoryTablePostFix(), result.Pk);
                        }
                    }
                }
                #endregion
            }
            else
            {
                deletedImages.AddRange(ImageWorker.GetImageDownSyncQueueItems(_dataConnection, xmlParseJob, primaryKeys));
                // The first key column's name is passed separately and used for the first
                // condition.
                DeleteSqlFromXmlElementDeleteRecords(xmlParseJob.TableName, primaryKeys, primaryKeys.List[0].SqlName);
                if (HasHistoryTable(xmlParseJob.TableName))
                {
                    DeleteSqlFromXmlElementDeleteRecords(xmlParseJob.TableName + _dataConnection.GetHistoryTablePostFix(), primaryKeys, primaryKeys.List[0].SqlName);
                }
            }

            if (recursionLevel == 0)
            {
                // is the object a localremote (autological) key ? and if so delete records with the remote keys
                AutoLogicalKeyTranslation retrAutoLogicalKey = null;
                retrAutoLogicalKey = autoLogicalKeys != null ? autoLogicalKeys.Where(x => x.EntityType == xmlParseJob.TableName && x.RemoteObjectPk == objectKey).FirstOrDefault() : null;

                if (retrAutoLogicalKey != null)
                {
                    var deletePrimaryKeys = new TableFields(primaryKeys);
                    // The local key parts replace the key values by position, and extra parts on
                    // either side are ignored. Example: remote key R1 translated to local L7
                    // reruns the delete for the rows keyed L7.
                    var aKeys = retrAutoLogicalKey.ObjectPk.Split(Entity.PKS);
                    for (int i = 0; i < aKeys.Length && i < deletePrimaryKeys.List.Count; i++)
                    {
                        deletePrimaryKeys.List[i].Value = aKeys[i];
                    }
                    DeleteSqlFromXmlElement(xmlParseJob, retrAutoLogicalKey.ObjectPk, deletePrimaryKeys, deletedImages, recursionLevel, locks, autoLogicalKeys);
                }
            }

            return retVal;
        }

        private void DeleteSqlFromXmlElementDeleteRecords(string tableName, TableFields primaryKeys, string objectKeyColumn = null)
        {
            DataCommand deleteRecord = new DataCommand(_dataConnection);

            deleteRecord.CommandText = string.Format("DELETE FROM {0} WHERE [{1}] = @deletecriteria0", tableName, objectKeyColumn);
            deleteRecord.Bind("@deletecriteria0", primaryKeys.List[0].Value);
            if (primaryKeys.List.Count() > 1)
            {
                for (int i = 1; i < primaryKeys.List.Count(); i++)
                {
                    deleteRecord.CommandText += string.Format(" AND [{0}] = @deletecriteria{1}", primaryKeys.List[i].SqlName, i);
                    deleteRecord.Bind(string.Format("@deletecriteria{0}", i), primaryKeys.List[i].Value);
                }
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(deleteRecord.CommandText))
                {
                    deleteRecord.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Deletes by the Pk column of the given table; it is called for both the main table and
        /// its history table.
        /// </summary>
        private void DeleteSqlFromXmlElementDeleteRecord(string tableName, string primaryKey)
        {
            DataCommand deleteRecord = new DataCommand(_dataConnection);

            deleteRecord.CommandText = string.Format("DELETE FROM {0} WHERE [Pk] = @Pk", tableName);
            deleteRecord.Bind("@Pk", primaryKey);

            try
            {
                if (!string.IsNullOrWhiteSpace(deleteRecord.CommandText))
                {
                    deleteRecord.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Returns the union of two sets: locks stored directly under this type and key, and locks
        /// stored under a local key whose autological translation names this remote key.
        /// </summary>
        private List<LockIndicator> GetObjectLocks(string objectType, string primaryKeyValue)
        {
            var sqlQuery = @"SELECT LIR.* FROM LockIndicator AS LIR WHERE LIR.[ObjectType] = ?1 AND LIR.[ObjectPk] = ?2 " +
                              "UNION SELECT LIR.* FROM LockIndicator AS LIR LEFT JOIN AutoLogicalKeyTranslation AS ALK " +
                              "ON ALK.[ObjectType] = LIR.[ObjectType] AND ALK.[ObjectPk] = LIR.[ObjectPk] WHERE LIR.[ObjectType] = ?1 AND ALK.[EntityType] = ?1 AND ALK.[RemoteObjectPk] = ?2";
            return _dataConnection.Query<LockIndicator>(sqlQuery, new object[] { objectType, primaryKeyValue, Utils.EnumToLnString(LocalRemoteKeyState.Completed) });
        }

        /// <summary>
        /// Returns the first translation not yet Completed for this table and composed remote key,
        /// or null when there is none.
        /// </summary>
        private AutoLogicalKeyTranslation GetXmlElementLocalPrimaryKey(XmlParseJobTemplate xmlParseJob, TableFields primaryKeys)
        {
            var sqlQuery = @"SELECT * FROM AutoLogicalKeyTranslation AS ALK WHERE EntityType = ?1 AND RemoteObjectPk = ?2 AND State <> ?3 LIMIT 1";
            return _dataConnection.Query<AutoLogicalKeyTranslation>(sqlQuery, new object[] { xmlParseJob.TableName, primaryKeys.ComposePrimairyKeyValue(), Utils.EnumToLnString(LocalRemoteKeyState.Completed) }).FirstOrDefault();
        }

        /// <summary>
        /// Refuses deletion when any lock matches both the entity type and the key; an empty list
        /// or no match allows it.
        /// </summary>
        private bool ShouldDeleteElementOnParse(string tableName, string objectKey, List<LockIndicator> locks, List<AutoLogicalKeyTranslation> autoLogicalKeys, string primaryKeyValue)
        {
            var shouldDelete = true;
            if (locks.Any(x => x.EntityType == tableName && x.EntityPk == primaryKeyValue))
            {
                shouldDelete = false;
                if (Logger.IsDebugEnabled())
                {
                    Logger.Debug("PARTIAL_PARSEEntity " + tableName + " " + primaryKeyValue + "was not delete becausethe entity itself is locked");
                }
            }
            return shouldDelete;
        }

        /// <summary>
        /// Uses the same lock test as deletion. Only the element itself is held back; the
        /// sub-elements flag stays true.
        /// </summary>
        private Tuple<bool, bool> ShouldInsertElementOnParse(string tableName, string objectKey, List<LockIndicator> locks, List<AutoLogicalKeyTranslation> autoLogicalKeys, string primaryKeyValue)
        {
            var shouldInsert = true;
            var shouldInsertSubElements = true;
            if (locks.Any(x => x.EntityType == tableName && x.EntityPk == primaryKeyValue))
            {
                shouldInsert = false;
                if (Logger.IsDebugEnabled())
                {
                    Logger.Debug("PARTIAL_PARSEEntity " + tableName + " " + primaryKeyValue + "was not inserted becausethe entity itself is locked");
                }
            }
            return new Tuple<bool, bool>(shouldInsert, shouldInsertSubElements);
        }

        /// <summary>
        /// Mutable flag carried through the recursion. It starts at 0 and is set to 1 when a row is
        /// inserted or sub jobs are visited. DoParseFromCache reads it to decide whether to publish
        /// completed key translations.
        /// </summary>
        private class ObjectParseResult
        {
            public ObjectParseResult()
            {
                this.retInt = 0;
            }

            public int retInt { get; set; }
        }
    }
}
