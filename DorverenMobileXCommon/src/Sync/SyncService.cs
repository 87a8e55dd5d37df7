/*
 * Decides when local data is synchronized with the backend and turns each request into chains of
 * jobs on CommonAppCore.JobQueue. Triggers come from a one-shot auto-sync timer, app sleep and
 * resume, parse-block changes, and event bus messages subscribed in the constructor. The
 * _executingSync field, set under _timerLock, marks a running sync: the Consider methods set it
 * before calling StartSyncAsync, and SyncFinished or SyncFinishedBeforeStartingFirstJob reset it
 * to None. After a sync, SyncFinished restarts the timer through ResumeAutoSyncService. Document,
 * image and label syncs run as separate background job chains that end in BackgroundSyncFinished
 * or LabelSyncFinished, which turn failures into event bus messages. Subclasses supply the
 * change-log request model, metadata retrieval and the job and document templates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using Newtonsoft.Json.Linq;
using TinyIoC;
using TinyMessenger;

namespace Dorveren.MobileX.Common.Sync
{
	/// <summary>
	/// Abstract base for the sync service. Concrete subclasses implement the four abstract provider
	/// methods. Instances subscribe to event bus messages in the constructor and release those
	/// subscriptions in Dispose.
	/// </summary>
	public abstract class SyncService : ISyncService
	{
		/// <summary>
		/// Resolved from the TinyIoC container when the field is initialized, so an ICommonPlatform
		/// must be registered before any SyncService is constructed. Used for the network type
		/// checks and for starting and stopping the wake lock.
		/// </summary>
		private ICommonPlatform _commonPlatform = TinyIoCContainer.Current.Resolve<ICommonPlatform>();

		public const int MAX_SYNC_FILTER_SIZE = 6144;
		/// <summary>
		/// Extra string passed when the background, label and wake-lock jobs are queued, so those
		/// jobs carry a shared marker in the JobQueue.
		/// </summary>
		private const string AFTER_SYNC = "AfterSync";

		// ensures synchronized access to the executing sync
		private SemaphoreSlim _lockSemaphore = new SemaphoreSlim( 1 );
		/// <summary>
		/// Guards the decision to start a sync and the pause flag. PauseAutoSyncService,
		/// SetExecutingSync and the Consider methods lock on it. Because Monitor locks are
		/// reentrant, SetExecutingSync can take the lock again from inside a Consider method on the
		/// same thread.
		/// </summary>
		private object _timerLock = new object();

		/// <summary>
		/// Set by StartSyncService and cleared by StopSyncService. While false, OnSleep and
		/// OnResume do nothing.
		/// </summary>
		private bool _syncServiceStarted;

		/// <summary>
		/// UTC time of the last failed backend probe. It defaults to DateTime.MinValue, so the
		/// first probe always runs. PoliteHasConnectionToBackendNow skips any probe within one
		/// minute of this time.
		/// </summary>
		private DateTime _lastHasConnectionNowFailure;
		/// <summary>
		/// Starts at the DateTime default (MinValue), so the first DownSync job that sees a
		/// positive SyncLogRetentionDays runs the cleanup. After that, cleanup runs at most once
		/// per day for each instance.
		/// </summary>
		private DateTime _lastRemoveOldSyncLogEntries = new DateTime();

		/// <summary>
		/// One-shot timer (AutoReset is false). It is set to null whenever StopAutoSyncService
		/// runs, which makes ResumeAutoSyncService rebuild it from the current settings.
		/// </summary>
		private System.Timers.Timer _autoSyncTimer;
		/// <summary>
		/// None means no sync is running. Any other value makes every Consider method return at
		/// once without starting a sync.
		/// </summary>
		private SyncAction _executingSync = SyncAction.None;
		private bool _downSyncTimerElapsed;
		private bool _upSyncTimerElapsed;

		/// <summary>
		/// Subscription tokens returned by EventBus.Subscribe. Dispose releases them so the bus
		/// stops calling into a disposed instance.
		/// </summary>
		TinyMessageSubscriptionToken _downSyncIntervalChangedToken;
		TinyMessageSubscriptionToken _upSyncIntervalChangedToken;
		TinyMessageSubscriptionToken _documentDownSyncIntervalChangedToken;
		TinyMessageSubscriptionToken _periodicalTransactionalDataPeriodChangedToken;
		TinyMessageSubscriptionToken _documentMetaDataDownloadCommandToken;
		TinyMessageSubscriptionToken _documentsAutoDownSyncCommandToken;
		TinyMessageSubscriptionToken _documentsDownSyncCommandToken;
		TinyMessageSubscriptionToken _labelsDownSyncCommandToken;
		TinyMessageSubscriptionToken _startBackgroundSyncToken;
		TinyMessageSubscriptionToken _syncFinishedToken;
		TinyMessageSubscriptionToken _refreshDownSyncJobTemplates;
		TinyMessageSubscriptionToken _labelSyncFinished;
		TinyMessageSubscriptionToken _serialHistoryAutoDownloadChangedToken;

		/// <summary>
		/// Workers are created once per instance and reused for every sync. The document workers
		/// are initialized at each StartSyncAsync and lazily by the background jobs.
		/// </summary>
		readonly DownSyncWorker _downSyncWorker = new DownSyncWorker();
		readonly ParseWorker _parseWorker = new ParseWorker();
		readonly UpSyncWorker _upSyncWorker = new UpSyncWorker();
		readonly ImageWorker _imageWorker = new ImageWorker();
		readonly DocumentDownSyncWorker _documentDownSyncWorker = new DocumentDownSyncWorker();
		readonly DocumentUpSyncWorker _documentUpSyncWorker = new DocumentUpSyncWorker();
		private readonly LabelDownSyncWorker _labelDownSyncWorker = new LabelDownSyncWorker();

		/// <summary>
		/// Stored by InitializeSyncService.
		/// </summary>
		Action<SyncServiceResult> _afterSyncAction = null;
		Func<bool> _isUserEditing = null;
		/// <summary>
		/// One-shot System.Threading.Timer. DocumentRefreshTimerAction schedules it for five
		/// minutes past the next local midnight, and StopDocumentDownSyncService disposes it.
		/// </summary>
		private System.Threading.Timer _documentRefreshTimer;

		/// <summary>
		/// Static, so all instances share it. Null means the next use reloads it from
		/// DownSyncJobTemplateProvider. InitializeSyncService sets it to null, and
		/// RefreshDownSyncJobTemplates replaces it.
		/// </summary>
		static List<DownSyncJobTemplate> _downSyncJobTemplateList;
		/// <summary>
		/// Static and shared across instances. Each read here falls back to
		/// DocumentTemplateProvider() when it is null.
		/// </summary>
		static List<DocumentTypeTemplate> _documentTypeTemplateList;

		/// <summary>
		/// StartSyncAsync replaces this with a fresh source on every start, and the workers receive
		/// the source current at that moment. CancelSync therefore reaches only the most recently
		/// started sync.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// Subscribes one handler per message type. Each handler is an async lambda that calls a
		/// Start method without awaiting it, so publishing a message does not wait for any jobs to
		/// be queued or run.
		/// </summary>
		public SyncService()
		{
			_cancellationTokenSource = new CancellationTokenSource();

			// When either interval setting changes, the timer is recomputed from the settings, and
			// an existing timer is stopped first.
			_downSyncIntervalChangedToken = CommonAppCore.EventBus.Subscribe<DownSyncIntervalChanged>(async m =>
			{
				StartAutoSyncService();
			} );

			_upSyncIntervalChangedToken = CommonAppCore.EventBus.Subscribe<UpSyncIntervalChanged>( async m =>
			{
				StartAutoSyncService();
			} );

			// Restarts the daily document refresh scheduling, or runs the background chain when
			// document auto download is off.
			_documentDownSyncIntervalChangedToken = CommonAppCore.EventBus.Subscribe<DocumentDownSyncIntervalChanged>(async m =>
			{
				StartDocumentDownSyncService();
			});

			// A change of the periodical transactional data period triggers a full manual up and
			// down sync without forcing an initial load.
			_periodicalTransactionalDataPeriodChangedToken = CommonAppCore.EventBus.Subscribe<PeriodicalTransactionalDataPeriodChanged>(async m =>
			{
				StartManualSyncAsync();
			} );

			_documentMetaDataDownloadCommandToken = CommonAppCore.EventBus.Subscribe<DocumentMetaDataDownSync>(async m =>
			{
				// Downloads metadata for the business objects in the message, counted as manual,
				// and without the automatic document download.
				StartDocumentMetaDataDownSyncAsync(m.Content, true, includeAutoDocumentDownload:false);
			} );

			_documentsAutoDownSyncCommandToken = CommonAppCore.EventBus.Subscribe<DocumentsAutoDownSync>(async m =>
			{
				// The message content is passed as startedManually. Automatic document download
				// and a refresh of the metadata queue are both enabled.
				StartDocumentMetaDataDownSyncAsync(null, m.Content, true, true);
			} );

			_documentsDownSyncCommandToken = CommonAppCore.EventBus.Subscribe<DocumentsDownSync>(async m =>
			{
				// Downloads the documents listed in the message. A null list is passed on to the
				// worker unchanged.
				StartDocumentDownSyncAsync(m.Content);
			} );

			_labelsDownSyncCommandToken = CommonAppCore.EventBus.Subscribe<LabelsDownSync>(async m =>
			{
				// The message content becomes forceReading, and the sync counts as manual, so the
				// leading job that cancels background sync is queued too.
				StartLabelDownSyncAsync(m.Content, true);
			} );

			_startBackgroundSyncToken = CommonAppCore.EventBus.Subscribe<StartBackgroundSync>(async x =>
			{
				// Queues the document upload, metadata, image and completion jobs, unless a
				// sign-out is in progress.
				StartBackgroundDownSyncFromEventAsync();
			} );

			_syncFinishedToken = CommonAppCore.EventBus.Subscribe<SyncFinished>(async x =>
			{
				// Only a successful sync chains the label download (not forced, not manual) and
				// the background document and image jobs.
				if (x.Content.OverallSyncStatus == SyncServiceStatus.Success)
				{
					StartLabelDownSyncAsync(false, false);
					StartBackgroundDownSyncFromEventAsync();
				}

				// Runs for every SyncFinished message, including those published by
				// SyncFinishedBeforeStartingFirstJob. This releases the wake lock taken by
				// StartSyncAsync or ConsiderOnSleepAutoSync after the queued jobs.
				ReleaseWakeLockAfterSyncAsync();
			} );

			_refreshDownSyncJobTemplates = CommonAppCore.EventBus.Subscribe<RefreshDownSyncJobTemplates>(async m =>
			{
				RefreshDownSyncJobTemplates();
			});
		}

		/// <summary>
		/// Stores the optional callbacks. The error flag is reset through the field, not the
		/// property, so no AutoSyncBackendConnectionError message is published. The static template
		/// list is cleared so the next sync loads templates for the current environment.
		/// </summary>
		public void InitializeSyncService( Action<SyncServiceResult> afterSyncAction = null, Func<bool> isUserEditing = null )
		{
			_afterSyncAction = afterSyncAction;
			_isUserEditing = isUserEditing;
			_backendConnectionError = false;

			// reload the DownSyncJobTemplates to support switching between different environments
			_downSyncJobTemplateList = null;
		}

		/// <summary>
		/// Sets the started flag that OnSleep and OnResume require and initializes
		/// SyncProgressDataRetainer. It then builds the auto-sync timer from the current interval
		/// settings, or stops it when auto sync is off.
		/// </summary>
		public void StartSyncService()
		{
			Logger.Sync( "Starting sync service." );
			_syncServiceStarted = true;
			SyncProgressDataRetainer.Initialize();
			StartAutoSyncService();
		}

		/// <summary>
		/// Pausing stops the timer. Resuming restarts it unless auto sync is turned off in the
		/// settings.
		/// </summary>
		public void PauseService(bool pause=true)
		{
			PauseAutoSyncService( pause );
		}

		/// <summary>
		/// Stops only the timer. Jobs already queued keep running, and the cancellation token is
		/// untouched; CancelSync handles that.
		/// </summary>
		public void StopSyncService()
		{
			_syncServiceStarted = false;
			StopAutoSyncService();
		}

		/// <summary>
		/// Only in AutoSync mode. On a pool thread, it first pauses the timer, then may start an up
		/// and down sync under a wake lock. While paused, the resume call in SyncFinished returns
		/// early, so the timer stays off until OnResume or OnParseBlockChanged unpauses it.
		/// </summary>
		public void OnSleep()
		{
			if (_syncServiceStarted && CommonAppCore.CommonProfileEnvironmentSettings.AutoSync == AutoSyncType.AutoSync)
			{
				Task.Run(() =>
				{
					PauseService( true );
					ConsiderOnSleepAutoSync();
				});
			}
		}

		/// <summary>
		/// Checks first whether a down sync is due, then unpauses. Unpausing finds the timer null
		/// (it was stopped while paused) and rebuilds it from the settings.
		/// </summary>
		public void OnResume()
		{
			if (_syncServiceStarted && CommonAppCore.CommonProfileEnvironmentSettings.AutoSync == AutoSyncType.AutoSync)
			{
				Task.Run(() =>
				{
					ConsiderOnResumeAutoSync();
					PauseService(false);
				});
			}
		}

		private bool _backendConnectionError;
		/// <summary>
		/// Publishes AutoSyncBackendConnectionError only when the value actually changes, so
		/// repeated failures or repeated successes produce a single message.
		/// </summary>
		public bool BackendConnectionError
		{
			get
			{
				return _backendConnectionError;
			}
			set
			{
				if(_backendConnectionError != value)
				{
					_backendConnectionError = value;

					CommonAppCore.EventBus.Publish(new AutoSyncBackendConnectionError( this, _backendConnectionError ));
				}
			}
		}

		/// <summary>
		/// Unlike OnSleep and OnResume, this does not check _syncServiceStarted. It may start a
		/// Parse-only sync, and it always unpauses the timer afterwards.
		/// </summary>
		public void OnParseBlockChanged()
		{
			if (CommonAppCore.CommonProfileEnvironmentSettings.AutoSync == AutoSyncType.AutoSync)
			{
				Task.Run(() =>
				{
					ConsiderOnParseBlockChangedAutoSync();
					PauseService(false);
				});
			}
		}

		/// <summary>
		/// Called at the start of every StartSyncAsync and again inside the long down sync job. A
		/// null StartTime on the returned model sends a manual sync down the long down sync path,
		/// while an automatic sync then ends without queuing jobs.
		/// </summary>
		public abstract LatestChangesLog LatestChangesLogParametersProvider();
		/// <summary>
		/// Called through RetrieveSyncMetaData by the DownSync job. Callers read
		/// AdditionalData["LatestChangesLog"] and ["IsInitialLoad"] whenever the resulting status
		/// is below ConnectionError, the same keys the generic RetrieveSyncMetaData&lt;T&gt; fills.
		/// </summary>
		public abstract JobResult<SyncServiceResult> AppRetrieveSyncMetaData( JobResult<SyncServiceResult> jobResult, LatestChangesLog latestChangesLogModel );
		public abstract List<DownSyncJobTemplate> DownSyncJobTemplateProvider();
		public abstract List<DocumentTypeTemplate> DocumentTemplateProvider();

		/// <summary>
		/// Disposes the refresh timer, the current cancellation source and the event bus
		/// subscriptions. The auto-sync timer is not stopped here.
		/// </summary>
		public void Dispose()
		{
			_documentRefreshTimer?.Dispose();
			_cancellationTokenSource?.Dispose();
			_downSyncIntervalChangedToken?.Dispose();
			_upSyncIntervalChangedToken?.Dispose();
			_documentDownSyncIntervalChangedToken?.Dispose();
			_periodicalTransactionalDataPeriodChangedToken?.Dispose();
			_serialHistoryAutoDownloadChangedToken?.Dispose();
			_documentMetaDataDownloadCommandToken?.Dispose();
			_documentsAutoDownSyncCommandToken?.Dispose();
			_documentsDownSyncCommandToken?.Dispose();
			_labelsDownSyncCommandToken?.Dispose();
			_startBackgroundSyncToken?.Dispose();
			_syncFinishedToken?.Dispose();
			_refreshDownSyncJobTemplates?.Dispose();
		}

		/// <summary>
		/// Derives a single timer interval in seconds from both settings. Example: DownSyncInterval
		/// 300 and UpSyncInterval 0 give up = Int32.MaxValue and min = 300, so the timer fires
		/// after 300100 ms. With auto sync off, or both intervals 0 or null, the timer is stopped
		/// instead.
		/// </summary>
		private void StartAutoSyncService()
		{
			bool startAutoSyncThread = false;
			int autoSyncInterval = 0;

			int downSyncInterval = CommonAppCore.CommonProfileEnvironmentSettings.DownSyncInterval ?? 0;
			int upSyncInterval = CommonAppCore.CommonProfileEnvironmentSettings.UpSyncInterval ?? 0;

			if (CommonAppCore.CommonProfileEnvironmentSettings.AutoSync == AutoSyncType.AutoSync && (downSyncInterval > 0 || upSyncInterval > 0))
			{
				if (downSyncInterval == 0)
				{
					// Zero means disabled. Int32.MaxValue keeps Math.Min picking the other
					// interval, which is positive in this branch.
					downSyncInterval = Int32.MaxValue; 
				}

				if (upSyncInterval == 0)
				{
					upSyncInterval = Int32.MaxValue;
				}

				autoSyncInterval = Math.Min(downSyncInterval, upSyncInterval);

				startAutoSyncThread = true;
			}

			if (startAutoSyncThread)
			{
				StartAutoSyncService(new TimeSpan(0,0,autoSyncInterval));
			}
			else
			{
				StopAutoSyncService();
			}
		}

		/// <summary>
		/// Stops any running timer first, so at most one timer instance is referenced. The timer
		/// fires once on a pool thread, and ResumeAutoSyncService or SyncFinished rearms it.
		/// </summary>
		private void StartAutoSyncService( TimeSpan syncInterval )
		{
			StopAutoSyncService();

			// Do not start the timer exactly when syncInterval has elapsed, add a small margin.
			double timeToNextSync = syncInterval.TotalMilliseconds + 100;

			_autoSyncTimer = new System.Timers.Timer();
			_autoSyncTimer.Interval = timeToNextSync;
			_autoSyncTimer.AutoReset = false;
			_autoSyncTimer.Elapsed += AutoSyncTimer_Elapsed;
			_autoSyncTimer.Start();

			Logger.Sync( "DownSync Timer set to {0} sec.", _autoSyncTimer.Interval / 1000 );
		}

		/// <summary>
		/// Does nothing while paused. Otherwise it rebuilds the timer from the settings when none
		/// exists, or calls Start on the existing stopped one-shot timer, which begins a full new
		/// interval. SyncFinished and ContinueServiceAfterError call this without holding
		/// _timerLock.
		/// </summary>
		private void ResumeAutoSyncService()
		{
			if (_isAutoSyncPaused)
			{
				return;
			}

			if (CommonAppCore.CommonProfileEnvironmentSettings.AutoSync == AutoSyncType.AutoSync)
			{
				if (_autoSyncTimer == null)
				{
					StartAutoSyncService();
				}
				else
				{
					_autoSyncTimer.Start();

					Logger.Sync( "DownSync Timer reset." );
				}
			}
		}

		private bool _isAutoSyncPaused = false;
		/// <summary>
		/// Sets the flag under the lock before stopping or resuming, so ResumeAutoSyncService sees
		/// the new state.
		/// </summary>
		private void PauseAutoSyncService( bool pause=true )
		{
			lock (_timerLock)
			{
				_isAutoSyncPaused = pause;

				if (pause)
				{
					StopAutoSyncService();
				}
				else
				{
					ResumeAutoSyncService();
				}
			}
		}

		/// <summary>
		/// Stops the timer and drops the reference, so later resumes build a new timer with fresh
		/// interval settings.
		/// </summary>
		private void StopAutoSyncService()
		{
			if (_autoSyncTimer != null)
			{
				_autoSyncTimer.Stop();
			}

			_autoSyncTimer = null;
		}

		/// <summary>
		/// Raised on a thread-pool thread by the one-shot timer.
		/// </summary>
		private async void AutoSyncTimer_Elapsed( object sender, System.Timers.ElapsedEventArgs e )
		{
			ConsiderTimerAutoSync();
		}

		/// <summary>
		/// Lock-protected write of the running-sync marker. It is set to None by SyncFinished,
		/// SyncFinishedBeforeStartingFirstJob and the connection failure paths.
		/// </summary>
		private void SetExecutingSync( SyncAction syncAction )
		{
			lock (_timerLock)
			{
				_executingSync = syncAction;
			}
		}

		/// <summary>
		/// Timer path. Under the lock it returns when a sync runs, when no down sync has completed
		/// yet, during a long down sync, or when the backend id is wrong. These returns leave the
		/// timer stopped. Pending up sync with an elapsed up interval takes priority over a due
		/// down sync, and a failed backend probe cancels the choice. Outside the lock it either
		/// starts the sync or rearms the timer.
		/// </summary>
		private void ConsiderTimerAutoSync()
		{
			SyncAction syncAction = SyncAction.None;

			lock(_timerLock)
			{
				if (_executingSync == SyncAction.None)
				{
					if (!SyncStatus.GetHighestServerEndDate(CommonAppCore.DataConnection).HasValue // DownSync has not yet been completed
						|| LongDownSync.IsInProgress(CommonAppCore.DataConnection) // Long down sync in progress
						|| !BackendId.IsCorrect()) // wrong backend id
					{
						return;
					}

					// Up sync needs both pending work (submit methods or queued items) and an
					// elapsed UpSyncInterval. The resulting action always includes a down sync.
					if (UpSyncObjectsExist() && IsUpSyncRequired())
					{
						syncAction = SyncAction.UpAndDownSync;

						if (!PoliteHasConnectionToBackendNow())
						{
							// There is no connection to backend. Try to connect after the next timer event.
							syncAction = SyncAction.None;
						}
					}
					else if (IsDownSyncRequired())
					{
						syncAction = SyncAction.DownSync;

						if (!PoliteHasConnectionToBackendNow())
						{
							// There is no connection to backend. Try to connect after the next timer event.
							syncAction = SyncAction.None;
						}
					}

					// Set while still holding the lock, so a concurrent Consider method already
					// sees the service as busy.
					if (syncAction != SyncAction.None)
					{
						SetExecutingSync( syncAction );
					}
				}
				else
				{
					// sync service is already executing, therefore do nothing; timer is ignored
					return; 
				}
			}

			if (_executingSync != SyncAction.None)
			{
				// StartSyncAsync contains no await, so the jobs are queued synchronously here. The
				// timer is rearmed later by SyncFinished.
				StartSyncAsync(syncAction);
			}
			else
			{
				// Restart the timer for the next sync interval
				ResumeAutoSyncService();
			}
		}

		/// <summary>
		/// Parse path. Scans DownSyncCache object types that have items to process. A parse is
		/// needed when an unblocked object type has at least one unprocessed item whose primary key
		/// is unblocked and whose filter key is either the same as the primary key or unblocked.
		/// Example: primary key A with filter key B, where B is blocked, is skipped.
		/// </summary>
		private void ConsiderOnParseBlockChangedAutoSync()
		{
			SyncAction syncAction = SyncAction.None;

			lock (_timerLock)
			{
				if (_executingSync == SyncAction.None)
				{
					if (!SyncStatus.GetHighestServerEndDate(CommonAppCore.DataConnection).HasValue // No sync yet, first run required
						|| LongDownSync.IsInProgress(CommonAppCore.DataConnection) // Long down sync in progress
						|| !BackendId.IsCorrect()) // wrong backend id
					{
						return;
					}

					bool parseRequired = false;
					foreach (DownSyncCache item in DownSyncCache.GetToProcessObjectTypes(CommonAppCore.DataConnection))
					{
						if (!CommonAppCore.ParseController.IsObjectBlocked(item.ObjectName))
						{
							foreach (DownSyncCache downSyncCache in DownSyncCache.GetUnprocessedItems(CommonAppCore.DataConnection, item.ObjectName))
							{
								if (!CommonAppCore.ParseController.IsPkBlocked(downSyncCache.ObjectName, downSyncCache.PrimaryKeyValue))
								{
									if (downSyncCache.PrimaryKeyValue == downSyncCache.FilterKeyValue || 
										!CommonAppCore.ParseController.IsPkBlocked(downSyncCache.ObjectName, downSyncCache.FilterKeyValue))
									{
										parseRequired = true;
										// The first parseable item settles the decision, so both
										// loops stop early.
										break;
									}
								}
							}

							if (parseRequired)
							{
								break;
							}
						}
					}


					if (parseRequired)
					{
						syncAction = SyncAction.Parse;
					}


					if (syncAction != SyncAction.None)
					{
						SetExecutingSync( syncAction );
					}
				}
				else
				{
					// sync service is already executing, therefore do nothing; timer is ignored
					return;
				}
			}

			// Unlike the timer path, nothing rearms the timer here when no parse is needed.
			// OnParseBlockChanged unpauses it afterwards.
			if (_executingSync != SyncAction.None)
			{
				StartSyncAsync(syncAction);
			}
		}

		/// <summary>
		/// Sleep path. The platform network check comes first, then the down sync state checks, and
		/// the backend id is not checked. Only pending up sync with an elapsed up interval counts.
		/// A wake lock is taken before the sync starts, and the handler for the SyncFinished
		/// message queues its release.
		/// </summary>
		private void ConsiderOnSleepAutoSync()
		{
			SyncAction syncAction = SyncAction.None;

			lock (_timerLock)
			{
				if (_executingSync == SyncAction.None)
				{
					var networkType = _commonPlatform.GetDataNetworkType(CommonAppCore.LnWebConnectionSettings.BaseUrl);
					if (networkType == NetworkType.NotConnected)
					{
						return;
					}

					if (!SyncStatus.GetHighestServerEndDate(CommonAppCore.DataConnection).HasValue // DownSync has not yet been completed
						|| LongDownSync.IsInProgress(CommonAppCore.DataConnection)) // Long down sync in progress
					{
						return;
					}

					if (UpSyncObjectsExist() && IsUpSyncRequired())
					{
						syncAction = SyncAction.UpAndDownSync;

						if (!PoliteHasConnectionToBackendNow())
						{
							// There is no connection to backend. Try to connect after the next event
							syncAction = SyncAction.None;
						}
					}

					if (syncAction != SyncAction.None)
					{
						SetExecutingSync( syncAction );
					}
				}
				else
				{
					// sync service is already executing, therefore do nothing
					return;
				}
			}

			if (_executingSync != SyncAction.None)
			{
				// Taken before StartSyncAsync, which takes its own wake lock as well.
				_commonPlatform.StartWakeLock("SyncService");
				StartSyncAsync(syncAction);
			}
		}

		/// <summary>
		/// Resume path. It has the same network and state checks as the sleep path, but considers
		/// only a due down sync, since data may have changed while the app slept.
		/// </summary>
		private void ConsiderOnResumeAutoSync()
		{
			SyncAction syncAction = SyncAction.None;

			lock (_timerLock)
			{
				if (_executingSync == SyncAction.None)
				{
					var networkType = _commonPlatform.GetDataNetworkType(CommonAppCore.LnWebConnectionSettings.BaseUrl);
					if (networkType == NetworkType.NotConnected)
					{
						return;
					}

					if (!SyncStatus.GetHighestServerEndDate(CommonAppCore.DataConnection).HasValue // DownSync has not yet been completed
						|| LongDownSync.IsInProgress(CommonAppCore.DataConnection)) // Long down sync in progress
					{
						return;
					}

					if (IsDownSyncRequired())
					{
						syncAction = SyncAction.DownSync;

						if (!PoliteHasConnectionToBackendNow())
						{
							// There is no connection to backend. Try to connect after the next event
							syncAction = SyncAction.None;
						}
					}

					if (syncAction != SyncAction.None)
					{
						SetExecutingSync( syncAction );
					}
				}
				else
				{
					// sync service is already executing, therefore do nothing
					return;
				}
			}

			if (_executingSync != SyncAction.None)
			{
				StartSyncAsync(syncAction);
			}
		}

		/// <summary>
		/// Pending work means either submit methods waiting in the entity execution factory or any
		/// UpSyncQueue item; the null arguments apply no filter.
		/// </summary>
		private bool UpSyncObjectsExist()
		{
			if (CommonAppCore.EntityExecutionFactory.SubmitExistsMethods() || UpSyncQueue.HasQueuedItems( null, null ))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Due when the seconds since LastDownSyncTime exceed DownSyncInterval. Example: interval
		/// 600, last sync at 09:00:00 UTC, now 09:10:01 gives 601 &gt; 600, so it is due. A null
		/// last time counts as MinValue and is always due. A null or zero interval is never due.
		/// </summary>
		private bool IsDownSyncRequired()
		{
			if (CommonAppCore.CommonProfileEnvironmentSettings.DownSyncInterval.HasValue && CommonAppCore.CommonProfileEnvironmentSettings.DownSyncInterval != 0)
			{
				if ((DateTime.UtcNow - (CommonAppCore.CommonProfileEnvironmentSettings.LastDownSyncTime ?? DateTime.MinValue)).TotalSeconds > CommonAppCore.CommonProfileEnvironmentSettings.DownSyncInterval)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Same rule as IsDownSyncRequired, using UpSyncInterval and LastUpSyncTime. The UpSync job
		/// only updates LastUpSyncTime for full, not single-object, up syncs.
		/// </summary>
		private bool IsUpSyncRequired()
		{
			if (CommonAppCore.CommonProfileEnvironmentSettings.UpSyncInterval.HasValue && CommonAppCore.CommonProfileEnvironmentSettings.UpSyncInterval != 0)
			{
				if ((DateTime.UtcNow - (CommonAppCore.CommonProfileEnvironmentSettings.LastUpSyncTime ?? DateTime.MinValue)).TotalSeconds > CommonAppCore.CommonProfileEnvironmentSettings.UpSyncInterval)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Throttled backend probe. Within one minute after a failure it answers false without any
		/// network call. Otherwise it blocks the calling thread on the probe, which the Consider
		/// methods do while holding _timerLock, and records the time of a new failure.
		/// </summary>
		private bool PoliteHasConnectionToBackendNow()
		{
			if ((DateTime.UtcNow - _lastHasConnectionNowFailure).TotalMinutes < 1)
			{
				return false;
			}

			if (HasConnectionToBackendNow().Result)
			{
				return true;
			}
			else
			{
				_lastHasConnectionNowFailure = DateTime.UtcNow;
			}

			return false;
		}

		/// <summary>
		/// Probes the backend with RetrieveLastLocn for this device's registration id. Exceptions
		/// are logged and count as failure. Either outcome updates BackendConnectionError, which
		/// publishes a message only on change.
		/// </summary>
		private async Task<bool> HasConnectionToBackendNow()
		{
			LnLocnResponse response = null;

			try
			{
				response = await CommonAppCore.LnWebConnection.RetrieveLastLocn(CommonAppCore.CommonCompanyPreferences.DeviceRegistrationId, "syncservice");
			}
			catch (Exception e)
			{
				MessageResult.GetMessageResult(e, true);

				Logger.Error("error during checking connection with LN backend for automatic sync", e);
			}

			if (response != null && response.IsSuccess)
			{
				BackendConnectionError = false;

				return true;
			}
			else
			{
				BackendConnectionError = true;

				return false;
			}
		}

		/// <summary>
		/// StartSyncAsync has no await inside, so the jobs are already queued when this returns;
		/// they run later on the JobQueue. With forceInitialLoad the sync takes the long down sync
		/// path.
		/// </summary>
		public async Task StartManualSyncAsync( bool forceInitialLoad = false )
		{
			StartSyncAsync( SyncAction.UpAndDownSync, forceInitialLoad, true );
		}

		/// <summary>
		/// Automatic start with the caller's action. The sync is not counted as manual, so the long
		/// down sync path ends without jobs.
		/// </summary>
		public async Task StartAutoSyncAsync( SyncAction syncAction )
		{
			StartSyncAsync(syncAction);
		}

		/// <summary>
		/// A sync limited to one object when both objectName and objectKey are given. In that case
		/// LastUpSyncTime is not updated and no change-log metadata is fetched.
		/// </summary>
		public async Task StartManualSyncAsync( SyncAction syncAction, string objectName = null, string objectKey = null )
		{
			StartSyncAsync( syncAction, false, true, objectName, objectKey );
		}

		/// <summary>
		/// Queues the up sync jobs. The following DownSync job then also downloads, but only if the
		/// up sync status is Success.
		/// </summary>
		public async Task StartManualUpSyncAsync()
		{
			StartSyncAsync(SyncAction.UpSync, false, true);
		}

		/// <summary>
		/// Queues the down sync based on the DownSyncQueue only when it has objects to process, so
		/// an empty queue produces no SyncStarted or SyncFinished messages.
		/// </summary>
		public async Task StartManualDownSyncBasedOnDownSyncQueueAsync()
		{
			if (Dorveren.MobileX.Common.Entities.DownSyncQueue.HasObjectsToProcess(CommonAppCore.DataConnection))
			{
				await StartSyncAsync( SyncAction.DownSyncBasedOnDownSyncQueue, false, true );
			}
		}

		/// <summary>
		/// Queues two background jobs: the metadata download and a completion job. The chain starts
		/// without a value, so each job creates the result list. When the connection cannot be
		/// acquired, the list stays empty, and BackgroundSyncFinished treats an empty list as
		/// success.
		/// </summary>
		public async Task StartDocumentMetaDataDownSyncAsync( List<DocumentMetaDataDownSyncQueue> businessObjects = null, bool startedManually = false, bool includeAutoDocumentDownload = true, bool refreshDocumentMetaDataQueue = false )
		{
			List<Job<List<BackgroundSyncServiceResult>>> documentMetaDataDownSyncJobs = new List<Job<List<BackgroundSyncServiceResult>>>();

			documentMetaDataDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "DownSyncDocumentMetaData", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}

				// make sure the connection is acquired
				if (!AcquireLnSyncConnection().IsSuccess)
				{
					return s;
				}

				// just make sure the worker got initialized
				if(!_documentDownSyncWorker.IsInitialized)
					_documentDownSyncWorker.Initialize(CommonAppCore.DataConnection, _documentTypeTemplateList ?? DocumentTemplateProvider());

				// finally start the downsync
				_documentDownSyncWorker.StartDownSyncMetaData(s, businessObjects, startedManually: startedManually, includeAutoDocumentDownload: includeAutoDocumentDownload, refreshDocumentMetaDataQueue: refreshDocumentMetaDataQueue);

				return s;
			}, JobQueue.BACKGROUND_SYNC_FLAG ) );

			documentMetaDataDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "Background Sync Process Completed", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}

				BackgroundSyncFinished( s, true );

				return s;
			}, JobQueue.BACKGROUND_SYNC_FLAG, JobQueue.JOB_COMPLETION_FLAG ) );

			CommonAppCore.JobQueue.AddJobs( documentMetaDataDownSyncJobs.ToArray() );
		}

		/// <summary>
		/// Queues four background jobs after a sync: document upload (which waits for pending jobs
		/// first), metadata download including automatic document download, image download, and the
		/// completion job that reports failures. Nothing is queued while signing out.
		/// </summary>
		public async Task StartBackgroundDownSyncFromEventAsync()
		{
			if (CommonAppCore.IsSigningOut)
			{
				return;
			}

			List<Job<List<BackgroundSyncServiceResult>>> backgroundDownSyncJobs = new List<Job<List<BackgroundSyncServiceResult>>>();

			backgroundDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "UpSyncDocuments", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}

				// make sure the connection is acquired
				if (!AcquireLnSyncConnection().IsSuccess)
				{
					return s;
				}

				// just make sure the worker got initialized
				if(!_documentUpSyncWorker.IsInitialized)
					_documentUpSyncWorker.Initialize(CommonAppCore.DataConnection, _documentTypeTemplateList ?? DocumentTemplateProvider());

				// finally start the upsync
				_documentUpSyncWorker.StartUpSyncDocument(s);

				return s;
			}, AFTER_SYNC, JobQueue.BACKGROUND_SYNC_FLAG, JobQueue.AWAIT_PENDING_BEFORE ) );

			backgroundDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "DownSyncDocumentMetaData", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}

				// make sure the connection is acquired
				if (!AcquireLnSyncConnection().IsSuccess)
				{
					return s;
				}

				// just make sure the worker got initialized
				if(!_documentDownSyncWorker.IsInitialized)
					_documentDownSyncWorker.Initialize(CommonAppCore.DataConnection, _documentTypeTemplateList ?? DocumentTemplateProvider());

				// finally start the downsync
				_documentDownSyncWorker.StartDownSyncMetaData(s, includeAutoDocumentDownload:true);

				return s;
			}, AFTER_SYNC, JobQueue.BACKGROUND_SYNC_FLAG ) );

			backgroundDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "DownSyncImages", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}

				// make sure the connection is acquired
				if (!AcquireLnSyncConnection().IsSuccess)
				{
					return s;
				}
				
				// start downsync
				var result = _imageWorker.DownloadImagesAsync(CommonAppCore.DataConnection, s, _downSyncJobTemplateList??DownSyncJobTemplateProvider() ).Result;
				
				return s;
			}, AFTER_SYNC , JobQueue.BACKGROUND_SYNC_FLAG  ) );

			backgroundDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "Background Sync Process Completed", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}

				BackgroundSyncFinished( s, true );

				return s;
			}, AFTER_SYNC , JobQueue.BACKGROUND_SYNC_FLAG, JobQueue.JOB_COMPLETION_FLAG ) );

			CommonAppCore.JobQueue.AddJobs( backgroundDownSyncJobs.ToArray() );
		}

		/// <summary>
		/// Both jobs carry CANCEL_BACKGROUND_SYNC_FLAG, and the download is tagged
		/// "DocumentDownSync". A null document list is passed on to StartDownSyncDocuments
		/// unchanged.
		/// </summary>
		public async Task StartDocumentDownSyncAsync( List<DocumentMetaData> documentMetaDataList = null )
		{
			// The JOB_COMPLETION_FLAG is used to ensure that only one job per DownSyncService-Instance can be added to the JobQueue at a time.
			List<Job<List<BackgroundSyncServiceResult>>> documentDownSyncJobs = new List<Job<List<BackgroundSyncServiceResult>>>();

			documentDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "DownSyncDocuments", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}

				// make sure the connection is acquired
				if (!AcquireLnSyncConnection().IsSuccess)
				{
					return s;
				}

				// just make sure the worker got initialized
				if(!_documentDownSyncWorker.IsInitialized)
					_documentDownSyncWorker.Initialize(CommonAppCore.DataConnection, _documentTypeTemplateList ?? DocumentTemplateProvider());

				// finally start the downsync
				_documentDownSyncWorker.StartDownSyncDocuments(s, documentMetaDataList, true);

				return s;
			}, JobQueue.CANCEL_BACKGROUND_SYNC_FLAG, JobQueue.BACKGROUND_SYNC_FLAG, "DocumentDownSync" ) );

			documentDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "Background Sync Process Completed", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}

				BackgroundSyncFinished( s, true );

				return s;
			}, JobQueue.CANCEL_BACKGROUND_SYNC_FLAG, JobQueue.BACKGROUND_SYNC_FLAG, JobQueue.JOB_COMPLETION_FLAG ) );

			CommonAppCore.JobQueue.AddJobs( documentDownSyncJobs.ToArray() );
		}

		/// <summary>
		/// Queues the label download and its completion job. A manual start first queues an empty
		/// job that carries BLOCK_FOREGROUND_JOBS_FLAG and CANCEL_BACKGROUND_SYNC_FLAG. Unlike the
		/// document workers, the label worker is initialized on every run. The completion job
		/// publishes the finish event only for manual runs.
		/// </summary>
		public async Task StartLabelDownSyncAsync(bool forceReading = false, bool startedManually = false)
		{
			// The JOB_COMPLETION_FLAG is used to ensure that only one job per DownSyncService-Instance can be added to the JobQueue at a time.
			var labelDownSyncJobs = new List<Job<List<BackgroundSyncServiceResult>>>();

			if (startedManually)
			{
				labelDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "DownSyncLabelsCancelBackGround", s =>
				{
					// make sure there is a data structure, even if there's no value
					if (s.Value == null)
					{
						s.Value = new List<BackgroundSyncServiceResult>();
					}

					return s;
				}, JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG, JobQueue.CANCEL_BACKGROUND_SYNC_FLAG, "LabelDownSync" ) );
			}

			labelDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "DownSyncLabels", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}
				
				if (CommonAppCore.IsSigningOut)
				{
					return s;
				}

				// make sure the connection is acquired
				if (!AcquireLnSyncConnection().IsSuccess)
				{
					return s;
				}

				// just make sure the worker got initialized
				_labelDownSyncWorker.Initialize( CommonAppCore.DataConnection );

				// finally start the downsync
				_labelDownSyncWorker.StartLabelDownSync( s, forceReading );

				return s;
			}, AFTER_SYNC, JobQueue.SYNC_FLAG, JobQueue.CHILD_JOB_BLOCK_FOREGROUND_JOBS_FLAG, JobQueue.AWAIT_PENDING_BEFORE, "LabelDownSync" ) );

			labelDownSyncJobs.Add( new Job<List<BackgroundSyncServiceResult>>( "Label Sync Process Completed", s =>
			{
				// make sure there is a data structure, even if there's no value
				if (s.Value == null)
				{
					s.Value = new List<BackgroundSyncServiceResult>();
				}
				
				if (CommonAppCore.IsSigningOut)
				{
					return s;
				}

				LabelSyncFinished(s, startedManually);

				return s;
			}, AFTER_SYNC, JobQueue.SYNC_FLAG, JobQueue.JOB_COMPLETION_FLAG ) );

			CommonAppCore.JobQueue.AddJobs( labelDownSyncJobs.ToArray() );
		}


		/// <summary>
		/// Queued after each SyncFinished message. The job's value is set to a placeholder object,
		/// and the job stops the wake lock.
		/// </summary>
		public async Task ReleaseWakeLockAfterSyncAsync()
		{
			CommonAppCore.JobQueue.AddJob( "ReleaseWakeLockAfterSync", s => 
			{
				if (s.Value == null)
				{
					s.Value = new object();
				}

				_commonPlatform.StopWakeLock();
				
				return s;
			}, AFTER_SYNC, JobQueue.SYNC_FLAG, JobQueue.AWAIT_PENDING_BEFORE, "ReleaseWakeLockAfterSync" );
		}

		/// <summary>
		/// Cancels the source of the latest StartSyncAsync. A sync started afterwards gets a new,
		/// uncancelled source.
		/// </summary>
		public void CancelSync()
		{
			_cancellationTokenSource.Cancel();
		}

		/// <summary>
		/// Builds and queues the job chain for one sync. It marks the sync as running, takes a wake
		/// lock and checks the network. A forced initial load, a queue-based action, a running long
		/// down sync or a null change-log StartTime leads to the single LongDownSync job, which
		/// only manual starts may run. Otherwise it queues up sync and/or DownSync jobs. Both
		/// completion jobs are always appended. The local result object is used only on the
		/// early-exit paths.
		/// </summary>
		private async Task StartSyncAsync( SyncAction syncAction = SyncAction.UpAndDownSync, bool forceInitialLoad = false, bool startedManually = false, string objectName = null, string objectKey = null, string[] selectedDownSyncJobs = null )
		{
			if (CommonAppCore.IsSigningOut)
			{
				return;
			}

			// Set here as well, because the public Start methods reach this without going through
			// a Consider method.
			SetExecutingSync( syncAction );

			_cancellationTokenSource = new CancellationTokenSource();

			SyncServiceResult result = new SyncServiceResult();
			result.IsInitialLoad = forceInitialLoad;
			result.OverallSyncStatus = SyncServiceStatus.Undetermined;

			List<Job<SyncServiceResult>> jobs = new List<Job<SyncServiceResult>>();
			SyncStatus upSyncStatus = null;

			// Published before any job runs, and always with a null status.
			CommonAppCore.EventBus.PublishAsync( new SyncStarted( this, upSyncStatus, IsInitialLoad: forceInitialLoad ) );

			if(_downSyncJobTemplateList==null)
			{
				_downSyncJobTemplateList = DownSyncJobTemplateProvider();
			}

			// Re-initialized on every start, so updated document templates are used. The
			// background jobs initialize these workers only when needed.
			if(_documentDownSyncWorker!=null)
			{
				_documentDownSyncWorker.Initialize(CommonAppCore.DataConnection, _documentTypeTemplateList ?? DocumentTemplateProvider());
			}

			if(_documentUpSyncWorker!=null)
			{
				_documentUpSyncWorker.Initialize(CommonAppCore.DataConnection, _documentTypeTemplateList ?? DocumentTemplateProvider());
			}

			LatestChangesLog latestChangesLogModel = LatestChangesLogParametersProvider();

			bool longDownSyncInProgress = LongDownSync.IsInProgress(CommonAppCore.DataConnection);

			// Released by the ReleaseWakeLockAfterSync job that the SyncFinished handler queues.
			// The early-exit paths publish SyncFinished too.
			_commonPlatform.StartWakeLock( "SyncService" );

			// DataConnection check is necessary here, in case the device lost its connection 
			//    after AutoSyncTimer decided to start sync service but before the first job ran
			if (!DataConnectionPresent(startedManually, result))
			{
				// DataConnectionPresent has already queued a job that runs SyncFinished. This call
				// also publishes SyncFinished at once and clears _executingSync.
				SyncFinishedBeforeStartingFirstJob( result );

				return;
			}

			// Example: a manual UpAndDownSync while the change log has no StartTime runs only the
			// LongDownSync job, so no up sync jobs are queued in that run.
			if ((forceInitialLoad || syncAction == SyncAction.DownSyncBasedOnDownSyncQueue) || longDownSyncInProgress || latestChangesLogModel.StartTime == null)
			{
				// Automatic starts never run the long down sync and end here without queuing jobs.
				if (!startedManually)
				{
					SyncFinishedBeforeStartingFirstJob( result );

					return;
				}

				// forced initial load clears the start date
				if (forceInitialLoad)
				{
					latestChangesLogModel.StartTime = null;
					Logger.Sync( "InitialLoad is forced!" );
				}

				string jobName = "LongDownSync";
				// Long down sync job. It skips on an earlier error or a sign-out and fetches the
				// full change log. It then chooses between a fresh initial load, a queue-based
				// refresh or resuming an interrupted run. It downloads and parses the
				// InitialDownSync templates of the queued objects and requeues period objects. It
				// follows dependencies and marks the remaining templates as done. Only on success
				// does it close the LongDownSync record and handle the backend id.
				jobs.Add( new Job<SyncServiceResult>( jobName, s =>
				{
					// skip job if there was a technical or logical error or a connection problem
					if (s.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
					{
						return s;
					}

					if (CommonAppCore.IsSigningOut)
					{
						return s;
					}

					// The initial-load activity is used when the load is forced or when the
					// interrupted long down sync was itself an initial load.
					s.Value.LnWebConnectionResult = AcquireLnSyncConnection(forceInitialLoad || (longDownSyncInProgress && LongDownSync.GetInProgress( CommonAppCore.DataConnection ).InitialLoad));

					LatestChangesLog longDownSyncLatestChangesLog = LatestChangesLogParametersProvider();
					// Uses a fresh model with StartTime null so the backend returns the full
					// change log.
					s = RetrieveSyncMetaDataForDownSyncQueue( s, longDownSyncLatestChangesLog );

					if (s.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
					{
						return s;
					}

					if (s.AdditionalData.Count > 0)
					{
						longDownSyncLatestChangesLog = (LatestChangesLog) s.AdditionalData["LatestChangesLog"];
					}

					// Reached only because StartTime was null. The job continues only if the
					// backend reports an initial load; otherwise it returns with nothing done.
					// forceInitialLoad and longDownSyncInProgress are captured locals, so changing
					// them here affects the rest of this job.
					if (!forceInitialLoad && syncAction != SyncAction.DownSyncBasedOnDownSyncQueue && !longDownSyncInProgress)
					{
						if (s.Value.IsInitialLoad)
						{
							forceInitialLoad = true;
						}
						else
						{
							return s;
						}
					}

					if (forceInitialLoad)
					{
						// Clears DownSyncQueue and adds every template that is not up-only. The
						// in-progress record is then removed so the next step starts a new long
						// down sync.
						FillDownSyncQueueForInitialLoad();

						LongDownSync.RemoveInProgress( CommonAppCore.DataConnection );
						longDownSyncInProgress = false;
					}

					if (!longDownSyncInProgress)
					{
						if (forceInitialLoad)
						{
							// Drops and recreates all sync and app tables. A status at or above
							// ConnectionError ends the job before the LongDownSync record is
							// created.
							RenewTables( s );

							if (s.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
							{
								return s;
							}
						}
						else if (syncAction == SyncAction.DownSyncBasedOnDownSyncQueue)
						{
							// For a queue-based refresh, only the tables of the queued objects are
							// recreated and their DownSyncCache rows deleted.
							RecreateTablesBasedOnDownSyncQueue( s );

							if (s.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
							{
								return s;
							}

							ClearDownSyncCacheBasedOnDownSyncQueue( s );

							if (s.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
							{
								return s;
							}
						}

						// Records the new long down sync at the backend's end time, which must be
						// set, since .Value is read. From here on, an interrupted run is resumed
						// by the next manual sync through the else branch.
						LongDownSync.StartNew( CommonAppCore.DataConnection, longDownSyncLatestChangesLog.EndTime.Value, forceInitialLoad );
						
						if (forceInitialLoad && Entity.PKS != 1)
						{
							// Only on an initial load, right after RenewTables recreated the
							// tables, and only when Entity.PKS is not already 1.
							Entity.SetPrimaryKeySeparator(CommonAppCore.DataConnection, '\u0001');
						}
					}
					else
					{
						// Resuming an interrupted long down sync: the tables of the objects still
						// in DownSyncQueue are recreated and their DownSyncCache rows deleted
						// before they are downloaded again.
						RecreateTablesBasedOnDownSyncQueue( s );

						if (s.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
						{
							return s;
						}

						ClearDownSyncCacheBasedOnDownSyncQueue( s );

						if (s.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
						{
							return s;
						}
					}

					// A resumed run keeps the server end time stored when the long down sync
					// started, instead of the one just fetched.
					LongDownSync longDownSync = LongDownSync.GetInProgress( CommonAppCore.DataConnection );
					longDownSyncLatestChangesLog.EndTime = longDownSync.ServerEndTime;

					s.Value.IsLongDownSync = true;

					// The DownSynchronizing status row's Id becomes the status id for the
					// dependent down sync. It is 0 when no row is returned.
					upSyncStatus = SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, upSyncStatus, SyncStatus.Type.DownSync, DownSyncAction.ObjectsFromDownSyncQueue.EnumToLnString(), SyncServiceStatus.DownSynchronizing, latestChangesLogModel );

					int downSyncStatusId = upSyncStatus?.Id ?? 0;

					// Downloads only the InitialDownSync templates whose tables are listed in
					// DownSyncQueue. The call blocks until the worker finishes.
					var jobResult = _downSyncWorker.DownSyncAsync( jobName, longDownSyncLatestChangesLog?.SyncObjects, 0, GetDownSyncQueueJobTemplateList().Where(x => x.InitialDownSync).ToList(), _cancellationTokenSource, DownSyncAction.ObjectsFromDownSyncQueue, true, startedManually:startedManually ).Result;

					// An empty download counts as success, so the parse step and the dependent
					// down sync still run.
					if (jobResult.Status == SyncServiceStatus.NoSyncData)
					{
						jobResult.Status = SyncServiceStatus.Success;
					}

					// skip if there was a technical or logical error or a connection problem
					if (jobResult.Status == SyncServiceStatus.Success)
					{
						jobResult = _parseWorker.ParseAsync( jobName, null, 0, GetDownSyncQueueParseJobTemplateList().Where(x => x.InitialDownSync).ToList(), _cancellationTokenSource, SyncAction.DownSyncBasedOnDownSyncQueue, true, startedManually:startedManually ).Result;
					}

					// Runs whatever the download status. For each queued template with a period,
					// the stored period is deleted and the objects of the current period are
					// queued again.
					foreach (DownSyncJobTemplate downSyncJobTemplate in GetDownSyncQueueJobTemplateList().Where(x => x.GetPeriodCallback != null))
					{
						SyncPeriod.DeleteSyncPeriod(CommonAppCore.DataConnection, downSyncJobTemplate.JobName);
						var period = downSyncJobTemplate.GetPeriodCallback.Invoke();
						if (downSyncJobTemplate.HandlePeriodChangeCallback != null)
						{
							var periodSyncObjects = downSyncJobTemplate.HandlePeriodChangeCallback.Invoke(downSyncJobTemplate, period);
							DownSyncObjectQueue.AddSyncObjectsInTransaction(CommonAppCore.DataConnection, periodSyncObjects, downSyncJobTemplate);
						}
					}

					// skip if there was a technical or logical error or a connection problem
					if (jobResult.Status == SyncServiceStatus.Success)
					{
						// initialLoad true makes the dependent down sync generate dependencies
						// from all local objects, not only parsed ones, and skip collecting
						// processed entities.
						jobResult = DependentDownSyncJob( jobName, downSyncStatusId, startedManually, true );
						if (jobResult.Status == SyncServiceStatus.NoSyncData)
						{
							jobResult.Status = SyncServiceStatus.Success;
						}
					}

					if (jobResult.Status == SyncServiceStatus.Success)
					{
						// Templates without InitialDownSync are not downloaded in this job. They
						// are only marked as updated, downsynced and parsed, so their
						// DownSyncQueue entries are completed.
						var syncJobTemplates = GetDownSyncQueueJobTemplateList().Where(x => !x.InitialDownSync).ToList();
						syncJobTemplates.AddRange(GetDownSyncQueueParseJobTemplateList().Where(x => !x.InitialDownSync).ToList());
						foreach(var syncJobTemplate in syncJobTemplates)
						{
							FeatureDataUpdate.SetObjectsUpdated(CommonAppCore.DataConnection, syncJobTemplate.JobName);

							DownSyncQueue.SetStatusToDownSynced(CommonAppCore.DataConnection, syncJobTemplate.XmlParseJobTemplate.TableName, jobResult.SyncJobStatusId);
							DownSyncQueue.SetStatusToParsed(CommonAppCore.DataConnection, syncJobTemplate.XmlParseJobTemplate.TableName);
						}
					}

					// Feature flags are refreshed whatever the status, since tables may have
					// changed.
					FeatureActive.Instance.Refresh();

					upSyncStatus = SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, upSyncStatus, SyncStatus.Type.DownSync, DownSyncAction.ObjectsFromDownSyncQueue.EnumToLnString(), jobResult.Status, latestChangesLogModel );

					// An initial load also records an AllData down sync status that carries the
					// long down sync change log.
					if (longDownSync.InitialLoad)
					{
						SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.DownSync, DownSyncAction.AllData.EnumToLnString(), jobResult.Status, longDownSyncLatestChangesLog );
					}

					UpdateSyncServiceResult( s.Value, SyncAction.DownSync, jobResult, "LongDownSyncJob" );

					if (jobResult.Status == SyncServiceStatus.Success)
					{
						// Only success closes the LongDownSync record and marks the full data
						// download as done. After a failure the record stays open, and the next
						// manual sync resumes it.
						longDownSync.End( CommonAppCore.DataConnection );
						FullDataDownload.OnFullDataDownloadExecutedSuccessfully(CommonAppCore.DataConnection);

						HandleBackendId(s);
					}

					return s;
				}, JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG, JobQueue.CANCEL_BACKGROUND_SYNC_FLAG ) );
			}
			else if (syncAction == SyncAction.DownSync || syncAction == SyncAction.UpAndDownSync || syncAction == SyncAction.UpSync || syncAction == SyncAction.Parse)
			{
				bool isSingleObject = objectName != null && objectKey != null;

				if (syncAction == SyncAction.UpSync || syncAction == SyncAction.UpAndDownSync)
				{
					// Runs the pending submit methods first, so their results are in place before
					// the UpSync job runs.
					jobs.Add( new Job<SyncServiceResult>( "Process Submit Methods", s =>
					{
						if (CommonAppCore.IsSigningOut)
						{
							return s;
						}

						s = CommonAppCore.EntityExecutionFactory.ProcessSubmitMethods( s, null );

						return s;
					}, JobQueue.SYNC_FLAG, JobQueue.CANCEL_BACKGROUND_SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG ) );

					// Up sync job. It skips on an earlier error or a sign-out and makes sure a
					// connection exists. It writes an UpSynchronizing status row, uploads, updates
					// the row with the result, and merges the result into the overall status.
					jobs.Add( new Job<SyncServiceResult>( "UpSync", s =>
					{
						// skip job if there was a technical or logical error or a connection problem
						if (s.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError || CommonAppCore.IsSigningOut)
						{
							return s;
						}

						// A null connection result counts as success here, so the connection is
						// acquired. An earlier failed result is kept, and the check below ends the
						// job.
						if (s.Value.LnWebConnectionResult?.IsSuccess ?? true)
						{
							s.Value.LnWebConnectionResult = AcquireLnSyncConnection();
						}

						if (!s.Value.LnWebConnectionResult.IsSuccess)
						{
							return s;
						}

						upSyncStatus = SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.UpSync, "", SyncServiceStatus.UpSynchronizing );

						// Blocks until the upload finishes. The status row's Id ties the upload to
						// its log entry.
						SyncJobResult syncJobResult = _upSyncWorker.UpSyncAsync( _downSyncJobTemplateList, upSyncStatus.Id.GetValueOrDefault(), _cancellationTokenSource, startedManually, objectName, objectKey ).Result;

						upSyncStatus = SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, upSyncStatus, SyncStatus.Type.UpSync, "", syncJobResult.Status );

						UpdateSyncServiceResult( s.Value, SyncAction.UpSync, syncJobResult, "UpSyncJob" );

						if (syncJobResult.Status == SyncServiceStatus.Success || syncJobResult.Status == SyncServiceStatus.NoSyncData)
						{
							// save time of completed upsync for keeping time interval
							if (!isSingleObject)
							{
								// A single-object upload does not reset the interval, so the next
								// full up sync stays due.
								CommonAppCore.CommonProfileEnvironmentSettings.LastUpSyncTime = DateTime.UtcNow;
							}
						}

						return s;
					}, r =>
					{
						// Runs after the UpSync job and publishes UpSyncFinished with the up sync
						// status.
						UpSyncCompleted( r );
					}, JobQueue.SYNC_FLAG, JobQueue.CANCEL_BACKGROUND_SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG ) );
				}

				string jobName = "DownSync";
				// DownSync job. It may fetch the change-log metadata and download changed or
				// queued objects. It then parses the cache, follows dependencies, and cleans up
				// old logs once a day. The flags below decide which steps run.
				jobs.Add( new Job<SyncServiceResult>( jobName, s =>
				{
					if (s.Value == null)
					{
						s.Value = new SyncServiceResult();
					}
					
					if (syncAction == SyncAction.UpSync)
					{
						// skip job if there was a connection problem 
						if (s.Value.UpSyncStatus == SyncServiceStatus.Success)
						{
							// A manual UpSync becomes an up and down sync only after a successful
							// upload. Otherwise the job ends here and nothing is downloaded or
							// parsed. syncAction is a captured parameter, so the change applies to
							// the rest of this job.
							syncAction = SyncAction.UpAndDownSync;
						}
						else
						{
							return s;
						}
					}

					if(_downSyncJobTemplateList==null)
					{
						_downSyncJobTemplateList = DownSyncJobTemplateProvider();
					}

					int jobSeed = 0;

					bool fullDataDownloadPending = FullDataDownload.IsFullDataDownloadNeeded(CommonAppCore.DataConnection);
					// Example: UpAndDownSync for all objects with no full download pending sets
					// all three flags. A single-object DownSync skips the metadata but downloads
					// the object. A pending full data download or a Parse action skips both
					// download steps. Parse also skips the dependent down sync, so only parsing
					// runs.
					bool shouldStartMetaDataSync = (syncAction == SyncAction.DownSync || syncAction == SyncAction.UpAndDownSync) && !isSingleObject && !fullDataDownloadPending;
					bool shouldStartModifyDataSync = (syncAction == SyncAction.DownSync || syncAction == SyncAction.UpAndDownSync) && (shouldStartMetaDataSync || isSingleObject);
					bool mayStartDependentDownSync = (syncAction == SyncAction.DownSync || syncAction == SyncAction.UpAndDownSync);

					if (mayStartDependentDownSync)
					{
						// make sure a connection is acquired
						if (s.Value.LnWebConnectionResult?.IsSuccess ?? true)
						{
							// Reuses an earlier failed connection result instead of reconnecting.
							// A failure below switches off all three download steps.
							s.Value.LnWebConnectionResult = AcquireLnSyncConnection();
						}

						// if there is an intermittent connection issue, don't start the next job
						if (!s.Value.LnWebConnectionResult.IsSuccess)
						{
							shouldStartMetaDataSync = false;
							shouldStartModifyDataSync = false;
							mayStartDependentDownSync = false;
						}
					}

					SyncServiceResult storedSyncServiceResult = null;

					if (shouldStartMetaDataSync)
					{
						if (syncAction == SyncAction.UpSync || syncAction == SyncAction.UpAndDownSync)
						{
							// give some time to finish post processing of upsync
							Thread.Sleep( 1000 );
						}

						// Replaces the model with the backend's change log when the status stays
						// below ConnectionError. The result is kept so the download step can see
						// whether the fetch failed.
						s = RetrieveSyncMetaData( s, latestChangesLogModel );
						storedSyncServiceResult = s.Value;

						if (s.Value.OverallSyncStatus < SyncServiceStatus.ConnectionError)
						{
							latestChangesLogModel = (LatestChangesLog) s.AdditionalData["LatestChangesLog"];

							bool isInitialLoad = (bool) s.AdditionalData["IsInitialLoad"];

							if (isInitialLoad)
							{
								// The backend demands a full reload. Nothing from this change log
								// is downloaded; the user is told through
								// FullDataDownloadRequired.
								FullDataDownload.SetFullDataDownloadNeeded(CommonAppCore.DataConnection, "RequiredByBackend");

								CommonAppCore.EventBus.Publish(new FullDataDownloadRequired(this, CommonAppCore.MessageDictionary["FullDataDownloadRequired"]));
							}
							else if (latestChangesLogModel != null)
							{
								// Stores deletes and synthetic records directly and queues period
								// changes. Only the objects that need downloading are kept in the
								// model.
								latestChangesLogModel.SyncObjects = ProcessAndFilterLatestChangeLogKeyList( jobName, _downSyncJobTemplateList, latestChangesLogModel.SyncObjects, jobSeed );

								if(CommonAppCore.CommonProfileEnvironmentSettings.BackgroundSync)
								{
									// In background mode the download objects were queued in
									// DownSyncObjectQueue instead of being downloaded here, so the
									// status and LastDownSyncTime are recorded right away.
									// Otherwise they are recorded after a successful download
									// below.
									SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.DownSync, DownSyncAction.AllData.EnumToLnString(), s.Value.OverallSyncStatus, latestChangesLogModel );
									CommonAppCore.CommonProfileEnvironmentSettings.LastDownSyncTime = DateTime.UtcNow;
								}
							}
						}
					}

					if (shouldStartModifyDataSync)
					{
						// The download is skipped only when the metadata fetch ran and failed.
						if (!shouldStartMetaDataSync || storedSyncServiceResult.OverallSyncStatus < SyncServiceStatus.ConnectionError)
						{
							bool isSingleCallback = false;
							List<SyncObject> syncObjects = null;

							if (isSingleObject)
							{
								// A single object is built from the given name and key. The
								// DownSyncObjectQueue is not touched in that case.
								syncObjects = new List<SyncObject> { SynchronizationObjectsHelper.ConvertObjectNameAndPrimaryKeyToSyncObject( objectName, objectKey, _downSyncJobTemplateList ) };
							}
							else
							{
								syncObjects = SynchronizationObjectsHelper.ConvertDownSyncObjectsToSyncObjects( DownSyncObjectQueue.GetObjects( CommonAppCore.DataConnection ), _downSyncJobTemplateList );

								if (syncObjects.Count > 0)
								{
									// A non-empty queue sets updateDownSyncObjectQueue for the
									// worker.
									isSingleCallback = true;
								}

								// if not background sync, add objects retrieved from LatestChangesLog to 
								// DownSyncObjectQueue that were just parsed. Applies only for complete data sets(!),
								// not for single objects 
								if (!CommonAppCore.CommonProfileEnvironmentSettings.BackgroundSync && shouldStartMetaDataSync)
								{
									syncObjects.AddRange( latestChangesLogModel.SyncObjects );
								}
							}

							if (syncObjects.Count > 0)
							{
								// Blocks until all collected objects are downloaded. An empty
								// download counts as success.
								SyncJobResult dependentDownSyncJob = _downSyncWorker.DownSyncAsync( jobName, syncObjects, jobSeed, _downSyncJobTemplateList, _cancellationTokenSource, DownSyncAction.AllData, false, startedManually:startedManually, updateDownSyncObjectQueue:isSingleCallback ).Result;

								if (dependentDownSyncJob.Status == SyncServiceStatus.NoSyncData)
								{
									dependentDownSyncJob.Status = SyncServiceStatus.Success;
								}

								if (dependentDownSyncJob.Status == SyncServiceStatus.Success)
								{
									// Records the down sync time only when the change log was
									// fetched in this run and not in background mode, since
									// background mode already recorded it above.
									if(!CommonAppCore.CommonProfileEnvironmentSettings.BackgroundSync && shouldStartMetaDataSync)
									{
										SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.DownSync, DownSyncAction.AllData.EnumToLnString(), s.Value.OverallSyncStatus, latestChangesLogModel );
										CommonAppCore.CommonProfileEnvironmentSettings.LastDownSyncTime = DateTime.UtcNow;
									}
								}

								UpdateSyncServiceResult( s.Value, SyncAction.DownSync, dependentDownSyncJob, "DownSyncJob" );
							}
						}
					}

					// Parsing always runs, even for Parse actions or when downloads were skipped,
					// so cached items waiting to be parsed are processed.
					var parseResult = _parseWorker.ParseAsync( jobName, null, jobSeed, _downSyncJobTemplateList, _cancellationTokenSource, SyncAction.DownSync, false, startedManually:startedManually, objectName:objectName, objectKey:objectKey ).Result;

					// Entities are added before the result is merged, because
					// UpdateSyncServiceResult uses the entity count to decide between NoSyncData
					// and Success.
					s.Value.DownSyncEntities.AddRange( parseResult.ProcessedEntities );
					UpdateSyncServiceResult( s.Value, SyncAction.DownSync, parseResult, "ParseJob" );

					if (mayStartDependentDownSync)
					{
						// Follows dependencies of the newly parsed items. An empty result counts
						// as success.
						SyncJobResult dependentDownSyncJob = DependentDownSyncJob( jobName, jobSeed, startedManually );
						if (dependentDownSyncJob.Status == SyncServiceStatus.NoSyncData)
						{
							dependentDownSyncJob.Status = SyncServiceStatus.Success;
						}

						UpdateSyncServiceResult( s.Value, SyncAction.DownSync, dependentDownSyncJob, "DependentSYncJob" );
					}

					// A null SyncLogRetentionDays makes the lifted comparison false, so cleanup
					// never runs without a retention value.
					if (_lastRemoveOldSyncLogEntries.AddDays( 1 ) < DateTime.UtcNow && CommonAppCore.CommonProfileEnvironmentSettings.SyncLogRetentionDays > 0)
					{
						RemoveOldSyncLogEntries();
						_lastRemoveOldSyncLogEntries = DateTime.UtcNow;
					}

					return s;
				}, JobQueue.SYNC_FLAG, JobQueue.CANCEL_BACKGROUND_SYNC_FLAG, JobQueue.CHILD_JOB_BLOCK_FOREGROUND_JOBS_FLAG ) );
			}

			// Both completion jobs are appended for every branch. Even when neither branch
			// applies, for example SyncAction.None, DownSyncFinished and SyncFinished are still
			// published.
			jobs.Add( new Job<SyncServiceResult>( "DownSync Process Completed", s =>
			{
				DownSyncCompleted( s );

				return s;
			}, JobQueue.SYNC_FLAG ) );

			jobs.Add( new Job<SyncServiceResult>( "Sync Process Completed", s =>
			{
				SyncFinished( s, startedManually );

				return s;
			}, JobQueue.SYNC_FLAG ) );

			// Checked again right before queuing, since a sign-out may have begun while the chain
			// was being built.
			if (CommonAppCore.IsSigningOut)
			{
				SyncFinishedBeforeStartingFirstJob( result );

				return;
			}

			// The chain starts with a fresh result object. The local result is not used by any
			// queued job.
			CommonAppCore.JobQueue.AddJobs( new SyncServiceResult(), jobs.ToArray() );
		}

		/// <summary>
		/// Early exit used before any job is queued. It publishes SyncFinished, which triggers the
		/// wake-lock release, and clears the running marker. The timer is not rearmed here.
		/// </summary>
		private void SyncFinishedBeforeStartingFirstJob( SyncServiceResult result )
		{
			CommonAppCore.EventBus.PublishAsync( new SyncFinished( this, result ) );
			SetExecutingSync( SyncAction.None );
		}


		/// <summary>
		/// Delegates metadata retrieval to the subclass.
		/// </summary>
		private JobResult<SyncServiceResult> RetrieveSyncMetaData( JobResult<SyncServiceResult> jobResult, LatestChangesLog latestChangesLogModel )
		{
			return AppRetrieveSyncMetaData( jobResult, latestChangesLogModel );
		}


		/// <summary>
		/// Skips when the status is already at or above ConnectionError, except LogicalError, and
		/// during sign-out. It requests the change log and blocks until the answer arrives.
		/// Exceptions are caught and their messages kept. On success the backend model and its
		/// initial-load flag go into AdditionalData. Otherwise the status becomes SystemError with
		/// either the exception text or the response failure text.
		/// </summary>
		public JobResult<SyncServiceResult> RetrieveSyncMetaData<T>( JobResult<SyncServiceResult> jobResult, T latestChangesLogModel ) where T : LatestChangesLog, new()
		{
			if (jobResult.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError && jobResult.Value.OverallSyncStatus != SyncServiceStatus.LogicalError)
			{
				return jobResult;
			}

			if (CommonAppCore.IsSigningOut)
			{
				return jobResult;
			}

			SyncServiceResult syncServiceResult = jobResult.Value;

			LnBdeResponseData<T> dataArea = new LnBdeResponseData<T>();

			MessageResult messageResult = null;

			try
			{
				dataArea = RequestLatestChangesLogDataAsync( latestChangesLogModel ).Result;
			}
			catch (ServerException e)
			{
				Logger.Error( e );
				messageResult = MessageResult.GetMessageResult( e );
			}
			catch (AggregateException e)
			{
				foreach (Exception inner in e.Flatten().InnerExceptions)
				{
					Logger.Error( inner );
				}

				messageResult = MessageResult.GetMessageResult( e );
			}
			catch (Exception e)
			{
				Logger.Error( e );
				messageResult = MessageResult.GetMessageResult( e );
			}
			finally
			{
				if (dataArea.IsSuccess && dataArea.QueryResponse.DataArea != null)
				{
					// Reads the initial-load flag from the first record, so a successful response
					// is expected to contain at least one. A missing flag counts as false.
					bool isInitialLoad = dataArea.QueryResponse.DataArea.First().InitialLoad.GetValueOrDefault();
					jobResult.Value.IsInitialLoad = isInitialLoad;

					jobResult.AdditionalData["LatestChangesLog"] = dataArea.QueryResponse.BdeModel;
					jobResult.AdditionalData["IsInitialLoad"] = isInitialLoad;
				}
				else
				{
					syncServiceResult.OverallSyncStatus = SyncServiceStatus.SystemError;

					if (messageResult != null)
					{
						StringBuilder innerMesage = new StringBuilder();
						// The message and inner message are joined by a line break.
						innerMesage.Append( messageResult.Message ).AppendLine().Append( messageResult.InnerMessage );
						syncServiceResult.Message = innerMesage.ToString();
					}
					else
					{
						syncServiceResult.Message = dataArea.GetBdeResponseFailureMessage();
					}
				}
			}

			if (syncServiceResult.OverallSyncStatus == SyncServiceStatus.NoConnection)
			{
				SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.DownSync, "", SyncServiceStatus.NoConnection, latestChangesLogModel );
			}

			return jobResult;
		}

		/// <summary>
		/// Clearing StartTime asks the backend for the full change log instead of the changes since
		/// the last sync.
		/// </summary>
		private JobResult<SyncServiceResult> RetrieveSyncMetaDataForDownSyncQueue( JobResult<SyncServiceResult> jobResult, LatestChangesLog latestChangesLogModel )
		{
			latestChangesLogModel.StartTime = null;
			return RetrieveSyncMetaData( jobResult, latestChangesLogModel );
		}

		/// <summary>
		/// Drops and recreates all sync tables, then the app-specific tables. A status row is
		/// written before and after, so the log shows the cleaning in progress and then done.
		/// </summary>
		private JobResult<SyncServiceResult> RenewTables( JobResult<SyncServiceResult> jobResult )
		{
			if (jobResult.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError && jobResult.Value.OverallSyncStatus != SyncServiceStatus.LogicalError)
			{
				return jobResult;
			}

			if (CommonAppCore.IsSigningOut)
			{
				return jobResult;
			}

			Logger.Sync( "Drop and create all local tables." );

			DatabaseMaintenance.MaintainSyncTables( CommonAppCore.DataConnection, true );

			SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.DownSync, "", SyncServiceStatus.CleanDatabase );

			CommonAppCore.CreateAppSpecificTables( true );

			SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.DownSync, "", SyncServiceStatus.DatabaseCleaned );
			return jobResult;
		}

		/// <summary>
		/// Reads the change log that the metadata fetch stored in AdditionalData, so it must run
		/// after RetrieveSyncMetaData. It writes a PartiallyCleanDatabase status before recreating
		/// the tables and DatabaseCleaned afterwards.
		/// </summary>
		private JobResult<SyncServiceResult> RecreateTablesBasedOnDownSyncQueue( JobResult<SyncServiceResult> jobResult )
		{
			if (jobResult.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
			{
				return jobResult;
			}
			Logger.Sync( "Recreate all tables of the objects in the DownSyncQueue." );

			LatestChangesLog latestChangesLogModel = (LatestChangesLog) jobResult.AdditionalData["LatestChangesLog"];

			SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.DownSync, DownSyncAction.ObjectsFromDownSyncQueue.EnumToLnString(), SyncServiceStatus.PartiallyCleanDatabase, latestChangesLogModel );

			DoRecreateTablesBasedOnDownSyncQueue( CommonAppCore.DataConnection );

			SyncStatus.UpdateSyncStatus( CommonAppCore.DataConnection, null, SyncStatus.Type.DownSync, DownSyncAction.ObjectsFromDownSyncQueue.EnumToLnString(), SyncServiceStatus.DatabaseCleaned, latestChangesLogModel );

			return jobResult;
		}

		private void DoRecreateTablesBasedOnDownSyncQueue( IDataConnection dataConnection )
		{
			var objectsToDownSync = DownSyncQueue.GetObjectsToDownSync(CommonAppCore.DataConnection);
			XmlParseJobTemplate jobTemplate;
			// For each object still to be downloaded, its parse template is looked up by table
			// name and its table tree is recreated.
			foreach (DownSyncQueue downSyncQueue in objectsToDownSync)
			{
				jobTemplate = XmlParseJobTemplate.GetTemplateForTable( downSyncQueue.ObjectName );
				CreateTablesRecursively( dataConnection, jobTemplate );
			}
		}

		/// <summary>
		/// Recreates the table and its history table for the template, then recurses into each
		/// sub-job template, so child tables are rebuilt too.
		/// </summary>
		private void CreateTablesRecursively( IDataConnection dataConnection, XmlParseJobTemplate jobTemplate )
		{
			Logger.Sync( "Recreate table (and related history table): ", jobTemplate.TableName );

			CommonAppCore.EntityExecutionFactory.ExecuteCreateTableMethod( dataConnection, jobTemplate.TableName, true );
			CommonAppCore.EntityExecutionFactory.ExecuteCreateTableAndHistoryTableMethod(dataConnection, jobTemplate.TableName, true);

			if (jobTemplate.SubJobs != null)
			{
				foreach (XmlParseJobTemplate subJobTemplate in jobTemplate.SubJobs)
				{
					CreateTablesRecursively( dataConnection, subJobTemplate );
				}
			}
		}

		/// <summary>
		/// Deletes the cached rows of each object still in DownSyncQueue with one parameterized
		/// DELETE per object, so stale cache entries are not parsed after the tables were
		/// recreated.
		/// </summary>
		private JobResult<SyncServiceResult> ClearDownSyncCacheBasedOnDownSyncQueue( JobResult<SyncServiceResult> jobResult )
		{
			if (jobResult.Value.OverallSyncStatus >= SyncServiceStatus.ConnectionError)
			{
				return jobResult;
			}
			Logger.Sync( "ClearDownSyncCacheBasedOnDownSyncQueue" );
			// clear the DownSyncCache of the objects to downSync
			var downSyncQueueEntries = DownSyncQueue.GetObjectsToDownSync( CommonAppCore.DataConnection );
			foreach (var downSyncQueueEntry in downSyncQueueEntries)
			{
				DataCommand downSyncCleanupCommand = new DataCommand(CommonAppCore.DataConnection, "DELETE FROM DownSyncCache WHERE [ObjectName] = @objectname ");
				downSyncCleanupCommand.Bind("@objectname", downSyncQueueEntry.ObjectName);
				downSyncCleanupCommand.ExecuteNonQuery();
				Logger.Sync("Deleted all DownSyncCache of object: ", downSyncQueueEntry.ObjectName);
			}
			return jobResult;
		}

		/// <summary>
		/// Downloads objects that parsed items depend on, in rounds until none are left. Round 0
		/// uses the generated dependencies plus DownSyncObjectQueue. Example: orders A and B lead
		/// to customer C, and the next round yields C again plus nothing new; C is removed as
		/// already downloaded and the loop ends after two rounds. The first failing download or
		/// parse ends the loop with that status.
		/// </summary>
		private SyncJobResult DependentDownSyncJob( string jobName, int syncStatusId, bool startedManually, bool initialLoad = false )
		{
			SynchronizationDict synchronizationDict = GenerateDependentDownSync( CommonAppCore.DataConnection, _downSyncJobTemplateList,
				initialLoad ? null : DownSyncCache.GetParsedItemsDict( CommonAppCore.DataConnection ) );

			List<DownSyncObjectQueue> downSyncObjects = DownSyncObjectQueue.GetObjects( CommonAppCore.DataConnection );
			int dependentObjectsCount = downSyncObjects.Count;
			synchronizationDict.AddDict( SynchronizationObjectsHelper.ConvertDownSyncObjectsToSyncchronizationDict( downSyncObjects ) );

			Logger.Info( string.Format( "Retrieved {0} local sync objects. Iteration {1}", synchronizationDict.Count(), 0 ) );

			SyncJobResult overallDependentDownSyncJob = new SyncJobResult();
			SyncJobResult dependentDownSyncJob = null;

			SynchronizationDict alreadyDownloadedObjects = new SynchronizationDict();
			int iterationCount = 0;
			while (synchronizationDict.Count() > 0)
			{
				// Blocks until this round's download finishes. The status id ties the round to its
				// log entry.
				dependentDownSyncJob = _downSyncWorker.DownSyncAsync( jobName, SynchronizationObjectsHelper.ConvertSynchronizationDictToSyncObjects( synchronizationDict, _downSyncJobTemplateList ), syncStatusId, _downSyncJobTemplateList, _cancellationTokenSource, DownSyncAction.AllData, false, startedManually:startedManually ).Result;

				if (dependentDownSyncJob.Status != SyncServiceStatus.Success)
				{
					// NoSyncData after a successful round means everything was already fetched, so
					// the overall result stays Success.
					if (overallDependentDownSyncJob.Status == SyncServiceStatus.Success && dependentDownSyncJob.Status == SyncServiceStatus.NoSyncData)
					{
						overallDependentDownSyncJob.Status = SyncServiceStatus.Success;
						break;
					}

					overallDependentDownSyncJob.Status = dependentDownSyncJob.Status;

					break;
				}

				// Parses what this round downloaded before dependencies are generated again from
				// the parsed items.
				dependentDownSyncJob = _parseWorker.ParseAsync( jobName, null, syncStatusId, _downSyncJobTemplateList, _cancellationTokenSource, SyncAction.DownSync, false, startedManually:startedManually ).Result;

				if (dependentDownSyncJob.Status != SyncServiceStatus.Success)
				{
					overallDependentDownSyncJob.Status = dependentDownSyncJob.Status;
					break;
				}
				else
				{
					overallDependentDownSyncJob.Status = dependentDownSyncJob.Status;

					if (!initialLoad)
					{
						// Processed entities are collected only outside an initial load, where
						// they can be reported to the caller.
						overallDependentDownSyncJob.AddProcessedEntities( dependentDownSyncJob.ProcessedEntities );
					}
				}
				// Everything requested so far is remembered and removed from later rounds, so no
				// key is downloaded twice.
				alreadyDownloadedObjects.AddDict( synchronizationDict );
				iterationCount++;

				synchronizationDict = GenerateDependentDownSync( CommonAppCore.DataConnection, _downSyncJobTemplateList, initialLoad ? null : DownSyncCache.GetParsedItemsDict( CommonAppCore.DataConnection ) );
				synchronizationDict.RemoveDict( alreadyDownloadedObjects );

				Logger.Info( string.Format( "Retrieved {0} local sync objects. Iteration {1}", synchronizationDict.Count(), iterationCount ) );
			}

			Logger.Info( string.Format( "Dependent sync ended after iteration {0} with status {1}", iterationCount, overallDependentDownSyncJob.Status.ToString() ) );

			// flag to reset the sync state for child blocks
			if (overallDependentDownSyncJob.Status == SyncServiceStatus.Success && !initialLoad)
			{
				// After success outside an initial load, parsed cache rows are marked processed,
				// so the next run does not generate dependencies from them again.
				DownSyncCache.UpdateParsedCachedObjectsToProcessed( CommonAppCore.DataConnection );
			}

			return overallDependentDownSyncJob;
		}

		/// <summary>
		/// Splits change-log entries by template. Only templates the backend supports take part.
		/// Each keeps the entries whose ObjectType matches one of its JobTypes and that have an
		/// action, then applies its own filter. Deletes and synthetic records are stored directly.
		/// Download entries are returned, and queued only in background mode. Entries no supported
		/// template handles are dropped. A null list gives null.
		/// </summary>
		private List<SyncObject> ProcessAndFilterLatestChangeLogKeyList( string jobName, List<DownSyncJobTemplate> downSyncJobTemplates, List<SyncObject> syncObjects, int syncStatusId )
		{
			if (syncObjects == null)
			{
				return null;
			}

			List<SyncObject> returnSyncObjects = new List<SyncObject>();

			foreach (DownSyncJobTemplate downSyncJobTemplate in downSyncJobTemplates)
			{
				// only a supported functionality can do work with the synobject
				if (downSyncJobTemplate.IsFunctionalitySupportedByBackend)
				{
					// get only objects of the type that the template handles
					List<SyncObject> filteredObjects = new List<SyncObject>();
					foreach (Field jobType in downSyncJobTemplate.JobTypes)
					{
						filteredObjects.AddRange( syncObjects.Where( x => x.ObjectType == jobType.XmlName && x.Action != null ) );
					}

					// allow the template to filter the returned sync objects
					if (downSyncJobTemplate.FilterKeyListCallback != null)
					{
						// The template may shrink or reorder its own entries before they are
						// sorted by kind.
						filteredObjects = downSyncJobTemplate.FilterKeyListCallback.Invoke( filteredObjects );
					}

					// process the objects
					List<SyncObject> deleteSyncObjects = new List<SyncObject>();
					List<SyncObject> parsedObjects = new List<SyncObject>();
					List<SyncObject> downloadSyncObjects = new List<SyncObject>();
					foreach (SyncObject filteredSyncObject in filteredObjects)
					{
						// extract delete items from the list and store them directly in the db
						if (filteredSyncObject.Action == DownSyncCache.Action.Delete.EnumToLnString())
						{
							deleteSyncObjects.Add( filteredSyncObject );
						}
						// extract download and parse items and stored them directly in the db
						else if (downSyncJobTemplate.UseKeyGeneratedResponseCallBack != null && downSyncJobTemplate.UseKeyGeneratedResponseCallBack( filteredSyncObject ))
						{
							// Entries the template can answer from their keys alone are not
							// downloaded; a record is built for them below.
							parsedObjects.Add( filteredSyncObject );
						}
						// collect download items
						else
						{
							downloadSyncObjects.Add( filteredSyncObject );
						}
					}

					// process deleted records
					if (deleteSyncObjects.Count() > 0)
					{
						// Deleted records are stored in DownSyncCache through a sync job that
						// blocks foreground jobs.
						CommonAppCore.JobQueue.RunJob( "ProcessDeletedRecords", jobName, () => DownSyncCache.StoreDeletedRecords( CommonAppCore.DataConnection, downSyncJobTemplate, deleteSyncObjects, syncStatusId ), JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG );
					}

					// process synthetic responses
					if (parsedObjects.Count > 0)
					{
						List<XElement> xmlObjects = new List<XElement>();
						foreach (SyncObject parsedObject in parsedObjects)
						{
							if (parsedObject.Action != DownSyncCache.Action.Delete.EnumToLnString())
							{
								List<XElement> responseKeyList = new List<XElement>();
								int keyCounter = 0;
								// Key1 to Key3 are matched with the template's KeyNames by
								// position, so at most three key names are expected. Example: key
								// names Order, blank, Line give
								// <Order>Key1</Order><Line>Key3</Line>. A blank name is skipped,
								// but the counter still advances so positions stay aligned.
								string[] keylist = new string[] { parsedObject.Key1, parsedObject.Key2, parsedObject.Key3 };
								foreach (Field keyName in downSyncJobTemplate.KeyNames.List)
								{
									if (!String.IsNullOrWhiteSpace( keyName.XmlName ))
									{
										responseKeyList.Add( new XElement( keyName.XmlName, keylist[keyCounter] ) );
									}
									keyCounter++;
								}
								XElement xmlRecord = new XElement( downSyncJobTemplate.XmlParseJobTemplate.XmlElementName, responseKeyList );
								xmlObjects.Add( xmlRecord );
							}
						}

						// The built records are stored as if the backend had returned them, so the
						// parse step handles them like downloaded data.
						CommonAppCore.JobQueue.RunJob( "ProcessGeneratedResponseRecords", jobName, () => DownSyncCache.StoreDownloadedRecords( CommonAppCore.DataConnection, downSyncJobTemplate, xmlObjects, syncStatusId, null, null, false ), JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG );
					}

					if (downloadSyncObjects.Count() > 0)
					{
						// In background mode the download entries are stored in
						// DownSyncObjectQueue. Otherwise they are only returned and downloaded
						// directly by the DownSync job.
						if (CommonAppCore.CommonProfileEnvironmentSettings.BackgroundSync)
						{
							CommonAppCore.JobQueue.RunJob( "ProcessDownloadRecords", jobName, () => DownSyncObjectQueue.AddSyncObjectsInTransaction( CommonAppCore.DataConnection, downloadSyncObjects, downSyncJobTemplate ), JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG );
						}
					}

					returnSyncObjects.AddRange( downloadSyncObjects );

					// queue the objects of a changed sync period
					if (downSyncJobTemplate.GetPeriodCallback != null)
					{
						Period period = downSyncJobTemplate.GetPeriodCallback.Invoke();

						// When the template's period differs from the stored one, the new period's
						// objects are queued and then the stored period is updated.
						if (SyncPeriod.IsPeriodChanged( CommonAppCore.DataConnection, downSyncJobTemplate.JobName, period.StartDate, period.EndDate ) && downSyncJobTemplate.HandlePeriodChangeCallback != null)
						{
							List<SyncObject> periodSyncObjects = downSyncJobTemplate.HandlePeriodChangeCallback.Invoke( downSyncJobTemplate, period );

							CommonAppCore.JobQueue.RunJob( "ProcessGeneratedResponseRecords", jobName, () => DownSyncObjectQueue.AddSyncObjectsInTransaction( CommonAppCore.DataConnection, periodSyncObjects, downSyncJobTemplate ), JobQueue.SYNC_FLAG, JobQueue.BLOCK_FOREGROUND_JOBS_FLAG );

							SyncPeriod.UpdateSyncPeriod( CommonAppCore.DataConnection, downSyncJobTemplate.JobName, period.StartDate, period.EndDate );
						}
					}
				}
			}

			return returnSyncObjects;
		}

		/// <summary>
		/// Asks each template with a dependency callback for the objects its items need. With
		/// parsedDict null (initial load), the callback gets null keys and works from all local
		/// objects. Otherwise only templates with parsed keys for their table are asked, and the
		/// rest are skipped.
		/// </summary>
		private SynchronizationDict GenerateDependentDownSync( IDataConnection dataConnection, List<DownSyncJobTemplate> downSyncJobTemplates, SynchronizationDict parsedDict )
		{
			SynchronizationDict dependentObjects = new SynchronizationDict();

			foreach (DownSyncJobTemplate jobTemplate in downSyncJobTemplates.Where( x => x.GenerateDependentObjectsCallback != null ))
			{
				List<string[]> keys = null;

				if (parsedDict != null)
				{
					keys = parsedDict.GetKeys( jobTemplate.XmlParseJobTemplate.TableName );
				}

				if (parsedDict != null && (keys == null || keys.Count == 0))
				{
					continue;
				}

				// the template can create dependencies to other objects
				SynchronizationDict newObjects = jobTemplate.GenerateDependentObjectsCallback( keys );

				// The per-key listing is written only when debug logging is on, since it can be
				// large.
				if (Logger.IsInfoEnabled())
				{
					Logger.Info( string.Format( "Generated {0} dependent objects for {1} object", newObjects.Count(), jobTemplate.XmlParseJobTemplate.TableName ) + (keys != null ? string.Format( ", based on {0} processed objects.", keys.Count() ) : ", for all local objects." ) );

					if (Logger.IsDebugEnabled())
					{
						foreach (var objectName in newObjects.GetObjects())
						{
							foreach (string[] keyValues in newObjects.GetKeys( objectName ))
							{
								Logger.Debug( string.Format( "ObjectName: {0} Keys {1}", objectName, String.Join( " ", keyValues ) ) );
							}
						}
					}
				}

				// collect only new dependencies
				dependentObjects.AddDict( newObjects );
			}

			return dependentObjects;
		}

		/// <summary>
		/// Returns, in template-list order, the templates whose table is among the DownSyncQueue
		/// objects still to download. Templates without a parse template are skipped, and a null
		/// queue gives an empty list.
		/// </summary>
		private List<DownSyncJobTemplate> GetDownSyncQueueJobTemplateList()
		{
			List<DownSyncQueue> downSyncQueueObjects = DownSyncQueue.GetObjectsToDownSync( CommonAppCore.DataConnection );
			
			var returnList = new List<DownSyncJobTemplate>();

			if (downSyncQueueObjects == null)
			{
				return returnList;
			}

			foreach (var downSyncJobTemplate in _downSyncJobTemplateList)
			{
				if (downSyncJobTemplate.XmlParseJobTemplate == null)
				{
					continue;
				}

				if (downSyncQueueObjects.Exists(x => downSyncJobTemplate.XmlParseJobTemplate.TableName == x.ObjectName))
				{
					returnList.Add( downSyncJobTemplate );
				}
			}

			return returnList;
		}

		/// <summary>
		/// Same as GetDownSyncQueueJobTemplateList, but matched against the DownSyncQueue objects
		/// still to parse.
		/// </summary>
		private List<DownSyncJobTemplate> GetDownSyncQueueParseJobTemplateList()
		{
			List<DownSyncQueue> downSyncQueueObjects = DownSyncQueue.GetObjectsToParse( CommonAppCore.DataConnection );
			
			var returnList = new List<DownSyncJobTemplate>();

			if (downSyncQueueObjects == null)
			{
				return returnList;
			}

			foreach (var downSyncJobTemplate in _downSyncJobTemplateList)
			{
				if (downSyncJobTemplate.XmlParseJobTemplate == null)
				{
					continue;
				}

				if (downSyncQueueObjects.Exists(x => downSyncJobTemplate.XmlParseJobTemplate.TableName == x.ObjectName))
				{
					returnList.Add( downSyncJobTemplate );
				}
			}

			return returnList;
		}


		/// <summary>
		/// Empties DownSyncQueue and adds the table of every template that is not up-only, so an
		/// initial load covers every downloadable object.
		/// </summary>
		public void FillDownSyncQueueForInitialLoad()
		{
			CommonAppCore.DataConnection.DeleteAll<DownSyncQueue>();

			foreach (DownSyncJobTemplate downSyncJobTemplate in _downSyncJobTemplateList)
			{
				if (downSyncJobTemplate.SyncDirection != Direction.Up)
				{
					DownSyncQueue.AddDownSyncObject( CommonAppCore.DataConnection, downSyncJobTemplate.XmlParseJobTemplate.TableName );
				}
			}
		}

		/// <summary>
		/// Looks up templates by JobName in the order given. Unknown names are skipped, and for
		/// duplicate job names only the first template is taken.
		/// </summary>
		private List<DownSyncJobTemplate> GetSelectedJobsJobTemplateList( params string[] downSyncObjects )
		{
			List<DownSyncJobTemplate> returnList = new List<DownSyncJobTemplate>();

			foreach (string downSyncObject in downSyncObjects)
			{
				DownSyncJobTemplate jobTemplate = _downSyncJobTemplateList.Where( x => x.JobName == downSyncObject ).FirstOrDefault();
				if (jobTemplate != null)
				{
					returnList.Add( jobTemplate );
				}
			}

			return returnList;
		}

		/// <summary>
		/// Publishes UpSyncFinished with the up sync status of the job result.
		/// </summary>
		private void UpSyncCompleted( JobResult<SyncServiceResult> jobResult )
		{
			CommonAppCore.EventBus.PublishAsync( new UpSyncFinished( this, jobResult.Value.UpSyncStatus ) );

			Logger.Sync( "Upsync process finished." );
		}

		/// <summary>
		/// Publishes DownSyncFinished with the down sync status and the whole result.
		/// </summary>
		private JobResult<SyncServiceResult> DownSyncCompleted( JobResult<SyncServiceResult> jobResult )
		{
			CommonAppCore.EventBus.PublishAsync( new DownSyncFinished( this, jobResult.Value.DownSyncStatus, jobResult.Value ) );

			return jobResult;
		}

		/// <summary>
		/// Final step of the sync chain. It publishes SyncFinished and maps a failed connection
		/// result to a status. For statuses below SystemError it rearms the timer and may show a
		/// notice. For worse statuses it builds an error message, shown directly for manual syncs
		/// or behind an alert for automatic ones. It then clears the running marker, rearms the
		/// timer again, and sets BackendConnectionError from the status. Exceptions are logged and
		/// rethrown.
		/// </summary>
		private JobResult<SyncServiceResult> SyncFinished( JobResult<SyncServiceResult> jobResult, bool startedManually )
		{
			try
			{
				SyncServiceResult syncServiceResult = jobResult.Value;

				CommonAppCore.EventBus.PublishAsync( new SyncFinished( this, syncServiceResult ) );

				CheckLnWebConnectionResult( startedManually, syncServiceResult );

				if (syncServiceResult.OverallSyncStatus < SyncServiceStatus.SystemError)
				{
					ResumeAutoSyncService();

					if (syncServiceResult.OverallSyncStatus == SyncServiceStatus.LogicalError)
					{
						CommonAppCore.EventBus.Publish(new ShowFunctionalSyncErrorDesktopAlert(this, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText));
					}

					if (syncServiceResult.OverallSyncStatus == SyncServiceStatus.NoConnection)
					{
						// Only show connection error if sync was started manually
						if (startedManually)
						{
							// Connection problems are shown only for manual syncs. For automatic
							// syncs the next timer tick retries.
							CommonAppCore.EventBus.Publish(new ShowMessage(this, null, CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText));
						}
					}
				}
				else
				{
					ShowMessage uiMessage = null;

					if (startedManually)
					{
						// A manual sync shows the result's own message directly.
						MessageResult messageResult = jobResult.Value.GetMessageResult();
						uiMessage = new ShowMessage(this, messageResult.Message, null, messageResult.InnerMessage);
					}
					else
					{
						MessageReplyOptions replyOptions = new MessageReplyOptions();
						// An automatic sync asks whether to stop. Yes stops the service and
						// switches AutoSync to AutoSyncAfterNextStartUp. No, the default, rearms
						// the timer.
						replyOptions.Options.Add( new MessageReplyOption( CommonAppCore.LabelDictionary["Yes"].LabelText, OptionType.Cancel, StopServiceAndChangeSettings ) );
						replyOptions.Options.Add( new MessageReplyOption( CommonAppCore.LabelDictionary["No"].LabelText, OptionType.Ok, ContinueServiceAfterError, isDefaultOption: true ) );
						uiMessage = new ShowMessage(this, CommonAppCore.LabelDictionary["SyncErrorWithStopOption", "SyncServiceStatus"].LabelText + Environment.NewLine + CommonAppCore.LabelDictionary["SyncErrorWithStopOptionExtra", "SyncServiceStatus"].LabelText, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText, replyOptions: replyOptions );
					}

					MessageResult messageResultInnerMessage = GetSyncMessageResult(syncServiceResult);

					if (messageResultInnerMessage != null)
					{
						// The details fill the message text when it is empty. Otherwise they fill
						// the extended text if that is still empty.
						if (uiMessage.Message == null)
						{
							uiMessage.Message = messageResultInnerMessage.Message;
							uiMessage.ExtendedMessage = messageResultInnerMessage.InnerMessage;
						}
						else if (uiMessage.ExtendedMessage == null)
						{
							uiMessage.ExtendedMessage = messageResultInnerMessage.Message;
						}
					}

					if (startedManually)
					{
						CommonAppCore.EventBus.Publish( uiMessage );
					}
					else
					{
						// An automatic sync shows only an alert; its Show action publishes the
						// full message.
						CommonAppCore.EventBus.Publish( new Alert( this, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText, CommonAppCore.LabelDictionary["Show"].LabelText.ToUpper(), x => { CommonAppCore.EventBus.Publish( uiMessage ); } ) );
					}
				}

				// reset executing sync enum
				SetExecutingSync( SyncAction.None );

				// Restart the timer and start AutoSync for next sync interval
				ResumeAutoSyncService();

				// flag that connectivity info is uptodate
				if (syncServiceResult.OverallSyncStatus == SyncServiceStatus.ConnectionError || syncServiceResult.OverallSyncStatus == SyncServiceStatus.NoConnection || syncServiceResult.OverallSyncStatus == SyncServiceStatus.ConnectionLost || syncServiceResult.OverallSyncStatus == SyncServiceStatus.LogicalConnectionError)
				{
					// Only the four connection-type statuses set the error flag. Every other
					// outcome clears it, and the property publishes only on change.
					BackendConnectionError = true;
				}
				else
				{
					BackendConnectionError = false;
				}
			}
			catch (Exception e)
			{
				Logger.Error(e);
				throw;
			}

			return jobResult;
		}

		/// <summary>
		/// After a successful long down sync the backend id is stored. Otherwise, when the stored
		/// id does not match, the backend connection is closed.
		/// </summary>
		private static void HandleBackendId(JobResult<SyncServiceResult> jobResult)
		{
			// write LN backend id
			if (jobResult.Value.IsLongDownSync && jobResult.Value.OverallSyncStatus == SyncServiceStatus.Success)
			{
				BackendId.Update(CommonAppCore.DataConnection);
			}
			else if (!BackendId.IsCorrect())
			{
				CommonAppCore.LnWebConnection.DisconnectFromLn(false);
			}
		}

		/// <summary>
		/// Marks the result as a migration result. A status below ConnectionError publishes
		/// SyncFinished and rearms the timer. Otherwise it publishes
		/// DownSyncBasedOnDownSyncQueueFailed with the message details, taking
		/// HasIncorrectCredentials from the connection result, or true when there is none. The
		/// running marker is cleared in both cases.
		/// </summary>
		private JobResult<SyncServiceResult> DownSyncBasedOnDownSyncQueueFinished( JobResult<SyncServiceResult> jobResult )
		{
			jobResult.Value.IsMigrationResult = true;
			if (jobResult.Value.OverallSyncStatus < SyncServiceStatus.ConnectionError)
			{
				CommonAppCore.EventBus.PublishAsync( new SyncFinished( this, jobResult.Value ) );

				ResumeAutoSyncService();
			}
			else
			{
				MessageResult messageResult = GetSyncMessageResult(jobResult.Value);
				StringBuilder innerMessageResult = new StringBuilder();
				innerMessageResult.Append( messageResult.Message ).AppendLine().Append( messageResult.InnerMessage );

				if (jobResult.Value != null)
				{
					if (jobResult.Value.LnWebConnectionResult != null)
					{
						CommonAppCore.EventBus.Publish( new DownSyncBasedOnDownSyncQueueFailed( this, innerMessageResult.ToString() ) { HasIncorrectCredentials = jobResult.Value.LnWebConnectionResult.HasIncorrectCredentials } );
					}
					else
					{
						// Should not happen but this is necessary to show the download errors anyway
						CommonAppCore.EventBus.Publish(new DownSyncBasedOnDownSyncQueueFailed(this, innerMessageResult.ToString()) { HasIncorrectCredentials = true });
					}
				}
			}

			SetExecutingSync( SyncAction.None );

			return jobResult;
		}

		/// <summary>
		/// Picks the first available text: the result message, then the connection result message,
		/// then the device-not-registered label. It returns null when none applies.
		/// </summary>
		private static MessageResult GetSyncMessageResult( SyncServiceResult result )
		{
			MessageResult messageResult = null;


			if (result.Message != null)
			{
				messageResult = MessageResult.GetMessageResult(result.Message);
			}

			else if ((result.LnWebConnectionResult != null) && (result.LnWebConnectionResult.Message != null))
			{
				messageResult = MessageResult.GetMessageResult(result.LnWebConnectionResult.Message);
			}
			else if (result.OverallSyncStatus == SyncServiceStatus.DeviceNotRegistrated)
			{
				messageResult = MessageResult.GetMessageResult(CommonAppCore.LabelDictionary["SyncDeviceNotRegistrated", "SyncServiceStatus"].LabelText);
			}
			return messageResult;
		}
		

		/// <summary>
		/// Always publishes the background finish event first. A cancelled chain or a list where
		/// all results are Success, including an empty list, ends there. Otherwise it lists each
		/// failed job's title and messages in one message, shown directly for manual runs or behind
		/// an alert with stop and continue options for automatic ones.
		/// </summary>
		private JobResult<List<BackgroundSyncServiceResult>> BackgroundSyncFinished( JobResult<List<BackgroundSyncServiceResult>> jobResult, bool startedManually )
		{
			CommonAppCore.PublishFinishBackgroundSync( this );

			if (jobResult.CancellationToken.IsCancelled)
			{
				return jobResult;
			}

			bool finishedSuccessfully = true;
			foreach (BackgroundSyncServiceResult syncResult in jobResult.Value)
			{
				if (syncResult.SyncStatus != SyncServiceStatus.Success)
				{
					finishedSuccessfully = false;
					break;
				}
			}

			if (finishedSuccessfully)
			{
				return jobResult;
			}

			try
			{
				ShowMessage uiMessage = null;

				if (!startedManually)
				{
					MessageReplyOptions replyOptions = new MessageReplyOptions();
					replyOptions.Options.Add( new MessageReplyOption( CommonAppCore.LabelDictionary["Yes"].LabelText, OptionType.Cancel, StopServiceAndChangeSettings ) );
					replyOptions.Options.Add( new MessageReplyOption( CommonAppCore.LabelDictionary["No"].LabelText, OptionType.Ok, ContinueServiceAfterError, isDefaultOption: true ) );
					uiMessage = new ShowMessage(this, CommonAppCore.LabelDictionary["SyncErrorWithStopOption", "SyncServiceStatus"].LabelText + Environment.NewLine + CommonAppCore.LabelDictionary["SyncErrorWithStopOptionExtra", "SyncServiceStatus"].LabelText, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText, replyOptions: replyOptions );
				}
				else
				{
					uiMessage = new ShowMessage(this, null, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText);
				}

				StringBuilder extendedText = new StringBuilder();
				foreach (BackgroundSyncServiceResult syncResult in jobResult.Value)
				{
					// a LogicalError may come together with Message objects, so both are checked
					if (syncResult.SyncStatus >= SyncServiceStatus.LogicalError || syncResult.Messages.Count > 0)
					{
						// A job appears when its status is LogicalError or worse, or when it
						// carries messages.
						extendedText.Append( CommonAppCore.LabelDictionary[syncResult.JobTitleLabelCode, "JobTitle"].LabelText ).AppendLine();

						// Counts the messages so a blank line goes between messages but not before
						// the first.
						int c = 0;
						foreach (object messageObject in syncResult.Messages)
						{
							if (c > 0)
							{
								extendedText.AppendLine();
							}

							MessageResult messageResult = MessageResult.GetMessageResult(messageObject, true);

							if (!string.IsNullOrEmpty(messageResult.Message))
							{
								extendedText.Append( messageResult.Message ).AppendLine();
							}

							if (!string.IsNullOrEmpty(messageResult.InnerMessage))
							{
								extendedText.Append( messageResult.InnerMessage ).AppendLine();
							}

							c++;
						}

						extendedText.AppendLine();
					}
				}

				uiMessage.ExtendedMessage = extendedText.ToString();

				if (startedManually)
				{
					CommonAppCore.EventBus.Publish( uiMessage );
				}
				else
				{
					CommonAppCore.EventBus.Publish( new Alert( this, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText, CommonAppCore.LabelDictionary["Show"].LabelText.ToUpper(), x => { CommonAppCore.EventBus.Publish( uiMessage ); } ) );
				}
			}
			catch (Exception e)
			{
				Logger.Error(e);
				throw;
			}

			return jobResult;
		}

		/// <summary>
		/// Same reporting as BackgroundSyncFinished. Here, though, the finish event is published
		/// only for manual runs, and cancellation is not checked.
		/// </summary>
		private JobResult<List<BackgroundSyncServiceResult>> LabelSyncFinished( JobResult<List<BackgroundSyncServiceResult>> jobResult, bool startedManually )
		{
			if (startedManually)
			{
				CommonAppCore.PublishFinishBackgroundSync( this );
			}


			bool finishedSuccessfully = true;
			foreach (BackgroundSyncServiceResult syncResult in jobResult.Value)
			{
				if (syncResult.SyncStatus != SyncServiceStatus.Success)
				{
					finishedSuccessfully = false;
					break;
				}
			}

			if (finishedSuccessfully)
			{
				return jobResult;
			}

			try
			{
				ShowMessage uiMessage = null;

				if (!startedManually)
				{
					MessageReplyOptions replyOptions = new MessageReplyOptions();
					replyOptions.Options.Add( new MessageReplyOption( CommonAppCore.LabelDictionary["Yes"].LabelText, OptionType.Cancel, StopServiceAndChangeSettings ) );
					replyOptions.Options.Add( new MessageReplyOption( CommonAppCore.LabelDictionary["No"].LabelText, OptionType.Ok, ContinueServiceAfterError, isDefaultOption: true ) );
					uiMessage = new ShowMessage(this, CommonAppCore.LabelDictionary["SyncErrorWithStopOption", "SyncServiceStatus"].LabelText + Environment.NewLine + CommonAppCore.LabelDictionary["SyncErrorWithStopOptionExtra", "SyncServiceStatus"].LabelText, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText, replyOptions: replyOptions );
				}
				else
				{
					uiMessage = new ShowMessage(this, null, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText);
				}

				StringBuilder extendedText = new StringBuilder();
				foreach (BackgroundSyncServiceResult syncResult in jobResult.Value)
				{
					// a LogicalError may come together with Message objects, so both are checked
					if (syncResult.SyncStatus >= SyncServiceStatus.LogicalError || syncResult.Messages.Count > 0)
					{
						extendedText.Append( CommonAppCore.LabelDictionary[syncResult.JobTitleLabelCode, "JobTitle"].LabelText ).AppendLine();

						int c = 0;
						foreach (object messageObject in syncResult.Messages)
						{
							if (c > 0)
							{
								extendedText.AppendLine();
							}

							MessageResult messageResult = MessageResult.GetMessageResult(messageObject, true);

							if (!string.IsNullOrEmpty(messageResult.Message))
							{
								extendedText.Append( messageResult.Message ).AppendLine();
							}

							if (!string.IsNullOrEmpty(messageResult.InnerMessage))
							{
								extendedText.Append( messageResult.InnerMessage ).AppendLine();
							}

							c++;
						}

						extendedText.AppendLine();
					}
				}

				uiMessage.ExtendedMessage = extendedText.ToString();

				if (startedManually)
				{
					CommonAppCore.EventBus.Publish( uiMessage );
				}
				else
				{
					CommonAppCore.EventBus.Publish( new Alert( this, CommonAppCore.LabelDictionary["SyncError", "SyncServiceStatus"].LabelText, CommonAppCore.LabelDictionary["Show"].LabelText.ToUpper(), x => { CommonAppCore.EventBus.Publish( uiMessage ); } ) );
				}
			}
			catch (Exception e)
			{
				Logger.Error(e);
				throw;
			}

			return jobResult;
		}
		
		/// <summary>
		/// Yes option of the automatic error question. It stops the timer service and sets AutoSync
		/// to AutoSyncAfterNextStartUp.
		/// </summary>
		private void StopServiceAndChangeSettings( object parameter )
		{
			StopSyncService();
			CommonAppCore.CommonProfileEnvironmentSettings.AutoSync = AutoSyncType.AutoSyncAfterNextStartUp;
		}

		/// <summary>
		/// No option of the automatic error question. It rearms the timer unless the service is
		/// paused.
		/// </summary>
		private void ContinueServiceAfterError( object parameter )
		{
			ResumeAutoSyncService();
		}

		/// <summary>
		/// When another activity, one not starting with "syncservice", holds the connection, it is
		/// disconnected and reopened for the sync service. Otherwise an existing connection is
		/// reused, and a new one opened only when none exists. When the connection is reused, the
		/// returned result is a new default instance.
		/// </summary>
		private LnWebConnectionResult AcquireLnSyncConnection( bool forceInitialLoad = false )
		{
			LnWebConnectionResult lnWebConnectionResult = new LnWebConnectionResult();

			if (CommonAppCore.LnConnectionActivity != null && !CommonAppCore.LnConnectionActivity.StartsWith("syncservice"))
			{
				CommonAppCore.LnWebConnection.DisconnectFromLn(false);

				lnWebConnectionResult = OpenConnectionForSyncService( forceInitialLoad );
			}
			else
			{
				// just make sure to use the session / connection that was initialized at login time
				if (!CommonAppCore.LnWebConnection.HasConnection)
				{
					lnWebConnectionResult = OpenConnectionForSyncService( forceInitialLoad );
				}
			}

			return lnWebConnectionResult;
		}

		/// <summary>
		/// The activity name is "syncservice", with ".initialload" appended for initial loads. It
		/// blocks until the connection attempt ends.
		/// </summary>
		private static LnWebConnectionResult OpenConnectionForSyncService( bool forceInitialLoad )
		{
			string connectionActivity = "syncservice";

			if (forceInitialLoad)
			{
				connectionActivity += ".initialload";
			}
			return CommonAppCore.LnWebConnection.ConnectToLnAsync( activity: connectionActivity ).Result;
		}

		/// <summary>
		/// Opens the sync connection and maps failures to a status. On failure there are three
		/// cases. If the backend requires a full data download, SyncFinished and
		/// FullDataDownloadRequired are published. If the backend is correct, a completion job
		/// running SyncFinished is queued. Otherwise SyncFinished is published directly. The first
		/// and last cases also clear the running marker.
		/// </summary>
		private async Task OpenConnectionForSyncServiceAsync( SyncAction syncAction, bool startedManually, bool forceInitialLoad, SyncServiceResult result )
		{
			string connectionActivity = "syncservice";

			if (forceInitialLoad)
			{
				connectionActivity += ".initialload";
			}

			result.LnWebConnectionResult = await CommonAppCore.LnWebConnection.ConnectToLnAsync( activity: connectionActivity );

			CheckLnWebConnectionResult( startedManually, result );

			if (!result.LnWebConnectionResult.IsSuccess)
			{
				if (result.LnWebConnectionResult.InitializeDataParameters != null && result.LnWebConnectionResult.InitializeDataParameters.InitializeDataParametersResult == InitializeDataParameters.InitializeDataParametersResultType.FullDataDownloadRequired)
				{
					CommonAppCore.EventBus.PublishAsync( new SyncFinished( this, result ) );
					SetExecutingSync( SyncAction.None );
					CommonAppCore.EventBus.Publish(new FullDataDownloadRequired(this, result.LnWebConnectionResult.InitializeDataParameters.GetMessageResult().Message));
				}
				else if (result.LnWebConnectionResult.HasCorrectBackend)
				{
					CommonAppCore.JobQueue.AddJobs( result, new Job<SyncServiceResult>( "Sync Process Completed", s =>
					{
						SyncFinished( s, startedManually );

						return s;
					}, JobQueue.SYNC_FLAG ) );
				}
				else
				{
					CommonAppCore.EventBus.PublishAsync( new SyncFinished( this, result ) );
					SetExecutingSync( SyncAction.None );
				}
			}
		}

		/// <summary>
		/// Uses only the platform's network type, not the backend. Example: NotConnected gives a
		/// FunctionalError connection result, so CheckLnWebConnectionResult sets
		/// LogicalConnectionError. A job that runs SyncFinished with that result is then queued,
		/// and false is returned.
		/// </summary>
		private bool DataConnectionPresent( bool startedManually, SyncServiceResult result )
		{
			var networkType = _commonPlatform.GetDataNetworkType(CommonAppCore.LnWebConnectionSettings.BaseUrl);
			if (networkType == NetworkType.NotConnected)
			{
				LnWebConnectionResult lNWebConnectionResult = new LnWebConnectionResult();
				lNWebConnectionResult.Message = CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText;
				lNWebConnectionResult.ErrorLevel = LnWebConnectionErrorLevel.FunctionalError;

				result.LnWebConnectionResult = lNWebConnectionResult;
				CheckLnWebConnectionResult( startedManually, result );
				Logger.Error(lNWebConnectionResult.Message + " Data Network Type returned 'NotConnected' by platform");

				CommonAppCore.JobQueue.AddJobs( result, new Job<SyncServiceResult>( "Sync Process Completed", s =>
				{
					SyncFinished( s, startedManually );

					return s;
				}, JobQueue.SYNC_FLAG ) );

				return false;
			}

			return true;
		}

		/// <summary>
		/// A null result or connection result, or a successful connection, leaves the status
		/// unchanged. On failure, manual syncs and non-system errors get LogicalConnectionError,
		/// and automatic syncs with a system error get ConnectionError. The connection message is
		/// copied into the result in both cases.
		/// </summary>
		private static void CheckLnWebConnectionResult( bool startedManually, SyncServiceResult result )
		{
			if (result?.LnWebConnectionResult == null)
			{
				return;
			}

			if (!result.LnWebConnectionResult.IsSuccess)
			{
				if (startedManually || result.LnWebConnectionResult.ErrorLevel != LnWebConnectionErrorLevel.SystemError)
				{
					result.OverallSyncStatus = SyncServiceStatus.LogicalConnectionError;
				}
				else
				{
					result.OverallSyncStatus = SyncServiceStatus.ConnectionError;
				}

				result.Message = result.LnWebConnectionResult.Message;
			}
		}

		/// <summary>
		/// Sends a show request for the model's BdeName with the model as parameters. Every
		/// exception is logged and rethrown for RetrieveSyncMetaData to handle.
		/// </summary>
		private async Task<LnBdeResponseData<T>> RequestLatestChangesLogDataAsync<T>( T latestChangesLogParameters ) where T : LatestChangesLog, new()
		{
			LnBdeResponseData<T> dataArea = new LnBdeResponseData<T>();
			try
			{
				BDERequestData<T> showBdeRequestData = new BDERequestData<T>( latestChangesLogParameters.BdeName )
				{
					BdeModel = latestChangesLogParameters
				};

				dataArea = await CommonAppCore.LnWebConnection.ExecuteShowAsync( showBdeRequestData, "syncservice" );
			}
			catch (HttpRequestException e)
			{
				Logger.Error(e);
				throw;
			}
			catch (ServerException e)
			{
				Logger.Error(e);
				throw;
			}
			catch (Exception e)
			{
				Logger.Error(e);
				throw;
			}

			return dataArea;
		}

		private void RemoveOldSyncLogEntries()
		{
			DateTime cleaningDate;

			DateTime utcNow = DateTimeUtils.GetUtcNow();
			// Example: a retention of 30 days puts the cutoff 30 days before the current UTC time.
			cleaningDate = utcNow.AddDays( 0 - CommonAppCore.CommonProfileEnvironmentSettings.SyncLogRetentionDays.Value );

			SyncStatus.CleanUp( CommonAppCore.DataConnection, cleaningDate );

			string sqlString = "DELETE FROM SyncJobStatus WHERE [RecordDate] < @retentionDate";
			DataCommand deleteCommand = new DataCommand(CommonAppCore.DataConnection, sqlString);
			deleteCommand.Bind( "@retentionDate", cleaningDate );
			// Sync job status rows older than the cutoff are deleted with a parameterized query,
			// alongside the SyncStatus and UpSyncQueue cleanups.
			deleteCommand.ExecuteNonQuery();

			// clean up upsyncqueue
			UpSyncQueue.CleanUp( CommonAppCore.DataConnection, cleaningDate );
		}

		/// <summary>
		/// Merges one job result into the overall result. The job result is stored under its name.
		/// Up sync sets UpSyncStatus. Down sync sets DownSyncStatus when nothing was downloaded yet
		/// or the job is worse than Success. The overall status starts as NoSyncData, Success or
		/// the job's error and then only rises: a later job with a higher status replaces it and
		/// adds its message if none is set yet.
		/// </summary>
		private void UpdateSyncServiceResult( SyncServiceResult syncServiceResult, SyncAction syncAction, SyncJobResult syncJobResult, string syncJobName )
		{
			if (!string.IsNullOrEmpty( syncJobName ))
			{
				syncServiceResult.SyncJobResults.Add( syncJobName, syncJobResult );
			}

			if (syncAction == SyncAction.UpSync)
			{
				syncServiceResult.UpSyncStatus = syncJobResult.Status;
			}
			else if (syncAction == SyncAction.DownSync)
			{
				// Once entities were downloaded, a later Success or NoSyncData job does not lower
				// the down sync status.
				if (syncServiceResult.DownSyncEntities.Count == 0 || syncJobResult.Status > SyncServiceStatus.Success)
				{
					syncServiceResult.DownSyncStatus = syncJobResult.Status;
				}
			}
			
			if (syncServiceResult.OverallSyncStatus < SyncServiceStatus.Success)
			{
				// The first merged job result decides the starting status. With no entities and a
				// job at or below Success it becomes NoSyncData, with any status below
				// ConnectionError Success, and otherwise the job's error status.
				if (syncServiceResult.DownSyncEntities.Count == 0 && syncJobResult.Status <= SyncServiceStatus.Success)
				{
					syncServiceResult.OverallSyncStatus = SyncServiceStatus.NoSyncData;
				}
				else if (syncJobResult.Status < SyncServiceStatus.ConnectionError)
				{
					syncServiceResult.OverallSyncStatus = SyncServiceStatus.Success;
				}
				else
				{
					syncServiceResult.OverallSyncStatus = syncJobResult.Status;

					if (syncJobResult.Message != null && syncServiceResult.Message == null)
					{
						syncServiceResult.Message = syncJobResult.Message;
					}
				}
			}
			else if (syncServiceResult.OverallSyncStatus <= syncJobResult.Status)
			{
				syncServiceResult.OverallSyncStatus = syncJobResult.Status;

				if (syncJobResult.Message != null && syncServiceResult.Message == null)
				{
					syncServiceResult.Message = syncJobResult.Message;
				}
			}
		}

		/// <summary>
		/// Stops the daily refresh timer first. With automatic document download on, it downloads
		/// metadata now and schedules the next run. Otherwise it queues the background upload,
		/// metadata and image chain.
		/// </summary>
		private void StartDocumentDownSyncService()
		{
			StopDocumentDownSyncService();

			if (CommonAppCore.CommonProfileEnvironmentSettings.IsDocumentsAutoDownload ?? false)
			{
				DocumentRefreshTimerAction();
			}
			else
			{
				StartBackgroundDownSyncFromEventAsync();
			}
		}

		private void StopDocumentDownSyncService()
		{
			if (_documentRefreshTimer != null)
			{
				_documentRefreshTimer.Dispose();
				_documentRefreshTimer = null;
			}
		}


		private void DocumentRefreshTimer_Elapsed( Object stateInfo )
		{
			DocumentRefreshTimerAction();
		}

		/// <summary>
		/// Queues a metadata download with automatic document download and a queue refresh. It then
		/// arms a one-shot timer for 00:05 local time on the next day, which calls this again.
		/// Example: at 14:30 the timer fires in 9 h 35 min. A period of 0 means the timer fires
		/// only once per scheduling.
		/// </summary>
		private void DocumentRefreshTimerAction()
		{
			StartDocumentMetaDataDownSyncAsync(includeAutoDocumentDownload:true, refreshDocumentMetaDataQueue:true);

			StopDocumentDownSyncService();
			if (CommonAppCore.CommonProfileEnvironmentSettings.IsDocumentsAutoDownload ?? false)
			{
				DateTime now = DateTime.Today;
				now = now.AddDays(1);
				TimeSpan dueTimeSpan = now.AddMinutes( 5 ) - DateTime.Now;
				_documentRefreshTimer = new System.Threading.Timer( DocumentRefreshTimer_Elapsed, null, (int)dueTimeSpan.TotalMilliseconds, 0 );
			}
		}

		/// <summary>
		/// Replaces the shared static template list, so every instance uses the new templates from
		/// the next sync on.
		/// </summary>
		public void RefreshDownSyncJobTemplates()
		{
			_downSyncJobTemplateList = DownSyncJobTemplateProvider();
		}
	}
}
