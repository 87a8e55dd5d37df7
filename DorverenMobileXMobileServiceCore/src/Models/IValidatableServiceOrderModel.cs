/*
 * Declares the service order members used in validation: codes, partner, item and serial, sales
 * currency, nullable planned times, customer order, carrier and signal code. Having no access
 * modifier, the interface is internal to its assembly.
 */
using System;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    interface IValidatableServiceOrderModel : IValidatableModel
    {
        string ServiceOrderCode { get; set; }
        string SoldToBusinessPartner { get; set; }
        string ServiceTypeCode { get; set; }
        string Item { get; set; }
        string SerialNumber { get; set; }
        string SalesCurrencyCode { get; set; }
        string SalesCurrencyDisplayFormat { get; set; }
        DateTime? PlannedStartTime { get; set; }
        DateTime? PlannedFinishTime { get; set; }
        string CustomerOrder { get; set; }
        string Carrier { get; set; }
        string ItemSignalCode { get; set; }
    }
}
