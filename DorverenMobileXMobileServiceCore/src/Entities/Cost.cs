/*
 * Models a cost booked against a service order as an abstract, SQLite-mapped entity that can be
 * submitted. Its three composite amounts (invoice amount, tax amount and unit cost price) are
 * marked Ignore, so only their flattened scalar properties become table columns. Each scalar
 * getter reads through its composite, and each scalar setter replaces the composite with a rebuilt
 * one. The status and coverage enums are persisted as strings under the same keys their enum
 * properties write to. All state lives in the base class's keyed store, reached through GetValue,
 * SetValue, GetEnum and SetEnum.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Subclasses supply only ServiceOrderCode; the persisted columns and the submission identity
    /// are defined here.
    /// </summary>
    public abstract class Cost : SubmittableEntity, Interfaces.IInvoiceAmount
    {
        /// <summary>
        /// Id is pinned to null: the getter returns null and the setter discards the value, so a
        /// cost has no integer key of its own.
        /// </summary>
        public override int? Id
        {
            get
            {
                return null;
            }

            set
            {
            }
        }

        /// <summary>
        /// Subclasses decide how the code is stored; it is the key GetObjectPk hands back.
        /// </summary>
        public abstract string ServiceOrderCode { get; set; }

        #region CostStatus

        /// <summary>
        /// Column CostStatus, up to 10 characters. It reads and writes the stored entry under the
        /// key "CostStatus", the same key the enum setter below writes to, so the column persists
        /// whichever status was last set through either property.
        /// </summary>
        [Column("CostStatus"), MaxLength(10)]
        public string CostStatusString
        {
            get
            {
                return GetValue<string>(nameof(CostStatus));
            }

            set
            {
                SetValue<string>(nameof(CostStatus), value);
            }
        }

        /// <summary>
        /// The mapper ignores this property, which is a typed view over the string column.
        /// </summary>
        [Ignore]
        public Status CostStatus
        {
            get
            {
                return GetEnum<Status>();
            }

            set
            {
                SetEnum<Status>(nameof(CostStatus), value, true);
            }
        }

        /// <summary>
        /// Unknown is explicitly 0, the default value of the enum type.
        /// </summary>
        public enum Status
        {
            Unknown = 0,
            Free,
            Costed,
            Posted,
            Canceled
        }

        public enum Type
        {
            Unknown = 0,
            Travel,
            Tool,
            Other
        }

        #endregion CostStatus

        #region IsEstimated

        /// <summary>
        /// Has no attribute, so the mapper uses the property name as the column name.
        /// </summary>
        public bool IsEstimated
        {
            get
            {
                return GetValue<bool>();
            }

            set
            {
                SetValue<bool>(nameof(IsEstimated), value);
            }
        }

        #endregion IsEstimated


        #region InvoiceAmount

        #region Value

        /// <summary>
        /// Nullable flattened value of InvoiceAmount; it reads null whenever the composite is
        /// absent, so a missing amount maps to a NULL column.
        /// </summary>
        public double? InvoiceAmountValue
        {
            get
            {
                if (InvoiceAmount != null)
                {
                    return InvoiceAmount.Value;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                // The write is skipped only when both the incoming value and the current amount
                // are null. Clearing an amount that does not exist therefore leaves InvoiceAmount
                // null instead of creating an empty LnAmount. Example: with InvoiceAmount null,
                // setting 12.5 builds a new LnAmount, while setting null changes nothing and
                // raises no event.
                if (value != null || InvoiceAmount != null)
                {
                    // A new LnAmount is built from the current one plus the changed value, so the
                    // composite is replaced rather than mutated. The change notification is then
                    // raised for the scalar name, separately from whatever SetValue reports for
                    // InvoiceAmount.
                    InvoiceAmount = new LnAmount(InvoiceAmount, value);
                    RaisePropertyChanged(nameof(InvoiceAmountValue));
                }
            }
        }

        #endregion Value

        #region Currency

        [MaxLength(3)]
        public string InvoiceAmountCurrencyCode
        {
            get
            {
                if (InvoiceAmount != null)
                {
                    return InvoiceAmount.Currency;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                // Same guard as the value setter; the named currency argument selects which part
                // of the amount the new value replaces.
                if (value != null || InvoiceAmount != null)
                {
                    InvoiceAmount = new LnAmount(InvoiceAmount, currency: value);
                    RaisePropertyChanged(nameof(InvoiceAmountCurrencyCode));
                }
            }
        }

        #endregion Currency

        #region DisplayFormat

        /// <summary>
        /// Display format text of at most 20 characters, flattened from the composite in the same
        /// way as the value and currency.
        /// </summary>
        [MaxLength(20)]
        public string InvoiceAmountDisplayFormat
        {
            get
            {
                if (InvoiceAmount != null)
                {
                    return InvoiceAmount.DisplayFormat;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (value != null || InvoiceAmount != null)
                {
                    InvoiceAmount = new LnAmount(InvoiceAmount, displayFormat: value);
                    RaisePropertyChanged(nameof(InvoiceAmountDisplayFormat));
                }
            }
        }

        #endregion DisplayFormat

        /// <summary>
        /// Excluded from the table; the three flattened properties above are its persisted form.
        /// Each of their setters replaces this object wholesale, and assigning it directly changes
        /// all three readings at once.
        /// </summary>
        [Ignore]
        public LnAmount InvoiceAmount
        {
            get
            {
                return GetValue<LnAmount>();
            }
            set
            {
                SetValue(nameof(InvoiceAmount), value);
            }
        }

        #endregion InvoiceAmount

        #region TaxAmount

        #region Value

        /// <summary>
        /// The tax amount is flattened the same way as the invoice amount, with the same null
        /// rules: getters yield null without a composite, and setters do nothing when both sides
        /// are null.
        /// </summary>
        public double? TaxAmountValue
        {
            get
            {
                if (TaxAmount != null)
                {
                    return TaxAmount.Value;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (value != null || TaxAmount != null)
                {
                    TaxAmount = new LnAmount(TaxAmount, value);
                    RaisePropertyChanged(nameof(TaxAmountValue));
                }
            }
        }

        #endregion Value

        #region Currency

        [MaxLength(3)]
        public string TaxAmountCurrencyCode
        {
            get
            {
                if (TaxAmount != null)
                {
                    return TaxAmount.Currency;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (value != null || TaxAmount != null)
                {
                    TaxAmount = new LnAmount(TaxAmount, currency: value);
                    RaisePropertyChanged(nameof(TaxAmountCurrencyCode));
                }
            }
        }

        #endregion Currency

        #region DisplayFormat

        [MaxLength(20)]
        public string TaxAmountDisplayFormat
        {
            get
            {
                if (TaxAmount != null)
                {
                    return TaxAmount.DisplayFormat;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (value != null || TaxAmount != null)
                {
                    TaxAmount = new LnAmount(TaxAmount, displayFormat: value);
                    RaisePropertyChanged(nameof(TaxAmountDisplayFormat));
                }
            }
        }

        #endregion DisplayFormat

        [Ignore]
        public LnAmount TaxAmount
        {
            get
            {
                return GetValue<LnAmount>();
            }
            set
            {
                SetValue(nameof(TaxAmount), value);
            }
        }
        #endregion TaxAmount

        #region UnitCostPrice

        /// <summary>
        /// The unit cost price uses LnPrice, which carries a unit on top of value, currency and
        /// display format, so it has four flattened columns instead of three.
        /// </summary>
        public double? UnitCostPriceValue
        {
            get
            {
                if (UnitCostPrice != null)
                {
                    return UnitCostPrice.Value;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (value != null || UnitCostPrice != null)
                {
                    UnitCostPrice = new LnPrice(UnitCostPrice, value);
                    RaisePropertyChanged(nameof(UnitCostPriceValue));
                }
            }
        }

        [MaxLength(3)]
        public string UnitCostPriceCurrencyCode
        {
            get
            {
                if (UnitCostPrice != null)
                {
                    return UnitCostPrice.Currency;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (value != null || UnitCostPrice != null)
                {
                    UnitCostPrice = new LnPrice(UnitCostPrice, currency: value);
                    RaisePropertyChanged(nameof(UnitCostPriceCurrencyCode));
                }
            }
        }

        /// <summary>
        /// Unit code of at most 3 characters, written into a new LnPrice through the named unit
        /// argument.
        /// </summary>
        [MaxLength(3)]
        public string UnitCostPriceUnit
        {
            get
            {
                if (UnitCostPrice != null)
                {
                    return UnitCostPrice.Unit;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (value != null || UnitCostPrice != null)
                {
                    UnitCostPrice = new LnPrice(UnitCostPrice, unit: value);
                    RaisePropertyChanged(nameof(UnitCostPriceUnit));
                }
            }
        }

        [MaxLength(20)]
        public string UnitCostPriceDisplayFormat
        {
            get
            {
                if (UnitCostPrice != null)
                {
                    return UnitCostPrice.DisplayFormat;
                }
                else
                {
                    return null;
                }
            }

            set
            {
                if (value != null || UnitCostPrice != null)
                {
                    UnitCostPrice = new LnPrice(UnitCostPrice, displayFormat: value);
                    RaisePropertyChanged(nameof(UnitCostPriceDisplayFormat));
                }
            }
        }

        /// <summary>
        /// Not mapped; it is persisted only through the four UnitCostPrice columns above.
        /// </summary>
        [Ignore]
        public LnPrice UnitCostPrice
        {
            get
            {
                return GetValue<LnPrice>();
            }
            set
            {
                SetValue(nameof(UnitCostPrice), value);
            }
        }
        #endregion UnitCostPrice

        #region CoveredBy

        /// <summary>
        /// Unknown is explicitly 0, the enum's default value.
        /// </summary>
        public enum CoveredByEnum
        {
            Unknown = 0,
            Warranty,
            Contract,
            Quotation,
            Discount
        }

        /// <summary>
        /// Column CoveredBy, up to 15 characters, stored under the key "CoveredBy". The enum
        /// property below shares that key, mirroring the CostStatus pair.
        /// </summary>
        [Column("CoveredBy"), MaxLength(15)]
        public string CoveredByString
        {
            get
            {
                return GetValue<string>(nameof(CoveredBy));
            }

            set
            {
                SetValue<string>(nameof(CoveredBy), value);
            }
        }

        /// <summary>
        /// Ignored typed view over CoveredByString, written through SetEnum with the same key.
        /// </summary>
        [Ignore]
        public CoveredByEnum CoveredBy
        {
            get
            {
                return GetEnum<CoveredByEnum>();
            }

            set
            {
                SetEnum<CoveredByEnum>(nameof(CoveredBy), value, true);
            }
        }

        #endregion CoveredBy

        /// <summary>
        /// Ignored by the mapper, so the office is held in the entity's value store but is not a
        /// column of the cost table.
        /// </summary>
        [Ignore]
        public string Office
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(nameof(Office), value);
            }
        }

        /// <summary>
        /// Because Id supplies no key, a cost is reported under the object type ServiceOrder, with
        /// the order code as its primary key.
        /// </summary>
        public override string GetObjectType() => "ServiceOrder";

        public override string GetObjectPk() => ServiceOrderCode;
    }
}
