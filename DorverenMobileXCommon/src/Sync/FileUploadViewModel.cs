/*
 * Drives a file-upload screen. On creation it queues a job that reads the file's size and name;
 * when that job completes, it raises the derived properties and, if asked to start immediately,
 * queues the upload itself. Progress, status and the enabled states are not stored here but read
 * from the static FileUploadProgressDataRetainer, so the four event-bus subscriptions only
 * re-raise those properties when an upload message arrives. While an upload runs, cancelling and
 * closing both ask for confirmation through a published ShowMessage. The screen-on request made
 * when an upload starts is released when the screen closes or the model is disposed.
 */
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using System;
using TinyIoC;

namespace Dorveren.MobileX.Common.Sync
{
    public class FileUploadViewModel : ViewModel
    {
        /// <summary>
        /// Kept so Dispose can unsubscribe; each of the four subscriptions only re-raises the
        /// upload properties.
        /// </summary>
        private TinyMessenger.TinyMessageSubscriptionToken _initializationStartedToken;
        private TinyMessenger.TinyMessageSubscriptionToken _uploadStartedToken;
        private TinyMessenger.TinyMessageSubscriptionToken _uploadProgressToken;
        private TinyMessenger.TinyMessageSubscriptionToken _uploadFinishedToken;

        #region Fields
        private string _filePath;
        /// <summary>
        /// Auto-start flag, cleared once the upload is queued so that later Refresh calls don't
        /// start another upload.
        /// </summary>
        private bool _start;
        /// <summary>
        /// When set, the uploaded file gets a timestamp appended to its name.
        /// </summary>
        private bool _timestamp;
        private ICommonPlatform _commonPlatform = TinyIoCContainer.Current.Resolve<ICommonPlatform>();
        #endregion

        #region Constructors
        public FileUploadViewModel(string filePath, bool startImmediate = false, bool timestamp = false)
        {
            _filePath = filePath;
            _start = startImmediate;
            _timestamp = timestamp;
            // The upload button is hidden when the upload starts by itself.
            IsUploadVisible = !startImmediate;
            FileUploadProgressDataRetainer.Initialize();
            // Called on the type itself, so its state is shared by every instance; it is
            // initialized and reset before this view model binds to it.
            FileUploadProgressDataRetainer.Reset();

            _initializationStartedToken = CommonAppCore.EventBus.Subscribe<FileUploadInitializationStarted>(m => 
            { 
                RaiseAllUploadProperties(); 
            });
            _uploadStartedToken = CommonAppCore.EventBus.Subscribe<FileUploadStarted>(m => 
            { 
                RaiseAllUploadProperties(); 
            });
            _uploadProgressToken = CommonAppCore.EventBus.Subscribe<FileUploadProgress>(m => 
            { 
                RaiseAllUploadProperties(); 
            });
            _uploadFinishedToken = CommonAppCore.EventBus.Subscribe<FileUploadFinished>(m => 
            { 
                RaiseAllUploadProperties(); 
            });

            // Refresh queues the file-info job, and the direct raise after it pushes the
            // retainer's current state to the view at once.
            Refresh();
            RaiseAllUploadProperties();
        }
        #endregion

        #region Methods
        public void Refresh()
        {
            // The first delegate reads the file size and name. The second raises the derived
            // properties and, for startImmediate, starts the upload only after the file info is
            // known.
            CommonAppCore.JobQueue.AddJob("FileUploadViewRefresh", 
                                           s => BeginRefresh(s),
                                           r => 
                                           {
                                               RefreshDerivedProperties();
                                               if (_start)
                                               {
                                                   // Cleared before Upload so the auto-start happens
                                                   // once, even if Refresh is called again.
                                                   _start = false;
                                                   Upload();
                                               }
                                           });
            // Also raised right away, so bindings update without waiting for the queued job.
            RefreshDerivedProperties();
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            // With no path, FileSize and FileName keep their current values.
            if (!string.IsNullOrEmpty(_filePath))
            {
                FileSize = FileSystem.Current.GetFileSize(_filePath);
                FileName = FileSystem.Current.GetFileName(_filePath);
            }            

            return jobResult;
        }

        public void Upload()
        {
            string jobKey = "FileUpload";
            CommonAppCore.JobQueue.AddJob(jobKey, 
                                            s => BeginFileUpload(s), 
                                            r => { });
        }

        /// <summary>
        /// Keeps the screen on for the upload; StopScreenOn is called in CloseScreen and Dispose.
        /// The data is read from _filePath but sent under filename, which differs from the plain
        /// file name only when _timestamp is set.
        /// </summary>
        public JobResult BeginFileUpload(JobResult jobResult)
        {
            _commonPlatform.StartScreenOn();
            FileUploadService fileUploadService = new FileUploadService();
            string filename = FileSystem.Current.GetFileName(_filePath);
            if (_timestamp)
            {
                filename = AddTimestampToFile(filename);
                // The shown name is updated so the view displays the name the file is sent under.
                FileName = filename;
            }
            fileUploadService.UploadFile(_filePath, filename);
            return jobResult;
        }

