/*
 * Price value type built on LnComplexUnit. It adds a currency to the value, unit and display
 * format, and includes that currency in XML output, text and equality.
 */
namespace Dorveren.MobileX.Common.ComplexTypes
{
    public class LnPrice : LnComplexUnit
    {
        /// <summary>
        /// Each given argument wins; an omitted or null argument falls back to the matching
        /// property of price, or keeps the default when price is null. So null cannot clear a
        /// copied field: new LnPrice(p, currency: null) keeps p's currency.
        /// </summary>
        public LnPrice(LnPrice price, double? value = null, string currency = null, string unit = null, string displayFormat = null)
        {
            Value = value ?? (price != null ? price.Value : Value);
            Currency = currency ?? (price != null ? price.Currency : Currency);
            Unit = unit ?? (price != null ? price.Unit : Unit);
            DisplayFormat = displayFormat ?? (price != null ? price.DisplayFormat : DisplayFormat);
        }

        public LnPrice() : base()
        {
        }

        public LnPrice(double? value, string currency, string unit, string displayFormat) : this(value, currency, unit)
        {
            DisplayFormat = displayFormat;
        }

        public LnPrice(double? value, string currency, string unit) : base(value, unit)
        {
            Currency = currency;
        }

        public LnPrice(double? value, string unit) : base(value, unit)
        {
        }

        public LnPrice(double? value) : base(value)
        {
        }

        private const string CURRENCY_TAG = "Currency";
        public virtual string Currency { get; set; }

        /// <summary>
        /// Returns a new instance on each call, with value 0, display format "0" and no currency or
        /// unit.
        /// </summary>
        public static LnPrice Zero
        {
            get
            {
                return new LnPrice(0D, null, null, "0");
            }
        }

        public override System.Xml.Linq.XElement ToXml(System.Xml.Linq.XDocument xmlDocument, string instanceName)
        {
            System.Xml.Linq.XElement result = base.ToXml(xmlDocument, instanceName);
            // currency
            if (Currency != null)
            {
                System.Xml.Linq.XElement currency = new System.Xml.Linq.XElement(CURRENCY_TAG, Currency.ToString());
                result.Add(currency);
            }
            return result;
        }

        public override string ToString()
        {
            // Example: with currency EUR and unit pcs the text is the display value followed by "
            // EUR/pcs"; a null currency or unit leaves that part empty.
            if (Value == null)
            { 
                return NA;
            }
            return $"{DisplayValue} {Currency}/{Unit}";
        }

        public override bool Equals(object obj)
        {
            LnPrice other = obj as LnPrice;
            if (other == null)
            {
                return false;
            }
            // Static object.Equals handles null fields, so two prices with null values compare
            // equal when the other fields match.
            return Equals(Value, other.Value) && Equals(Unit, other.Unit) && Equals(Currency, other.Currency) && Equals(DisplayFormat, other.DisplayFormat);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
