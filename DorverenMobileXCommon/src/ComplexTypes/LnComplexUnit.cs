using System;
using System.Xml.Linq;

namespace Dorveren.MobileX.Common.ComplexTypes
{
    /// <summary>
    /// Base class for complex types using unit: LnDuration, LnDistance etc.
    /// </summary>
    public abstract class LnComplexUnit : LnComplexType
    {
        public const string UNIT_TAG = "UOM";

        /// <summary>
        /// Gets unit
        /// </summary>
        public string Unit { get; protected set; }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public LnComplexUnit() { }

        /// <summary>
        /// Initializes Value, Unit and DisplayFormat
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="unit">Unit</param>
        /// <param name="displayFormat">Display format</param>
        public LnComplexUnit(double? value, string unit, string displayFormat) : base(value, displayFormat)
        {
            Unit = unit;
        }

        /// <summary>
        /// Initializes Value, Unit
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="unit">Unit</param>
        public LnComplexUnit(double? value, string unit) : base(value)
        {
            Unit = unit;
        }

        /// <summary>
        /// Initializes Value
        /// </summary>
        /// <param name="value">Value</param>
        public LnComplexUnit(double? value) : base(value) { }

        public override string ToString()
        {
            if (Value == null)
            {
                return NA;
            }
            else
            {
                // A null unit leaves a trailing space after the value.
                return String.Format("{0} {1}", this.DisplayValue, this.Unit);
            }
        }

        public override bool Equals(object obj)
        {
            LnComplexUnit other = obj as LnComplexUnit;

            if (other == null)
            {
                return false;
            }

            // The unit takes part in equality, so 1 km and 1000 m are not equal.
            return (object.Equals(this.Value, other.Value) &&
                    object.Equals(this.Unit, other.Unit) &&
                    object.Equals(this.DisplayFormat, other.DisplayFormat));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override XElement ToXml(XDocument xmlDocument, string instanceName)
        {
            XElement xml = base.ToXml(xmlDocument, instanceName);

            if (this.Unit != null)
            {
                XElement distanceValue = new XElement(UNIT_TAG, Unit.ToString());
                xml.Add(distanceValue);
            }

            return xml;
        }
    }
}
