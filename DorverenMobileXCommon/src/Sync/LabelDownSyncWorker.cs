/*
 * Downloads the server's label texts for every configured language and stores them, recording
 * progress in sync status records and events. Initialize must supply the data connection before
 * StartLabelDownSync runs. A run only starts when a label update is flagged, reading is forced, or
 * labels are missing for some language. It then requests labels language by language, saving each
 * successful response through the job queue and stopping at the first failure. The update flag is
 * updated, status records written, the local label dictionary refreshed, and a finished event
 * published.
 */
#region Usings

using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using System;
using System.Collections.Generic;
using System.Linq;
using TinyMessenger;

#endregion Usings

namespace Dorveren.MobileX.Common.Sync
{
    public class LabelDownSyncWorker
    {
        private static Object _lock = new object();

        /// <summary>
        /// Passed to the job queue as the job name of each label save job.
        /// </summary>
        public const string JOB_NAME = "DownSyncLabels";
        private TinyMessageSubscriptionToken _syncStartedToken;
        private bool _isDocumentDownSyncWorkerBusy = false;
        IDataConnection _dataConnection;

        public LabelDownSyncWorker()
        {
        }

        public void Initialize(IDataConnection dataConnection)
        {
            _dataConnection = dataConnection;
        }
        
        /// <summary>
        /// When no update is flagged, reading is not forced and labels exist in all languages, this
        /// returns true straight away; the service result added above is left without status
        /// changes and no status records are written.
        /// </summary>
        public bool StartLabelDownSync(JobResult<List<BackgroundSyncServiceResult>> jobResult, bool forceReading = false)
        {
            SyncStatus syncStatus = null;
            SyncJobStatus syncLabelDownSyncJobStatus = null;

            var serviceResult = new BackgroundSyncServiceResult(JobTitle.DownloadLabels);
            jobResult.Value.Add(serviceResult);

            var labelUpdateNeeded = LabelUpdate.IsLabelUpdateNeeded(_dataConnection);

            var labelReloadNeeded = forceReading || !Label.LabelsPresentInAllLanguages();

            if (!labelUpdateNeeded && !labelReloadNeeded)
            {
                return true;
            }

            CommonAppCore.PublishStartBackgroundSync(this, null, false);

            var languages = Language.GetLanguages(false);
            // With no languages known, a single placeholder language with a null code is used, so
            // one request is still made.
            var ls = (languages == null || languages.Count == 0) ? new List<Language>() { new Language() { LanguageCode = null } } : languages;

            serviceResult.SyncStatus = SyncServiceStatus.InProgress;
            syncStatus = SyncStatus.UpdateSyncStatus(_dataConnection, null, SyncStatus.Type.LabelDownSync, "", serviceResult.SyncStatus);
            // The expected record count is the number of languages requested, one response each.
            syncLabelDownSyncJobStatus = SyncJobStatus.WriteInitialSyncJobStatus(_dataConnection, syncStatus.Id.Value, SyncJobStatus.Type.LabelDownSync, metaDataRecordCount: ls.Count());

            // Set to Success before the loop so it only changes when a failure branch replaces it.
            serviceResult.SyncStatus = SyncServiceStatus.Success;
            foreach (var l in ls)
            {
                if (forceReading)
                {
                    // The per-language progress event is only published on forced reading.
                    CommonAppCore.EventBus.PublishAsync(new DownSyncDataRequestStarted("LabelsBde", "RequestLabels", CommonAppCore.MessageDictionary["LabelsOfLanguage", l.LanguageCode]));
                }

                var response = LabelsBde.RequestLabels(l.LanguageCode);

                //3.2.3 Process results from responses - Ln Error
                if (response.IsSuccess && response.QueryResponse.DataArea != null)
                {
                    // Saving runs as a queued job flagged as sync work that blocks foreground
                    // jobs, so the save goes through the job queue instead of running in this
                    // loop.
                    CommonAppCore.JobQueue.RunJob(nameof(LabelsBde.SaveLabels), JOB_NAME, () => LabelsBde.SaveLabels(response), JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG);
                    serviceResult.ProcessedRecords++;

                    // Pre-login labels are taken from the application's language, or from the
                    // placeholder request when no languages are known.
                    if (languages == null || languages.Count == 0 || l.LanguageCode == CommonAppCore.ApplicationLanguage)
                    {
                        PreLoginLabel.SaveLabelsResponse(response);
                    }
                }
                //3.2.3 Process results from responses - Connection Error
                else if (!response.IsSuccess && !response.ConnectionResult.IsSuccess)
                {

                    // A connection failure stops all remaining languages and records the
                    // connection error on the job status.
                    syncLabelDownSyncJobStatus.ErrorCode = response.ConnectionResult.ErrorLevel.ToString();
                    syncLabelDownSyncJobStatus.ErrorText = MessageResult.GetMessageResult(response.ConnectionResult.Message, true).ToString();
                    syncLabelDownSyncJobStatus.ErrorDetails = response.ConnectionResult.Message.ToString();

                    serviceResult.SyncStatus = SyncServiceStatus.NoConnection;
                    serviceResult.Messages.Add(syncLabelDownSyncJobStatus.ErrorText);
                    break;
                }
                //3.2.3 Process results from responses - Logical error / System Error
                else
                {
                    // Error details are only copied when the server returned an error result;
                    // otherwise the job status keeps no error text for this failure.
                    if (response.QueryResponse != null && response.QueryResponse.ErrorResult != null)
                    {
                        syncLabelDownSyncJobStatus.ErrorCode = response.QueryResponse.ErrorResult.MessageCode;
                        syncLabelDownSyncJobStatus.ErrorText = MessageResult.GetMessageResult(response.QueryResponse.ErrorResult, true).ToString();
                        syncLabelDownSyncJobStatus.ErrorDetails = Utils.ComposeErrorDetails(response.QueryResponse.ErrorResult, 0);
                        syncLabelDownSyncJobStatus.ErrorXml = Utils.ComposeErrorXml(response.QueryResponse.ErrorResult);
                    }

                    serviceResult.SyncStatus = SyncServiceStatus.SystemError;
                    serviceResult.Messages.Add(syncLabelDownSyncJobStatus.ErrorText);
                    break;
                }
            }

            if (serviceResult.SyncStatus == SyncServiceStatus.Success)
            {
                if (labelUpdateNeeded)
                {
                    // With no languages known the update flag is set again rather than cleared, so
                    // a later run repeats the update once languages are available.
                    if (languages == null || languages.Count == 0)
                        LabelUpdate.SetLabelUpdateNeeded(_dataConnection);
                    else
                        LabelUpdate.OnLabelUpdateExecutedSuccessfully(_dataConnection);
                }
            }

            //Write SyncJobStatus
            syncLabelDownSyncJobStatus.ProcessedRecords = serviceResult.ProcessedRecords;
            syncLabelDownSyncJobStatus.Status = serviceResult.SyncStatus;
            syncLabelDownSyncJobStatus.FinishTime = DateTimeUtils.GetUtcNow();
            syncLabelDownSyncJobStatus.Write(_dataConnection);

            //Write SyncStatus
            SyncStatus.UpdateSyncStatus(_dataConnection, syncStatus, SyncStatus.Type.LabelDownSync, "", serviceResult.SyncStatus);

            // Refreshing after the status writes makes newly saved labels visible to the app
            // before the finished event is published.
            CommonAppCore.RefreshLocalLabelDictionary();
            CommonAppCore.EventBus.PublishAsync(new LabelsDownSyncFinished(this, jobResult.ProcessedRecords));

            return serviceResult.IsSuccess;
        }
    }
}
