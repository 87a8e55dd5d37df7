/*
 * Wraps an LN BDE response returned to the down-sync worker, adding a sync status and a filter
 * count. A new instance starts as Success with zero filters, and error details come from the
 * wrapped query response.
 */
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Sync;
using Dorveren.LN.WebClient.Bde;

namespace Dorveren.MobileX.Common.Sync
{
    public class DownSyncWorkerResponse : IDownSyncWorkerResponse, ILnBdeResponse
    {
        public DownSyncWorkerResponse(LnBdeResponse lnBdeResponse) {
            LnBdeResponse = lnBdeResponse;
            SyncServiceStatus = SyncServiceStatus.Success;
            FilterCount = 0;
        }

        public LnBdeResponse LnBdeResponse { get; set; }
        public SyncServiceStatus SyncServiceStatus { get; set; }  
        public int FilterCount { get; set; }
        /// <summary>
        /// Yields null when the wrapped response carries no QueryResponse, so callers must check
        /// before reading the message.
        /// </summary>
        public ResultMessage GetErrorResultMessage() {
            if (LnBdeResponse.QueryResponse != null) {
                return LnBdeResponse.QueryResponse.ErrorResult;
            }
            return null;
    }
    }
}
