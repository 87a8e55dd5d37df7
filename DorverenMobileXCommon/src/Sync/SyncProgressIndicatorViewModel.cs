/*
 * Exposes the synchronization state held in the static SyncProgressDataRetainer as bindable
 * view-model properties for a sync progress display. The constructor subscribes to fifteen sync
 * message types on CommonAppCore.EventBus. Every handler ignores the message content and raises
 * change notifications, so bound views re-read the getters, which compute titles, status text and
 * progress fractions from the retainer. Dispose, or failing that the finalizer, unsubscribes every
 * token taken in the constructor.
 */
namespace Dorveren.MobileX.Common.Sync
{
    using System;
    using Dorveren.MobileX.Common.Lib;
    using TinyMessenger;

    public class SyncProgressIndicatorViewModel : ViewModel
    {

        /// <summary>
        /// Label texts are looked up once, when the instance is created, because field initializers
        /// run before the constructor body, so this happens even in design mode; SyncStatus
        /// compares retainer status strings against these texts.
        /// </summary>
        string _syncSuccess = CommonAppCore.LabelDictionary["SyncSuccess", "SyncServiceStatus"].LabelText;
        string _syncNoSyncData = CommonAppCore.LabelDictionary["SyncNoSyncData", "SyncServiceStatus"].LabelText;
        string _syncStarted = CommonAppCore.LabelDictionary["SyncStarted", "SyncServiceStatus"].LabelText;

        /// <summary>
        /// Each token pairs with one Subscribe call in the constructor and one Unsubscribe call in
        /// Unsubscribe; adding a message type means touching all three places.
        /// </summary>
        private TinyMessageSubscriptionToken _downSyncInitializationStartedToken;
        private TinyMessageSubscriptionToken _downSyncStartedToken;
        private TinyMessageSubscriptionToken _downSyncDataRequestStartedToken;
        private TinyMessageSubscriptionToken _downSyncDataRequestProgressToken;
        private TinyMessageSubscriptionToken _downSyncDataRequestFinishedToken;
        private TinyMessageSubscriptionToken _xmlParsingReportToken;
        private TinyMessageSubscriptionToken _xmlParsingReadyToken;
        private TinyMessageSubscriptionToken _downSyncFinishedToken;
        private TinyMessageSubscriptionToken _upSyncInitializationStartedToken;
        private TinyMessageSubscriptionToken _upSyncStartedToken;
        private TinyMessageSubscriptionToken _upSyncProgressToken;
        private TinyMessageSubscriptionToken _upSyncFinishedToken;
        private TinyMessageSubscriptionToken _syncStartedToken;
        private TinyMessageSubscriptionToken _syncFinishedToken;
        private TinyMessageSubscriptionToken _syncMessageToken;

        /// <summary>
        /// Latched to true by the SyncStatus getter once a parse finishes on an initial load with
        /// the no-data status, and never reset, so later parses keep taking the initial-load branch
        /// even after IsInitialLoad turns false.
        /// </summary>
        private bool _startedAsInitialLoad;

