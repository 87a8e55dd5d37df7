using System;
using System.Xml.Linq;

namespace Dorveren.MobileX.Common.ComplexTypes
{
    public class LnAmount : LnComplexType
    {
        public const string CURRENCY_TAG = "Currency";

        public string Currency { get; set; }

        /// <summary>
        /// Default constructor used for LnComplexType
        /// </summary>
        public LnAmount() { }

        /// <summary>
        /// LnAmount constructor
        /// </summary>
        /// <param name="amount">Amount whose values are used where no other value is given.</param>
        /// <param name="value">Value for amount.</param>
        /// <param name="currency">Currency for amount.</param>
        /// <param name="displayFormat">Display format for amount. NA - not available, 0 - nothing after decimal point, 0.0 orr 0.00 - number of decimals</param>
        public LnAmount(LnAmount amount, double? value = null, string currency = null, string displayFormat = null)
        {
            Value = value ?? amount?.Value ?? Value;
            Currency = currency ?? amount?.Currency ?? Currency;
            DisplayFormat = displayFormat ?? amount?.DisplayFormat ?? DisplayFormat;
        }

        /// <summary>
        /// LnAmount constructor
        /// </summary>
        /// <param name="value">Value for amount.</param>
        /// <param name="currency">Currency for amount.</param>
        /// <param name="displayFormat">Display format for amount. NA - not available, 0 - nothing after decimal point, 0.0 orr 0.00 - number of decimals</param>
        public LnAmount(double? value, string currency, string displayFormat) : base(value, displayFormat)
        {
            Currency = currency;
        }

        /// <summary>
        /// LnAmount constructor
        /// </summary>
        /// <param name="value">Value for amount.</param>
        /// <param name="currency">Currency for amount.</param>
        public LnAmount(double? value, string currency) : base(value)
        {
            Currency = currency;
        }

        /// <summary>
        /// LnAmount constructor
        /// </summary>
        /// <param name="value">Value for amount.</param>
        public LnAmount(double? value) : base(value) { }

        /// <summary>
        /// Zero value LnAmount
        /// </summary>
        public static LnAmount Zero
        {
            get
            {
                // The display format "0" shows the value with nothing after the decimal point,
                // so 0 is shown as "0".
                return new LnAmount(value: 0d, currency: null, displayFormat: "0");
            }
        }

        public override XElement ToXml(XDocument xmlDocument, string instanceName)
        {
            XElement xml = base.ToXml(xmlDocument, instanceName);

            if (this.Currency != null)
            {
                XElement currency = new XElement(CURRENCY_TAG, Currency.ToString());
                xml.Add(currency);
            }

            return xml;
        }

        public override string ToString()
        {
            if (Value == null)
            {
                return NA;
            }
            else
            {
                // A null currency leaves a trailing space, for example "12.50 ".
                return String.Format("{0} {1}", this.DisplayValue, Currency);
            }
        }

        public override bool Equals(object obj)
        {
            LnAmount other = obj as LnAmount;

            if (other == null)
            {
                return false;
            }

            // Unlike the base class, currency takes part in equality.
            return (object.Equals(this.Value, other.Value) &&
                    object.Equals(this.Currency, other.Currency) &&
                    object.Equals(this.DisplayFormat, other.DisplayFormat));
        }

        public override int GetHashCode()
        {
            // Equal amounts do not get equal hash codes, so these types do not work as dictionary
            // or set keys by value.
            return base.GetHashCode();
        }
    }
}
