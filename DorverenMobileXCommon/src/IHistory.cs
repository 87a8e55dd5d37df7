/*
 * Shape of a history row: HistoryId is the auto-increment key, with a timestamp and the entity Pk.
 */
using System;
using SQLite;

namespace Dorveren.MobileX.Common
{
    public interface IHistory
    {
        [PrimaryKey, AutoIncrement]
        int HistoryId { get; set; }
        
        DateTime? TimeStamp { get; set; }

        [Column("Action"), MaxLength(10)]
        string ActionString { get; set; }
        
        /// <summary>
        /// SQLite-net ignores this property; only ActionString is stored, in column Action, at most
        /// 10 characters.
        /// </summary>
        [Ignore]
        HistoryAction Action { get; set; }
        
        string Pk { get; set; }
    }
}
