/*
 * Starts a file upload on the job queue and reports its outcome through the event bus. UploadFile
 * publishes an initialization event, makes sure a sync connection to LN exists, then queues an
 * upload job followed by a finishing job. A connection failure skips the queue and runs the
 * finishing step at once. The cancellation source is static and shared, so CancelUploadFile
 * reaches the running upload, and the finishing step disposes it.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Dorveren.MobileX.Common.Security;
using System.Threading;

namespace Dorveren.MobileX.Common.Sync
{
    public class FileUploadService
    {
        /// <summary>
        /// Created on first use and reused for later uploads through this instance.
        /// </summary>
        private FileUploadWorker _fileUploadWorker;
        /// <summary>
        /// Static, so it is shared by every instance; each upload job replaces it with a fresh
        /// source.
        /// </summary>
        private static CancellationTokenSource _cancellationTokenSource;
        private const string TEMP_FILE_UPLOAD_PATH = "TempFileUpload";

        /// <summary>
        /// Returns once the jobs are queued; the outcome arrives later as a FileUploadFinished
        /// event.
        /// </summary>
        public void UploadFile(string filePath, string filename = null)
        {
            CommonAppCore.EventBus.Publish(new FileUploadInitializationStarted(this));

            LnWebConnectionResult connectionResult = AcquireLnSyncConnection();

            // SystemError maps to ConnectionError, and any other error level maps to
            // LogicalConnectionError.
            if (connectionResult.IsSuccess == false)
            {
                UploadResult uploadResult = new UploadResult();
                if (connectionResult.ErrorLevel != LnWebConnectionErrorLevel.SystemError)
                {
                    uploadResult.FileUploadStatus = FileUploadStatus.LogicalConnectionError;
                }
                else
                {
                    uploadResult.FileUploadStatus = FileUploadStatus.ConnectionError;
                }

                uploadResult.Error = true;
                uploadResult.Message = connectionResult.Message;

                // Called directly, so the finished event and error message appear at once and
                // nothing is queued.
                FileUploadFinished(new JobResult<UploadResult>(){Value = uploadResult});
                return;
            }

            var jobs = new List<Job<UploadResult>>();

            jobs.Add(new Job<UploadResult>(
                "FileUpload",
                (JobResult<UploadResult> s) =>
                {
                    if (_fileUploadWorker == null)
                    {
                        _fileUploadWorker = new FileUploadWorker();
                    }
                    _cancellationTokenSource = new CancellationTokenSource();
                    s = _fileUploadWorker.UploadFile(s, _cancellationTokenSource.Token, filePath, filename);

                    return s;
                },
                JobQueue.SYNC_FLAG,
                JobQueue.BLOCK_FOREGROUND_JOBS_FLAG,
                JobQueue.CANCEL_BACKGROUND_SYNC_FLAG)
            );

            // Queued after the upload job in the same AddJobs call and receives the job result it
            // produced.
            jobs.Add(new Job<UploadResult>(
                "FileUploadFinished",
                (JobResult<UploadResult> s) =>
                {
                    s = FileUploadFinished(s);

                    return s;
                },
                JobQueue.SYNC_FLAG)
            );

            CommonAppCore.JobQueue.AddJobs(jobs.ToArray());

        }


        /// <summary>
        /// Connects only when no connection exists, blocking on .Result until the async connect
        /// completes.
        /// </summary>
        private  LnWebConnectionResult AcquireLnSyncConnection(){
            LnWebConnectionResult connectionResult = new LnWebConnectionResult();
            if (!CommonAppCore.LnWebConnection.HasConnection)
            {
                connectionResult =
                    CommonAppCore.LnWebConnection.ConnectToLnAsync(false, "syncservice")
                        .Result;
            }

            return connectionResult;
        }

        /// <summary>
        /// Drops the cancellation source before publishing, so a CancelUploadFile after this point
        /// does nothing.
        /// </summary>
        private JobResult<UploadResult> FileUploadFinished(JobResult<UploadResult> jobResult)
        {
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            CommonAppCore.EventBus.Publish(new FileUploadFinished(this, jobResult.Value));

            //If we are cancelling, simply return
			if (jobResult.CancellationToken != null && jobResult.CancellationToken.IsCancelled)
            {
                return jobResult;
            }

            if (jobResult.Value.IsSuccessful)
            {
                return jobResult;
            }

            if (jobResult.Value.FileUploadStatus == FileUploadStatus.CancelledByUser) {
                return jobResult;
            }

            // Builds the extended text from ErrorMessage and from the message result's Message and
            // InnerMessage, each on its own line. Any exception is logged and rethrown to the job
            // runner.
            try
            {
                ShowMessage sm = null;
                
                sm = new ShowMessage(this,
                    null,
                    CommonAppCore.LabelDictionary["FileUploadError", "FileUploadStatus"].LabelText,
                    null, null, null,
                    ShowMessage.Type.Error, null);

                UploadResult ur = jobResult.Value;
                StringBuilder sb = new StringBuilder();
                if (!String.IsNullOrEmpty(ur.ErrorMessage))
                {
                    sb.Append(ur.ErrorMessage).AppendLine();
                }
                if (ur.Message != null)
                {
                    MessageResult message = MessageResult.GetMessageResult(ur.Message, true);
                    if (!String.IsNullOrEmpty(message.Message))
                    {
                        sb.Append(message.Message).AppendLine();
                    }
                    if (!String.IsNullOrEmpty(message.InnerMessage))
                    {
                        sb.Append(message.InnerMessage).AppendLine();
                    }
                }
                sm.ExtendedMessage = sb.ToString();

                // Let the event be picked up by any listeners
                CommonAppCore.EventBus.Publish(sm);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }

            return jobResult;
        }

        /// <summary>
        /// Does nothing when no upload job holds a source, because the field is then null.
        /// </summary>
        public static void CancelUploadFile()
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Deletes the folder first, so any earlier contents are lost. With recreate false the
        /// folder is left absent, and its path is still returned.
        /// </summary>
        public static string InitTempFileUploadDirectory(bool recreate = true)
        {
            string tempFilePath = FileSystem.Current.CombinePath(FileSystem.Current.ApplicationPath, TEMP_FILE_UPLOAD_PATH);

            FileSystem.Current.DeleteDirectory(tempFilePath);

            if (recreate)
            {
                FileSystem.Current.CreateDirectory(tempFilePath);
            }

            return tempFilePath;
        }
    }
}
