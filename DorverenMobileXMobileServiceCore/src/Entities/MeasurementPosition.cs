using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    ///     This class is the mapper between "MeasurementPosition" in LN and the "MeasurementPosition" database table in Mobile X.<BR />
    /// Table description: Measurement positions<BR />
    /// This entity is part of the build environment and not included as AV
    /// </summary>
    /// <remarks>
    /// <seealso cref="Dorveren.MobileX.Common.CodeDescriptionEntity" />
    /// </remarks>
    public class MeasurementPosition : CodeDescriptionEntityBase
    {
        /// <summary>
        /// Sets the picker query for this table. The picker reads Id, Code and Description, so the
        /// position code is aliased to Code.
        /// </summary>
        public MeasurementPosition()
        {
            CodeDescriptionQuery =
                (connection, readableIdentifierType) =>
                {
                    // Columns listed must match CodeDescriptionEntity
                    string localQuery =
                        "SELECT Id, PositionCode AS Code, Description"
                         + " FROM MeasurementPosition"
                         + QueryOrderByPart(readableIdentifierType, "PositionCode", "Description");

                    // Returns every row. The sort comes from QueryOrderByPart, which picks between
                    // the code and description columns by identifier type.
                    return connection.Query<CodeDescriptionEntity>(localQuery);
                };
        }

        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// Stored under the column PositionCode, so any raw SQL must use that name rather than
        /// Code.
        /// </summary>
        [Column("PositionCode"), MaxLength(8), Indexed]
        public override String Code { get; set; }

        [MaxLength(30)]
        public override String Description { get; set; }
    }
}
