/*
 * Performs one upload synchronously, blocking on each async web call with .Result. It checks that
 * the server allows uploads, streams the file while republishing progress on the event bus, then
 * calls CompleteFileUpload with the server's remote file name. Each outcome becomes a
 * FileUploadStatus in an UploadResult stored in jobResult.Value, and exceptions are caught and
 * reported as SystemError rather than thrown. Cancellation is checked through the job's own token
 * before anything starts, and through the cancellationToken parameter before and after the
 * transfer.
 */
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Lib;
using System;
using System.Threading;

namespace Dorveren.MobileX.Common.Sync
{
    public class FileUploadWorker
    {
        public JobResult<UploadResult> UploadFile(JobResult<UploadResult> jobResult, CancellationToken cancellationToken, string filePath, string filename = null)
        {
            var uploadResult = new UploadResult();

            // If the job is cancelled before starting, only IsCancelled is set and Value stays
            // unset.
            if (jobResult.CancellationToken != null)
            {
                if (jobResult.CancellationToken.IsCancelled)
                {
                    jobResult.IsCancelled = true;
                    return jobResult;
                }
            }

            try
            {
                // Without an explicit name, the file is completed under its local file name.
                if (filename == null)
                {
                    filename = FileSystem.Current.GetFileName(filePath);
                }

                uploadResult.FileUploadStatus = FileUploadStatus.Started;
                // Published before the server check, so listeners see a start even if the upload
                // is then refused.
                CommonAppCore.EventBus.Publish(new FileUploadStarted(this, 0));

                // Check that we are allowed to post
                var uploadModel = new ExternalFileUploadBde();
                var request = new BDERequestData<ExternalFileUploadBde>("ExternalFileUpload");
                request.BdeModel = uploadModel;
                var checkResult = CommonAppCore.LnWebConnection.ExecuteMethodAsync(request, "FileUploadAllowed").Result;

                // Anything other than a successful response whose model says exactly "yes" stops
                // the upload here.
                if (!checkResult.IsSuccess || checkResult.QueryResponse.BdeModel == null || checkResult.QueryResponse.BdeModel.IsFileUploadAllowed != "yes")
                {
                    uploadResult.Error = true;
                    // A successful connection means the server answered, so an explicit "no" is
                    // told apart from a server error.
                    if (checkResult.ConnectionResult.IsSuccess)
                    {
                        if (checkResult.QueryResponse.BdeModel != null && checkResult.QueryResponse.BdeModel.IsFileUploadAllowed == "no")
                        {
                            uploadResult.FileUploadStatus = FileUploadStatus.LogicalError;
                            uploadResult.ErrorMessage = CommonAppCore.MessageDictionary["FileUploadNotAllowed"];
                        }
                        else if (checkResult.QueryResponse != null && checkResult.QueryResponse.ErrorResult != null)
                        {
                            uploadResult.FileUploadStatus = FileUploadStatus.SystemError;
                            Logger.Error("FileTransfer, Error: ", MessageResult.GetMessageResult(checkResult.QueryResponse.ErrorResult, true).ToString());
                            uploadResult.Message = checkResult.QueryResponse.ErrorResult;
                        }
                    }
                    else
                    {
                        // The connection itself failed, and its message result is kept for the
                        // caller.
                        uploadResult.FileUploadStatus = FileUploadStatus.ConnectionError;
                        Logger.Error("FileTransfer, Connection Error: ", checkResult.ConnectionResult.GetMessageResult()?.ToString());
                        uploadResult.Message = checkResult.ConnectionResult.GetMessageResult();
                    }

                    jobResult.Value = uploadResult;
                    return jobResult;
                }

                // Checked between the permission check and the transfer; a cancellation here is
                // not flagged as an error.
                if (cancellationToken.IsCancellationRequested)
                {
                    uploadResult.FileUploadStatus = FileUploadStatus.CancelledByUser;
                    jobResult.Value = uploadResult;
                    return jobResult;
                }

                // Start the upload process
                var monitor = new UploadMonitor();
                // The monitor throttles these callbacks, so progress messages go out at most about
                // every 300 ms.
                monitor.UploadedChanged = (uploaded, maximum) =>
                {
                    CommonAppCore.EventBus.Publish(new FileUploadProgress(this, uploaded, maximum));
                };

                // The token is passed to the transfer, and the check below reports a cancellation
                // as CancelledByUser.
                var result = CommonAppCore.LnWebConnection.UploadToServerAsync(filePath, monitor, cancellationToken).Result;

                if (cancellationToken.IsCancellationRequested)
                {
                    uploadResult.FileUploadStatus = FileUploadStatus.CancelledByUser;
                    jobResult.Value = uploadResult;
                    return jobResult;
                }

                // Use the returned info to call CompleteFileUpload
                var completeUploadModel = new ExternalFileUploadBde()
                {
                    Filename = filename,
                    RemoteFilename = result.RemoteFilename
                };

                // Completes the upload by sending the chosen filename together with the
                // RemoteFilename returned by the transfer.
                request = new BDERequestData<ExternalFileUploadBde>("ExternalFileUpload");
                request.BdeModel = completeUploadModel;
                var completeResult = CommonAppCore.LnWebConnection.ExecuteMethodAsync(request, "CompleteFileUpload").Result;

                // Unlike the permission check, this only requires success and a non-null model.
                if (!completeResult.IsSuccess || completeResult.QueryResponse.BdeModel == null)
                {
                    uploadResult.Error = true;
                    if (completeResult.ConnectionResult.IsSuccess)
                    {
                        // Set even when no ErrorResult exists, so the caller can get SystemError
                        // with no message.
                        uploadResult.FileUploadStatus = FileUploadStatus.SystemError;
                        if (completeResult.QueryResponse != null && completeResult.QueryResponse.ErrorResult != null)
                        {
                            Logger.Error("FileTransfer, Error: ", MessageResult.GetMessageResult(completeResult.QueryResponse.ErrorResult, true).ToString());
                            uploadResult.Message = completeResult.QueryResponse.ErrorResult;
                        }
                    }
                    else
                    {
                        uploadResult.FileUploadStatus = FileUploadStatus.ConnectionError;
                        Logger.Error("FileTransfer, Connection Error: ", completeResult.ConnectionResult.GetMessageResult()?.ToString());
                        uploadResult.Message = completeResult.ConnectionResult.GetMessageResult();
                    }

                    jobResult.Value = uploadResult;
                    return jobResult;
                }
            }
            catch (Exception exception)
            {
                // Also catches failures surfacing through .Result, which arrive wrapped in an
                // AggregateException.
                Logger.Error(exception);
                uploadResult.FileUploadStatus = FileUploadStatus.SystemError;
                uploadResult.Message = exception;
                jobResult.Value = uploadResult;
                return jobResult;
            }

            // Reached only when permission, transfer and completion all succeeded without
            // cancellation.
            uploadResult.FileUploadStatus = FileUploadStatus.Success;
            jobResult.Value = uploadResult;
            return jobResult;
        }
    }
}
