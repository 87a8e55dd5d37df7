/*
 * Keeps submission data for transactional entities in the inherited property bag: each accessor
 * reads and writes the bag entry named after the property itself, with no field of its own.
 * LocalChangeTime is the single stored source for the locally-changed flag. Concrete entities
 * supply a readable identifier looked up through a data connection.
 */
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Interfaces;
using SQLite;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Dorveren.MobileX.Common
{
    [SuppressMessage("Sonar", "S1104: Fields should not have public accessibility.")]
    public abstract class SubmittableEntity : TransactionalEntity
    {
        public bool IsChecked
        {
            get
            {
                return GetValue<bool>(GetPropertyName(() => IsChecked));
            }
            set
            {
                SetValue(GetPropertyName(() => IsChecked), value);
            }
        }

        /// <summary>
        /// The SQLite column for this code holds at most 9 characters.
        /// </summary>
        [MaxLength(9)]
        public string HandledByCode
        {
            get
            {
                return GetValue<string>(GetPropertyName(() => HandledByCode));
            }
            set
            {
                SetValue(GetPropertyName(() => HandledByCode), value);
            }
        }

        public DateTime? LocalChangeTime
        {
            get
            {
                return GetValue<DateTime?>(GetPropertyName(() => LocalChangeTime));
            }
            // Also signals IsLocallyChanged, which is derived from this time.
            set
            {
                SetValue(GetPropertyName(() => LocalChangeTime), value, new string[] { GetPropertyName(() => IsLocallyChanged) });
            }
        }
        /// <summary>
        /// Not stored, only derived: a null LocalChangeTime gives false, and any set time gives
        /// true.
        /// </summary>
        [Ignore]
        public bool IsLocallyChanged => LocalChangeTime != null;

        public abstract string GetReadableIdentifier(IDataConnection connection);
    }
}