        /// <summary>
        /// Dispose releases the bus subscriptions. The finalizer below releases them only if
        /// Dispose was never called.
        /// </summary>
        public override void Dispose()
        {
            // The tokens stay null when the instance was created in design mode, and this check
            // uses the first token to detect that case.
            if (_downSyncInitializationStartedToken == null)
            {
                return;
            }
            Unsubscribe();
            // Suppressing finalization stops the finalizer from running Unsubscribe a second time
            // after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        public SyncProgressIndicatorViewModel()
        {
            // In design mode no bus subscriptions are made, so no handler ever raises
            // notifications.
            if(CommonAppCore.IsInDesignMode)
            {
                return;
            }
            // Each handler discards its message and only raises notifications; all displayed
            // values come from SyncProgressDataRetainer, not from the message payload.
            _downSyncInitializationStartedToken = CommonAppCore.EventBus.Subscribe<DownSyncInitializationStarted>((m) => { RaiseAllPropertiesChanged(); });
            _downSyncStartedToken = CommonAppCore.EventBus.Subscribe<DownSyncStarted>((m) => { RaiseAllPropertiesChanged(); });
            _downSyncDataRequestStartedToken = CommonAppCore.EventBus.Subscribe<DownSyncDataRequestStarted>((m) => { RaiseAllPropertiesChanged(); });
            _downSyncDataRequestProgressToken = CommonAppCore.EventBus.Subscribe<DownSyncDataRequestProgress>((m) => { RaiseAllPropertiesChanged(); });
            _downSyncDataRequestFinishedToken = CommonAppCore.EventBus.Subscribe<DownSyncDataRequestFinished>((m) => { RaiseAllPropertiesChanged(); });
            _xmlParsingReportToken = CommonAppCore.EventBus.Subscribe<XmlParsingReport>((m) => { RaiseAllPropertiesChanged(); });
            _xmlParsingReadyToken = CommonAppCore.EventBus.Subscribe<XmlParsingReady>((m) => { RaiseAllPropertiesChanged(); });
            _downSyncFinishedToken = CommonAppCore.EventBus.Subscribe<DownSyncFinished>((m) => { RaiseAllPropertiesChanged(); });
            _upSyncInitializationStartedToken = CommonAppCore.EventBus.Subscribe<UpSyncInitializationStarted>((m) => { RaiseAllPropertiesChanged(); });
            _upSyncStartedToken = CommonAppCore.EventBus.Subscribe<UpSyncStarted>((m) => { RaiseAllPropertiesChanged(); });
            _upSyncProgressToken = CommonAppCore.EventBus.Subscribe<UpSyncProgress>((m) => { RaiseAllPropertiesChanged(); });
            _upSyncFinishedToken = CommonAppCore.EventBus.Subscribe<UpSyncFinished>((m) => { RaiseAllPropertiesChanged(); });
            _syncStartedToken = CommonAppCore.EventBus.Subscribe<SyncStarted>((m) => { RaiseAllPropertiesChanged(); });
            _syncFinishedToken = CommonAppCore.EventBus.Subscribe<SyncFinished>((m) => { RaiseAllPropertiesChanged(); });
            _syncMessageToken = CommonAppCore.EventBus.Subscribe<SyncMessage>((m) => { RaiseAllPropertiesChanged(); });
            // One initial notification lets bound views pick up the retainer's current state
            // without waiting for the next bus message.
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// This runs on the garbage collector's finalizer thread, so in that case the unsubscribe
        /// calls reach the bus from there.
        /// </summary>
        ~SyncProgressIndicatorViewModel()
        {
            Unsubscribe();
        }

        /// <summary>
        /// Each Unsubscribe call names the same message type that its token was subscribed with.
        /// </summary>
        private void Unsubscribe()
        {
            CommonAppCore.EventBus.Unsubscribe<DownSyncInitializationStarted>(_downSyncInitializationStartedToken);
            CommonAppCore.EventBus.Unsubscribe<DownSyncStarted>(_downSyncStartedToken);
            CommonAppCore.EventBus.Unsubscribe<DownSyncDataRequestStarted>(_downSyncDataRequestStartedToken);
            CommonAppCore.EventBus.Unsubscribe<DownSyncDataRequestProgress>(_downSyncDataRequestProgressToken);
            CommonAppCore.EventBus.Unsubscribe<DownSyncDataRequestFinished>(_downSyncDataRequestFinishedToken);
            CommonAppCore.EventBus.Unsubscribe<XmlParsingReport>(_xmlParsingReportToken);
            CommonAppCore.EventBus.Unsubscribe<XmlParsingReady>(_xmlParsingReadyToken);
            CommonAppCore.EventBus.Unsubscribe<DownSyncFinished>(_downSyncFinishedToken);
            CommonAppCore.EventBus.Unsubscribe<UpSyncInitializationStarted>(_upSyncInitializationStartedToken);
            CommonAppCore.EventBus.Unsubscribe<UpSyncStarted>(_upSyncStartedToken);
            CommonAppCore.EventBus.Unsubscribe<UpSyncProgress>(_upSyncProgressToken);
            CommonAppCore.EventBus.Unsubscribe<UpSyncFinished>(_upSyncFinishedToken);
            CommonAppCore.EventBus.Unsubscribe<SyncStarted>(_syncStartedToken);
            CommonAppCore.EventBus.Unsubscribe<SyncFinished>(_syncFinishedToken);
            CommonAppCore.EventBus.Unsubscribe<SyncMessage>(_syncMessageToken);
        }

        /// <summary>
        /// Falls back to the "ObjectProgress" label when no sync is running, when no current object
        /// is set, or when the object's label text is empty. The setter discards writes, as do the
        /// other read-only properties below.
        /// </summary>
        public string CurrentObjectSync
        {
            get
            {
                string s = "";
                if (SyncProgressDataRetainer.IsSynchronizing && SyncProgressDataRetainer.CurrentObjectSync != null)
                {
                    s = CommonAppCore.LabelDictionary[SyncProgressDataRetainer.CurrentObjectSync].LabelText;
                }

                if (string.IsNullOrEmpty(s))
                {
                    s = CommonAppCore.LabelDictionary["ObjectProgress"].LabelText;
                }

                return s;
            }
            set
            {

            }
        }

        /// <summary>
        /// The retainer holds a percentage, and dividing it gives a fraction; for example, 45
        /// becomes 0.45.
        /// </summary>
        public double CurrentObjectSyncProgress
        {
            get
            {
                return SyncProgressDataRetainer.CurrentObjectSyncProgress / 100d;
            }
            set
            {

            }
        }

        /// <summary>
        /// DownSyncProgress, UpSyncProgress, UpSyncStatus and DownSyncStatus are not named in
        /// RaiseAllPropertiesChanged, so bus messages do not refresh bindings to them.
        /// </summary>
        public double DownSyncProgress
        {
            get
            {
                return SyncProgressDataRetainer.DownSyncProgress / 100d;
            }
            set
            {

            }
        }

        public double UpSyncProgress
        {
            get
            {
                return SyncProgressDataRetainer.UpSyncProgress / 100d;
            }
            set
            {

            }
        }

        /// <summary>
        /// Unlike most of the other properties, the two status properties write through to the
        /// shared retainer, so a set here is visible to every reader of the retainer.
        /// </summary>
        public string UpSyncStatus
        {
            get
            {
                return SyncProgressDataRetainer.UpSyncStatus;
            }
            set
            {
                SyncProgressDataRetainer.UpSyncStatus = value;
            }
        }

        public string DownSyncStatus
        {
            get
            {
                return SyncProgressDataRetainer.DownSyncStatus;
            }
            set
            {
                SyncProgressDataRetainer.DownSyncStatus = value;
            }
        }

        public double SyncProgress
        {
            get
            {
                return SyncProgressDataRetainer.SyncProgress / 100d;
            }
            set
            {

            }
        }

        /// <summary>
        /// The UpSync phase shows the up-sync header, and both DownSync and Parse show the
        /// down-sync header; any other phase, or no running sync, falls back to the "Progress"
        /// label.
        /// </summary>
        public string SyncTitle
        {
            get
            {
                string s = "";
                if (SyncProgressDataRetainer.IsSynchronizing)
                {
                    switch (SyncProgressDataRetainer.SyncPhase)
                    {
                        case SyncProgressDataRetainer.Phase.UpSync:
                            s = CommonAppCore.LabelDictionary["SyncUpSyncHeader"].LabelText;
                            break;
                        case SyncProgressDataRetainer.Phase.DownSync:
                        case SyncProgressDataRetainer.Phase.Parse:
                            s = CommonAppCore.LabelDictionary["SyncDownSyncHeader"].LabelText;
                            break;
                    }
                }
                if (string.IsNullOrEmpty(s))
                {
                    s = CommonAppCore.LabelDictionary["Progress"].LabelText;
                }

                return s;
            }
            set
            {

            }
        }

        public string SyncStatus
        {
            get
            {
                string s = "";

                // Phases without a case here return an empty string.
                switch (SyncProgressDataRetainer.SyncPhase)
                {
                    case SyncProgressDataRetainer.Phase.SyncStarted:
                        if (SyncProgressDataRetainer.IsLabelDownSyncRunning)
                        {
                            s = SyncProgressDataRetainer.LabelDownSyncStatus;
                        }
                        else
                        {
                            s = _syncStarted;
                        }
                        break;
                    case SyncProgressDataRetainer.Phase.UpSync:
                        // During up-sync, status text equal to the success label is suppressed and
                        // an empty string is returned.
                        if (SyncProgressDataRetainer.UpSyncStatus != _syncSuccess)
                        {
                            s = SyncProgressDataRetainer.UpSyncStatus;
                        }
                        break;
                    case SyncProgressDataRetainer.Phase.DownSync:
                        s = SyncProgressDataRetainer.DownSyncStatus;
                        break;
                    case  SyncProgressDataRetainer.Phase.Parse:
                        s = SyncProgressDataRetainer.ParseStatus;
                        // An explicit parse status always wins; the down-sync-based texts below
                        // are used only when that status is blank.
                        if(string.IsNullOrWhiteSpace(s))
                        {
                            // SyncProgress is already divided by 100, so this branch runs only
                            // once the retainer's SyncProgress reaches at least 100.
                            if (SyncProgress >= 1)
                            {
                                if (SyncProgressDataRetainer.IsInitialLoad || _startedAsInitialLoad)
                                {
                                    // On an initial load, the no-data status is shown as the
                                    // success label instead, and the latch is set so that later
                                    // reads keep this branch.
                                    if (SyncProgressDataRetainer.DownSyncStatus == _syncNoSyncData)
                                    {
                                        _startedAsInitialLoad = true;
                                        s = _syncSuccess;
                                    }
                                    else
                                    {
                                        // Both remaining branches show the raw down-sync status.
                                        // If progress is below 100 with a blank parse status, the
                                        // result stays empty.
                                        s = SyncProgressDataRetainer.DownSyncStatus;
                                    }
                                }
                                else 
                                {
                                    s = SyncProgressDataRetainer.DownSyncStatus;
                                }
                            }
                        }

                        break;

                }

                return s;
            }
            set
            {

            }
        }

        /// <summary>
        /// These five names are the only ones notified, and each bus message refreshes all of them
        /// regardless of which phase changed.
        /// </summary>
        private void RaiseAllPropertiesChanged()
        {
            RaisePropertyChanged("SyncTitle");
            RaisePropertyChanged("SyncProgress");
            RaisePropertyChanged("CurrentObjectSync");
            RaisePropertyChanged("CurrentObjectSyncProgress");
            RaisePropertyChanged("SyncStatus");
        }

    }
}
