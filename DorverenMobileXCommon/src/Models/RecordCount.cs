/*
 * Counts the rows of a named table by loading them all and taking the list's Count. The name is
 * quoted, with embedded double quotes doubled, and a null name becomes an empty one.
 */
using System;

namespace Dorveren.MobileX.Common.Models
{
    public class RecordCount : Model
    {        
        public int NumberOfRecords { get; set; }
        public String Pk { get; set; }

        public static int GetRecordCount(IDataConnection connection, String historyTable)
        {
            String q = String.Format("SELECT * FROM \"{0}\"", (historyTable ?? "").Replace("\"", "\"\""));
            return connection.Query<RecordCount>(q).Count;
        }
    }
}
