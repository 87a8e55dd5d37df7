/*
 * Drives the application's start-up, login, shutdown and local storage set-up. Start-up runs in
 * three phases whose order three flags enforce: InitializeBeforeLogin opens the preferences
 * database, loads the last used profile and sets pre-login labels; LoginAsync reports its outcome
 * through events on the shared EventBus; InitializeAfterLoginAsync opens and migrates the
 * transactional database and loads the full label set. Connections, settings, label dictionaries
 * and table templates are kept in static fields and exposed through static properties, so every
 * instance and every caller sees the same state. Shutdown flushes the JobQueue first and finishes
 * in a JobQueueFlushed handler that checks the flush's sender string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TinyMessenger;

namespace Dorveren.MobileX.Common.Lib
{
    /// <summary>
    /// Subclasses supply the profile-environment settings and company preferences objects and map a
    /// profile to its language. Nearly all state lives in static fields, so creating a second
    /// instance overwrites what the first one set up.
    /// </summary>
    public abstract class CommonAppCore : NotificationClass
    {
        public const int LOCAL_KEY_OFFSET = 900000;
        /// <summary>
        /// These three phase flags are read by the CheckCallTo_* guards and reset by
        /// InitializeLoginState and SignOut. Each flag is set only after its phase's work is done.
        /// </summary>
        private bool _hasBeforeLoginInitialized;
        private bool _hasLoginInitialized;
        private bool _hasAfterLoginInitialized;
        /// <summary>
        /// Stays null until ExecuteDatabaseMaintenance runs after login. The save and version-check
        /// code tests for null, so it also works before login.
        /// </summary>
        private static DataConnection _transactionalDataConnection;
        private static DataConnection _masterDataDataConnection;
        private static DataConnection _preferencesDataConnection;
        private static JobQueue _jobQueue;
        private static Localization.MessageDictionary _messageDictionary;
        private static List<Localization.Reference> _references;
        private static Common.LnConnection.LnWebConnection<Entities.InitializeDataParameters> _lnWebConnection;
        private static Common.LnConnection.LnWebConnectionSettings _lnWebConnectionSettings;
        /// <summary>
        /// Set in InitializeBeforeLogin and read afterwards for the web connection, migration
        /// configurators, database maintenance and pre-login labels. Most members that read it fail
        /// if that method has not run.
        /// </summary>
        private static InitializationObject _initializationObject;
        private static Models.ProfileEnvironmentCredentialModel _profileEnvironmentCredentialModel;
        private static string _objectType;
        private static string _primaryKeyOfSelectedObject;
        private static AppSettings _appSettings;
        private static CommonProfileEnvironmentSettings _commonProfileEnvironmentSettings;
        private static CommonCompanyPreferences _commonCompanyPreferences;
        private static MDMProcessor _mDMProcessor;
        private static LastSelectedValues _lastSelectedValues;
        /// <summary>
        /// Called each time the table template dictionary is rebuilt: before login, after login and
        /// in RefreshTableTemplateDictionary.
        /// </summary>
        private Func<List<Sync.DownSyncJobTemplate>> _downSyncJobTemplatesProvider;
        /// <summary>
        /// Used as the exception text for every phase-order violation the CheckCallTo_* guards
        /// detect.
        /// </summary>
        private const string INCORRECT_LOGIN_ORDER_MESSAGE = "First call InitializeBeforeLogin, then LoginAsync and then InitializeAfterLoginAsync.";
        public const string A_STRING = "SomeArbitraryString";
        private static string _applicationLanguage;
        /// <summary>
        /// Holds the auto-login choice across LoginAsync. InitializeProfile replaces the settings
        /// object with one read fresh from storage, and InitializeAfterLoginAsync writes this value
        /// back.
        /// </summary>
        private bool _holdIsAutoLoginNextTime;
        /// <summary>
        /// Static, and reset by every constructor call. It becomes true once the after-login label
        /// load has finished, whether or not the backend request succeeded.
        /// </summary>
        private static bool _areLabelsSyncedFromLn = false;
        /// <summary>
        /// The subscriptions are kept in fields so that they stay registered while this instance
        /// exists. Dispose releases all three.
        /// </summary>
        private WeakSubscription<SyncFinished> _syncFinishedToken;
        private WeakSubscription<TriedToConnectToIncorrectBackend> _triedToConnectToIncorrectBackendToken;
        private WeakSubscription<FullDataDownloadRequired> _fullDataDownloadRequiredToken;
        private bool _notifyMigrationDataUpdateAvailable;
        /// <summary>
        /// Guarded by isCloseConnectionsAfterFlushedJobQueueDone_Lock. It makes the
        /// close-connections work run at most once per login, and LoginAsync clears it.
        /// </summary>
        private bool _isCloseConnectionsAfterFlushedJobQueueDone;
    
        public abstract CommonProfileEnvironmentSettings CreateNewProfileEnvironmentSettings(IDataConnection dataConnection, string profileCode, string environmentCode, bool initialize = false);
        public abstract CommonCompanyPreferences CreateNewCompanyPreferences(bool initialize = false);
        public abstract string GetApplicationLanguageFromProfile(CommonProfileEnvironmentSettings commonProfileEnvironmentSettings);
        public abstract void SetApplicationLanguageToProfile(CommonProfileEnvironmentSettings commonProfileEnvironmentSettings, string languageCode);
        public static Func<List<Common.Entities.DocumentMetaData>> GetDocumentDownSyncQueueItemsInRangeCallback { get; set; }
        public static Action RefreshDocumentMetaDataDownSyncQueueItemsInRangeCallback { get; set; }
        public static Action<int> RefreshDocumentMetaDataDownSyncQueueFromSyncSessionCallback { get; set; }

        /// <summary>
        /// Clears the labels-synced flag, prepares FileSystem and registers three message handlers.
        /// A finished sync refreshes FeatureActive only when it was a long down sync. The
        /// incorrect-backend and full-download messages open the matching confirmation prompts.
        /// </summary>
        public CommonAppCore()
        {
            _areLabelsSyncedFromLn = false;
            FileSystem.Initialize();
            _syncFinishedToken = new WeakSubscription<SyncFinished>(x =>
            {
                // Content can be null, in which case the feature state is not refreshed.
                if (x.Content != null && x.Content.IsLongDownSync)
                {
                    FeatureActive.Instance.Refresh();
                }
            });

            _triedToConnectToIncorrectBackendToken = new WeakSubscription<TriedToConnectToIncorrectBackend>(m =>
            {
                OnTriedToConnectToIncorrectBackend(m.Content);
            });
            _fullDataDownloadRequiredToken = new WeakSubscription<FullDataDownloadRequired>(m =>
            {
                FullDataDownloadRequiredMessage();
            });
        }

        /// <summary>
        /// The order matters. Logging comes first so later steps can log. The preferences database
        /// must exist before AppSettings, MDMProcessor and InitializeProfile read from it. The
        /// profile must be loaded before the web connection and time zone are configured from it.
        /// Pre-login labels come before the table templates are built. Calling this twice, or after
        /// any later phase, throws through CheckCallTo_InitializeBeforeLogin.
        /// </summary>
        public void InitializeBeforeLogin(Common.InitializationObject initializationObject)
        {
            // Running this method marks the process as not being in design mode, which stays in
            // effect for all static users of IsInDesignMode.
            _isInDesignMode = false;
            _initializationObject = initializationObject;
            var platform = TinyIoC.TinyIoCContainer.Current.Resolve<Common.Interfaces.ICommonPlatform>();

            Logger.Initialize();
            Logger.ApplicationVersion(platform.GetVersionName());
            Logger.Activity("Initializing CommonAppCore.");
            Logger.Activity("Initializing before login.");

            // The guard runs after the version and activity are logged, so a wrong call order
            // still leaves a trace in the log.
            CheckCallTo_InitializeBeforeLogin();
            InitSecurityKey();
            SubscribeToLoginEvents();

            // The queue is created before the flushed-event handler is registered and before
            // anything can add jobs to it.
            _jobQueue = new JobQueue();
            SubscribeToJobQueueFlushedEvent();
            FileSystem.Current.CheckAndCreatePreferencesDataPaths();
            CreatePreferencesDatabase();
            _appSettings = new AppSettings(PreferencesDataConnection, true);
            _mDMProcessor = new MDMProcessor(this, platform.MDMRetriever);

            // With no profile code, the last used profile is loaded. Its language is recorded as
            // LastPreLoginLanguage so that UpdatePreLoginLabelsOnClose can later tell whether the
            // pre-login labels need replacing.
            InitializeProfile();
            LastPreLoginLanguage = GetApplicationLanguageFromProfile(CommonProfileEnvironmentSettings);
            InitializeLnWebConnection();
            InitializeDateTimeUtils();
            SetPreLoginLabels();

            _downSyncJobTemplatesProvider = _initializationObject.DownSyncJobTemplatesProvider;
            DocumentTypeTemplates = _initializationObject.DocumentTypeTemplates;
            // Builds the table-name lookup from the provider's templates. A repeated table name
            // makes Dictionary.Add throw, which aborts this phase before the flag below is set.
            TableTemplateDictionary = InitializeTableDictionary(new Dictionary<string, Sync.XmlParseJobTemplate>(), _downSyncJobTemplatesProvider());

            ParseController.Initialize(_initializationObject.ParseBlockChanged);

            // Because the flag is set last, an exception in any earlier step leaves all flags
            // false, and the method can be called again.
            _hasBeforeLoginInitialized = true;
        }

        /// <summary>
        /// The protection key comes from the platform service and is set before the job queue or
        /// the preferences database is created.
        /// </summary>
        private void InitSecurityKey()
        {
            Security.EncryptionKey.ProtectionKey = TinyIoC.TinyIoCContainer.Current.Resolve<Common.Interfaces.ICommonPlatform>().GetProtectionKey();
        }

        /// <summary>
        /// The caller cannot await the outcome. It comes only as LoginSuccessfully or
        /// LoginUnsuccessfully on the EventBus, and neither is published for a profile environment
        /// connecting for the first time. The login flag is set before the await, so a second call
        /// while the first is still running fails the order check.
        /// </summary>
        public async void LoginAsync(string profileCode, string enteredProfilePassword, bool reLoginForOtherEnvironment)
        {
            Logger.Activity("Log in.");
            Logger.Context();

            CheckCallTo_LoginAsync();
            _hasLoginInitialized = true;

            IsSigningOut = false;
            // Read from the settings object that is about to be replaced, because
            // InitializeProfile below creates a new one from storage.
            _holdIsAutoLoginNextTime = _commonProfileEnvironmentSettings.IsAutoLoginNextTime.GetValueOrDefault();
            InitializeProfile(profileCode);
            Profile.EnteredPassword = enteredProfilePassword;
            var login = new Login(PreferencesDataConnection, Profile, LnWebConnection, LnWebConnectionSettings, reLoginForOtherEnvironment);
            // A new login reopens connections, so the once-only close guard is cleared here,
            // before the login work starts.
            lock (isCloseConnectionsAfterFlushedJobQueueDone_Lock)
            {
                _isCloseConnectionsAfterFlushedJobQueueDone = false;
            }
            Login.LoginResult result = await login.LoginAsync();
            if (!result.IsFirstTimeConnectingProfileEnvironment)
            {
                if (result.IsSuccess)
                {
                    EventBus.Publish(new LoginSuccessfully(this, ""));
                }
                else
                {
                    // The failure event also reaches the handler registered in
                    // SubscribeToLoginEvents. That handler clears the login flags so LoginAsync
                    // can be called again without repeating InitializeBeforeLogin.
                    EventBus.Publish(new LoginUnsuccessfully(this, result.Message, result.IsProfileLoginSuccess, result.HasProfileRequiredProtection, result.CorrectProfilePassword));
                }
            }
        }

        /// <summary>
        /// Requires the before-login and login phases. Exceptions from database maintenance arrive
        /// as AppCloseException and are passed on to the caller. Otherwise the method returns true,
        /// including when the label request fails.
        /// </summary>
        public virtual async Task<bool> InitializeAfterLoginAsync()
        {
            Logger.Activity("Initializing after login.");
            Logger.Activity(string.Format("Using company {0}", _commonProfileEnvironmentSettings.Company));

            CheckCallTo_InitializeAfterLoginAsync();
            // Creates the transactional connection. DataConnection is null until this step runs,
            // so every step below that uses it depends on it.
            ExecuteDatabaseMaintenance();
            Entity.InitializePrimaryKeySeparator(DataConnection);
            // Rebuilt here because the templates may differ once the logged-in database is
            // available. The provider is called again rather than reusing the earlier dictionary.
            TableTemplateDictionary = InitializeTableDictionary(new Dictionary<string, Sync.XmlParseJobTemplate>(), _downSyncJobTemplatesProvider());

            BackendId.Initialize(DataConnection);
            // Marks an update in the database so that GetLabelsFromBackendAsync requests labels
            // even when some are already stored.
            if (_commonProfileEnvironmentSettings.IsUpdatingLabels.GetValueOrDefault())
            {
                LabelUpdate.SetLabelUpdateNeeded(DataConnection);
            }
            await InitializeLabelDictionaryAsync();
            _areLabelsSyncedFromLn = true;
            SaveProfile();
            // Company preferences are created only now, because DoSaveAllProfileSettings writes
            // them through the transactional connection.
            _commonCompanyPreferences = CreateNewCompanyPreferences(true);
            _commonProfileEnvironmentSettings.IsAutoLoginNextTime = _holdIsAutoLoginNextTime;
            // EndJobQueueFlush is called before the settings save below is added to the queue.
            _jobQueue.EndJobQueueFlush();
            // Queues the save as a job. Whether it runs inside transactions depends on whether the
            // queue is idle at this moment.
            SaveAllProfileSettings(true);
            _lastSelectedValues = new LastSelectedValues(DataConnection);

            ResetAutoSync();
            DisconnectFromLn();
            FeatureActive.Instance.Refresh();
            Sync.FileUploadService.InitTempFileUploadDirectory();

			_hasAfterLoginInitialized = true;
            return true;
        }

        /// <summary>
        /// A null code loads the last used profile; otherwise the named profile is loaded.
        /// Credentials and environment settings are then read for the profile's current
        /// environment. The profile is marked as last used, so the next call without a code picks
        /// it.
        /// </summary>
        public void InitializeProfile(string profileCode = null, 
            string enteredProfilePassword = null)
        {
            if (profileCode != null)
            {
                _profile = Models.ProfileModel.GetProfile(_preferencesDataConnection, profileCode);
            }
            else
            {
                _profile = Models.ProfileModel.GetLastUsedProfile(_preferencesDataConnection);
            }
            _profileEnvironmentCredentialModel = Models.ProfileEnvironmentCredentialModel.Get(_preferencesDataConnection, _profile.ProfileCode, _profile.CurrentEnvironmentCode);
            // The settings are built with initialize set to true from the preferences connection,
            // and they replace the object that the static CommonProfileEnvironmentSettings
            // property returns.
            _commonProfileEnvironmentSettings = CreateNewProfileEnvironmentSettings(_preferencesDataConnection, _profile.ProfileCode, _profile.CurrentEnvironmentCode, true);
            InitializeLnWebConnection();
            InitializeDateTimeUtils();
            Models.ProfileModel.UpdateLastUsed(PreferencesDataConnection, _profile.ProfileCode);
            // ApplicationLanguage is the language that RefreshLocalLabelDictionary later loads
            // labels for.
            ApplicationLanguage = GetApplicationLanguageFromProfile(CommonProfileEnvironmentSettings);
        }

        /// <summary>
        /// Reuses the single connection object supplied at start-up and re-initializes it with
        /// settings built from the current profile, credentials and environment settings. It
        /// therefore needs InitializeBeforeLogin to have stored the initialization object.
        /// </summary>
        public void InitializeLnWebConnection()
        {
            _lnWebConnection = _initializationObject.LnWebConnection;
            _lnWebConnectionSettings = new Common.LnConnection.LnWebConnectionSettings(_profile, _profileEnvironmentCredentialModel, _commonProfileEnvironmentSettings);
            _lnWebConnection.Initialize(_lnWebConnectionSettings);
        }

        public void InitializeDateTimeUtils()
        {
            // When no settings are loaded, DateTimeUtils receives null instead of a time zone.
            DateTimeUtils.Initialize(_commonProfileEnvironmentSettings?.UserTimeZoneInfo);
        }

        public virtual bool IsDisposed { get; private set;}
        
        public static List<Sync.DocumentTypeTemplate> DocumentTypeTemplates { get; set; }

        /// <summary>
        /// Deletes the picture cache first. When the transactional connection is open, disposal
        /// finishes only after the job queue flush, in DisposeAfterFlushedJobQueue. Otherwise the
        /// instance is marked disposed and CloseApplication is published at once. The subscriptions
        /// are released in both cases.
        /// </summary>
        public virtual void Dispose()
        {
            FileSystem.Current.DeleteDirectory(FileSystem.Current.PictureCachePath);

            if (DataConnection != null && DataConnection.IsOpen())
            {
                // The sender text "Dispose" must match the string checked in
                // SubscribeToJobQueueFlushedEvent; a different text would leave disposal
                // unfinished.
                _jobQueue?.FlushJobQueue("Dispose");
            }
            else
            {
                IsDisposed = true;
                EventBus.PublishAsync(new CloseApplication(this));
            }

            _syncFinishedToken?.Dispose();
            _triedToConnectToIncorrectBackendToken?.Dispose();
            _fullDataDownloadRequiredToken?.Dispose();
        }

        public virtual void CloseConnections()
        {
            // The flush sender "CloseConnections" sends completion to
            // CloseConnectionsAfterFlushedJobQueue.
            _jobQueue.FlushJobQueue("CloseConnections");
        }

        private void SubscribeToJobQueueFlushedEvent()
        {
            // Dispatches on the flush sender string. Flushes with any other sender are ignored
            // here.
            EventBus.Subscribe<JobQueueFlushed>(
                m =>
                {
                    if (m.Sender == "Dispose")
                    {
                        DisposeAfterFlushedJobQueue();
                    }
                    else if (m.Sender == "CloseConnections")
                    {
                        CloseConnectionsAfterFlushedJobQueue();
                    }
                }
            );
        }

        /// <summary>
        /// Connections are closed before IsDisposed is set and CloseApplication is published. If
        /// connections were already closed for this login, the close step returns early and
        /// disposal still completes.
        /// </summary>
        public virtual void DisposeAfterFlushedJobQueue()
        {
            CloseConnectionsAfterFlushedJobQueue();
            IsDisposed = true;
            EventBus.PublishAsync(new CloseApplication(this));
        }

        /// <summary>
        /// The flag is tested and set inside the lock, so only the first caller after a login goes
        /// on to save, close and disconnect. Later callers return without doing anything until
        /// LoginAsync clears the flag.
        /// </summary>
        public virtual void CloseConnectionsAfterFlushedJobQueue()
        {
            lock (isCloseConnectionsAfterFlushedJobQueueDone_Lock)
            {
                if (!_isCloseConnectionsAfterFlushedJobQueueDone)
                {
                    _isCloseConnectionsAfterFlushedJobQueueDone = true;
                }
                else
                {
                    return;
                }
            }

            // Runs on the calling thread, with the two databases written in their own
            // transactions. Saving happens before the connection is closed because the company
            // preferences and last selected values are written through it.
            SaveAllProfileSettings(false);

            DataConnection?.Close();

            DisconnectFromLn();
            // Listeners receive this only from the one call that actually closed the connections.
            EventBus.PublishAsync(new JobQueueFlushedAndConnectionsClosed(this));
        }

        /// <summary>
        /// The before-login flag stays true, so the next LoginAsync passes its check without a new
        /// InitializeBeforeLogin. Signed-in state is written to the settings before
        /// CloseConnections flushes the queue, and the later close step saves it.
        /// </summary>
        public virtual void SignOut()
        {
            _hasBeforeLoginInitialized = true;
            _hasLoginInitialized = false;
            _hasAfterLoginInitialized = false;
            IsSigningOut = true;
            CommonProfileEnvironmentSettings.IsUserSignedIn = false;
            CommonProfileEnvironmentSettings.DocumentHubParametersCheckDate = null;
            CloseConnections();
        }

        public static bool IsSigningOut { get; set; } = false;

        public void DisconnectFromLn()
        {
            LnWebConnection.DisconnectFromLn();
        }

        /// <summary>
        /// A one-time AutoSyncAfterNextStartUp choice becomes plain AutoSync once a login has
        /// completed. Other values stay as they are.
        /// </summary>
        private static void ResetAutoSync()
        {
            if (CommonProfileEnvironmentSettings.AutoSync == AutoSyncType.AutoSyncAfterNextStartUp)
            {
                CommonProfileEnvironmentSettings.AutoSync = AutoSyncType.AutoSync;
            }
        }

        /// <summary>
        /// The steps run in a fixed order. The version check needs the new connection. Create-table
        /// methods are registered before CreateAppSpecificTables runs them through
        /// EntityExecutionFactory. Migration runs after every table exists. An AppCloseException is
        /// logged and rethrown as is; any other exception is wrapped in one.
        /// </summary>
        private void ExecuteDatabaseMaintenance()
        {
            try
            {
                FileSystem.Current.CheckAndCreateTransactionalDataPaths();
                CreateTransactionalDatabase();
                CheckApplicationVersionAgainstDatabaseVersion();
                CreateAppCommonTables();
                RegisterCreateTableMethods();
                CreateAppSpecificTables();
                CreateAppDatabaseInfoTable();
                MigrateTransactionData();
                FeatureActive.Instance.AddConfigurator(new Migration.CommonTablesMigrationConfigurator(), _transactionalDataConnection);
                FeatureActive.Instance.AddConfigurator(_initializationObject.AppSpecificTablesMigrationConfigurator, _transactionalDataConnection);
            }
            catch (AppCloseException exception)
            {
                Logger.Error(exception);
                throw;
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                // The label text comes from whatever dictionary is active at this point. During
                // login that is still the pre-login dictionary, because full labels are loaded
                // later.
                throw new AppCloseException(LabelDictionary["DatabaseMaintenanceErrorText"].LabelText, exception);
            }
        }

        private static void RegisterCreateTableMethods()
        {
            _initializationObject.AppDatabaseMaintenance.RegisterCreateTableMethods();
            _initializationObject.AppDatabaseMaintenance.RegisterCreateTableAndHistoryTableMethods();
        }

        /// <summary>
        /// Runs only when no registration id is stored or a new one is forced; otherwise it returns
        /// true at once. The id from the backend is stored even when it is blank, and the method
        /// then returns false, so a later call tries again.
        /// </summary>
        public static async Task<bool> HandleDeviceRegistrationAsync(bool forceNewDeviceRegistrationIdCreation = false)
        {
            bool result = true;
            if (string.IsNullOrWhiteSpace(CommonCompanyPreferences.DeviceRegistrationId) | forceNewDeviceRegistrationIdCreation)
            {
                var machineName = SystemInformation.GetMachineName();
                // Removes runs of characters outside 0–127. For example, a machine name of
                // "Café-PC" becomes "Caf-PC" before it is sent.
                machineName = System.Text.RegularExpressions.Regex.Replace(machineName, @"[^\u0000-\u007F]+", string.Empty); //removing non ascii chars
                string mobileId = await LnWebConnection.CreateMobileId(LabelDictionary["FieldService"].LabelText, machineName, null);
                if (string.IsNullOrWhiteSpace(mobileId))
                {
                    result = false;
                }
                CommonCompanyPreferences.DeviceRegistrationId = mobileId;
                LnWebConnection.BdeWebClient.MobileId = mobileId;
            }
            return result;
        }

        /// <summary>
        /// Either failure event clears the login and after-login flags, so the login can be
        /// retried.
        /// </summary>
        private void SubscribeToLoginEvents()
        {
            EventBus.Subscribe<LoginUnsuccessfully>(
                m =>
                {
                    InitializeLoginState();
                }
            );
            EventBus.Subscribe<ConnectedUnsuccessfully>(
                m =>
                {
                    InitializeLoginState();
                }
            );
        }

        /// <summary>
        /// The before-login flag is left as it is, so the next LoginAsync call passes its order
        /// check.
        /// </summary>
        public void InitializeLoginState()
        {
            _hasLoginInitialized = false;
            _hasAfterLoginInitialized = false;
        }

        public static void SaveProfile()
        {
            // Writes the static profile to the preferences database inside a transaction.
            _preferencesDataConnection.RunInTransaction(delegate
            {
                _profile.Save(_preferencesDataConnection);
            });
        }

        /// <summary>
        /// Static, so a single lock is shared by every instance's save requests and orders their
        /// queue decisions.
        /// </summary>
        private static object _saveAllProfileSettingsLock = new object();
        /// <summary>
        /// With executeInJob true, the save is queued as a job. If the queue is empty and no sync
        /// is running, the job blocks foreground jobs, cancels background sync and writes inside
        /// transactions. Otherwise it is an ordinary job that writes without transactions. With
        /// executeInJob false, the settings are written at once inside transactions.
        /// </summary>
        public void SaveAllProfileSettings(bool executeInJob = true)
        {
            lock (_saveAllProfileSettingsLock)
            {
                if (executeInJob)
                {
                    if (JobQueue.JobsEmpty && !Common.Sync.SyncProgressDataRetainer.IsSynchronizing && !Common.Sync.SyncProgressDataRetainer.IsBackgroundSynchronizing)
                        JobQueue.AddJob("SaveAllProfileSettings", s => BeginSaveAllProfileSettingsJob(s, true), "Settings", Common.JobQueue.BLOCK_FOREGROUND_JOBS_FLAG, Common.JobQueue.CANCEL_BACKGROUND_SYNC_FLAG);
                    else
                        JobQueue.AddJob("SaveAllProfileSettings", s => BeginSaveAllProfileSettingsJob(s, false), "Settings");
                }
                else
                    DoSaveAllProfileSettings(true);
            }
        }

        private JobResult BeginSaveAllProfileSettingsJob(JobResult jobResult, bool executeInTransaction)
        {
            DoSaveAllProfileSettings(executeInTransaction);
            return jobResult;
        }

        /// <summary>
        /// Profile-environment settings go to the preferences database. Company preferences and
        /// last selected values go to the transactional database, and are skipped when it is not
        /// open yet. In the transactional branch, the two databases use separate transactions, so
        /// one can be committed while the other fails. Members that are null are skipped.
        /// </summary>
        private void DoSaveAllProfileSettings(bool executeInTransaction)
        {
            if (executeInTransaction)
            {
                _preferencesDataConnection.RunInTransaction(delegate
                {
                    if (_commonProfileEnvironmentSettings != null)
                        _commonProfileEnvironmentSettings.Write();
                });

                if (_transactionalDataConnection != null)
                {
                    _transactionalDataConnection.RunInTransaction(delegate
                    {
                        if (_commonCompanyPreferences != null)
                            _commonCompanyPreferences.Write(_transactionalDataConnection);

                        if (_lastSelectedValues != null)
                            _lastSelectedValues.Write(_transactionalDataConnection);
                    });
                }
            }
            else
            {
                if (_commonProfileEnvironmentSettings != null)
                    _commonProfileEnvironmentSettings.Write();

                if (_transactionalDataConnection != null)
                {
                    if (_commonCompanyPreferences != null)
                        _commonCompanyPreferences.Write(_transactionalDataConnection);

                    if (_lastSelectedValues != null)
                        _lastSelectedValues.Write(_transactionalDataConnection);
                }
            }
        }

        private void CreatePreferencesDatabase()
        {
            FileSystem.Current.FileExists(FileSystem.Current.PreferencesDatabaseFilePath);
            // The third argument is true only when the platform reports exactly "iOS". Tables and
            // the info table are maintained before migration, which relies on them.
            _preferencesDataConnection = new DataConnection(FileSystem.Current.PreferencesDatabaseFilePath, true, TinyIoC.TinyIoCContainer.Current.Resolve<Common.Interfaces.ICommonPlatform>().GetPlatform() == "iOS");
            Entities.DatabaseMaintenance.MaintainPreferencesTables(_preferencesDataConnection);
            Entities.DatabaseMaintenance.MaintainDatabaseInfoTable(_preferencesDataConnection);
            MigratePreferenceData();
            FeatureActive.Instance.AddConfigurator(new Migration.PreferenceTablesMigrationConfigurator(), _preferencesDataConnection);
        }

        public static void MigrateTransactionData(Dictionary<string, bool> backendFeatures = null)
        {
            // Runs the common configurator before the app-specific one. backendFeatures is passed
            // through unchanged and may be null.
            Migration.MigrationHandler.Migrate(_transactionalDataConnection, new List<Migration.IMigrationConfigurator>() { new Migration.CommonTablesMigrationConfigurator(), _initializationObject.AppSpecificTablesMigrationConfigurator }, backendFeatures);
        }

        public static void MigratePreferenceData(Dictionary<string, bool> backendFeatures = null)
        {
            Migration.MigrationHandler.Migrate(_preferencesDataConnection, new List<Migration.IMigrationConfigurator>() { new Migration.PreferenceTablesMigrationConfigurator() }, backendFeatures);
        }

        /// <summary>
        /// Offers Update, which opens the sync view, and a default NotNow that only closes the
        /// prompt.
        /// </summary>
        public void MigrationDataUpdateAvailableMessage()
        {
            var messageReplyOptions = new MessageReplyOptions();
            messageReplyOptions.Options.Add(new MessageReplyOption(
                LabelDictionary["Update"].LabelText,
                OptionType.Other,
                delegate (object x)
                {
                    EventBus.PublishAsync(new OpenSyncViewCommand(this));
                }));
            messageReplyOptions.Options.Add(new MessageReplyOption(
                LabelDictionary["NotNow"].LabelText,
                OptionType.Ok,
                isDefaultOption: true));
            EventBus.PublishAsync(new ShowMessage(this, MessageDictionary["DataUpdateAvailableMessage"], null, null, null, null, ShowMessage.Type.ToBeConfirmed, messageReplyOptions));
        }

        /// <summary>
        /// The reason string picks the text. "RequiredByBackend" adds the retention-period text,
        /// "MultiSiteActive" adds the multi-site text, and "BackendChanged" opens the three-option
        /// backend prompt for the current company instead. Any other value shows just the base
        /// message. Each comparison calls IsFullDataDownloadNeededReason again.
        /// </summary>
        public void FullDataDownloadRequiredMessage()
        {
            var messageReplyOptions = new MessageReplyOptions();
            messageReplyOptions.Options.Add(new MessageReplyOption(
                LabelDictionary["Download"].LabelText,
                OptionType.Other,
                delegate (object x)
                {
                    EventBus.PublishAsync(new OpenSyncViewCommand(this));
                }));
            messageReplyOptions.Options.Add(new MessageReplyOption(
                LabelDictionary["NotNow"].LabelText,
                OptionType.Ok,
                isDefaultOption: true));

            if (FullDataDownload.IsFullDataDownloadNeededReason(DataConnection) == "RequiredByBackend")
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(MessageDictionary["FullDataDownloadRequired"]).AppendLine();
                sb.Append(MessageDictionary["RetentionPeriodPassed"]).AppendLine().AppendLine();
                EventBus.PublishAsync(new ShowMessage(this, sb.ToString(), null, null, null, null, ShowMessage.Type.ToBeConfirmed, messageReplyOptions));
            }
            else if (FullDataDownload.IsFullDataDownloadNeededReason(DataConnection) == "MultiSiteActive")
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(MessageDictionary["FullDataDownloadRequired"]).AppendLine();
                sb.Append(MessageDictionary["MultiSiteIsActivated"]).AppendLine().AppendLine();
                EventBus.PublishAsync(new ShowMessage(this, sb.ToString(), null, null, null, null, ShowMessage.Type.ToBeConfirmed, messageReplyOptions));
            }
            else if (FullDataDownload.IsFullDataDownloadNeededReason(DataConnection) == "BackendChanged")
            {
                OnTriedToConnectToIncorrectBackend(CommonProfileEnvironmentSettings.Company);
            }
            else
            {
                EventBus.PublishAsync(new ShowMessage(this, MessageDictionary["FullDataDownloadRequired"], null, null, null, null, ShowMessage.Type.ToBeConfirmed, messageReplyOptions));
            }
        }

        /// <summary>
        /// Yes opens the sync view for a full download. No stores the current backend id and
        /// records a full download as done, so the mismatch is accepted without downloading. NotNow
        /// does nothing. Unlike the other prompts, this one is published synchronously.
        /// </summary>
        private void OnTriedToConnectToIncorrectBackend(int company)
        {
            var messageReplyOptions = new MessageReplyOptions();
            messageReplyOptions.Options.Add(new MessageReplyOption(
                LabelDictionary["Yes"].LabelText,
                OptionType.Ok,
                delegate (object x)
                {
                    Logger.Info("User decided to run a full data download after backend environment changed.");
                    Logger.Info("Starting a full data download.");
				    EventBus.PublishAsync(new OpenSyncViewCommand(this));
                }));
            messageReplyOptions.Options.Add(new MessageReplyOption(
                LabelDictionary["No"].LabelText,
                OptionType.Cancel,
                delegate (object x)
                {
                    Logger.Info("User decided to skip a full data download after backend environment changed for the same company.");
                    UpdateToCurrentBackendId();
                    FullDataDownload.OnFullDataDownloadExecutedSuccessfully(DataConnection);
                }));
            messageReplyOptions.Options.Add(new MessageReplyOption(
                LabelDictionary["NotNow"].LabelText,
                OptionType.Other,
                x => { }));

            var sb = new System.Text.StringBuilder();
            sb.Append(MessageDictionary["FullDataDownloadRequired"]).AppendLine();
            // The company number is passed to the message entry as a formatting argument.
            sb.Append(MessageDictionary["BackendEnvironmentChangedForCompX", company]).AppendLine().AppendLine();
            sb.Append(MessageDictionary["RunAFullDataDownloadQuestion"]).AppendLine().AppendLine();
            sb.Append(MessageDictionary["ClickYesToRunAFullDataDownload"]).AppendLine();
            sb.Append(MessageDictionary["ClickNoToSkipAFullDataDownload"]).AppendLine();
            sb.Append(MessageDictionary["ClickNotNowToExecuteAFullDataDownloadLater"]).AppendLine();

            var message = new ShowMessage(this, sb.ToString(), LabelDictionary["FullDataDownloadRequired"].LabelText, null, null, null, ShowMessage.Type.ToBeConfirmed, messageReplyOptions);
            EventBus.Publish(message);
        }
     
        private void CreateTransactionalDatabase()
        {
            // Uses TransactionalDatabaseFilePath, which SetProfileEnvironmentRelatedPaths must
            // already have set for the current profile, environment and company.
            _transactionalDataConnection = new DataConnection(FileSystem.Current.TransactionalDatabaseFilePath, true, TinyIoC.TinyIoCContainer.Current.Resolve<Common.Interfaces.ICommonPlatform>().GetPlatform() == "iOS");
        }

        private void CreateAppDatabaseInfoTable()
        {
            Entities.DatabaseMaintenance.MaintainDatabaseInfoTable(_transactionalDataConnection);
        }

        private void CreateAppCommonTables()
        {
            Entities.DatabaseMaintenance.MaintainCommonTables(_transactionalDataConnection);
            Entities.DatabaseMaintenance.MaintainSyncTables(_transactionalDataConnection, false);
            Entities.DatabaseMaintenance.MaintainLastingSyncTables(_transactionalDataConnection);
        }

        internal static void CreateAppSpecificTables(bool mustRecreateTables = false)
        {
            // Runs both kinds of registered create-table methods. Only when tables are recreated
            // is the database vacuumed afterwards.
            EntityExecutionFactory.ExecuteCreateTableMethods(DataConnection, mustRecreateTables);
            EntityExecutionFactory.ExecuteCreateTableAndHistoryTableMethods(DataConnection, mustRecreateTables);
            if (mustRecreateTables)
				DataConnection.VacuumDatabase();
        }

        private void SetPreLoginLabels()
        {
            // Until the full labels are loaded after login, the label dictionary and the message
            // dictionary are both built from this stored pre-login set.
            _preLoginLabelDictionary = new Localization.LabelDictionary(Common.Entities.PreLoginLabel.ReadPreLoginLabels()
                .Select(x => new Localization.Reference(x.Key, x.Text) { Group = x.Group, Set = x.Set }).ToList());
            _labelDictionary = _preLoginLabelDictionary;
            _messageDictionary = new Localization.MessageDictionary(_preLoginLabelDictionary.Labels);
        }

        /// <summary>
        /// Disconnects from the backend after loading labels. The result is false only when a
        /// required label request failed.
        /// </summary>
        public async Task<bool> RefreshLabelsAsync(bool forceReading = false)
        {
            bool result = await InitializeLabelDictionaryAsync(forceReading);
            DisconnectFromLn();
            return result;
        }

        private async Task<bool> InitializeLabelDictionaryAsync(bool forceReading = false)
        {
            // The local dictionary is rebuilt even after a failed request, so labels already
            // stored for the language stay in use.
            bool result = await GetLabelsFromBackendAsync(forceReading);
            RefreshLocalLabelDictionary();
            return result;
        }

        public static void RefreshLocalLabelDictionary()
        {
            // Loads the labels stored for ApplicationLanguage and rebuilds both the label and the
            // message dictionary from them, replacing the pre-login set.
            _references = Common.Entities.Label.GetLabels(ApplicationLanguage).Select(x => new Localization.Reference(x.Key, x.Text)
            { Set = x.Set, Group = x.Group, Key = x.Key, Value = x.Value }).ToList();
            _labelDictionary = new Localization.LabelDictionary(_references);
            _messageDictionary = new Localization.MessageDictionary(_labelDictionary.Labels);
        }

        /// <summary>
        /// Labels are requested when reading is forced, when none are stored, or when an update is
        /// marked. A failure counts only when reading was required. For example, with labels
        /// present, no force and an update marked, a failed request still returns true and shows no
        /// error.
        /// </summary>
        private static async Task<bool> GetLabelsFromBackendAsync(bool forceReading = false)
        {
            var result = true;
            var isUpdatingLabels = LabelUpdate.IsLabelUpdateNeeded(DataConnection);
            bool isReadingMandatory = forceReading || !Common.Entities.Label.LabelsPresent();
            if (isReadingMandatory || isUpdatingLabels)
            {
                var response = await Common.Entities.LabelsBde.RequestLabelsAsync();
                if (isReadingMandatory)
                {
                    if (!response.IsSuccess || response.QueryResponse.DataArea == null)
                    {
                        response.ShowStandardBdeResponseFailure(typeof(Common.Entities.LabelsBde), LabelDictionary["Labels"].LabelText);
                        result = false;
                    }
                }
            }
            return result;
        }

        public bool HasBeforeLoginInitialized { get { return _hasBeforeLoginInitialized; } }
        public bool HasLoginInitialized { get { return _hasLoginInitialized; } }
        public bool HasAfterLoginInitialized { get { return _hasAfterLoginInitialized; } }
        /// <summary>
        /// True only after all three phases have completed since the last sign-out or failed login.
        /// </summary>
        public bool IsInitializationComplete { get { return _hasBeforeLoginInitialized && _hasLoginInitialized && HasAfterLoginInitialized; } }

        private void CheckCallTo_InitializeBeforeLogin()
        {
            // Any flag being set makes this throw. After SignOut the before-login flag stays true,
            // so this phase cannot be repeated then.
            if (_hasBeforeLoginInitialized || _hasLoginInitialized || _hasAfterLoginInitialized)
            {
                throw new Exception(INCORRECT_LOGIN_ORDER_MESSAGE);
            }
        }

        private void CheckCallTo_LoginAsync()
        {
            // Requires the before-login phase and no later phase. The later flags are cleared
            // again by InitializeLoginState or SignOut.
            if (!_hasBeforeLoginInitialized || _hasLoginInitialized || _hasAfterLoginInitialized)
            {
                throw new Exception(INCORRECT_LOGIN_ORDER_MESSAGE);
            }
        }

        private void CheckCallTo_InitializeAfterLoginAsync()
        {
            // Requires both earlier phases and throws when this phase has already run.
            if (!_hasBeforeLoginInitialized || !_hasLoginInitialized || _hasAfterLoginInitialized)
            {
                throw new Exception(INCORRECT_LOGIN_ORDER_MESSAGE);
            }
        }

        /// <summary>
        /// A stored version higher than the latest one a configurator knows means the database was
        /// written by a newer build; equal or lower versions pass, and lower ones are migrated
        /// later. For example, stored 12 against latest 11 fails. On a mismatch an error prompt is
        /// published, whose OK handler throws AppCloseException; this method itself returns
        /// normally.
        /// </summary>
        private void CheckApplicationVersionAgainstDatabaseVersion()
        {
            bool isMatching = true;
            if (DataConnection != null)
            {
                if (StoredVersion.GetDataBaseVersion(DataConnection, DatabaseType.AppSpecific) > _initializationObject.AppSpecificTablesMigrationConfigurator.GetLatestDatabaseVersion())
                    isMatching = false;

                if (StoredVersion.GetDataBaseVersion(DataConnection, DatabaseType.Common) > new Migration.CommonTablesMigrationConfigurator().GetLatestDatabaseVersion())
                    isMatching = false;
            }

            if (PreferencesDataConnection != null)
            {
                if (StoredVersion.GetDataBaseVersion(PreferencesDataConnection, DatabaseType.Preferences) > new Migration.PreferenceTablesMigrationConfigurator().GetLatestDatabaseVersion())
                    isMatching = false;
            }

            if (!isMatching)
            {
                var messageReplyOptions = new MessageReplyOptions();
                messageReplyOptions.Options.Add(new MessageReplyOption(
                    LabelDictionary["OK"].LabelText,
                    OptionType.Other,
                    delegate (object x)
                    {
                        throw new AppCloseException(LabelDictionary["ApplicationVersionDoesNotMatchDatabaseVersion"].MessageText);
                    }));
                EventBus.Publish(new ShowMessage(this, LabelDictionary["ApplicationVersionDoesNotMatchDatabaseVersion"].MessageText,
                    null, null, null, null, ShowMessage.Type.Error, messageReplyOptions));
            }
        }

        public static IDataConnection MasterDataDataConnection { get { return _masterDataDataConnection; } }
        /// <summary>
        /// The setter casts to the concrete DataConnection, so assigning any other IDataConnection
        /// implementation throws InvalidCastException.
        /// </summary>
        public static IDataConnection DataConnection { get { return _transactionalDataConnection; } set { _transactionalDataConnection = (DataConnection)value; } }
        public static JobQueue JobQueue { get { return _jobQueue; } }
        public static IDataConnection PreferencesDataConnection { get { return _preferencesDataConnection; } }
        public static Localization.LabelDictionary LabelDictionary { get { return _labelDictionary; } }
        public static Localization.MessageDictionary MessageDictionary { get { return _messageDictionary; } }
        public static List<Localization.Reference> References { get { return _references; } }
        public static Localization.LabelDictionary PreLoginLabelDictionary { get { return _preLoginLabelDictionary; } }
        /// <summary>
        /// A single static hub that every publish and subscribe in this class goes through.
        /// </summary>
        public static TinyMessenger.TinyMessengerHub EventBus { get { return _eventBus; } }
        public static string ApplicationName { get { return _initializationObject.ApplicationName; } }
        public static string ApplicationVersion { get; set; }
        public static Common.LnConnection.LnWebConnection<Entities.InitializeDataParameters> LnWebConnection { get { return _lnWebConnection; } set { _lnWebConnection = value; } }
        public static Common.LnConnection.LnWebConnectionSettings LnWebConnectionSettings { get { return _lnWebConnectionSettings; } set { _lnWebConnectionSettings = value; } }
        public static AppSettings AppSettings { get { return _appSettings; } set { _appSettings = value; } }
        public static CommonProfileEnvironmentSettings CommonProfileEnvironmentSettings { get { return _commonProfileEnvironmentSettings; } set { _commonProfileEnvironmentSettings = value; } }
        public static CommonCompanyPreferences CommonCompanyPreferences { get { return _commonCompanyPreferences; } set { _commonCompanyPreferences = value; } }
        public static LastSelectedValues LastSelectedValues { get { return _lastSelectedValues; } }
        public static Common.Models.ProfileModel Profile { get { return _profile; } set { } }
        /// <summary>
        /// Reads from LnWebConnectionSettings, which is null until InitializeLnWebConnection has
        /// run.
        /// </summary>
        public static bool IsAuthenticationViaIonApi { get { return LnWebConnectionSettings.IsAuthenticationViaIonApi; } }
        /// <summary>
        /// Asks the initialization object for the labels again on every read.
        /// </summary>
        public static List<Entities.PreLoginLabel> PreLoginLabels { get { return _initializationObject.PreLoginLabels.GetLabels(); } }
        public static string ObjectType { get { return _objectType; } set { _objectType = value; } }
        public static string PrimaryKeyOfSelectedObject { get { return _primaryKeyOfSelectedObject; } set { _primaryKeyOfSelectedObject = value; } }
        public static Sync.ParseController ParseController { get { return _parseController; } }
        public static Dictionary<string, Sync.XmlParseJobTemplate> TableTemplateDictionary { get; set; }
        public static string LnConnectionActivity { get; set; }
        public static bool IsInDesignMode { get { return _isInDesignMode; } set { _isInDesignMode = value; } }
        public static Sync.EntityExecutionFactory EntityExecutionFactory { get { return _entityExecutionFactory; } }
        public static string ApplicationLanguage { get { return _applicationLanguage; } set { _applicationLanguage = value; } }
        public static bool AreLabelsSyncedFromLn { get { return _areLabelsSyncedFromLn; } }
        public bool NotifyMigrationDataUpdateAvailable { get { return _notifyMigrationDataUpdateAvailable; } set { _notifyMigrationDataUpdateAvailable = value; } }
        public static string LastPreLoginLanguage { get; set; }

        /// <summary>
        /// When the profile's language differs from the language recorded at start-up, a job is
        /// queued that copies that language's labels into the pre-login store. The next start then
        /// shows pre-login screens in the profile's language. Nothing is queued if the queue does
        /// not exist.
        /// </summary>
        public void UpdatePreLoginLabelsOnClose()
        {
            var profileLanguage = GetApplicationLanguageFromProfile(CommonProfileEnvironmentSettings);
            if (JobQueue != null && LastPreLoginLanguage != profileLanguage)
            {
                JobQueue.AddJob("UpdatePreLoginLabelsOnClose", s => BeginUpdatePreLoginLabelsOnClose(s, profileLanguage), "PreLoginLabel", Common.JobQueue.JOB_COMPLETION_FLAG);
            }
        }

        public JobResult BeginUpdatePreLoginLabelsOnClose(JobResult jobResult, string languageCode)
        {
            var preLoginLabels = Common.Entities.Label.GetLabels(languageCode);
            // A null or empty label list leaves the stored pre-login labels unchanged.
            if (preLoginLabels != null && preLoginLabels.Count > 0)
            {
                Common.Entities.PreLoginLabel.SaveLabels(preLoginLabels);
            }
            return jobResult;
        }

        private static readonly TinyMessenger.TinyMessengerHub _eventBus = new TinyMessenger.TinyMessengerHub();
        private static Localization.LabelDictionary _labelDictionary = new Localization.LabelDictionary();
        private static Localization.LabelDictionary _preLoginLabelDictionary = new Localization.LabelDictionary();
        private static Models.ProfileModel _profile = new Models.ProfileModel();
        private static Sync.ParseController _parseController = new Sync.ParseController();
        /// <summary>
        /// Because these are static initializers, they run once per process, not once per instance.
        /// </summary>
        private static bool _isInDesignMode = true; //app flag reset later in code if not running in "unit test mode"
        protected static Sync.EntityExecutionFactory _entityExecutionFactory = new Sync.EntityExecutionFactory();
        private static readonly object isCloseConnectionsAfterFlushedJobQueueDone_Lock = new object();

        public static List<string> supportedImageDimensions = new List<string>() { "300x300", "80x80" };

        public static Func<string, ReadableIdentifierType> AppEntityReadableIdentifierType { get; set; }
        public static Func<string, string> AppEntityReadableIdentifierSeparator { get; set; }

        /// <summary>
        /// True only when the down-sync queue has objects and the stored backend id matches; the
        /// second check is made only when the first is true.
        /// </summary>
        public static bool IsDownSyncBasedOnDownSyncQueueNeeded
        {
            get
            {
                return Common.Entities.DownSyncQueue.HasObjectsToProcess(DataConnection) && BackendId.IsCorrect();
            }
        }


        /// <summary>
        /// These helpers publish asynchronously, so subscribers run after the call returns.
        /// </summary>
        public static void PublishStartBackgroundSync(object sender, string content, bool isInitialLoad = false)
        {
            EventBus.PublishAsync(new BackgroundSyncStarted(sender, content, isInitialLoad));
        }

        public static void PublishFinishBackgroundSync(object sender, Sync.SyncServiceResult result = null)
        {
            EventBus.PublishAsync(new BackgroundSyncFinished(sender, result));
        }

        public static void PublishStartBlockingSync(object sender, string content, bool isInitialLoad = false)
        {
            EventBus.PublishAsync(new BlockingSyncStarted(sender, content, isInitialLoad));
        }

        public static void PublishFinishBlockingSync(object sender, Sync.SyncServiceResult result)
        {
            EventBus.PublishAsync(new BlockingSyncFinished(sender, result));
        }

        public void RefreshTableTemplateDictionary()
        {
            // Rebuilds from a new, empty dictionary, so tables dropped from the templates
            // disappear. InitializeBeforeLogin must have set the provider before this is called.
            TableTemplateDictionary = InitializeTableDictionary(new Dictionary<string, Sync.XmlParseJobTemplate>(), _downSyncJobTemplatesProvider());
        }

        /// <summary>
        /// Walks each top-level template's parse tree. Top-level entries get a null parent. For
        /// example, template A with table "X" and a sub-job B with table "Y" gives {"X": A with no
        /// parent, "Y": B with parent A}. A repeated table name throws.
        /// </summary>
        public static Dictionary<string, Sync.XmlParseJobTemplate> InitializeTableDictionary(Dictionary<string, Sync.XmlParseJobTemplate> tableDictionary, List<Sync.DownSyncJobTemplate> downSyncJobTemplates)
        {
            foreach (var subJob in downSyncJobTemplates)
            {
                if (subJob.XmlParseJobTemplate != null)
                {
                    InitializeTable(tableDictionary, subJob.XmlParseJobTemplate, null);
                }
            }
            return tableDictionary;
        }

        private static Dictionary<string, Sync.XmlParseJobTemplate> InitializeTable(
            Dictionary<string, Sync.XmlParseJobTemplate> tableDictionary, 
            Sync.XmlParseJobTemplate xmlParseJobTemplate, 
            Sync.XmlParseJobTemplate parentTemplate)
        {
            // Templates without a table name are not added, but their sub-jobs are still visited
            // and get that unnamed template as their parent.
            if (xmlParseJobTemplate.TableName != null)
            {
                // Sets the parent on the shared template object itself, so the link persists
                // beyond this dictionary.
                xmlParseJobTemplate.ParentTemplate = parentTemplate;
                tableDictionary.Add(xmlParseJobTemplate.TableName, xmlParseJobTemplate);
            }

            if (xmlParseJobTemplate.SubJobs != null)
            {
                foreach (var subJob in xmlParseJobTemplate.SubJobs)
                {
                    InitializeTable(tableDictionary, subJob, xmlParseJobTemplate);
                }
            }
            return tableDictionary;
        }

        public static void UpdateToCurrentBackendId()
        {
            BackendId.Update(DataConnection);
        }

        public static void SetGlobalPaths()
        {
            // ApplicationPath is the "Profiles" folder under local application data, the same base
            // that GetProfilePath uses.
            var applicationPath = GetBaseLocalPath();

            FileSystem.Current.ApplicationPath = applicationPath;

            FileSystem.Current.PictureCachePath = FileSystem.Current.CombinePath(FileSystem.Current.GetTempPath(), "Pictures");
            var applicationBasePreferencesPath = FileSystem.Current.CombinePath(FileSystem.Current.GetRoamingApplicationDataPath(), "Preferences");
            FileSystem.Current.ApplicationBasePreferencesPath = applicationBasePreferencesPath;
            // CreatePreferencesDatabase opens this file, so these paths must be set before
            // InitializeBeforeLogin runs.
            FileSystem.Current.PreferencesDatabaseFilePath = FileSystem.Current.CombinePath(applicationBasePreferencesPath, "Preferences.db");
        }

        public static void SetProfileEnvironmentRelatedPaths(string profileCode, string environmentCode, string company)
        {
            // Builds the layout ApplicationPath/profile/environment/company. For example, profile
            // "P1", environment "TEST" and company "100" give the database folder
            // P1/TEST/100/Database.
            var applicationBaseDataPath = FileSystem.Current.CombinePath(FileSystem.Current.ApplicationPath, profileCode, environmentCode, company);

            FileSystem.Current.ApplicationBaseDataPath = applicationBaseDataPath;
            FileSystem.Current.DatabasePath = FileSystem.Current.CombinePath(applicationBaseDataPath, "Database");
            FileSystem.Current.DocumentsPath = FileSystem.Current.CombinePath(applicationBaseDataPath, "Documents");
            FileSystem.Current.DocumentsUpSyncPath = FileSystem.Current.CombinePath(FileSystem.Current.DocumentsPath, "Upsync");
            FileSystem.Current.ImagesPath = FileSystem.Current.CombinePath(applicationBaseDataPath, "Images");
            FileSystem.Current.TemplatesPath = FileSystem.Current.CombinePath(applicationBaseDataPath, "Templates");
            // The database file is named after BackendUserId, so CommonProfileEnvironmentSettings
            // must be loaded first. Each backend user gets a separate file within the same company
            // folder.
            FileSystem.Current.TransactionalDatabaseFilePath = FileSystem.Current.CombinePath(FileSystem.Current.DatabasePath, string.Format("{0}.db", CommonProfileEnvironmentSettings.BackendUserId));
        }

        /// <summary>
        /// Builds the path from the same base as ApplicationPath, so deleting it removes every
        /// environment and company folder under that profile.
        /// </summary>
        public static string GetProfilePath(string profileCode)
        {
            var localApplicationData = GetBaseLocalPath();
            return FileSystem.Current.CombinePath(localApplicationData, profileCode);
        }

        public static string GetEnvironmentPath(string profileCode, string environmentCode)
        {
            return FileSystem.Current.CombinePath(GetProfilePath(profileCode), environmentCode);
        }

        public static void DeleteProfileDirectory(string profileCode)
        {
            FileSystem.Current.DeleteDirectory(GetProfilePath(profileCode));
        }

        public static void DeleteEnvironmentDirectory(string profileCode, string environmentCode)
        {
            // Deletes only the named environment's folder and leaves the profile's other
            // environments in place.
            FileSystem.Current.DeleteDirectory(GetEnvironmentPath(profileCode, environmentCode));
        }

        private static string GetBaseLocalPath()
        {
            var localApplicationDataPath = FileSystem.Current.GetLocalApplicationDataPath();
            return FileSystem.Current.CombinePath(localApplicationDataPath, "Profiles");
        }
    }
}
