/*
 * Reason code table entity whose constructor installs two lookup queries, both limited to reasons
 * valid at the current UTC time, the second also limited to one ReasonType.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class Reason : CodeDescriptionEntityBase
    {
        public Reason()
        {
            CodeDescriptionQuery = (IDataConnection connection, ReadableIdentifierType readableIdentifierType) =>
            {
                // Example of the window: with now at noon, a reason whose ExpiryDate is exactly
                // noon is left out (expiry is exclusive), while one whose EffectiveDate is noon is
                // kept; a null date leaves that side of the window open.
                DateTime now = DateTimeUtils.GetUtcNow();

                // ?1 appears in both date checks and binds to the single now argument each time.
                var sql = "SELECT Id, ReasonCode AS Code, Description FROM Reason"
                    + " WHERE (EffectiveDate <= ?1 OR EffectiveDate IS NULL) AND (ExpiryDate > ?1 OR ExpiryDate IS NULL)"
                    + QueryOrderByPart(readableIdentifierType, "ReasonCode", "Description");

                return connection.Query<CodeDescriptionEntity>(sql, now);
            };

            // Parameter order matters here: filterCode binds ?1 against ReasonType and now binds
            // ?2 for both date checks.
            FilteredCodeDescriptionQuery = (IDataConnection connection, ReadableIdentifierType readableIdentifierType, string filterCode) =>
            {
                DateTime now = DateTimeUtils.GetUtcNow();

                var sql = "SELECT Id, ReasonCode AS Code, Description FROM Reason WHERE ReasonType = ?1"
                    + " AND (EffectiveDate <= ?2 OR EffectiveDate IS NULL) AND (ExpiryDate > ?2 OR ExpiryDate IS NULL)"
                    + QueryOrderByPart(readableIdentifierType, "ReasonCode", "Description");

                return connection.Query<CodeDescriptionEntity>(sql, filterCode, now);
            };
        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        [Column("ReasonCode"), MaxLength(6), Indexed]
        public override string Code { get; set; }

        [MaxLength(30)]
        public override string Description { get; set; }

        [MaxLength(20)]
        public string ReasonType { get; set; }

        public DateTime? EffectiveDate { get; set; }

        public DateTime? ExpiryDate { get; set; }
    }

}
