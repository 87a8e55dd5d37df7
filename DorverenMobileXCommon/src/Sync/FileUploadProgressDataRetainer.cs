/*
 * Keeps the latest file-upload status text and percentage in static state, fed by event-bus
 * messages so any screen can read them. Initialize subscribes once, and later calls do nothing.
 * The initialization message sets IsUploading and zeroes progress; the progress and start messages
 * update the text; the finished message clears IsUploading. Reset clears the state without
 * unsubscribing.
 */
using Dorveren.MobileX.Common.Lib;
using System;

namespace Dorveren.MobileX.Common.Sync
{
    public static class FileUploadProgressDataRetainer
    {
        /// <summary>
        /// Guards against subscribing twice, which would run every handler twice per message.
        /// </summary>
        private static bool _isInitialized = false;

        private static bool _isUploading = false;

        public static void Initialize()
        {
            if (!_isInitialized)
            {
                CommonAppCore.EventBus.Subscribe<FileUploadInitializationStarted>((FileUploadInitializationStarted m) => { OnFileUploadInitializationStarted(m); });
                CommonAppCore.EventBus.Subscribe<FileUploadStarted>((FileUploadStarted m) => { OnFileUploadStarted(m); });
                CommonAppCore.EventBus.Subscribe<FileUploadProgress>((FileUploadProgress m) => { OnFileUploadProgressUpdate(m); });
                CommonAppCore.EventBus.Subscribe<FileUploadFinished>((FileUploadFinished m) => { OnFileUploadFinished(m); });

                _isInitialized = true;
            }
        }

        public static void Reset()
        {
            _isUploading = false;
            FileUploadStatus = String.Empty;
            FileUploadProgress = 0;
        }

        public static String FileUploadStatus { get; set; }

        public static double FileUploadProgress { get; set; }

        public static bool IsUploading
        {
            get { return _isUploading; }
        }

        private static void OnFileUploadInitializationStarted(FileUploadInitializationStarted m)
        {
            _isUploading = true;
            if (m.Content == null)
            {
                // Without explicit content, the localized initializing label is shown.
                FileUploadStatus = CommonAppCore.LabelDictionary["FileUploadInitializing", "FileUploadStatus"].LabelText;
            }
            else
            {
                FileUploadStatus = m.Content;
            }
            FileUploadProgress = 0;
        }

        private static void OnFileUploadStarted(FileUploadStarted m)
        {
            FileUploadStatus = CommonAppCore.LabelDictionary["FileUploadStarted", "FileUploadStatus"].LabelText;
        }

        private static void OnFileUploadProgressUpdate(FileUploadProgress m)
        {
            // Skips the percentage when either value is zero, keeping the previous figure and
            // avoiding division by zero. For example, 50 of 200 gives 25.
            if (m.CurrentValue != 0 && m.TotalValue != 0)
            {
                FileUploadProgress = 100 * m.CurrentValue / m.TotalValue;
            }
            FileUploadStatus = CommonAppCore.LabelDictionary["FileUploadInProgress", "FileUploadStatus"].LabelText;
        }

        private static void OnFileUploadFinished(FileUploadFinished m)
        {
            // A failed upload keeps its last percentage. The label key is "FileUpload" plus the
            // status name, such as FileUploadConnectionError.
            if (m.Content.IsSuccessful)
            {
                FileUploadProgress = 100;
            }

            FileUploadStatus = CommonAppCore.LabelDictionary["FileUpload" + m.Content.FileUploadStatus.ToString(), "FileUploadStatus"].LabelText;

            _isUploading = false;
        }
    }
}
