/*
 * Background sync service. InitializeSyncService takes an optional completion callback and an
 * is-user-editing check; other members start, pause, stop and dispose the service, and OnSleep and
 * OnResume pass on app lifecycle events. Manual full, targeted, up and queue-driven syncs return
 * Tasks. The two provider methods supply the change-log parameters and the down-sync job
 * templates.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Sync
{
    public interface ISyncService
    {
        void InitializeSyncService(System.Action<SyncServiceResult> afterSyncAction = null, System.Func<bool> isUserEditing = null);

        void Dispose();

        void StartSyncService();

        void PauseService(bool pauze = true);

        void StopSyncService();

        void OnSleep();

        void OnResume();

        bool BackendConnectionError { get; set; }

        Task StartManualSyncAsync(bool forceInitialLoad);
        
        Task StartManualSyncAsync(SyncAction syncAction, string objectName, string objectKey);
        
        Task StartManualUpSyncAsync();
        
        Task StartManualDownSyncBasedOnDownSyncQueueAsync();
        
        void CancelSync();
        
        LatestChangesLog LatestChangesLogParametersProvider();
        
        List<DownSyncJobTemplate> DownSyncJobTemplateProvider();
        
        void OnParseBlockChanged();
    }
}
