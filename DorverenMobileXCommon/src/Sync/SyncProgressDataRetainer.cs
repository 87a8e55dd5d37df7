/*
 * Holds static, UI-facing sync progress and status, updated only by event-bus handlers that
 * Initialize registers. Events move a phase value from Idle through SyncStarted, UpSync, DownSync
 * and Parse, while per-phase counters record finished object types and the current object's
 * percentage. SyncStatus and CurrentObjectSync pick the value for the current phase. SyncProgress
 * maps all phases onto one 0–100 scale, with upload weighted 15% and the rest split evenly between
 * download and parse. Reset returns everything to Idle, and ResetIfNotSynchronizing does so only
 * when no sync is flagged as running.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Sync
{
    public static class SyncProgressDataRetainer
    {
        private static bool _isInitialized = false;

        /// <summary>
        /// Guarded by a flag so that repeated calls do not register duplicate handlers; each event
        /// type maps to one handler below.
        /// </summary>
        public static void Initialize()
        {
            if (!_isInitialized)
            {
                CommonAppCore.EventBus.Subscribe((DownSyncInitializationStarted m) => OnDownSyncInitializationStarted(m));

                CommonAppCore.EventBus.Subscribe((DownSyncStarted m) => OnDownSyncStarted(m));

                CommonAppCore.EventBus.Subscribe((DownSyncDataRequestStarted m) => OnDownSyncProgressStarted(m));
                CommonAppCore.EventBus.Subscribe((DownSyncDataRequestProgress m) => OnDownSyncProgressUpdate(m));
                CommonAppCore.EventBus.Subscribe((DownSyncDataRequestFinished m) => OnDownSyncProgressFinished(m));

                CommonAppCore.EventBus.Subscribe((DownSyncFinished m) => OnDownSyncFinished(m));

                CommonAppCore.EventBus.Subscribe((DownSyncParsingStarted m) => OnParsingStarted(m));
                CommonAppCore.EventBus.Subscribe((XmlParsingReport m) => OnParsingUpdate(m));
                CommonAppCore.EventBus.Subscribe((XmlParsingReady m) => OnParsingReady(m));

                CommonAppCore.EventBus.Subscribe((DownSyncParsingFinished m) => OnParsingFinished(m));

                CommonAppCore.EventBus.Subscribe((UpSyncInitializationStarted m) => OnUpSyncInitializationStarted(m));

                CommonAppCore.EventBus.Subscribe((UpSyncStarted m) => OnUpSyncStarted(m));
                // For this event and SyncMessage, only the event's Content is passed to the
                // handler.
                CommonAppCore.EventBus.Subscribe((UpSyncProgress m) => OnUpSyncProgressUpdate(m.Content));

                CommonAppCore.EventBus.Subscribe((UpSyncFinished m) => OnUpSyncFinished(m));

                CommonAppCore.EventBus.Subscribe((SyncStarted m) => OnSyncStarted(m));

                CommonAppCore.EventBus.Subscribe((SyncFinished m) => OnSyncFinished(m));

                CommonAppCore.EventBus.Subscribe((BackgroundSyncStarted m) => OnBackgroundSyncStarted(m));
                CommonAppCore.EventBus.Subscribe((BackgroundSyncFinished m) => OnBackgroundSyncFinished(m));

                CommonAppCore.EventBus.Subscribe((BlockingSyncStarted m) => OnBlockingSyncStarted(m));
                CommonAppCore.EventBus.Subscribe((BlockingSyncFinished m) => OnBlockingSyncFinished(m));

                CommonAppCore.EventBus.Subscribe((SyncMessage m) => OnSyncMessage(m.Content));

                _isInitialized = true;
            }
        }

        /// <summary>
        /// Unlike OnSyncStarted, this also clears object names, parse counters and the phase. It
        /// sets the current-object override to 0, so CurrentObjectSyncProgress reads 0 until the
        /// next SyncStarted clears the override.
        /// </summary>
        public static void Reset()
        {
            _isSynchronizing = false;

            CurrentObjectUpSync = "";
            CurrentObjectDownSync = "";
            CurrentObjectParse = "";

            CurrentObjectDownSyncProgress = 0;
            CurrentObjectParseProgress = 0;
            DownSyncObjectTypeCount = 0;
            ParseObjectTypeCount = 0;

            UpSyncProgress = 0;
            DownSyncProgress = 0;
            ParseProgress = 0;

            UpSyncStatus = "";
            DownSyncStatus = "";
            ParseStatus = "";

            _downSyncProgress = null;
            _currentObjectSyncProgress = 0;

            _syncPhase = Phase.Idle;
        }

        public static void ResetIfNotSynchronizing()
        {
            if (!_isSynchronizing)
            {
                Reset();
            }
        }

        public static string UpSyncStatus { get; set; }
        public static double UpSyncProgress { get; set; }
        public static string CurrentObjectUpSync { get; set; }

        public static string DownSyncStatus { get; set; }
        public static string CurrentObjectDownSync { get; set; }
        /// <summary>
        /// Within one object the value only rises: a lower non-zero value is ignored (60 after 75
        /// keeps 75), while 0 resets it for the next object.
        /// </summary>
        public static double CurrentObjectDownSyncProgress
        {
            get => _CurrentObjectDownSyncProgress;
            set
            {
                if (value == 0 || _CurrentObjectDownSyncProgress < value)
                {
                    _CurrentObjectDownSyncProgress = value;
                }
            }
        }

        public static string CurrentObjectParse { get; set; }
        public static double CurrentObjectParseProgress { get; set; }

        /// <summary>
        /// A set override (100 after DownSyncFinished) wins. Otherwise the value is finished types
        /// plus the fraction of the current one. With 2 of 4 types done and the current at 50: 2 /
        /// 4 * 100 = 50, plus 100 / 4 * 0.5 = 12.5, giving 62.5.
        /// </summary>
        public static double DownSyncProgress
        {
            get
            {
                if (_downSyncProgress.HasValue)
                {
                    return (double)_downSyncProgress;
                }

                // Reached only before the total has ever been set, because the setter turns 0 into
                // 1.
                if (DownSyncObjectTypeTotalCount == 0)
                {
                    return 0;
                }

                double basePercent = DownSyncObjectTypeCount / DownSyncObjectTypeTotalCount * 100;
                double progressOfCurrentType = (100 / DownSyncObjectTypeTotalCount) * (CurrentObjectDownSyncProgress / 100);

                return basePercent + progressOfCurrentType;
            }
            private set
            {
                _downSyncProgress = value;
            }
        }


        public static double DownSyncObjectTypeCount { get; set; }
        /// <summary>
        /// Zero is stored as 1, so a down-sync with no object types does not divide by zero in
        /// DownSyncProgress.
        /// </summary>
        public static double DownSyncObjectTypeTotalCount
        {
            get => _downSyncObjectTypeTotalCount;
            set
            {
                if (value == 0)
                {
                    _downSyncObjectTypeTotalCount = 1;
                }
                else
                {
                    _downSyncObjectTypeTotalCount = value;
                }
            }
        }


        /// <summary>
        /// Uses the same formula as DownSyncProgress, applied to parsed types. With 1 of 3 done and
        /// the current at 40: 33.3 + 13.3 = 46.7. A zero total reads as 100, so a parse with no
        /// jobs counts as complete.
        /// </summary>
        public static double ParseProgress
        {
            get
            {
                if (ParseObjectTypeTotalCount == 0)
                {
                    return 100;
                }

                double basePercent = ParseObjectTypeCount / ParseObjectTypeTotalCount * 100;
                double progressOfCurrentType = (100 / ParseObjectTypeTotalCount) * (CurrentObjectParseProgress / 100);

                return basePercent + progressOfCurrentType;
            }
            private set { }
        }

        public static double ParseObjectTypeCount { get; set; }
        public static double ParseObjectTypeTotalCount { get => _parseObjectTypeTotalCount; set => _parseObjectTypeTotalCount = value; }

        public static Phase SyncPhase { get => _syncPhase; set => _syncPhase = value; }

        /// <summary>
        /// Returns the object name for the active phase, or an empty string for Idle and
        /// SyncStarted.
        /// </summary>
        public static string CurrentObjectSync
        {
            get
            {
                switch (_syncPhase)
                {
                    case Phase.UpSync:
                        return CurrentObjectUpSync;
                    case Phase.DownSync:
                        return CurrentObjectDownSync;
                    case Phase.Parse:
                        return CurrentObjectParse;
                }

                return "";
            }
        }

        /// <summary>
        /// OnSyncFinished sets the override to 100, Reset sets it to 0, and OnSyncStarted clears
        /// it. While it is null the value follows the active phase; UpSync uses overall upload
        /// progress because no per-object upload value exists.
        /// </summary>
        public static double CurrentObjectSyncProgress
        {
            get
            {
                if (_currentObjectSyncProgress.HasValue)
                {
                    return (double)_currentObjectSyncProgress;
                }

                switch (_syncPhase)
                {
                    case Phase.UpSync:
                        return UpSyncProgress;
                    case Phase.DownSync:
                        return CurrentObjectDownSyncProgress;
                    case Phase.Parse:
                        return CurrentObjectParseProgress;
                }

                return 0;
            }
        }

        /// <summary>
        /// UpSync fills 0–15, so 60% upload gives 9. DownSync after an upload gives 15 + down * 0.5
        /// * 0.85 (40 gives 32); without an upload it gives down * 0.5 (40 gives 20). Parse adds 50
        /// when download ran, so parse 40 gives 70, then 15 + 70 * 0.85 = 74.5 if an upload ran.
        /// All three at 100 gives exactly 100.
        /// </summary>
        public static double SyncProgress
        {
            get
            {
                switch (_syncPhase)
                {
                    case Phase.UpSync:
                        return UpSyncProgress * UpSyncToDownSyncRatio;     //Upsync - 15%

                    case Phase.DownSync:

                        if (UpSyncProgress > 0)
                        {
                            return 15 + DownSyncProgress * DownloadToParseRatio * (1 - UpSyncToDownSyncRatio);
                        }

                        return DownSyncProgress * DownloadToParseRatio;

                    case Phase.Parse:

                        double parseProgress;
                        // Parse progress goes into the upper half only if download reported
                        // progress; a parse without download uses the full 0–100 range.
                        if (DownSyncProgress > 0)
                        {
                            parseProgress = 50 + ParseProgress * DownloadToParseRatio;
                        }
                        else
                        {
                            parseProgress = ParseProgress;
                        }


                        if (UpSyncProgress > 0)
                        {
                            return 15 + parseProgress * (1 - UpSyncToDownSyncRatio);
                        }
                        return parseProgress;
                }

                return 0;
            }
        }

        /// <summary>
        /// Status text of the active phase, empty in Idle and SyncStarted. OnSyncMessage writes
        /// into DownSyncStatus, so those messages appear only during DownSync.
        /// </summary>
        public static string SyncStatus
        {
            get
            {
                string status = "";

                switch (_syncPhase)
                {
                    case Phase.UpSync:
                        status = UpSyncStatus;
                        break;

                    case Phase.DownSync:
                        status = DownSyncStatus;
                        break;

                    case Phase.Parse:
                        status = ParseStatus;
                        break;
                }

                return status;
            }
        }

        public enum Phase
        {
            Idle,
            SyncStarted,
            UpSync,
            DownSync,
            Parse
        }

        private static SyncServiceResult _syncResult = new SyncServiceResult();

        private static double? _downSyncProgress = null;
        private static double? _currentObjectSyncProgress = null;

        /// <summary>
        /// Weights used by SyncProgress. The literal 15 there equals 100 * UpSyncToDownSyncRatio,
        /// and the 50 equals 100 * DownloadToParseRatio.
        /// </summary>
        private const double UpSyncToDownSyncRatio = 0.15;
        private const double DownloadToParseRatio = 0.50;

        public static string ParseStatus;
        private static double _parseObjectTypeTotalCount;
        private static Phase _syncPhase;

        #region Synchronization Status Management

        #region Sync Overall Status Management

        /// <summary>
        /// Set by SyncStarted and BlockingSyncStarted and cleared by SyncFinished and
        /// BlockingSyncFinished; ResetIfNotSynchronizing reads it.
        /// </summary>
        private static bool _isSynchronizing = false;
        private static bool _isBackgroundSynchronizing = false;

        public static bool IsSynchronizing => _isSynchronizing;
        public static bool IsBackgroundSynchronizing => _isBackgroundSynchronizing;
        private static double _CurrentObjectDownSyncProgress;
        private static bool _IsInitialLoad;
        private static double _downSyncObjectTypeTotalCount;


        public static bool IsInitialLoad { get => _IsInitialLoad; set => _IsInitialLoad = value; }

        //Upon Sync Start Reset Variables
        private static void OnSyncStarted(SyncStarted m)
        {
            _isSynchronizing = true;
            _syncResult = new SyncServiceResult();

            CurrentObjectDownSyncProgress = 0;
            CurrentObjectParseProgress = 0;
            DownSyncObjectTypeCount = 0;

            UpSyncProgress = 0;
            UpSyncStatus = "";
            DownSyncStatus = "";
            ParseStatus = "";

            // Clearing both overrides lets DownSyncProgress and CurrentObjectSyncProgress compute
            // from the counters again after a previous sync pinned them.
            _downSyncProgress = null;
            _currentObjectSyncProgress = null;

            _syncPhase = Phase.SyncStarted;
        }

        #endregion

        #region Upsync Progress Management

        //Upon UpSync Start Set Phase And Set Status To Started
        private static void OnUpSyncStarted(UpSyncStarted m)
        {
            _syncPhase = Phase.UpSync;
            UpSyncStatus = CommonAppCore.LabelDictionary["SyncUpSyncStarted"].LabelText;
        }

        //Upon UpSync Initialization Set Status To Initializing And Reset Progress
        private static void OnUpSyncInitializationStarted(UpSyncInitializationStarted m)
        {
            // A null Content falls back to the localized default label; otherwise the event's own
            // text is shown.
            if (m.Content == null)
            {
                UpSyncStatus = CommonAppCore.LabelDictionary["SyncUpSyncInitializing"].LabelText;
            }
            else
            {
                UpSyncStatus = m.Content;
            }
            UpSyncProgress = 0;
        }
        #endregion

        #region DownSync Progress Management
        //Upon DownSync Initialization Start Set Status To Initializing
        private static void OnDownSyncInitializationStarted(DownSyncInitializationStarted m)
        {
            if (m.Content == null)
            {
                DownSyncStatus = CommonAppCore.LabelDictionary["SyncDownSyncInitializing"].LabelText;
            }
            else
            {
                DownSyncStatus = m.Content;
            }

            // Per-object progress and the finished-type count restart, so DownSyncProgress begins
            // at 0 for this download.
            CurrentObjectDownSyncProgress = 0;
            CurrentObjectParseProgress = 0;

            DownSyncObjectTypeCount = 0;
        }

        private static void OnTryingToConnectToBackend(TryingToConnectToBackend m)
        {
            DownSyncStatus = CommonAppCore.LabelDictionary["SyncTryingToConnect"].LabelText;
        }

        //Upon DownSync Start Set Phase And Object Type Total Count
        private static void OnDownSyncStarted(DownSyncStarted m)
        {
            _syncPhase = Phase.DownSync;

            // The total becomes the number of items in the event content; an empty list is stored
            // as 1 by the setter.
            DownSyncObjectTypeTotalCount = m.Content.Count();
            _IsInitialLoad = m.IsInitialLoad;
        }

        private static void OnDownSyncFinished(DownSyncFinished m)
        {
            // Pins DownSyncProgress at 100 through the override, whatever the counted types.
            DownSyncProgress = 100;

            // A long down-sync that succeeds shows the success label. Otherwise the key is built
            // from the status name: a status named SystemError looks up SyncSystemError, with
            // SyncServiceStatus as the second key.
            if (m.SyncServiceResult.IsLongDownSync && m.SyncServiceResult.OverallSyncStatus == SyncServiceStatus.Success)
            {
                DownSyncStatus = CommonAppCore.LabelDictionary["SyncSuccess", "SyncServiceStatus"].LabelText;
            }
            else
            {
                DownSyncStatus = CommonAppCore.LabelDictionary["Sync" + m.Content.ToString(), "SyncServiceStatus"].LabelText;
            }
        }

        #endregion

        #region Synchronization Management

        //Upon Sync Finished - Set Boolean For UI Implementations
        private static void OnSyncFinished(SyncFinished m)
        {
            _syncResult = m.Content;
            _isSynchronizing = false;

            _IsInitialLoad = false;
            // Counting every type as done and pinning the current object at 100 leaves the display
            // complete after the sync ends.
            DownSyncObjectTypeCount = DownSyncObjectTypeTotalCount;
            _currentObjectSyncProgress = 100;
        }

        //Upon Background Sync Start - Set Boolean For UI Implementations
        private static void OnBackgroundSyncStarted(BackgroundSyncStarted m)
        {
            _isBackgroundSynchronizing = true;
        }

        //Upon Background Sync Finished - Set Boolean For UI Implementations
        private static void OnBackgroundSyncFinished(BackgroundSyncFinished m)
        {
            _isBackgroundSynchronizing = false;
        }

        //Upon Sync Start - Set Boolean For UI Implementations
        private static void OnBlockingSyncStarted(BlockingSyncStarted m)
        {
            _isSynchronizing = true;
        }

        //Upon Sync Finished - Set Boolean For UI Implementations
        private static void OnBlockingSyncFinished(BlockingSyncFinished m)
        {
            _isSynchronizing = false;
        }

        //Upon Sync Message Event Set Status Text Accordingly
        private static void OnSyncMessage(string message)
        {
            DownSyncStatus = message;
        }


        #endregion

        #region DataRequest Progress Management
        //Upon DownSync Data Request Start Update Variable Status To Downloading With Object Being Downloaded
        private static void OnDownSyncProgressStarted(DownSyncDataRequestStarted m)
        {
            // Label downloads are flagged separately, with the data type kept in
            // LabelDownSyncStatus; any other request clears the flag.
            if (m.Content == "RequestLabels")
            {
                IsLabelDownSyncRunning = true;
                LabelDownSyncStatus = m.DataType;
            }
            else
            {
                IsLabelDownSyncRunning = false;
                LabelDownSyncStatus = null;
            }

            // Zeroing first lets the rise-only setter accept the new object's lower percentages.
            CurrentObjectDownSyncProgress = 0;
            CurrentObjectParseProgress = 0;

            DownSyncStatus = CommonAppCore.LabelDictionary["Downloading"].LabelText;
            CurrentObjectDownSync = m.DataType;
        }

        //Upon DownSync Data Request Progress Update Download Progress
        private static void OnDownSyncProgressUpdate(DownSyncDataRequestProgress m)
        {
            CurrentObjectDownSyncProgress = m.Content.Percentage;
        }

        //Upon Progress Update Update UpSync Progress
        private static void OnUpSyncProgressUpdate(UpSyncProgressContent m)
        {
            // Reports with a zero current or total are ignored and the last value is kept; 30 of
            // 120 gives 25.
            if (m.CurrenValue != 0 && m.TotalValue != 0)
            {
                UpSyncProgress = 100 * m.CurrenValue / m.TotalValue;
            }

            UpSyncStatus = CommonAppCore.LabelDictionary["Uploading"].LabelText;
        }

        //Upon DownSync Data Request Finished Reset Current Object Progress And Count Object Type As Done
        private static void OnDownSyncProgressFinished(DownSyncDataRequestFinished m)
        {
            // The current object is zeroed before the count moves on, so DownSyncProgress does not
            // count the finished type twice.
            CurrentObjectDownSyncProgress = 0;

            DownSyncObjectTypeCount++;
        }

        //Upon UpSync Finish Set UpSync Status 
        private static void OnUpSyncFinished(UpSyncFinished m)
        {
            // Only success forces 100. On failure the last reported upload progress stays, and the
            // label key is built from the status name.
            if (m.Content == SyncServiceStatus.Success)
            {
                UpSyncProgress = 100;
            }

            UpSyncStatus = CommonAppCore.LabelDictionary["Sync" + m.Content.ToString(), "SyncServiceStatus"].LabelText;
        }

        #endregion

        #region Parse Progress Management

        private static void OnParsingStarted(DownSyncParsingStarted m)
        {
            // Switches the phase and takes the job count published by ParseWorker as the parse
            // total.
            _syncPhase = Phase.Parse;

            ParseStatus = CommonAppCore.LabelDictionary["Processing"].LabelText;
            ParseObjectTypeTotalCount = m.Content;
            ParseObjectTypeCount = 0;
        }

        //Upon Parse Report Update CurrentParseObject ObjectName And Progress Percentage
        private static void OnParsingUpdate(XmlParsingReport m)
        {
            CurrentObjectParse = m.Content.ObjectName;
            CurrentObjectParseProgress = m.Content.Percentage;
        }


        private static void OnParsingReady(XmlParsingReady m)
        {
            // Current progress is cleared before the count increments, so the finished type is
            // counted only once.
            CurrentObjectParseProgress = 0;

            ParseObjectTypeCount++;
        }

        private static void OnParsingFinished(DownSyncParsingFinished m)
        {
            // Sets the current object to 100 and clears the parse status text, so SyncStatus shows
            // empty while the phase is still Parse.
            CurrentObjectParseProgress = 100;
            ParseStatus = "";
        }
        #endregion

        #endregion

        /// <summary>
        /// Set by OnDownSyncProgressStarted; true only while the latest data request has content
        /// RequestLabels.
        /// </summary>
        public static bool IsLabelDownSyncRunning { get; set; }
        public static string LabelDownSyncStatus { get; set; }
    }
}
