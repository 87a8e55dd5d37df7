/*
 * Down-sync worker result that adds a filter count, a sync status and an error message accessor to
 * the wrapped response.
 */
using Dorveren.LN.WebClient.Bde;

namespace Dorveren.MobileX.Common.Sync
{
    public interface IDownSyncWorkerResponse : ILnBdeResponse
    {
        int FilterCount { get; set; }
        
        SyncServiceStatus SyncServiceStatus { get; set; }
        
        ResultMessage GetErrorResultMessage();
    }
}
