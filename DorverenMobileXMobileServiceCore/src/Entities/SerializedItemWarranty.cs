/*
 * Warranty code entity with a lookup listing every warranty, and two static fetches by warranty
 * code: one returns the full entity, the other only code and description in a
 * CodeDescriptionEntity.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using System.Linq;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class SerializedItemWarranty : CodeDescriptionEntityBase
    {
        public SerializedItemWarranty()
        {
            CodeDescriptionQuery = (IDataConnection connection, ReadableIdentifierType readableIdentifierType) =>
            {
                // The list query selects no Id column, so its rows carry only code and description
                // from the table.
                var sql = "SELECT SIW.WarrantyCode AS Code, SIW.Description FROM SerializedItemWarranty AS SIW"
                    + QueryOrderByPart(readableIdentifierType, "SIW.WarrantyCode", "SIW.Description");

                return connection.Query<CodeDescriptionEntity>(sql);
            };
        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        [Column("WarrantyCode"), MaxLength(16), Indexed]
        public override string Code { get; set; }

        [MaxLength(30)]
        public override string Description { get; set; }

        public static SerializedItemWarranty GetWarranty(IDataConnection connection, string warrantyCode)
        {
            // A code that matches no row, or a null code (which compares as unknown in SQL),
            // yields null.
            var sql = "SELECT * FROM SerializedItemWarranty WHERE WarrantyCode = ?1";

            return connection.Query<SerializedItemWarranty>(sql, warrantyCode).FirstOrDefault();
        }

        public static CodeDescriptionEntity GetWarrantyCodeDescription(IDataConnection connection, string warrantyCode)
        {
            // Same lookup as GetWarranty but reads only two columns; it returns null in the same
            // cases.
            var sql = "SELECT WarrantyCode AS Code, Description FROM SerializedItemWarranty WHERE WarrantyCode = ?1";

            return connection.Query<CodeDescriptionEntity>(sql, warrantyCode).FirstOrDefault();
        }
    }

}
