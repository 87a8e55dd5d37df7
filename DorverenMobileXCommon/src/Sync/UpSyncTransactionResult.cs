using System;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Starts as successful and stays so until a PreProcessingResult is assigned, which then
    /// decides the outcome.
    /// </summary>
    public class UpSynTransactionResult
    {
        public UpSynTransactionResult() {
            IsSuccess = true;
        }

        public bool IsSuccess { get; set; }

        PreProcessingResult _PreProcessingResult;
        /// <summary>
        /// Assigning null throws here, because the setter reads IsSuccess from the value.
        /// </summary>
        public PreProcessingResult PreProcessingResult { get => _PreProcessingResult; set { _PreProcessingResult = value; IsSuccess = _PreProcessingResult.IsSuccess; } }
    }

    public class PreProcessingResult
    {
        UploadToServerResult _uploadToServerResult;


        public string NewValue { get; set; }
        public SyncServiceStatus UpSyncStatus { get; set; }

        public bool IsSuccess
        {
            get
            {
                // Fails when no new value was set or the upload raised an exception; a missing
                // upload result counts as no exception.
                if (string.IsNullOrWhiteSpace(NewValue) || UploadToServerResult?.UploadException != null)
                {
                    return false;
                }

                return true;
            }
            // The empty setter means IsSuccess is always computed and cannot be overridden.
            private set { }
        }

        public UploadToServerResult UploadToServerResult
        {
            get
            {
                return _uploadToServerResult;
            }

            set
            {
                // Setting an upload result also replaces NewValue with the remote file name, even
                // when that name is null; a null upload result leaves NewValue unchanged.
                _uploadToServerResult = value;

                if (_uploadToServerResult != null)
                {
                    NewValue = _uploadToServerResult.RemoteFilename;
                }
            }
        }
    }

    public class UploadToServerResult
    {

        public string RemoteFilename { get; set; }
        public Exception UploadException { get; set; }

        /// <summary>
        /// If IsConnectionLost is true, blackbox should try to send the record again later.
        /// This causes the record to not be removed from upsync queue.
        /// If IsConnectionLost is false, blackbox will not try to sync the record again.
        /// 
        /// Connection lost exceptions are thrown when NoConnectionException is given to a LibResult return value.(ref NoConnectionException ex)
        /// Exceptions other than NoConnectionException is considered unrecoverable and thus wont be synchronized when internet connection is reinstated.
        /// </summary>
        public bool IsConnectionLost { get; set; }
        public bool IsSuccess
        {
            get
            {
                // Success needs both a non-blank remote file name and no upload exception.
                if (string.IsNullOrWhiteSpace(RemoteFilename) || UploadException != null)
                {
                    return false;
                }

                return true;
            }
            private set { }
        }
    }
}
