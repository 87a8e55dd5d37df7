/*
 * Declares the members shared by validatable cost lines, and IValidatableOtherCostModel extends
 * it. These cover status and coverage in enum and string form, an optional Id, the estimation
 * flag, the order code, and invoice, tax and unit cost amounts. Each amount appears both as a
 * composite LnAmount or LnPrice and as separate nullable value, currency and format members; the
 * price also has a unit member.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public interface IValidationCostModel : IValidatableModel
    {
        Cost.Status CostStatus { get; set; }
        string CostStatusString { get; set; }
        Cost.CoveredByEnum CoveredBy { get; set; }
        string CoveredByString { get; set; }
        int? Id { get; set; }
        LnAmount InvoiceAmount { get; set; }
        string InvoiceAmountCurrencyCode { get; set; }
        string InvoiceAmountDisplayFormat { get; set; }
        double? InvoiceAmountValue { get; set; }
        bool IsEstimated { get; set; }
        string ServiceOrderCode { get; set; }
        LnAmount TaxAmount { get; set; }
        string TaxAmountCurrencyCode { get; set; }
        string TaxAmountDisplayFormat { get; set; }
        double? TaxAmountValue { get; set; }
        LnPrice UnitCostPrice { get; set; }
        double? UnitCostPriceValue { get; set; }
        string UnitCostPriceCurrencyCode { get; set; }
        string UnitCostPriceUnit { get; set; }
        string UnitCostPriceDisplayFormat { get; set; }
    }
}
