/*
 * Quantity value type built on LnComplexUnit, holding a value, unit and display format, with a
 * copy-and-override constructor and field-wise equality.
 */
namespace Dorveren.MobileX.Common.ComplexTypes
{
    public class LnQuantity : LnComplexUnit
    {
        public LnQuantity() : base()
        {
        }

        /// <summary>
        /// Each given argument wins; a null argument falls back to quantity's field, or keeps the
        /// default when quantity is null, so null never clears a copied field.
        /// </summary>
        public LnQuantity(LnQuantity quantity, double? value = null, string unit = null, string displayFormat = null)
        {
            Unit = unit ?? (quantity != null ? quantity.Unit : Unit);
            Value = value ?? (quantity != null ? quantity.Value : Value);
            DisplayFormat = displayFormat ?? (quantity != null ? quantity.DisplayFormat : DisplayFormat);
        }

        public LnQuantity(double? value, string unit, string displayFormat) : base(value, unit, displayFormat)
        {
        }

        public LnQuantity(double? value, string unit) : base(value, unit)
        {
        }

        public LnQuantity(double? value) : base(value)
        {
        }

        public static LnDuration Zero
        {
            get
            {
                return new LnDuration(0D, null, "0");
            }
        }

        public override bool Equals(object obj)
        {
            LnQuantity other = obj as LnQuantity;
            if (other == null)
            {
                return false;
            }
            // An object that is not an LnQuantity, such as an LnPrice, is never equal.
            return Equals(Value, other.Value) && Equals(Unit, other.Unit) && Equals(DisplayFormat, other.DisplayFormat);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
