/*
 * Holds the mobile service app's process-wide state as static members behind one lazily created
 * instance: the selected visit, the sync and GPS services, and cached code/description lists used
 * for lookups. Login runs in two steps: InitializeAfterLoginAsync sets paths, event subscriptions,
 * entity registrations and document callbacks, and AfterLoginActions then decides which sync
 * prompt to show and starts the sync service. Event bus messages tie sync to the caches. A
 * finished sync clears only the caches whose entities changed and queues a background refill. A
 * finished down-sync queues a rebuild of the visit tables, and its completion refreshes or clears
 * the selected visit.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.SyncService;
using TinyMessenger;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core;

namespace Dorveren.MobileX.MobileService.Core.App
{
  /// <summary>
  /// Every member except the constructor and a few overrides is static, so callers reach the state
  /// through the class or through Instance, which is the only object ever built.
  /// </summary>
  public class AppCore : CommonAppCore
  {
    #region Members

    /// <summary>
    /// Written through SelectedVisit so the inherited object type and primary key stay in step with
    /// it; UpdateWithNewKey changes the visit in place.
    /// </summary>
    private static VisitModel _selectedVisit;
    /// <summary>
    /// Created when the type is first used, before any login; SignOut only stops the sync service
    /// and never replaces it, so later logins reuse the same object.
    /// </summary>
    private static ISyncService _syncService = new FieldServiceSyncService();
    private static GpsLoggingService _gpsLoggingService = new GpsLoggingService();

    // Code/Descriptions...
    private static List<CodeDescriptionEntity> _filteredItems;
    /// <summary>
    /// Each of the two filtered lists is cached together with the filter code that produced it, so
    /// only one filter per list is held at a time.
    /// </summary>
    private static List<CodeDescriptionEntity> _filteredWarehouses;
    private static string _itemFilterCode;
    private static string _warehouseFilterCode;

    public const string VISIT_REPORTS_SUB_MAP = "VisitReports";
    public const string VISIT_REPORT_TEMPLATES_SUB_MAP = "VisitReportTemplates";
    public const string TRANSACTIONAL_OBJECT_TYPE_SERVICE_ORDER = "ServiceOrder";

    /// <summary>
    /// Subscription tokens are static because the single instance lives for the whole process;
    /// disposing a token ends that subscription.
    /// </summary>
    private static TinyMessageSubscriptionToken _syncFinishedToken;
    private static TinyMessageSubscriptionToken _autoLogicalKeyTranslatedToken;
    private static TinyMessageSubscriptionToken _startManualSyncAsyncCommandToken;
    private static TinyMessageSubscriptionToken _startSpecificManualSyncAsyncCommandToken;
    private static TinyMessageSubscriptionToken _refreshDownSyncJobTemplatesToken;
    private static TinyMessageSubscriptionToken _rebuildVirtualTablesToken;
    private static TinyMessageSubscriptionToken _downSyncFinishedToken;

    #endregion

    #region Constructors / Destructors / Disposers   

    /// <summary>
    /// Private so that creation goes only through the Lazy in _instance. Global paths and
    /// readable-identifier settings are set here, before any subscription can fire. The three
    /// subscriptions made here last until Dispose, while the login-scoped ones are made in
    /// InitializeAfterLoginAsync.
    /// </summary>
    private AppCore()
      : base()
    {
      SetGlobalPaths();

      AppEntityReadableIdentifierType = ProfileEnvironmentSettings.EntityReadableIdentifierType;
      AppEntityReadableIdentifierSeparator = ProfileEnvironmentSettings.EntityReadableIdentifierSeparator;

      // After any sync, the code/description caches are cleared and a refill is queued; the
      // migration prompt that was deferred earlier is shown once and its flag is cleared.
      _syncFinishedToken = EventBus.Subscribe<SyncFinished>(x =>
      {
        if (x.Content != null)
        {
          // A long down-sync passes null, which clears every cache. Otherwise only the caches tied
          // to the down-synced entity names are cleared; for example, a sync that brought only
          // "Problem" clears ActivityProblemsCache alone.
          ReleaseCodeDescriptionCache(x.Content.IsLongDownSync ? null : x.Content.DownSyncEntities.Select(y => y.Name).ToList());          
          FillCodeDescriptionCacheJob();
        }

        if (NotifyMigrationDataUpdateAvailable)
        {
          NotifyMigrationDataUpdateAvailable = false;
          MigrationDataUpdateAvailableMessage();
        }
      });

      // Key translations are applied to the selected visit so it keeps pointing at the same
      // records under their new keys.
      _autoLogicalKeyTranslatedToken = EventBus.Subscribe<AutoLogicalKeyTranslationExecuted>(x => UpdateWithNewKey(x));
      _startManualSyncAsyncCommandToken = EventBus.Subscribe<StartManualSyncAsyncCommand>(StartManualSyncAsync);
      _startSpecificManualSyncAsyncCommandToken = EventBus.Subscribe<StartSpecificManualSyncAsyncCommand>(StartSpecificManualSyncAsync);
    }

    /// <summary>
    /// Each token is null-checked because the login-scoped ones exist only after
    /// InitializeAfterLoginAsync has run.
    /// </summary>
    public override void Dispose()
    {
      _syncFinishedToken?.Dispose();
      _autoLogicalKeyTranslatedToken?.Dispose();
      _startManualSyncAsyncCommandToken?.Dispose();
      _startSpecificManualSyncAsyncCommandToken?.Dispose();
      _refreshDownSyncJobTemplatesToken?.Dispose();
      _rebuildVirtualTablesToken?.Dispose();
      _downSyncFinishedToken?.Dispose();

      base.Dispose();
    }

    public override void CloseConnections()
    {
      base.CloseConnections();
    }

    #endregion

    #region Methods

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoOptimization
      | System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void provide_ProtectionKey(byte[] aProtectionKey)
    {
      // Placeholder protection key.
      for (int i = 0; i < 32; i++)
      {
        aProtectionKey[i] = 0;
      }
    }

    /// <summary>
    /// Profile paths are set before base initialization, which presumably relies on them. The
    /// registrations and document callbacks depend on the logged-in profile, so they are set on
    /// each login rather than in the constructor.
    /// </summary>
    public override async Task<bool> InitializeAfterLoginAsync()
    {
      SetProfileEnvironmentRelatedPaths(ProfileEnvironmentSettings.ProfileCode, ProfileEnvironmentSettings.EnvironmentCode, ProfileEnvironmentSettings.Company.ToString());

      // The previous subscriptions are disposed before new ones are made, so logging in again
      // never leaves two handlers rebuilding the tables twice.
      _rebuildVirtualTablesToken?.Dispose();
      _downSyncFinishedToken?.Dispose();
      _rebuildVirtualTablesToken = EventBus.Subscribe<RebuildVirtualTables>(x => RebuildVirtualTables());
      _downSyncFinishedToken = EventBus.Subscribe<DownSyncFinished>(x => RebuildVirtualTables(x.SyncServiceResult));

      var result = await base.InitializeAfterLoginAsync();

      // The visit-report directory and the first table rebuild follow base initialization, which
      // sets the document path and the data connection they use.
      CreateVisitReportsDirectory();

      RebuildVirtualTables();

      AppEntityRegistration.RegisterHasUncompletedRecordsMethods();
      AppEntityRegistration.RegisterGetUncompletedRecordsMethods();
      AppEntityRegistration.RegisterSubmitMethods();
      AppEntityRegistration.RegisterSubmitExistsMethods();
      AppEntityRegistration.RegisterClearHistoryMethods();
      AppEntityRegistration.RegisterCleanTableMethods();

      // A missing DocumentsDaysForward falls back to 1 day, giving a one-day window around the
      // visits.
      GetDocumentDownSyncQueueItemsInRangeCallback = () => FieldServiceDocuments.GetLocalDocumentMetaDataInVisitRange(DataConnection, ProfileEnvironmentSettings.DocumentsDownloadRangeOption, ProfileEnvironmentSettings.DocumentsDaysForward ?? 1);
      // Unlike the callback above, an Undefined range option is replaced here by
      // ForOrdersStartingWithinDaysFromNow, so the queue refresh always gets a concrete range.
      RefreshDocumentMetaDataDownSyncQueueItemsInRangeCallback = () => FieldServiceDocuments.RefreshDocumentMetaDataDownSyncQueueInVisitRange(DataConnection, ProfileEnvironmentSettings.DocumentsDownloadRangeOption == DocumentsDownloadRangeOption.Undefined ? DocumentsDownloadRangeOption.ForOrdersStartingWithinDaysFromNow : ProfileEnvironmentSettings.DocumentsDownloadRangeOption, ProfileEnvironmentSettings.DocumentsDaysForward ?? 1);
      RefreshDocumentMetaDataDownSyncQueueFromSyncSessionCallback = x => FieldServiceDocuments.RefreshDocumentMetaDataDownSyncQueueFromSyncSession(DataConnection, x);

      GpsLoggingService.Init();

      return result;
    }

    /// <summary>
    /// The checks are ordered and at most one prompt is shown. With no server end date recorded, or
    /// a long down-sync still running, the sync view opens. Otherwise a needed full data download
    /// is reported, and failing that, a pending down-sync queue raises the migration prompt. The
    /// sync service and the cache refill start in every case.
    /// </summary>
    public void AfterLoginActions()
    {
      if (!SyncStatus.GetHighestServerEndDate(DataConnection).HasValue || LongDownSync.IsInProgress(DataConnection))
      {
        EventBus.PublishAsync(new OpenSyncViewCommand(this));
      }
      else if (FullDataDownload.IsFullDataDownloadNeeded(DataConnection))
      {
        Instance.FullDataDownloadRequiredMessage();
      }
      else if (DownSyncQueue.HasObjectsToProcess(DataConnection))
      {
        MigrationDataUpdateAvailableMessage();
      }

      SyncService.StartSyncService();
      
      FillCodeDescriptionCacheJob();

      // Any logging level other than Info raises an alert naming the current level and Info, built
      // from the label dictionary.
      if (ProfileEnvironmentSettings.LoggingLevel != LoggingLevel.Info)
      {
        EventBus.Publish(new Alert(this, MessageDictionary["LogLevelIsSetToX", LabelDictionary["LoggingLevel" + ProfileEnvironmentSettings.LoggingLevel.ToString(), "LoggingLevel"].LabelText, LabelDictionary["LoggingLevel" + LoggingLevel.Info.ToString(), "LoggingLevel"].LabelText], null));
      }
    }

    /// <summary>
    /// GPS logging and sync stop first, so neither can touch profile data while base sign-out
    /// closes the session.
    /// </summary>
    public override void SignOut()
    {
      GpsLoggingService.End();
      SyncService.StopSyncService();

      // Only the login-scoped subscriptions end here; the constructor's subscriptions stay active
      // for the next login.
      _rebuildVirtualTablesToken?.Dispose();
      _downSyncFinishedToken?.Dispose();

      // Going through the property also clears the inherited object type and primary key.
      SelectedVisit = null;

      base.SignOut();
    }

    private void StartManualSyncAsync(StartManualSyncAsyncCommand command)
    {
      SyncService.StartManualSyncAsync(command.Content);
    }

    private void StartSpecificManualSyncAsync(StartSpecificManualSyncAsyncCommand command)
    {
      SyncService.StartManualSyncAsync(command.SyncAction, command.ObjectName, command.ObjectKey);
    }

    private void UpdateWithNewKey(AutoLogicalKeyTranslationExecuted x)
    {
      List<AutoLogicalKeyTranslation> newKeys = x.Content;

      if (_selectedVisit != null)
      {
        _selectedVisit.UpdateWithNewKey(newKeys);
      }
    }
    /// <summary>
    /// Nothing is created while DocumentsPath is empty, and an existing folder is left as it is.
    /// </summary>
    private static void CreateVisitReportsDirectory()
    {
      string path = Dorveren.MobileX.Common.FileSystem.Current.CombinePath(new string[] { Dorveren.MobileX.Common.FileSystem.Current.DocumentsPath, AppCore.VISIT_REPORTS_SUB_MAP });

      if (!string.IsNullOrEmpty(Dorveren.MobileX.Common.FileSystem.Current.DocumentsPath) && !Dorveren.MobileX.Common.FileSystem.Current.DirectoryExists(path))
      {
        Dorveren.MobileX.Common.FileSystem.Current.CreateDirectory(path);
      }
    }


    #endregion

    #region Properties
    
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the private constructor once, even when first reached
    /// from several threads.
    /// </summary>
    public static AppCore Instance
    {
      get { return _instance.Value; }
    }

    /// <summary>
    /// The new settings object is also kept in _initialProfileEnvironmentSettings, so that static
    /// field points at the most recently created settings.
    /// </summary>
    public override CommonProfileEnvironmentSettings CreateNewProfileEnvironmentSettings(IDataConnection dataConnection, string profileCode, string environmentCode, bool initialize = false)
    {
      _initialProfileEnvironmentSettings = new ProfileEnvironmentSettings(dataConnection, profileCode, environmentCode, initialize);
      return _initialProfileEnvironmentSettings;
    }

    public override CommonCompanyPreferences CreateNewCompanyPreferences(bool initialize = false)
    {
      return new CompanyPreferences(DataConnection, initialize);
    }

    /// <summary>
    /// Settings of any type other than ProfileEnvironmentSettings yield null rather than an
    /// exception.
    /// </summary>
    public override string GetApplicationLanguageFromProfile(CommonProfileEnvironmentSettings commonProfileEnvironmentSettings)
    {
      var profileSettings = commonProfileEnvironmentSettings as ProfileEnvironmentSettings;

      if (profileSettings == null)
      {
        return null;
      }

      return profileSettings.ApplicationLanguageCode;
    }

    /// <summary>
    /// Settings of another type are ignored without any error.
    /// </summary>
    public override void SetApplicationLanguageToProfile(CommonProfileEnvironmentSettings commonProfileEnvironmentSettings, string languageCode)
    {
      var profileSettings = commonProfileEnvironmentSettings as ProfileEnvironmentSettings;

      if (profileSettings == null)
      {
        return;
      }

      profileSettings.ApplicationLanguageCode = languageCode;
    }

    /// <summary>
    /// A direct cast, so a base preferences object of any other type throws InvalidCastException
    /// here.
    /// </summary>
    public static CompanyPreferences CompanyPreferences
    {
      get { return (CompanyPreferences)CommonCompanyPreferences; }
    }

    public static ProfileEnvironmentSettings ProfileEnvironmentSettings
    {
      get { return (ProfileEnvironmentSettings)CommonProfileEnvironmentSettings; }
    }

    public static ISyncService SyncService
    {
      get
      {
        return _syncService;
      }
    }

    public static GpsLoggingService GpsLoggingService
    {
      get
      {
        return _gpsLoggingService;
      }
    }

    /// <summary>
    /// Rebuilds virtual tables that implement the hierarchical structure of the main tables.
    /// </summary>
    public static void RebuildVirtualTables(SyncServiceResult syncServiceResult = null)
    {
      // With no sync result (a startup or explicit rebuild), a job is always queued. During a
      // background sync that is not a long down-sync, the rebuild runs outside a transaction and
      // is tagged "Visit" and "VisitAssignment". Otherwise it runs inside a transaction with the
      // sync and block-foreground flags, and it also cancels background sync.
      if (syncServiceResult == null)
      {
        if (SyncProgressDataRetainer.IsSynchronizing && !LongDownSync.IsInProgress(DataConnection))
        {
          CommonAppCore.JobQueue.AddJob(new Job<int>("InitialRebuildVirtualTables", s => BeginRebuildVirtualTables(s, false), r => RebuildVirtualTablesCompleted(r, syncServiceResult), "Visit", "VisitAssignment"));
        }
        else
        {
          CommonAppCore.JobQueue.AddJob(new Job<int>("InitialRebuildVirtualTables", s => BeginRebuildVirtualTables(s, true), r => RebuildVirtualTablesCompleted(r, syncServiceResult), JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG, JobQueue.CANCEL_BACKGROUND_SYNC_FLAG));
        }

        return;
      }

      // With a sync result, a rebuild is queued only when service orders were down-synced or the
      // sync was a long down-sync; any other result queues nothing.
      if (syncServiceResult != null && (syncServiceResult.DownSyncEntities.FirstOrDefault(x => x.Name == TRANSACTIONAL_OBJECT_TYPE_SERVICE_ORDER) != null || syncServiceResult.IsLongDownSync))
      {
        CommonAppCore.JobQueue.AddJob(new Job<int>("InitialRebuildVirtualTables", s => BeginRebuildVirtualTables(s, true), r => RebuildVirtualTablesCompleted(r, syncServiceResult), JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG));
      }
    }

    /// <summary>
    /// Returns the job result unchanged; the rebuild is limited to the current service engineer's
    /// data.
    /// </summary>
    public static JobResult<int> BeginRebuildVirtualTables(JobResult<int> jobResult, bool inTransaction)
    {
      Visit.RebuildData(DataConnection, CompanyPreferences.ServiceEngineerId, inTransaction);

      return jobResult;
    }

    /// <summary>
    /// The selected visit is reloaded from the rebuilt tables. If it no longer exists the refresh
    /// returns null, ReshowAgenda is published, and the selection is cleared.
    /// </summary>
    public static void RebuildVirtualTablesCompleted(JobResult jobResult, SyncServiceResult syncServiceResult)
    {
      var reshowAgenda = SelectedVisit;

      if (SelectedVisit != null)
      {
        reshowAgenda = VisitModel.RefreshSelectedVisit(SelectedVisit);
      }

      if (SelectedVisit != null && reshowAgenda == null)
      {
        EventBus.Publish(new ReshowAgenda());
      }

      // Assigned even when unchanged so the setter re-derives the object type and primary key from
      // the refreshed visit.
      SelectedVisit = reshowAgenda;

      // A rebuild without a sync result always reports the selected order as synced. After a sync
      // it is reported only if the down-synced ServiceOrder keys include the selected visit's
      // ServiceOrderCode; a null anywhere in that chain gives null, which the "== true" test
      // treats as false.
      if (syncServiceResult == null)
      {
        EventBus.Publish(new SelectedServiceOrderSynced(Instance));
      }
      else if (syncServiceResult.DownSyncEntities.FirstOrDefault(x => x.Name == TRANSACTIONAL_OBJECT_TYPE_SERVICE_ORDER)?.ObjectKeys?.Contains(SelectedVisit?.ServiceOrderCode) == true)
      {
        EventBus.Publish(new SelectedServiceOrderSynced(Instance));
      }
    }

    public static VisitModel SelectedVisit
    {
      get { return _selectedVisit; }
      // A null visit clears both the inherited object type and the primary key; any other visit
      // sets them to "ServiceOrder" and its ServiceOrderCode.
      set
      {
        _selectedVisit = value;
        if (_selectedVisit == null)
        {
          ObjectType = null;
          PrimaryKeyOfSelectedObject = null;
        }
        else
        {

          ObjectType = TRANSACTIONAL_OBJECT_TYPE_SERVICE_ORDER;
          PrimaryKeyOfSelectedObject = _selectedVisit.ServiceOrderCode;
        }
      }
    }
    #endregion

    #region Code/Descriptions

    /// <summary>
    /// Placed before the cache members but, being static, it is initialized before any static code
    /// in the class reads it.
    /// </summary>
    private static readonly Lazy<AppCore> _instance = new Lazy<AppCore>(() => new AppCore());
    private static CommonProfileEnvironmentSettings _initialProfileEnvironmentSettings = null;

    /// <summary>
    /// Always queries with ReadableIdentifierType.Code, whatever the profile's readable identifier
    /// type is; a null filterCode means no filter.
    /// </summary>
    public static List<CodeDescriptionEntity> GetCodeDescriptions<T>(string filterCode = null) where T : CodeDescriptionEntityBase, new()
    {
      return CodeDescriptionEntity.GetCodeDescriptions<T>(DataConnection, ReadableIdentifierType.Code, filterCode);
    }

    // Release cache for certain entities

    public static void ReleaseCodeDescriptionCache(List<string> entities = null)
    {
      // SerializedItem
      if (entities == null || entities.Exists(x => x == "SerializedItem"))
      {
        // The service subset is derived from the full serialized item list, so both are cleared
        // together and neither can outlive the other.
        _SerializedItemsCache = null;
        _ServiceSerializedItemsCache = null;
        EventBus.PublishAsync(new CacheCleared("SerializedItem"));
      }

      // Warehouse 
      if (entities == null || entities.Exists(x => x == "Warehouse") || entities.Exists(x => x == "ServiceCar") || entities.Exists(x => x == "Parameter"))
      {
        // Changes to ServiceCar or Parameter also clear the warehouse lists, along with the
        // filtered warehouse list and its filter.
        _AuthorizedWarehousesCache = null;
        _CarWarehousesCache = null;
        _WarehousesCache = null;
        _filteredWarehouses = null;
        EventBus.PublishAsync(new CacheCleared("Warehouse"));
      }

      // Solution 
      if (entities == null || entities.Exists(x => x == "Solution"))
      {
        _ActivitySolutionsCache = null;
        EventBus.PublishAsync(new CacheCleared("Solution"));
      }

      // Address 
      if (entities == null || entities.Exists(x => x == "Address"))
      {
        _AddressesCache = null;
        EventBus.PublishAsync(new CacheCleared("Address"));
      }

      // Problem 
      if (entities == null || entities.Exists(x => x == "Problem"))
      {
        _ActivityProblemsCache = null;
        EventBus.PublishAsync(new CacheCleared("Problem"));
      }

      // InstallationGroupOwner
      if (entities == null || entities.Exists(x => x == "Department") || entities.Exists(x => x == "BusinessPartner"))
      {
        // This cache merges business partners and departments, so a change to either one clears
        // it.
        _InstallationGroupOwnersCache = null;
        EventBus.PublishAsync(new CacheCleared("InstallationGroupOwner"));
      }

      // Address
      if (entities == null || entities.Exists(x => x == "Address"))
      {
        // The entity name "Address" clears this list and also the AddressesCache list above; each
        // clear publishes its own CacheCleared("Address").
        _AddressCache = null;
        EventBus.PublishAsync(new CacheCleared("Address"));
      }
    }

    // Fill all cache objects using a new job (so it is called from login)

    public static void FillCodeDescriptionCacheJob()
    {
      // Runs as a background job, so login does not wait for the lookup queries.
      CommonAppCore.JobQueue.AddJob("FillCodeDescriptionCache", s => BeginFillCodeDescriptionCache(s), JobQueue.BACKGROUND_FLAG);
    }

    private static JobResult BeginFillCodeDescriptionCache(JobResult jobResult)
    {
      FillCodeDescriptionCache();

      return jobResult;
    }

    // Fill all cache objects

    public static void FillCodeDescriptionCache()
    {
      // Only lists that are still null are loaded; reading each property fills its field as a side
      // effect. Only the six lists named here are preloaded, and the others load on first read.
      if (_AuthorizedWarehousesCache == null)
        _ = AuthorizedWarehousesCache;

      if (_CarWarehousesCache == null)
        _ = CarWarehousesCache;

      if (_ActivitySolutionsCache == null)
        _ = ActivitySolutionsCache;

      if (_AddressesCache == null)
        _ = AddressesCache;

      if (_ActivityProblemsCache == null)
        _ = ActivityProblemsCache;

      if (_InstallationGroupOwnersCache == null)
        _ = InstallationGroupOwnersCache;
    }

    #endregion

    #region Code/Descriptions - ItemCache

    public static List<CodeDescriptionEntity> GetFilteredItems(string filterCode)
    {
      // Only a different filter code triggers a new query. For example, "A" then "A" queries once,
      // and a following "B" queries again and replaces the cached list.
      if (_filteredItems == null || _itemFilterCode != filterCode)
      {
        _filteredItems = GetCodeDescriptions<Item>(filterCode);
        _itemFilterCode = filterCode;
      }

      return _filteredItems;
    }

    #endregion

    #region Code/Descriptions - WarehouseCache

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _AuthorizedWarehousesCache;

    /// <summary>
    /// Each cache getter loads from the data connection on first read and keeps the list until it
    /// is cleared or set.
    /// </summary>
    public static List<CodeDescriptionEntity> AuthorizedWarehousesCache
    {
      get
      {
        if (_AuthorizedWarehousesCache == null)
        {
          _AuthorizedWarehousesCache = GetCodeDescriptions<Warehouse>();
        }
        return _AuthorizedWarehousesCache;
      }
      set
      {
        // List equality is by reference, so setting a different list with the same contents still
        // raises PropertyChanged, and setting null raises it even when the cache is already null.
        if (value == null || !value.Equals(_AuthorizedWarehousesCache))
        {
          _AuthorizedWarehousesCache = value;
          Instance.RaisePropertyChanged("AuthorizedWarehousesCache");
        }
      }
    }

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _CarWarehousesCache;

    public static List<CodeDescriptionEntity> CarWarehousesCache
    {
      get
      {
        if (_CarWarehousesCache == null)
        {
          _CarWarehousesCache = GetCodeDescriptions<Warehouse>("AuthorizedCarWarehouses");
        }
        return _CarWarehousesCache;
      }
      set
      {
        if (value == null || !value.Equals(_CarWarehousesCache))
        {
          _CarWarehousesCache = value;
          Instance.RaisePropertyChanged("CarWarehousesCache");
        }
      }
    }

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _WarehousesCache;

    public static List<CodeDescriptionEntity> WarehousesCache
    {
      get
      {
        if (_WarehousesCache == null)
        {
          _WarehousesCache = GetCodeDescriptions<Warehouse>("AllWarehouses");
        }
        return _WarehousesCache;
      }
      set
      {
        if (value == null || !value.Equals(_WarehousesCache))
        {
          _WarehousesCache = value;
          Instance.RaisePropertyChanged("WarehousesCache");
        }
      }
    }

    /// <summary>
    /// Works like GetFilteredItems, but ReleaseCodeDescriptionCache also clears this list on
    /// warehouse-related syncs.
    /// </summary>
    public static List<CodeDescriptionEntity> GetFilteredWarehouses(string filterCode)
    {
      if (_filteredWarehouses == null || _warehouseFilterCode != filterCode)
      {
        _filteredWarehouses = GetCodeDescriptions<Warehouse>(filterCode);
        _warehouseFilterCode = filterCode;
      }

      return _filteredWarehouses;
    }

    #endregion

    #region Code/Descriptions - ActivityProblemCache

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _ActivityProblemsCache;

    public static List<CodeDescriptionEntity> ActivityProblemsCache
    {
      get
      {
        if (_ActivityProblemsCache == null)
        {
          _ActivityProblemsCache = GetCodeDescriptions<Problem>();
        }
        return _ActivityProblemsCache;
      }
      set
      {
        if (value == null || !value.Equals(_ActivityProblemsCache))
        {
          _ActivityProblemsCache = value;
          Instance.RaisePropertyChanged("ActivityProblemsCache");
        }
      }
    }
    #endregion

    #region Code/Descriptions - ActivitySolutionCache

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _ActivitySolutionsCache;

    public static List<CodeDescriptionEntity> ActivitySolutionsCache
    {
      get
      {
        if (_ActivitySolutionsCache == null)
        {
          _ActivitySolutionsCache = GetCodeDescriptions<Solution>();
        }
        return _ActivitySolutionsCache;
      }
      set
      {
        if (value == null || !value.Equals(_ActivitySolutionsCache))
        {
          _ActivitySolutionsCache = value;
          Instance.RaisePropertyChanged("ActivitySolutionsCache");
        }
      }
    }
    #endregion

    #region Code/Descriptions - AddressesCache

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<Address> _AddressesCache;

    public static List<Address> AddressesCache
    {
      get
      {
        if (_AddressesCache == null)
        {
          // Filled from Address rather than from a code/description query, so its items are full
          // Address objects ordered by name.
          _AddressesCache = Address.GetAddressesOrderedByName();
        }
        return _AddressesCache;
      }
      set
      {
        if (value == null || !value.Equals(_AddressesCache))
        {
          _AddressesCache = value;
          Instance.RaisePropertyChanged("AddressesCache");
        }
      }
    }
    #endregion

    #region Code/Descriptions - InstallationGroupOwnerCache

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _InstallationGroupOwnersCache;

    /// <summary>
    /// Returns a list of all Business Partners and Departments as a CodeDescription IEnumerable
    /// </summary>
    public static List<CodeDescriptionEntity> InstallationGroupOwnersCache
    {
      get
      {
        if (_InstallationGroupOwnersCache == null)
        {
          // Business partners come first, then departments, and Filter1 is set to each entity's
          // type name so consumers can tell the two apart.
          List<CodeDescriptionEntity> combined = new List<CodeDescriptionEntity>();

          List<CodeDescriptionEntity> businessPartners = GetCodeDescriptions<BusinessPartner>();
          string businessPartnerType = typeof(BusinessPartner).Name;
          foreach (CodeDescriptionEntity businessPartner in businessPartners)
          {
            businessPartner.Filter1 = businessPartnerType;
          }
          combined.AddRange(businessPartners);

          List<CodeDescriptionEntity> departments = GetCodeDescriptions<Department>();
          string departmentType = typeof(Department).Name;
          // The department label and a space are prefixed to each department's display text. For
          // example, with the label "Department", the text "North" becomes "Department North". A
          // null display text stays null.
          string departmentPrefix = CommonAppCore.LabelDictionary["Department"].LabelText + " ";
          foreach (CodeDescriptionEntity department in departments)
          {
            department.DisplayText = department.DisplayText?.Insert(0, departmentPrefix);
            department.Filter1 = departmentType;
          }
          combined.AddRange(departments);

          _InstallationGroupOwnersCache = combined;
        }
        return _InstallationGroupOwnersCache;
      }
      set
      {
        if (value == null || !value.Equals(_InstallationGroupOwnersCache))
        {
          _InstallationGroupOwnersCache = value;
          Instance.RaisePropertyChanged("InstallationGroupOwnersCache");
        }
      }
    }
    #endregion

    #region Code/Descriptions - SerializedItemCache

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _ServiceSerializedItemsCache;

    public static List<CodeDescriptionEntity> ServiceSerializedItemsCache
    {
      get
      {
        if (_ServiceSerializedItemsCache == null)
        {
          // Keeps only serialized items whose Filter1 is "1"; reading this also fills
          // SerializedItemsCache if it is empty.
          _ServiceSerializedItemsCache = SerializedItemsCache.Where(x => x.Filter1 == "1").ToList();
        }
        return _ServiceSerializedItemsCache;
      }
      set
      {
        if (value == null || !value.Equals(_ServiceSerializedItemsCache))
        {
          _ServiceSerializedItemsCache = value;
          Instance.RaisePropertyChanged("ServiceSerializedItemsCache");
        }
      }
    }

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _SerializedItemsCache;

    public static List<CodeDescriptionEntity> SerializedItemsCache
    {
      get
      {
        if (_SerializedItemsCache == null)
        {
          _SerializedItemsCache = GetCodeDescriptions<SerializedItemCodeDescriptionEntity>();
        }
        return _SerializedItemsCache;
      }
      set
      {
        if (value == null || !value.Equals(_SerializedItemsCache))
        {
          _SerializedItemsCache = value;
          Instance.RaisePropertyChanged("SerializedItemsCache");
        }
      }
    }
    #endregion

    #region Code/Descriptions - AddressCache

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static List<CodeDescriptionEntity> _AddressCache;

    public static List<CodeDescriptionEntity> AddressCache
    {
      get
      {
        if (_AddressCache == null)
        {
          // Kept apart from AddressesCache, since it holds code/description entries rather than
          // Address objects.
          _AddressCache = GetCodeDescriptions<AddressCodeDescriptionEntity>();
        }
        return _AddressCache;
      }
      set
      {
        if (value == null || !value.Equals(_AddressCache))
        {
          _AddressCache = value;
          Instance.RaisePropertyChanged("AddressCache");
        }
      }
    }
    #endregion
  }
}
