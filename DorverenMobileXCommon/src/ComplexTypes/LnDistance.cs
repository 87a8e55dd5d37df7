using System;

namespace Dorveren.MobileX.Common.ComplexTypes
{
    public class LnDistance : LnComplexUnit
    {
        /// <summary>
        /// Default constructor used for LnComplexType
        /// </summary>
        public LnDistance() { }
            
        /// <summary>
        /// LnDistance constructor
        /// </summary>
        /// <param name="distance">Distance whose values are used where no other value is given.</param>
        /// <param name="value">Value for distance.</param>
        /// <param name="unit">Unit for distance.</param>
        /// <param name="displayFormat">Display format for distance. NA - not available, 0 - nothing after decimal point, 0.0 orr 0.00 - number of decimals</param>
        public LnDistance(LnDistance distance, double? value = null, string unit = null, string displayFormat = null)
        {
            Value = value ?? distance?.Value ?? Value;
            Unit = unit ?? distance?.Unit ?? Unit;
            DisplayFormat = displayFormat ?? distance?.DisplayFormat ?? DisplayFormat;
        }

        /// <summary>
        /// LnDistance constructor
        /// </summary>
        /// <param name="value">Value for distance.</param>
        /// <param name="unit">Unit for distance.</param>
        /// <param name="displayFormat">Display format for distance. NA - not available, 0 - nothing after decimal point, 0.0 orr 0.00 - number of decimals</param>
        public LnDistance(double? value, string unit, string displayFormat) : base(value, unit, displayFormat) { }

        /// <summary>
        /// LnDistance constructor
        /// </summary>
        /// <param name="value">Value for distance.</param>
        /// <param name="unit">Unit for distance.</param>
        public LnDistance(double? value, string unit) : base(value, unit) { }

        /// <summary>
        /// LnDistance constructor
        /// </summary>
        /// <param name="value">Value for distance.</param>
        public LnDistance(double? value) : base(value) { }

        /// <summary>
        /// Zero value LnDistance
        /// </summary>
        public static LnDistance Zero
        {
            get
            {
                // The display format "0" shows the value with nothing after the decimal point,
                // so 0 is shown as "0".
                return new LnDistance(value: 0d, unit: null, displayFormat: "0");
            }
        }

        public override bool Equals(object obj)
        {
            // Matches only other LnDistance instances, so a distance never equals a duration with
            // the same value and unit.
            LnDistance other = obj as LnDistance;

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
