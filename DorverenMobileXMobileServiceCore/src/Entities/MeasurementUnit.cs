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
    ///     This class is the mapper between "MeasurementUnit" in LN and the "MeasurementUnit" database table in Mobile X.<BR />
	/// Table description: Measurement unit<BR />
	/// This entity is part of the build environment and not included as AV
    /// </summary>
	/// <remarks>
	/// <seealso cref="Dorveren.MobileX.Common.CodeDescriptionEntity" />
	/// </remarks>
    public class MeasurementUnit : CodeDescriptionEntityBase
    {
        /// <summary>
        /// The picker query aliases UnitCode to Code to match CodeDescriptionEntity.
        /// </summary>
        public MeasurementUnit()
        {
            CodeDescriptionQuery =
                (connection, readableIdentifierType) =>
                {
                    // Columns listed must match CodeDescriptionEntity
                    string localQuery =
                        "SELECT Id, UnitCode AS Code, Description"
                         + " FROM MeasurementUnit"
                         + QueryOrderByPart(readableIdentifierType, "UnitCode", "Description");

                    // Returns all units, ordered by the unit code or the description depending on
                    // the identifier type.
                    return connection.Query<CodeDescriptionEntity>(localQuery);
                };
        }

        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// Mapped to the column UnitCode, so SQL must use that name rather than Code.
        /// </summary>
        [Column("UnitCode"), MaxLength(10), Indexed]
        public override String Code { get; set; }

        [MaxLength(20)]
        public override String Description { get; set; }
    }
}
