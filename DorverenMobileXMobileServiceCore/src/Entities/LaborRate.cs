/*
 * Maps the LaborRate table and lists its rows as code-description entries.
 */
using SQLite;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class LaborRate : CodeDescriptionEntityBase
    {
        /// <inheritdoc/>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }
        /// <inheritdoc/>
        [Column("LaborRateCode"), MaxLength(3), Indexed]
        public override string Code { get; set; }
        /// <inheritdoc/>
        [MaxLength(30)]
        public override string Description { get; set; }

        public LaborRate()
        {
            // LaborRateCode is aliased to Code so each row fills a CodeDescriptionEntity.
            // QueryOrderByPart adds ordering by code or by description, according to
            // readableIdentifierType.
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                string query = "SELECT "
                    + "Id, LaborRateCode AS Code, Description "
                    + "FROM LaborRate" + QueryOrderByPart(readableIdentifierType, "LaborRateCode", "Description");

                return connection.Query<CodeDescriptionEntity>(query);
            };
        }

    }
}
