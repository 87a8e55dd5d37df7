/*
 * Defines the TinyMessenger message types that the apps publish and subscribe to, grouped into
 * application and login, messages to the user, sync commands, sync progress and file uploads. Each
 * class derives from GenericTinyMessage<T>, whose type argument fixes what Content holds. The hub
 * delivers a message to the subscribers of its class, so every event has a class of its own even
 * when two events carry the same data. Extra values ride in properties that the constructor sets
 * and that are read-only outside it. A few, such as ConnectedUnsuccessfully.ExtendedMessage and
 * DownSyncBasedOnDownSyncQueueFailed.HasIncorrectCredentials, have public setters and are filled
 * after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Sync;
using TinyMessenger;

namespace Dorveren.MobileX.Common.Lib
{
    // The messages the common core and the apps exchange over CommonAppCore.EventBus. The sender
    // comes first; a message's value, where it has one, is its Content. Signal-only messages pass
    // a null string as Content.

    #region Application, login and connection
    public class CloseApplication : GenericTinyMessage<string>
    {
        public CloseApplication(object sender) : base(sender, null) { }
    }

    public class ApplicationStartFinished : GenericTinyMessage<string>
    {
        public ApplicationStartFinished(object sender) : base(sender, null) { }
    }

    public class CommenceSignout : GenericTinyMessage<string>
    {
        public CommenceSignout(object sender) : base(sender, null) { }
    }

    public class ManualLoginInitiated : GenericTinyMessage<string>
    {
        public ManualLoginInitiated(object sender) : base(sender, null) { }
    }

    public class HideMenuCommand : GenericTinyMessage<string>
    {
        /// <summary>
        /// IsMenuLocked travels beside the null Content, so a subscriber reads the flag from the
        /// property, not from Content.
        /// </summary>
        public HideMenuCommand(object sender, bool isMenuLocked) : base(sender, null)
        {
            IsMenuLocked = isMenuLocked;
        }

        public bool IsMenuLocked { get; private set; }
    }

    /// <summary>
    /// Content is typed object, so a subscriber must cast it to whatever the sender passed; nothing
    /// here fixes or checks its type.
    /// </summary>
    public class ProfileAdded : GenericTinyMessage<object>
    {
        public ProfileAdded(object sender, object content) : base(sender, content) { }
    }

    /// <summary>
    /// Same untyped Content as ProfileAdded; only the class tells the two apart.
    /// </summary>
    public class EnvironmentAdded : GenericTinyMessage<object>
    {
        public EnvironmentAdded(object sender, object content) : base(sender, content) { }
    }

    public class LoginSuccessfully : GenericTinyMessage<string>
    {
        public LoginSuccessfully(object sender, string message) : base(sender, message) { }
    }

    public class LoginUnsuccessfully : GenericTinyMessage<string>
    {
        /// <summary>
        /// The three flags are stored as passed, each on its own. The constructor neither derives
        /// one from another nor checks that they agree.
        /// </summary>
        public LoginUnsuccessfully(object sender, string message, bool isProfileLoginSuccess, bool hasProfileRequiredProtection, bool correctProfilePassword)
            : base(sender, message)
        {
            IsProfileLoginSuccess = isProfileLoginSuccess;
            HasProfileRequiredProtection = hasProfileRequiredProtection;
            CorrectProfilePassword = correctProfilePassword;
        }

        public bool IsProfileLoginSuccess { get; private set; }
        public bool HasProfileRequiredProtection { get; private set; }
        public bool CorrectProfilePassword { get; private set; }
    }

    public class TryingToConnectToBackend : GenericTinyMessage<string>
    {
        public TryingToConnectToBackend(object sender) : base(sender, null) { }
    }

    public class ConnectedSuccessfully : GenericTinyMessage<string>
    {
        public ConnectedSuccessfully(object sender, string message) : base(sender, message) { }
    }

    public class ConnectedUnsuccessfully : GenericTinyMessage<string>
    {
        public ConnectedUnsuccessfully(object sender, string message) : base(sender, message) { }

        /// <summary>
        /// This value is not a constructor argument and has a public setter, so a sender that wants
        /// it filled sets it after construction; otherwise it stays null.
        /// </summary>
        public string ExtendedMessage { get; set; }
    }

    public class DisconnectFromLn : GenericTinyMessage<string>
    {
        public DisconnectFromLn(object sender) : base(sender, null) { }
    }

    /// <summary>
    /// Content is the bool itself rather than a string, so subscribers read the state from Content.
    /// </summary>
    public class IsConnectingToLnChanged : GenericTinyMessage<bool>
    {
        public IsConnectingToLnChanged(object sender, bool isConnecting) : base(sender, isConnecting) { }
    }

    /// <summary>
    /// Content is the company of the backend that was connected to.
    /// </summary>
    public class TriedToConnectToIncorrectBackend : GenericTinyMessage<int>
    {
        public TriedToConnectToIncorrectBackend(object sender, int company) : base(sender, company) { }
    }

    public class FullDataDownloadRequired : GenericTinyMessage<string>
    {
        public FullDataDownloadRequired(object sender, string message) : base(sender, message) { }
    }

    /// <summary>
    /// The sender is the text the job queue flush was started with ("Dispose", "CloseConnections").
    /// </summary>
    public class JobQueueFlushed : GenericTinyMessage<string>
    {
        /// <summary>
        /// Content stays null, so the sender text is the only data that tells one flush from
        /// another.
        /// </summary>
        public JobQueueFlushed(object sender) : base(sender, null) { }
    }

    public class JobQueueFlushedAndConnectionsClosed : GenericTinyMessage<string>
    {
        public JobQueueFlushedAndConnectionsClosed(object sender) : base(sender, null) { }
    }

    public class ChangeBusyIndicator : GenericTinyMessage<string>
    {
        /// <param name="busyMessage">The text to show while busy; null ends the busy state.</param>
        public ChangeBusyIndicator(object sender, string busyMessage) : base(sender, busyMessage) { }
    }

    public class LockDataChanged : GenericTinyMessage<string>
    {
        public LockDataChanged(object sender) : base(sender, null) { }
    }

    public class RefreshTaskBarIcons : GenericTinyMessage<string>
    {
        public RefreshTaskBarIcons(object sender) : base(sender, null) { }
    }

    /// <summary>
    /// Sender and Content are both the name of the entity that was submitted.
    /// </summary>
    public class EntitySubmitted : GenericTinyMessage<string>
    {
        public EntitySubmitted(string entityName) : base(entityName, entityName) { }
    }

    /// <summary>
    /// Sender and Content are both the name of the cached list that was cleared.
    /// </summary>
    public class CacheCleared : GenericTinyMessage<string>
    {
        public CacheCleared(string listName) : base(listName, listName) { }
    }

    /// <summary>
    /// Content is the business object type the note was added to.
    /// </summary>
    public class AddedNote : GenericTinyMessage<string>
    {
        /// <summary>
        /// ServiceOrderCode and ActivityLineNumber are stored as passed, beside the business object
        /// type in Content. A null code or a zero line number is kept as it is.
        /// </summary>
        public AddedNote(object sender, string businessObjectType, string serviceOrderCode, int activityLineNumber) : base(sender, businessObjectType)
        {
            ServiceOrderCode = serviceOrderCode;
            ActivityLineNumber = activityLineNumber;
        }

        public string ServiceOrderCode { get; private set; }
        public int ActivityLineNumber { get; private set; }
    }

    public class UpdatedNote : GenericTinyMessage<NoteBusinessObject>
    {
        /// <summary>
        /// Content is a full NoteBusinessObject, whereas AddedNote's Content is only a type name.
        /// </summary>
        public UpdatedNote(object sender, NoteBusinessObject noteBusinessObject) : base(sender, noteBusinessObject) { }
    }

    /// <summary>
    /// Carries the key pairs (local key, key given by LN) translated while parsing an up-sync reply.
    /// </summary>
    public class AutoLogicalKeyTranslationExecuted : GenericTinyMessage<List<AutoLogicalKeyTranslation>>
    {
        public AutoLogicalKeyTranslationExecuted(object sender, List<AutoLogicalKeyTranslation> translations) : base(sender, translations) { }
    }
    #endregion

    #region Messages to the user
    /// <summary>
    /// A message for the user, shown by the view layer as a dialog. Message is the text, Title the
    /// caption, ExtendedMessage the details; the reply options, where given, are the dialog's buttons.
    /// Every caller passes null for the two arguments after extendedMessage.
    /// </summary>
    public class ShowMessage : GenericTinyMessage<string>
    {
        /// <summary>
        /// Nested in ShowMessage, so it is written as ShowMessage.Type. Error is the constructor's
        /// default.
        /// </summary>
        public enum Type
        {
            Error,
            Warning,
            Stop,
            ToBeConfirmed,
            Ok,
            Question,
        }

        /// <summary>
        /// Only the sender and the message are needed; the type defaults to Error, and every other
        /// property stays null unless passed. The validation constructor below chains here with the
        /// joined messages: errors "A" and "B" become "A", a newline, then "B". It leaves every
        /// optional argument at its default, so its messages always have the Error type.
        /// </summary>
        public ShowMessage(object sender, string message, string title = null, string extendedMessage = null, string unused1 = null, string unused2 = null,
            Type type = Type.Error, MessageReplyOptions replyOptions = null, Exception exception = null)
            : base(sender, message)
        {
            Title = title;
            ExtendedMessage = extendedMessage;
            MessageType = type;
            MessageReplyOptions = replyOptions;
            Exception = exception;
        }

        /// <summary>
        /// Shows the validation errors of the entity.
        /// </summary>
        public ShowMessage(object sender, INotifyValidationErrorInfo entity)
            : this(sender, string.Join(Environment.NewLine, entity.ErrorMessages.Values.SelectMany(x => x).Select(x => x.Message)))
        {
        }

        /// <summary>
        /// An alias for Content: reading or writing it reads or writes the base Content, so the two
        /// never differ.
        /// </summary>
        public string Message { get { return Content; } set { Content = value; } }
        /// <summary>
        /// This and the properties below have public setters, so any holder of the message can
        /// change them after construction.
        /// </summary>
        public string Title { get; set; }
        public string ExtendedMessage { get; set; }
        public Type MessageType { get; set; }
        public MessageReplyOptions MessageReplyOptions { get; set; }
        /// <summary>
        /// The exception is only carried as data; building the message neither throws nor logs it.
        /// </summary>
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// A short notice; ActionText names the action the user can take on it, Action runs it.
    /// </summary>
    public class Alert : GenericTinyMessage<string>
    {
        /// <summary>
        /// The action text and the action default to null and are stored independently, so an Alert
        /// can have text without an action or the reverse. The action takes an Alert as its
        /// argument.
        /// </summary>
        public Alert(object sender, string message, string actionText = null, Action<Alert> action = null) : base(sender, message)
        {
            ActionText = actionText;
            Action = action;
        }

        public string ActionText { get; private set; }
        public Action<Alert> Action { get; private set; }
    }

    public class ShowFunctionalSyncErrorDesktopAlert : GenericTinyMessage<string>
    {
        public ShowFunctionalSyncErrorDesktopAlert(object sender, string message) : base(sender, message) { }
    }

    public class OpenSyncViewCommand : GenericTinyMessage<string>
    {
        public OpenSyncViewCommand(object sender) : base(sender, null) { }
    }
    #endregion

    #region Sync commands and settings
    /// <summary>
    /// Content is the forceInitialLoad flag that was passed in, not a null string as in the
    /// signal-only commands.
    /// </summary>
    public class StartManualSyncAsyncCommand : GenericTinyMessage<bool>
    {
        public StartManualSyncAsyncCommand(object sender, bool forceInitialLoad) : base(sender, forceInitialLoad) { }
    }

    public class StartSpecificManualSyncAsyncCommand : GenericTinyMessage<object>
    {
        /// <summary>
        /// Besides the untyped Content, it carries the sync action, the object name and the object
        /// key, all fixed at construction. Nothing here checks the name or the key for null.
        /// </summary>
        public StartSpecificManualSyncAsyncCommand(object sender, object content, SyncAction syncAction, string objectName, string objectKey) : base(sender, content)
        {
            SyncAction = syncAction;
            ObjectName = objectName;
            ObjectKey = objectKey;
        }

        public SyncAction SyncAction { get; private set; }
        public string ObjectName { get; private set; }
        public string ObjectKey { get; private set; }
    }

    public class StartBackgroundSync : GenericTinyMessage<string>
    {
        public StartBackgroundSync(object sender) : base(sender, null) { }
    }

    public class RefreshDownSyncJobTemplates : GenericTinyMessage<object>
    {
        /// <summary>
        /// Content is untyped, so a subscriber must cast it to whatever the sender passed.
        /// </summary>
        public RefreshDownSyncJobTemplates(object sender, object content) : base(sender, content) { }
    }

    /// <summary>
    /// This message and the three changed messages after it carry no value. Subscribers learn only
    /// that a setting changed and must read its new value from where it is stored.
    /// </summary>
    public class DownSyncIntervalChanged : GenericTinyMessage<string>
    {
        public DownSyncIntervalChanged(object sender) : base(sender, null) { }
    }

    public class UpSyncIntervalChanged : GenericTinyMessage<string>
    {
        public UpSyncIntervalChanged(object sender) : base(sender, null) { }
    }

    public class DocumentDownSyncIntervalChanged : GenericTinyMessage<string>
    {
        public DocumentDownSyncIntervalChanged(object sender) : base(sender, null) { }
    }

    public class PeriodicalTransactionalDataPeriodChanged : GenericTinyMessage<string>
    {
        public PeriodicalTransactionalDataPeriodChanged(object sender) : base(sender, null) { }
    }

    /// <summary>
    /// The command form carries nothing, while DocumentMetaDataDownSync below carries a list of
    /// queue entries as Content.
    /// </summary>
    public class DocumentMetaDataDownSyncCommand : GenericTinyMessage<string>
    {
        public DocumentMetaDataDownSyncCommand(object sender) : base(sender, null) { }
    }

    public class DocumentMetaDataDownSync : GenericTinyMessage<List<DocumentMetaDataDownSyncQueue>>
    {
        public DocumentMetaDataDownSync(object sender, List<DocumentMetaDataDownSyncQueue> queueEntries) : base(sender, queueEntries) { }
    }

    /// <summary>
    /// Content tells whether the download was started manually.
    /// </summary>
    public class DocumentsAutoDownSync : GenericTinyMessage<bool>
    {
        public DocumentsAutoDownSync(object sender, bool startedManually) : base(sender, startedManually) { }
    }

    public class DocumentsDownSync : GenericTinyMessage<List<DocumentMetaData>>
    {
        public DocumentsDownSync(object sender, List<DocumentMetaData> documents) : base(sender, documents) { }
    }

    /// <summary>
    /// Content tells whether the labels are read even when no update is pending.
    /// </summary>
    public class LabelsDownSync : GenericTinyMessage<bool>
    {
        public LabelsDownSync(object sender, bool forceReading) : base(sender, forceReading) { }
    }

    public class SyncLocked : GenericTinyMessage<bool>
    {
        /// <summary>
        /// Content is the lock state passed in, so the same class serves both true and false.
        /// </summary>
        public SyncLocked(object sender, bool isLocked) : base(sender, isLocked) { }
    }

    public class AutoSyncBackendConnectionError : GenericTinyMessage<bool>
    {
        /// <summary>
        /// Content is the error flag, and false is carried the same way as true.
        /// </summary>
        public AutoSyncBackendConnectionError(object sender, bool hasBackendConnectionError) : base(sender, hasBackendConnectionError) { }
    }
    #endregion

    #region Sync progress
    public class BackgroundSyncStarted : GenericTinyMessage<string>
    {
        /// <summary>
        /// Content is free text supplied by the sender, and IsInitialLoad is a separate required
        /// flag; BlockingSyncStarted has the same shape.
        /// </summary>
        public BackgroundSyncStarted(object sender, string content, bool isInitialLoad) : base(sender, content)
        {
            IsInitialLoad = isInitialLoad;
        }

        public bool IsInitialLoad { get; private set; }
    }

    /// <summary>
    /// Content is a SyncServiceResult. BlockingSyncFinished and SyncFinished carry the same type,
    /// so only the class tells the three apart.
    /// </summary>
    public class BackgroundSyncFinished : GenericTinyMessage<SyncServiceResult>
    {
        public BackgroundSyncFinished(object sender, SyncServiceResult result) : base(sender, result) { }
    }

    public class BlockingSyncStarted : GenericTinyMessage<string>
    {
        public BlockingSyncStarted(object sender, string content, bool isInitialLoad) : base(sender, content)
        {
            IsInitialLoad = isInitialLoad;
        }

        public bool IsInitialLoad { get; private set; }
    }

    public class BlockingSyncFinished : GenericTinyMessage<SyncServiceResult>
    {
        public BlockingSyncFinished(object sender, SyncServiceResult result) : base(sender, result) { }
    }

    public class SyncStarted : GenericTinyMessage<SyncStatus>
    {
        /// <summary>
        /// Unlike the background and blocking start messages, IsInitialLoad is optional here and
        /// defaults to false.
        /// </summary>
        public SyncStarted(object sender, SyncStatus syncStatus, bool IsInitialLoad = false) : base(sender, syncStatus)
        {
            // The parameter shares the property's name, so this. is needed. Without it, the
            // parameter would be assigned to itself and the property would stay false.
            this.IsInitialLoad = IsInitialLoad;
        }

        public bool IsInitialLoad { get; private set; }
    }

    public class SyncFinished : GenericTinyMessage<SyncServiceResult>
    {
        public SyncFinished(object sender, SyncServiceResult result) : base(sender, result) { }
    }

    public class SyncMessage : GenericTinyMessage<string>
    {
        public SyncMessage(object sender, string message) : base(sender, message) { }
    }

    public class DownSyncInitializationStarted : GenericTinyMessage<string>
    {
        public DownSyncInitializationStarted(object sender, string status) : base(sender, status) { }
    }

    /// <summary>
    /// Content is the list of down-sync jobs, and IsInitialLoad is required here, unlike in
    /// SyncStarted.
    /// </summary>
    public class DownSyncStarted : GenericTinyMessage<List<DownSyncJob>>
    {
        public DownSyncStarted(object sender, List<DownSyncJob> downSyncJobs, bool isInitialLoad) : base(sender, downSyncJobs)
        {
            IsInitialLoad = isInitialLoad;
        }

        public bool IsInitialLoad { get; private set; }
    }

    /// <summary>
    /// Content is the request (job) name, DataType the object being downloaded.
    /// </summary>
    public class DownSyncDataRequestStarted : GenericTinyMessage<string>
    {
        public DownSyncDataRequestStarted(object sender, string requestName, string dataType) : base(sender, requestName)
        {
            DataType = dataType;
        }

        public string DataType { get; private set; }
    }

    /// <summary>
    /// Content is a Progress value, and ObjectName, stored as passed, names the object it belongs
    /// to.
    /// </summary>
    public class DownSyncDataRequestProgress : GenericTinyMessage<Progress>
    {
        public DownSyncDataRequestProgress(object sender, Progress progress, string objectName) : base(sender, progress)
        {
            ObjectName = objectName;
        }

        public string ObjectName { get; private set; }
    }

    /// <summary>
    /// Content is the number of records received.
    /// </summary>
    public class DownSyncDataRequestFinished : GenericTinyMessage<int>
    {
        public DownSyncDataRequestFinished(object sender, int recordCount, string objectName) : base(sender, recordCount)
        {
            ObjectName = objectName;
        }

        public string ObjectName { get; private set; }
    }

    public class DownSyncFinished : GenericTinyMessage<SyncServiceStatus>
    {
        /// <summary>
        /// Content is the status, and the SyncServiceResult rides in its own property. Nothing here
        /// checks that property for null.
        /// </summary>
        public DownSyncFinished(object sender, SyncServiceStatus status, SyncServiceResult syncServiceResult) : base(sender, status)
        {
            SyncServiceResult = syncServiceResult;
        }

        public SyncServiceResult SyncServiceResult { get; private set; }
    }

    /// <summary>
    /// Content is the number of jobs to parse.
    /// </summary>
    public class DownSyncParsingStarted : GenericTinyMessage<int>
    {
        public DownSyncParsingStarted(object sender, int jobCount) : base(sender, jobCount) { }
    }

    public class DownSyncParsingFinished : GenericTinyMessage<SyncServiceStatus>
    {
        public DownSyncParsingFinished(object sender, SyncServiceStatus status) : base(sender, status) { }
    }

    public class XmlParsingReport : GenericTinyMessage<AsyncProgress>
    {
        /// <summary>
        /// Content is an AsyncProgress, not the Progress used by DownSyncDataRequestProgress, and
        /// TableName is stored as passed.
        /// </summary>
        public XmlParsingReport(object sender, AsyncProgress progress, string tableName) : base(sender, progress)
        {
            TableName = tableName;
        }

        public string TableName { get; private set; }
    }

    /// <summary>
    /// Carries only a SyncServiceStatus, just as DownSyncParsingFinished does, so subscribers tell
    /// the two apart by class.
    /// </summary>
    public class XmlParsingReady : GenericTinyMessage<SyncServiceStatus>
    {
        public XmlParsingReady(object sender, SyncServiceStatus status) : base(sender, status) { }
    }

    public class UpSyncInitializationStarted : GenericTinyMessage<string>
    {
        public UpSyncInitializationStarted(object sender) : base(sender, null) { }
    }

    /// <summary>
    /// Content is the number of records to send.
    /// </summary>
    public class UpSyncStarted : GenericTinyMessage<int>
    {
        public UpSyncStarted(object sender, int recordCount) : base(sender, recordCount) { }
    }

    /// <summary>
    /// A plain holder for UpSyncProgress: two ints fixed at construction. For example, (3, 10)
    /// gives CurrenValue 3 and TotalValue 10. Nothing checks that the current value lies between 0
    /// and the total.
    /// </summary>
    public class UpSyncProgressContent
    {
        public UpSyncProgressContent(int currentValue, int totalValue)
        {
            CurrenValue = currentValue;
            TotalValue = totalValue;
        }

        public int CurrenValue { get; private set; }
        public int TotalValue { get; private set; }
    }

    public class UpSyncProgress : GenericTinyMessage<UpSyncProgressContent>
    {
        /// <summary>
        /// Wraps the two numbers in a new UpSyncProgressContent, so Content is never null.
        /// FileUploadProgress, in contrast, keeps its total in its own property.
        /// </summary>
        public UpSyncProgress(object sender, int currentValue, int totalValue) : base(sender, new UpSyncProgressContent(currentValue, totalValue)) { }
    }

    public class UpSyncFinished : GenericTinyMessage<SyncServiceStatus>
    {
        public UpSyncFinished(object sender, SyncServiceStatus status) : base(sender, status) { }
    }

    public class DownSyncBasedOnDownSyncQueueFailed : GenericTinyMessage<string>
    {
        public DownSyncBasedOnDownSyncQueueFailed(object sender, string message) : base(sender, message) { }

        /// <summary>
        /// Public setter and not in the constructor, so this is false unless the sender sets it
        /// after construction.
        /// </summary>
        public bool HasIncorrectCredentials { get; set; }
    }

    /// <summary>
    /// Content is the number of records processed.
    /// </summary>
    public class LabelsDownSyncFinished : GenericTinyMessage<int>
    {
        public LabelsDownSyncFinished(object sender, int processedRecords) : base(sender, processedRecords) { }
    }

    public class DocumentMetaDataDownSyncFinished : GenericTinyMessage<int>
    {
        /// <summary>
        /// Content is the processed record count, as in LabelsDownSyncFinished.
        /// </summary>
        public DocumentMetaDataDownSyncFinished(object sender, int processedRecords) : base(sender, processedRecords) { }
    }

    public class DocumentDownSyncFinished : GenericTinyMessage<int>
    {
        /// <summary>
        /// Adds IsManuallyStarted beside the count. It is the same kind of flag that
        /// DocumentsAutoDownSync carries as its Content.
        /// </summary>
        public DocumentDownSyncFinished(object sender, int processedRecords, bool isManuallyStarted) : base(sender, processedRecords)
        {
            IsManuallyStarted = isManuallyStarted;
        }

        public bool IsManuallyStarted { get; private set; }
    }

    public class DocumentUpSyncFinished : GenericTinyMessage<int>
    {
        public DocumentUpSyncFinished(object sender, int processedRecords) : base(sender, processedRecords) { }
    }
    #endregion

    #region File upload progress
    public class FileUploadInitializationStarted : GenericTinyMessage<string>
    {
        public FileUploadInitializationStarted(object sender) : base(sender, null) { }
    }

    public class FileUploadStarted : GenericTinyMessage<int>
    {
        public FileUploadStarted(object sender, int fileCount) : base(sender, fileCount) { }
    }

    public class FileUploadProgress : GenericTinyMessage<long>
    {
        /// <summary>
        /// Content holds the current value and CurrentValue reads it back, while TotalValue is
        /// stored separately. Both are long, so values beyond the int range fit. For example, (512,
        /// 2048) means a quarter of the total is done.
        /// </summary>
        public FileUploadProgress(object sender, long currentValue, long totalValue) : base(sender, currentValue)
        {
            TotalValue = totalValue;
        }

        public long CurrentValue { get { return Content; } }
        public long TotalValue { get; private set; }
    }

    public class FileUploadFinished : GenericTinyMessage<UploadResult>
    {
        public FileUploadFinished(object sender, UploadResult result) : base(sender, result) { }
    }
    #endregion
}
