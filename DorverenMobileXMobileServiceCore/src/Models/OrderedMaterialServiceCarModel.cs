/*
 * Adds description texts and a transfer flag to the service-car ordered-material entity.
 * PlannedReceiptDisplayDateTime reads the stored "PlannedReceiptDateTime" through
 * GetDisplayDateTime and writes it through SetUtcDateTime.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class OrderedMaterialServiceCarModel : OrderedMaterialServiceCar
    {
        public string CarWarehouseDescription { get; set; }
        public string ItemDescription { get; set; }
        public string ShipFromBusinessPartnerDescription { get; set; }
        public string ShipFromWarehouseDescription { get; set; }
        public string CarrierDescription { get; set; }
        public bool IsTransferWithoutInbound { get; set; }

        public System.DateTime? PlannedReceiptDisplayDateTime
        {
            get { return GetDisplayDateTime("PlannedReceiptDateTime"); }
            set { SetUtcDateTime("PlannedReceiptDateTime", value); }
        }
    }
}
