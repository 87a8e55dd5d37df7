/*
 * Provides minimal concrete entity types that read only the identifying columns from any entity
 * table or its history table, so a row's Id and Pk can be read without the entity's own class.
 * Both static lookups build SQL with the table name quoted through QuoteIdentifier and pass the Pk
 * as a positional parameter. Each returns the first matching row, or null when none matches.
 */
using Dorveren.MobileX.Common.Entities;
using SQLite;
using System;
using System.Linq;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Contains instances of the entity classes that are pre-defined in the BD framework.
    /// </summary>
    public class BaseClassInstances
    {
        /// <summary>
        /// Id and Pk
        /// </summary>
        public class TransactionalEntityInstance : TransactionalEntity
        {
            /// <summary>
            /// Id and Pk are kept in the base entity's value store under the names "Id" and "Pk".
            /// The property names also serve as the column names when SQLite maps the query
            /// results.
            /// </summary>
            public override int? Id
            {
                get { return GetValue<int?>("Id"); }
                set { SetNewValue(value, "Id"); }
            }

            public override string Pk
            {
                get { return GetValue<string>("Pk"); }
                set { SetNewValue(value, "Pk"); }
            }

            /// <summary>
            /// The three identity methods return empty strings, since these instances carry only Id
            /// and Pk.
            /// </summary>
            public override string GetEntityKey()
            {
                return "";
            }

            public override string GetObjectPk()
            {
                return "";
            }

            public override string GetObjectType()
            {
                return "";
            }
        }

        public class HistoryInstance : TransactionalEntityInstance, IHistory
        {
            /// <summary>
            /// HistoryId is the SQLite auto-increment primary key and is separate from the entity's
            /// own Id and Pk, so a history table can hold several rows with the same Pk.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public int HistoryId
            {
                get { return GetValue<int>("HistoryId"); }
                set { SetNewValue(value, "HistoryId"); }
            }

            public DateTime? TimeStamp
            {
                get { return GetValue<DateTime?>("TimeStamp"); }
                set { SetNewValue(value, "TimeStamp"); }
            }

            /// <summary>
            /// The stored column is named Action and holds at most 10 characters. ActionString and
            /// the Action enum property both read and write this same "Action" value.
            /// </summary>
            [Column("Action")]
            [MaxLength(10)]
            public string ActionString
            {
                get { return GetValue<string>("Action"); }
                set { SetValue("Action", value); }
            }

            /// <summary>
            /// Ignored by the SQLite mapping, so only ActionString is bound to the column; this
            /// property converts the same stored value to and from HistoryAction.
            /// </summary>
            [Ignore]
            public HistoryAction Action
            {
                get { return GetEnum<HistoryAction>("Action"); }
                set { SetEnum("Action", value, false); }
            }

            public override int? Id
            {
                get { return base.Id; }
                set { base.Id = value; }
            }

            public override string Pk
            {
                get { return base.Pk; }
                set { base.Pk = value; }
            }
        }

        public static TransactionalEntityInstance GetEntityIdentifyingInfo(IDataConnection dataConnection, string entityType, string entityPk)
        {
            // The table name cannot be a parameter, so it is quoted into the SQL text, while the
            // Pk goes in as parameter ?1. LIMIT 1 together with FirstOrDefault gives null when no
            // row matches.
            var sql = $"SELECT * FROM {QuoteIdentifier(entityType)} WHERE Pk = ?1 LIMIT 1";
            var result = dataConnection.Query<TransactionalEntityInstance>(sql, entityPk);
            return result.FirstOrDefault();
        }

        public static HistoryInstance GetEntityHistoryIdentifyingInfo(IDataConnection dataConnection, string entityType, string entityPk)
        {
            // The history table name is the entity type with "_History" appended, so Order becomes
            // "Order_History". Only the first row the query returns is used.
            var sql = $"SELECT * FROM {QuoteIdentifier(entityType + "_History")} WHERE Pk = ?1 LIMIT 1";
            var result = dataConnection.Query<HistoryInstance>(sql, entityPk);
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any quote inside it, so a"b becomes "a""b".
        /// A null name gives an empty quoted identifier.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}
