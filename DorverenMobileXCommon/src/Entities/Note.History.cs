/*
 * Stores snapshot rows of Note in their own table and adds history data to each row: a row key, a
 * UTC timestamp and an action. Every property reads and writes through the GetValue/SetValue store
 * by name. The enum Action and the string ActionString use the same "Action" entry, so either one
 * sees what the other set. Id and Pk pass straight through to Note and only add mapping attributes
 * here.
 */
using System;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.Common.Entities
{
    public partial class Note : SubmittableEntity
    {
        #region Nested class History
        /// <summary>
        /// The table name works out to "Note_History", which keeps these rows apart from the Note
        /// table.
        /// </summary>
        [Table(nameof(Note) + "_" + nameof(History))]
        public class History : Note, IHistory
        {
            #region default constructor
            /// <summary>
            /// A new history row is stamped with the current UTC time and defaults to Update until
            /// the caller sets another action.
            /// </summary>
            public History()
            {
                this.TimeStamp = DateTimeUtils.GetUtcNow();
                this.Action = HistoryAction.Update;
            }
            #endregion default constructor

            #region history attributes
            /// <summary>
            /// HistoryId is the row's own key, so many history rows can share one Note Id.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public int HistoryId
            {
                get
                {
                    return this.GetValue<int>("HistoryId");
                }
                set
                {
                    this.SetValue("HistoryId", value);
                }
            }
            #endregion history attributes

            #region IHistory implementation
            public DateTime? TimeStamp
            {
                get
                {
                    return this.GetValue<DateTime?>("TimeStamp");
                }
                set
                {
                    this.SetValue("TimeStamp", value);
                }
            }

            /// <summary>
            /// ActionString is the column that is stored, limited to 10 characters, under the
            /// column name "Action".
            /// </summary>
            [Column("Action"), MaxLength(10)]
            public string ActionString
            {
                get
                {
                    return this.GetValue<string>("Action");
                }
                set
                {
                    this.SetValue("Action", value);
                }
            }

            /// <summary>
            /// Ignore keeps the enum out of the table. Its value still persists through
            /// ActionString, because both use the same "Action" entry.
            /// </summary>
            [Ignore]
            public HistoryAction Action
            {
                get
                {
                    return this.GetEnum<HistoryAction>("Action");
                }
                set
                {
                    this.SetEnum("Action", value);
                }
            }

            public override int? Id
            {
                get
                {
                    return base.Id;
                }
                set
                {
                    base.Id = value;
                }
            }

            /// <summary>
            /// The override only adds a 255-character limit to the Pk column of the history table.
            /// </summary>
            [MaxLength(255)]
            public override string Pk
            {
                get
                {
                    return base.Pk;
                }
                set
                {
                    base.Pk = value;
                }
            }
            #endregion IHistory implementation
        }
        #endregion Nested class History
    }
}
