using System;

namespace Dorveren.MobileX.Common.ComplexTypes
{
    public class LnDuration : LnComplexUnit
    {
        /// <summary>
        /// Default constructor used for LnComplexType
        /// </summary>
        public LnDuration() { }

        /// <summary>
        /// LnDuration constructor
        /// </summary>
        /// <param name="duration">Duration whose values are used where no other value is given.</param>
        /// <param name="value">Value for duration.</param>
        /// <param name="unit">Unit for duration.</param>
        /// <param name="displayFormat">Display format for duration. NA - not available, 0 - nothing after decimal point, 0.0 orr 0.00 - number of decimals</param>
        public LnDuration(LnDuration duration, double? value = null, string unit = null, string displayFormat = null)
        {
            this.Value = value ?? duration?.Value ?? this.Value;
            Unit = unit ?? duration?.Unit ?? Unit;
            DisplayFormat = displayFormat ?? duration?.DisplayFormat ?? DisplayFormat;
        }

        /// <summary>
        /// LnDuration constructor
        /// </summary>
        /// <param name="value">Value for duration.</param>
        /// <param name="unit">Unit for duration.</param>
        /// <param name="displayFormat">Display format for duration. NA - not available, 0 - nothing after decimal point, 0.0 orr 0.00 - number of decimals</param>
        public LnDuration(double? value, string unit, string displayFormat) : base(value, unit, displayFormat) { }

        /// <summary>
        /// LnDuration constructor
        /// </summary>
        /// <param name="value">Value for duration.</param>
        /// <param name="unit">Unit for duration.</param>
        public LnDuration(double? value, string unit) : base(value, unit) { }

        /// <summary>
        /// LnDuration constructor
        /// </summary>
        /// <param name="value">Value for duration.</param>
        public LnDuration(double? value) : base(value) { }

        /// <summary>
        /// Zero value LnDuration
        /// </summary>
        public static LnDuration Zero
        {
            get
            {
                // The display format "0" shows the value with nothing after the decimal point,
                // so 0 is shown as "0".
                return new LnDuration(value: 0d, unit: null, displayFormat: "0");
            }
        }

        public override bool Equals(object obj)
        {
            // Matches only other LnDuration instances, so a duration never equals a distance with
            // the same value and unit.
            LnDuration other = obj as LnDuration;

            if (other == null)
            {
                return false;
            }

            return (object.Equals(this.Value, other.Value) &&
                    object.Equals(this.Unit, other.Unit) &&
                    object.Equals(this.DisplayFormat, other.DisplayFormat));
        }

        public override int GetHashCode()
        {
            // The inherited reference-based hash breaks value equality when instances are used as
            // keys.
            return base.GetHashCode();
        }
    }
}
