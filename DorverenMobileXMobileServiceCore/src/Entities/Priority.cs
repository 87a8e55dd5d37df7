/*
 * Serves priorities as code/description pairs in which the code is the integer PriorityValue shown
 * as text. The unfiltered query lists all priorities, while the filtered query parses the filter
 * code to a number and returns only rows with that value. Code is derived from Value and has no
 * setter.
 */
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
    ///     This class is the mapper between "Priority" in LN and the "Priority" database table in Mobile X.<BR />
    /// Table description: Priority<BR />
    /// This entity is part of the build environment and not included as AV
    /// </summary>
    /// <remarks>
    /// <seealso cref="Dorveren.MobileX.Common.CodeDescriptionEntity" />
    /// <seealso cref="Dorveren.MobileX.Common.Interfaces.ICodeDescriptionPickerFilteredMapping" />
    /// </remarks>
    public class Priority : CodeDescriptionEntityBase
    {
        public Priority()
        {
            // The CAST turns the integer into the text Code column expected by
            // CodeDescriptionEntity, while ordering still uses the numeric PriorityValue column.
            CodeDescriptionQuery =
                (connection, readableIdentifierType) =>
                {
                    // Columns listed must match CodeDescriptionEntity
                    string localQuery =
                        "SELECT Id, CAST(PriorityValue AS varchar) AS Code, Description"
                        + " FROM Priority"
                        + QueryOrderByPart(readableIdentifierType, "PriorityValue", "Description");

                    return connection.Query<CodeDescriptionEntity>(localQuery);
                };

            FilteredCodeDescriptionQuery =
                (connection, readableIdentifierType, filterCode) =>
                {
                    // Example: "7" becomes 7. Text that is not a number throws, a value outside
                    // the Int16 range overflows, and null becomes 0.
                    Int32 value = Convert.ToInt16(filterCode);

                    // Columns listed must match CodeDescriptionEntity
                    string localQuery =
                        "SELECT Id, CAST(PriorityValue AS varchar) AS Code, PriorityValue, Description"
                        + " FROM Priority"
                        + " WHERE PriorityValue = ?"
                        + QueryOrderByPart(readableIdentifierType, "PriorityValue", "Description");

                    return connection.Query<CodeDescriptionEntity>(localQuery, value);
                };
        }

        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            get
            {
                return GetValue<Int32?>("Id");
            }
            set
            {
                SetValue("Id", value);
            }
        }



        [Ignore]
        public override String Code
        {
            get
            {
                // Derived from Value and ignored by the mapping because the stored column is
                // PriorityValue. A null Value gives an empty code.
                return Value + "";
            }
        }

        /// <summary>
        /// Priority value
        /// </summary>
        [Column("PriorityValue")]
        [Indexed]
        public Int32? Value {
            get
            {
                return GetValue<Int32?>("Value");
            }
            set
            {
                SetValue("Value", value);
            }
        }

        /// <summary>
        /// Description
        /// </summary>
        [MaxLength(30)]
        public override String Description
        {
            get
            {
                return GetValue<String>("Description");
            }
            set
            {
                SetValue("Description", value);
            }
        }

        public static String GetPriorityValueCode(int? priorityValue)
        {
            // Both null and 0 give an empty string, so 0 is treated as having no priority; 5 gives
            // "5".
            return priorityValue != null && priorityValue != 0 ? priorityValue.ToString() : ""; 
        }
    }
}
