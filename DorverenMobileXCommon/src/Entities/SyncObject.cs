/*
 * Describes one changed object in a synchronization log: its type, up to three key parts, the
 * action, transaction date, record count, and name and key strings.
 */
using System;

namespace Dorveren.MobileX.Common.Entities
{
    public class SyncObject
    {
        public String ObjectType { get; set; }
        public String Key1 { get; set; }
        public String Key2 { get; set; }
        public String Key3 { get; set; }
        public String Action { get; set; }
        public DateTime? TransactionDate { get; set; }
        public Int32? RecordCount { get; set; }
        public String ObjectName { get; set; }
        public String ObjectKey { get; set; }
    }
}
