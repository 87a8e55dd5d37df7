/*
 * Collects the distinct item and serial number pairs referenced by service orders or activities
 * and returns them as sync objects. GetSerialializedItems queries the given connection and maps
 * each row into this model by column alias. It then copies each pair into a SyncObject.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Object model that holds collected item/serial number pairs.
    /// </summary>
    public class SerialHistorySerializedItem : Common.Model
    {
        /// <summary>
        /// ItemCode, retrieved from remote application.
        /// </summary>
        public string ItemCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        /// <summary>
        /// SerialNumberCode, retrieved from remote application.
        /// </summary>
        public string SerialNumberCode
        {
            get { return GetValue<string>(); }
            set { SetNewValue(value); }
        }

        public static List<SyncObject> GetSerialializedItems(Dorveren.MobileX.Common.IDataConnection connection)
        {
            // UNION merges the pairs from both tables and removes duplicates. The outer filter
            // drops rows whose serial number is empty or null, so items without a serial number
            // are not returned.
            string query = 
                           "SELECT DISTINCT * FROM " +
                           "(SELECT SOR.Item AS ItemCode, SOR.SerialNumber AS SerialNumberCode FROM ServiceOrder AS SOR UNION SELECT ACT.Item AS ItemCode, ACT.SerialNumber AS SerialNumberCode FROM Activity AS ACT)" +
                           "WHERE SerialNumberCode <> '' AND SerialNumberCode IS NOT NULL";

            List<SerialHistorySerializedItem> result = connection.Query<SerialHistorySerializedItem>(query);
            List<SyncObject> returnValue = new List<SyncObject>();

            foreach (SerialHistorySerializedItem shsi in result)
            {
                // Key1 carries the item code and Key2 the serial number. An empty query result
                // gives an empty list.
                returnValue.Add(new SyncObject
                {
                    Key1 = shsi.ItemCode,
                    Key2 = shsi.SerialNumberCode
                });
            }

            return returnValue;
        }
    }
}
