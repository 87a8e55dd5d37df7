/*
 * Reference activity entity with a lookup query that lists only activities whose validity window
 * contains the app's current time, plus a static fetch of one activity by its code.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class ReferenceActivity : CodeDescriptionEntityBase
    {
        public ReferenceActivity()
        {
            CodeDescriptionQuery = (IDataConnection connection, ReadableIdentifierType readableIdentifierType) =>
            {
                // BETWEEN includes EffectiveTime and ExpiryTime themselves; a row with either time
                // NULL gives an unknown comparison in SQL and is left out, so open-ended windows
                // are not listed.
                var sql = " SELECT Id, ReferenceActivityCode AS Code, Description "
                    + " FROM ReferenceActivity WHERE ?1 BETWEEN EffectiveTime AND ExpiryTime" + QueryOrderByPart(readableIdentifierType, "ReferenceActivityCode", "Description");

                return connection.Query<CodeDescriptionEntity>(sql, DateTimeUtils.GetAppNow());
            };
        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        [Column("ReferenceActivityCode"), MaxLength(16), Indexed]
        public override string Code { get; set; }

        [MaxLength(30)]
        public override string Description { get; set; }

        [MaxLength(10)]
        public string ProblemCode { get; set; }

        [MaxLength(10)]
        public string SolutionCode { get; set; }

        public TimeSpan? Duration { get; set; }

        public DateTime? EffectiveTime { get; set; }

        public DateTime? ExpiryTime { get; set; }

        public static ReferenceActivity GetReferenceActivity(IDataConnection dataConnection, string pK)
        {
            // Returns null when no row has the code; with several rows, the first one returned
            // wins.
            var sql = " SELECT * FROM ReferenceActivity WHERE ReferenceActivityCode = ?1";

             return dataConnection.Query<ReferenceActivity>(sql, pK).FirstOrDefault();
        }
    }

}
