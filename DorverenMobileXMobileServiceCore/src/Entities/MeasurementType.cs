using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.Common.Sync;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    ///     This class is the mapper between "MeasurementType" in LN and the "MeasurementType" database table in Mobile X.<BR />
    /// Table description: measurement type<BR />
    /// This entity is part of the build environment and not included as AV
    /// </summary>
    /// <remarks>
    /// <seealso cref="Dorveren.MobileX.Common.CodeDescriptionEntity" />
    /// </remarks>
    public class MeasurementType : CodeDescriptionEntityBase
    {
        /// <summary>
        /// The picker query aliases MeasurementCode to Code to match the columns
        /// CodeDescriptionEntity reads.
        /// </summary>
        public MeasurementType()
        {
            CodeDescriptionQuery =
                (connection, readableIdentifierType) =>
                {
                    // Columns listed must match CodeDescriptionEntity
                    string localQuery =
                        "SELECT Id, MeasurementCode AS Code, Description"
                         + " FROM MeasurementType"
                         + QueryOrderByPart(readableIdentifierType, "MeasurementCode", "Description");

                    return connection.Query<CodeDescriptionEntity>(localQuery);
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
        /// Type of value that this measurement type can have 
        /// Valid values: fix , range , select , char
        /// </summary>
        [Column("Type"), MaxLength(15)]
        public String TypeString
        {
            get
            {
                // TypeString and Type share the stored key "Type". Writing either one changes the
                // value the other reads.
                return GetValue<String>("Type");
            }
            set
            {
                SetValue("Type", value);
            }
        }

        /// <summary>
        /// Type of value that this measurement type can have
        /// </summary>
        [Ignore]
        public MeasuredValueType Type
        {
            get
            {
                // Enum view of the same "Type" value. It is ignored by the table mapping, so only
                // TypeString is persisted.
                return GetEnum<MeasuredValueType>("Type");
            }
            set
            {
                SetEnum("Type", value);
            }
        }

        /// <summary>
        /// Unit code
        /// </summary>
        [MaxLength(10)]
        public String UnitCode { get; set; }

        [MaxLength(30)]
        public override String Description { get; set; }

        /// <summary>
        /// Instruction text
        /// </summary>
        public String InstructionText { get; set; }

        /// <summary>
        /// <SUMMARY>
        /// Queries for instruction text per measurement type.
        /// </SUMMARY>
        /// <PARAM name="dataConnnetion">Contains the database connection details.</PARAM>
        /// <PARAM name="measurementTypeCode">Measurement type used to identify the measurement type instruction text to get.</PARAM>
        /// <RETURNS>Returns the instruction text that matched the measurement type.</RETURNS>
        /// </summary>
        public static string GetInstructionText(IDataConnection dataConnnetion, string measurementTypeCode)
        {
            // Stays null when no row matches, so callers must handle a null instruction text.
            string instructionText = null;

            // Only InstructionText is selected, so the other fields of the returned entity stay
            // unset.
            string query = "SELECT InstructionText FROM MeasurementType WHERE MeasurementCode = ?1";
            // If codes repeat, FirstOrDefault keeps whichever row SQLite returns first.
            MeasurementType foundMeasurementType = dataConnnetion.Query<MeasurementType>(query, measurementTypeCode).FirstOrDefault();

            if (foundMeasurementType != null)
            {
                instructionText = foundMeasurementType.InstructionText;
            }

            return instructionText;
        }

        /// <summary>
        /// <SUMMARY>
        /// Queries for Measurement Type.
        /// </SUMMARY>
        /// <PARAM name="dataConnnetion">Contains the database connection details.</PARAM>
        /// <PARAM name="measurementTypeCode">Measurement type used to identify the measurement type details to get.</PARAM>
        /// <RETURNS>Returns the measurement type that matched the query parameter.</RETURNS>
        /// </summary>
        public static MeasuredValueType GetMeasuredValueType(IDataConnection dataConnnetion, string measurementTypeCode)
        {
            // Unknown is returned for a null code, for no matching row and for text ParseLnEnum
            // cannot map.
            MeasuredValueType type = MeasuredValueType.Unknown;

            if (measurementTypeCode != null)
            {
                string query = "SELECT Type FROM MeasurementType WHERE MeasurementCode = ?1";
                MeasurementType foundMeasurementType = dataConnnetion.Query<MeasurementType>(query, measurementTypeCode).FirstOrDefault();

                if (foundMeasurementType != null)
                {
                    // The stored text is parsed here instead of reading Type, because only the
                    // Type column was selected.
                    type = Utils.ParseLnEnum(foundMeasurementType.TypeString, MeasuredValueType.Unknown);
                }
            }
            return type;
        }

        /// <summary>
        /// <SUMMARY>
        /// Queries for Measurement Type.
        /// </SUMMARY>
        /// <PARAM name="dataConnnetion">Contains the database connection details.</PARAM>
        /// <PARAM name="measurementTypeCode">Measurement type used to identify the measurement type details to get.</PARAM>
        /// <RETURNS>Returns the measurement type that matched the query parameter.</RETURNS>
        /// </summary>
        public static MeasurementType GetMeasurementType(IDataConnection dataConnnetion, string measurementTypeCode)
        {
            // Returns null for a null code or when no row matches. A null code never reaches the
            // database.
            MeasurementType foundMeasurementType = null;

            if (measurementTypeCode != null)
            {
                // Loads all columns, unlike the narrower lookups above, so the returned entity is
                // complete.
                string query = "SELECT * FROM MeasurementType WHERE MeasurementCode = ?1";
                foundMeasurementType = dataConnnetion.Query<MeasurementType>(query, measurementTypeCode).FirstOrDefault();
            }

            return foundMeasurementType;
        }
    }
}