        private void Cancel()
        {
            // Cancels through the static service, not the instance created in BeginFileUpload.
            FileUploadService.CancelUploadFile();
        }
        /// <summary>
        /// Publishes a Yes/No confirmation; only Yes has a handler, and that handler cancels the
        /// upload.
        /// </summary>
        public void CancelUpload()
        {
            var replyOptions = new MessageReplyOptions();
            replyOptions.Options.Add(new MessageReplyOption(CommonAppCore.LabelDictionary["Yes"].LabelText, OptionType.Ok, CancelUploadConfirmationOkHandler, null, true));
            replyOptions.Options.Add(new MessageReplyOption(CommonAppCore.LabelDictionary["No"].LabelText, OptionType.Cancel, null, null, false));
            CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.MessageDictionary["CancelFileUploadConfirmationQuestion"],
                                                                                 type: ShowMessage.Type.ToBeConfirmed,
                                                                                 replyOptions: replyOptions));
        }
        private void CancelUploadConfirmationOkHandler(object parameter)
        {
            Cancel();
        }
        /// <summary>
        /// callBack receives true when the screen may close and false when the user chose to keep
        /// the upload running. It reaches the handlers as the reply option's parameter.
        /// </summary>
        public void CloseUpload(Action<bool> callBack)
        {
            if (FileUploadProgressDataRetainer.IsUploading)
            {
                var replyOptions = new MessageReplyOptions();
                replyOptions.Options.Add(new MessageReplyOption(CommonAppCore.LabelDictionary["Yes"].LabelText, OptionType.Ok, CloseCancelUploadConfirmationOkHandler, callBack, true));
                replyOptions.Options.Add(new MessageReplyOption(CommonAppCore.LabelDictionary["No"].LabelText, OptionType.Cancel, CloseCancelUploadConfirmationCancelHandler, callBack, false));
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.MessageDictionary["CancelFileUploadConfirmationQuestion"],
                                                                                 type: ShowMessage.Type.ToBeConfirmed,
                                                                                 replyOptions: replyOptions));   
            }
            else
            {
                // There is nothing to cancel, so the screen closes without asking.
                CloseScreen(callBack);
            }
        }
        private void CloseCancelUploadConfirmationOkHandler(object parameter)
        {
            Cancel();
            // parameter is the callBack given to CloseUpload, passed through the reply option.
            CloseScreen((Action<bool>)parameter);
        }
        private void CloseCancelUploadConfirmationCancelHandler(object parameter)
        {
            ((Action<bool>)parameter)?.Invoke(false);
        }
        private void CloseScreen(Action<bool> callBack)
        {
            if (callBack != null)
            {
                callBack(true);
            }
            _commonPlatform.StopScreenOn();
        }

        /// <summary>
        /// Unsubscribes all four event-bus handlers so the bus no longer calls into a disposed
        /// model, and releases the screen-on request.
        /// </summary>
        public override void Dispose()
        {
            _initializationStartedToken?.Dispose();
            _uploadStartedToken?.Dispose();
            _uploadProgressToken?.Dispose();
            _uploadFinishedToken?.Dispose();
            _commonPlatform.StopScreenOn();
        }
        #endregion

        #region Properties
        public long FileSize
        {
            get { return GetValue<long>(); }
            set { SetNewValue<long>(value); }
        }
        public string FileName
        {
            get { return GetValue<string>(); }
            set { SetNewValue<string>(value); }
        }
        /// <summary>
        /// Formatted from FileSize with two decimals; it has no setter, so RefreshDerivedProperties
        /// raises it.
        /// </summary>
        public string FileSizeDisplayText
        {
            get { return FileSystem.Current.GetReadableFileSize(FileSize, 2); }
        }
        public double FileUploadProgress
        {
            // The retainer holds a percentage, and dividing by 100 gives the 0–1 range; for
            // example, 45 becomes 0.45.
            get { return FileUploadProgressDataRetainer.FileUploadProgress / 100d; }
            set { /* Since numeric, don't have to do anything, to set value for slider */ }
        }
        public string UploadStatus
        {
            get { return FileUploadProgressDataRetainer.FileUploadStatus; }
            set { /* Since string (used as label), don't have to do anything, to set value for label */ }
        }
        /// <summary>
        /// IsUploadEnabled and IsCancelUploadEnabled are always opposites, both read from
        /// IsUploading.
        /// </summary>
        public bool IsUploadEnabled
        {
            get { return !FileUploadProgressDataRetainer.IsUploading; }
        }
        public bool IsUploadVisible
        {
            get { return GetValue<bool>(); }
            set { SetNewValue<bool>(value); }
        }
        public bool IsCancelUploadEnabled
        {
            get { return FileUploadProgressDataRetainer.IsUploading; }
        }
        public bool IsCancelUploadVisible
        {
            get { return true; }
        }
        #endregion

        #region Fuctions
        /// <summary>
        /// Appends the app's current time as a 15-character yyyyMMddTHHmmss stamp straight after
        /// the base name, then a dot and the extension.
        /// </summary>
        private string AddTimestampToFile(string filename)
        {
            string extension = FileSystem.Current.GetFileExtension(filename);
            string filenameWithoutExtension = FileSystem.Current.GetFileNameWithoutExtension(filename);
            string timestamp = DateTimeUtils.GetAppNow().ToString("yyyyMMddTHHmmss");

            return filenameWithoutExtension + timestamp + "." + extension;
        }
        #endregion

        #region Private properties
        /// <summary>
        /// Raises the properties computed from the file info as well as the upload ones.
        /// </summary>
        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged(nameof(FileSizeDisplayText));
            RaisePropertyChanged(nameof(IsCancelUploadVisible));
            RaiseAllUploadProperties();
        }

        /// <summary>
        /// These four read the retainer, so they must be raised by hand whenever an upload message
        /// arrives.
        /// </summary>
        private void RaiseAllUploadProperties()
        {
            RaisePropertyChanged(nameof(FileUploadProgress));
            RaisePropertyChanged(nameof(UploadStatus));
            RaisePropertyChanged(nameof(IsUploadEnabled));
            RaisePropertyChanged(nameof(IsCancelUploadEnabled));
        }
        #endregion
    }
}
