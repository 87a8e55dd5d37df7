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
    ///     This class is the mapper between "MeasurementValue" in LN and the "MeasurementValue" database table in Mobile X.<BR />
	/// Table description: Measurement value<BR />
	/// This entity is part of the build environment and not included as AV
    /// </summary>
	/// <remarks>
	/// <seealso cref="Dorveren.MobileX.Common.CodeDescriptionEntity" />
	/// <seealso cref="Dorveren.MobileX.Common.Interfaces.ICodeDescriptionPickerFilteredMapping" />
	/// </remarks>
    public class MeasurementValue : CodeDescriptionEntityBase
    {
        /// <summary>
        /// The unfiltered picker lists measurement codes. The filtered picker below lists the
        /// values allowed for a single code.
        /// </summary>
        public MeasurementValue()
        {
            CodeDescriptionQuery =
                (connection, readableIdentifierType) =>
                {
                    // Columns listed must match CodeDescriptionEntity
                    string localQuery =
                        "SELECT Id, MeasurementCode AS Code, Description"
                         + " FROM MeasurementValue"
                         + QueryOrderByPart(readableIdentifierType, "MeasurementCode", "Description");

                    return connection.Query<CodeDescriptionEntity>(localQuery);
                };

            // In the filtered picker Code holds the numeric Value and Filter2 holds the Default
            // flag. The brackets quote Default and Value as column names.
            FilteredCodeDescriptionQuery =
                (connection, readableIdentifierType, filterCode) =>
                {
                    // Columns listed must match CodeDescriptionEntity
                    string localQuery =
                        "SELECT [Id], [Value] AS Code, [Default] AS Filter2, [Description]"
                         + " FROM MeasurementValue"
                         + " WHERE MeasurementCode = ?"
                         + QueryOrderByPart(readableIdentifierType, "MeasurementCode", "Description");

                    // filterCode is a measurement code, so the result lists only that code's
                    // values.
                    return connection.Query<CodeDescriptionEntity>(localQuery, filterCode);
                };
        }

        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// Measurement code
        /// </summary>
        [Column("MeasurementCode"), MaxLength(6), Indexed]
        public override String Code { get; set; }

        /// <summary>
        /// Measurement value
        /// </summary>
        [MaxLength(6)]
        public Int32 Value { get; set; }

        /// <summary>
        /// Value is an integer, so MaxLength has no effect on how it is stored.
        /// </summary>
        [MaxLength(20)]
        public override String Description { get; set; }

        /// <summary>
        /// Default measurement value (Yes or No)
        /// </summary>
        [MaxLength(3)]
        public String Default { get; set; }
    }
}
