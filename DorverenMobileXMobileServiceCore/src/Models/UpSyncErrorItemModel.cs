/*
 * Reads failed upload-queue entries along with the action and identification text of their sync
 * transaction. A single query joins queue rows to transactions, and the aliased extra columns fill
 * this subclass's two added properties.
 */
using System;
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Sync;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Model for failed entries.
    /// </summary>
    public class UpSyncErrorItemModel : Common.Entities.UpSyncQueue
    {
        /// <summary>
        /// Filled from the query's aliased transaction column. It stays unset for queue rows with
        /// no matching transaction, because the join is a left join.
        /// </summary>
        public string Action
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public string TransactionObjectIdentificationText
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// Retreives the error related entries.
        /// </summary>
        /// <returns></returns>
        public static List<UpSyncErrorItemModel> GetErrorRelatedEntries()
        {
            // Lists queue entries that did not succeed in either status or transport, leaving out
            // those whose requeue is done or initiated with TransportId -1.
            string ErrorRelatedEntries =
                "SELECT USQ.*, STR.Action AS Action, STR.ObjectIdentificationText AS TransactionObjectIdentificationText, " +
                "CASE WHEN USQ.ParentId IS NULL THEN 0 ELSE 1 END AS IsChild " +
                "FROM UpSyncQueue AS USQ " +
                "LEFT JOIN SyncTransaction STR ON USQ.TransactionId = STR.Id " +
                "WHERE (Status <> ?1 OR TransportStatus <> ?2) " +
                "AND ((COALESCE(USQ.RequeueStatus,'') <> ?3) " +
                "AND NOT (COALESCE(USQ.RequeueStatus, '') = ?4 AND COALESCE(USQ.TransportId, 0) = -1)) " +
                "ORDER BY USQ.ObjectName, USQ.PrimaryKeyValue, IsChild, USQ.LocalChangeTime";

            // The enums are turned into strings by EnumToLnString and bound in order to ?1 through
            // ?4. COALESCE turns a null RequeueStatus into empty text, so those rows still pass
            // the <> test instead of being dropped as unknown. IsChild sorts rows without a parent
            // ahead of child rows for the same object and key.
            return CommonAppCore.DataConnection.Query<UpSyncErrorItemModel>(ErrorRelatedEntries,
                new object[] {
                    Common.Utils.EnumToLnString(CommandStatus.Complete),
                    Common.Utils.EnumToLnString(UpSyncTransportStatus.Success),
                    Common.Utils.EnumToLnString(UpSyncRequeueStatus.Done),
                    Common.Utils.EnumToLnString(UpSyncRequeueStatus.Requeue) });
        }
    }
}
