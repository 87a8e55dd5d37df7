using System;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Use with FormatDateForSqlite to group times against the date equivalent in sqlite.
    /// </summary>
    public class DateDescription
    {
        public DateTime UtcDate { get; set; }
        public string LocalDateDescription { get; set; }
    }
}
