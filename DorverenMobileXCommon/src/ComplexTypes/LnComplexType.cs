using System;
using System.Xml.Linq;
using Dorveren.MobileX.Common.Sync;
using static Dorveren.MobileX.Common.Sync.Field;

namespace Dorveren.MobileX.Common.ComplexTypes
{
    /// <summary>
    /// This is a base class for complex data types like: measurement, duration, amount etc. Class
    /// is used in conjunction with Ln Property creation
    /// </summary>
    public abstract class LnComplexType
    {
        public const string DISPLAY_FORMAT_TAG = "DisplayFormat";
        public const string VALUE_TAG = "Value";
        public const string NA = "N/A";
        public const string PER = "/";

        public const string DEFAULT_DISPLAY_FORMAT = "0";
        public const string DEFAULT_CURRENCY_DISPLAY_FORMAT = "#,###,##0.00";

        /// <summary>
        /// Value of measure
        /// </summary>
        public virtual double? Value { get; protected set; }

        /// <summary>
        /// Display format for measure
        /// </summary>
        public string DisplayFormat { get; protected set; }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public LnComplexType() { }

        /// <summary>
        /// Initializes Value to value
        /// </summary>
        /// <param name="value">Value</param>
        public LnComplexType(double? value): this()
        {
            Value = value;
        }

        /// <summary>
        /// Initializes Value and DisplayFormat
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="displayFormat">Display format</param>
        public LnComplexType(double? value, string displayFormat): this(value)
        {
            DisplayFormat = displayFormat;
        }

        /// <summary>
        /// Converts display format to format mask. Format mask is not supported but this is needed to get
        /// right display format with String.Format -method
        /// </summary>
        /// <returns>Format mask</returns>
        public string GetFormatMask()
        {
            string formatMask = null;

            if (!String.IsNullOrWhiteSpace(this.DisplayFormat))
            {
                // Turns a server display format into a .NET mask: V-style decimal markers become
                // '.', Z becomes '#', 9 becomes '0', and signs are removed. For example "ZZ9V.99"
                // becomes "##0.00".
                formatMask = (DisplayFormat ?? DEFAULT_DISPLAY_FORMAT).Replace("V.", ".").Replace("V,", ".").Replace("VD", ".").Replace("VT", ".").Replace('Z', '#').Replace('9', '0').Replace("+", "").Replace("-", "");
            }

            return formatMask;
        }

        /// <summary>
        /// Gets value as string in right format
        /// </summary>
        public string DisplayValue
        {
            get
            {
                string formatMask = GetFormatMask();

                if (!String.IsNullOrWhiteSpace(formatMask))
                {
                    if (this.Value != null)
                    {
                        // The format uses the current culture, so the decimal separator shown
                        // follows the device locale.
                        return this.Value.Value.ToString(formatMask);
                    }
                }

                // Without a usable mask the value is shown with default formatting; a null value
                // gives an empty string.
                return this.Value.ToString();
            }
        }

        /// <summary>
        /// Gets display text (value + currency, distance, duration etc.)
        /// </summary>
        public string DisplayText
        {
            get
            {
                return ToString();
            }
        }

        /// <summary>
        /// Gets number of decimals used in Value
        /// </summary>
        /// <returns>Number of decimals</returns>
        public int GetNumberOfDecimalsFromDisplayFormat()
        {
            int decimals = 0;
            string formatMask = GetFormatMask();

            if (!string.IsNullOrWhiteSpace(formatMask))
            {
                // Decimals are counted after the first '.'. For example "#,##0.00" gives 2, and
                // "0" gives 0.
                string[] formatMaskParts = formatMask.Split('.');
                if (formatMaskParts.Length > 1)
                {
                    decimals = formatMaskParts[1].Length;
                }
            }

            return decimals;
        }

        public virtual XElement ToXml(XDocument xmlDocument, string instanceName)
        {
            XElement instanceElement = new XElement(instanceName);

            if (this.Value != null)
            {
                // Only the value is written; the display format is not serialized.
                XElement distanceValue = new XElement(VALUE_TAG, Property<double>.ToString(this.Value, SpecialValueType.None, false));
                instanceElement.Add(distanceValue);
            }

            return instanceElement;
        }

        public override string ToString()
        {
            if (Value == null)
            {
                return NA;
            }
            else
            {
                return this.DisplayValue;
            }
        }

        public override bool Equals(object obj)
        {
            LnComplexType other = obj as LnComplexType;

            if (other == null)
            {
                return false;
            }

            return (object.Equals(this.Value, other.Value) &&
                    object.Equals(this.DisplayFormat, other.DisplayFormat));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
