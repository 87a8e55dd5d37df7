/*
 * Books every pending quantity of a warehouse's service inventory orders as ordered, under one new
 * sync transaction, and returns how many order rows were changed.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class BenchStockListModel : DetailModel
    {
        public override void Dispose()
        {
        }

        internal static int OrderItems(string warehouseCode)
        {
            const string commandString =
                @"SELECT * FROM ServiceInventoryOrder AS SIO WHERE SIO.WarehouseCode = ? AND COALESCE(SIO.ToOrderQuantityValue, 0) > 0";

            List<ServiceInventoryOrder> items = CommonAppCore.DataConnection.Query<ServiceInventoryOrder>(commandString, warehouseCode);
            int? transactionId = null;
            // A transaction is created only when at least one row qualifies; with no rows nothing
            // is saved and the method returns 0.
            if (items.Count > 0)
            {
                transactionId = SyncTransaction.CreateNewTransaction(CommonAppCore.DataConnection, "", "");
            }

            foreach (ServiceInventoryOrder item in items)
            {
                // Adding to a null nullable would give null, so a missing ordered quantity starts
                // at 0. For example, Ordered null with ToOrder 5 gives Ordered 5, and Ordered 3
                // with ToOrder 2 gives 5; ToOrder is then reset to 0.
                if (!item.OrderedQuantityValue.HasValue)
                {
                    item.OrderedQuantityValue = 0;
                }

                item.OrderedQuantityValue = (item.OrderedQuantityValue + item.ToOrderQuantityValue);
                item.ToOrderQuantityValue = 0;
                item.TransactionId = transactionId;

                item.Save(CommonAppCore.DataConnection);
            }

            return items.Count;
        }
    }
}
