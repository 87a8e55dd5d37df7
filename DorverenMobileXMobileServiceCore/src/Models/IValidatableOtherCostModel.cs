/*
 * Declares the members an other-cost line must expose for validation. It adds these to the shared
 * cost members of IValidationCostModel: the activity line, estimated and actual frequency and
 * quantity, travel and cost type in enum and string form, and item, serial, handler, partner and
 * site codes.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public interface IValidatableOtherCostModel : IValidationCostModel
    {
        int ActivityLineNumber { get; set; }
        /// <summary>
        /// ActualFrequency is nullable while EstimatedFrequency is not, so only the actual count
        /// can be absent.
        /// </summary>
        int? ActualFrequency { get; set; }
        LnQuantity ActualQuantity { get; set; }
        string ActualQuantityDisplayFormat { get; set; }
        string ActualQuantityUnitCode { get; set; }
        double? ActualQuantityValue { get; set; }
        string Description { get; set; }
        int EstimatedFrequency { get; set; }
        LnQuantity EstimatedQuantity { get; set; }
        string EstimatedQuantityDisplayFormat { get; set; }
        string EstimatedQuantityUnitCode { get; set; }
        double? EstimatedQuantityValue { get; set; }
        string ItemCode { get; set; }
        int OtherCostLineNumber { get; set; }
        string OtherCostText { get; set; }
        OtherCost.TravelType OtherCostTravelType { get; set; }
        string OtherCostTravelTypeString { get; set; }
        OtherCost.CostType OtherCostType { get; set; }
        string OtherCostTypeString { get; set; }
        string Pk { get; set; }
        string SerialNumberCode { get; set; }
        /// <summary>
        /// The base interface also declares ServiceOrderCode; a single public property on an
        /// implementing class satisfies both.
        /// </summary>
        string ServiceOrderCode { get; set; }
        string HandledByCode { get; set; }
        string SoldToBusinessPartner { get; set; }
        string Site { get; set; }
        string ItemSignalCode { get; set; }
    }
}
