/*
 * Extends the service-order ordered-material entity with display texts and two static existence
 * checks against the local database. The date properties use helpers from the base entity. The
 * display variants read a stored value through GetDisplayDateTime and write it back through
 * SetUtcDateTime. OrderPlannedStartDateTime reads and writes the raw stored value.
 * HasOrderedMaterialsForServiceOrder first looks for downloaded ordered-material rows, and only
 * when there are none does it look at material cost lines still awaiting delivery.
 * HasOrderedMaterialsForItem looks only at downloaded rows joined to their cost line and item.
 */
using System.Collections.Generic;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class OrderedMaterialModel : OrderedMaterialServiceOrder
    {
        public string ItemCode { get; set; }
        public string ItemDescription { get; set; }
        public string ServiceOrderSoldToBusinessPartnerCode { get; set; }
        public string ServiceOrderBusinessPartnerDescription { get; set; }
        public string ShipFromBusinessPartnerDescription { get; set; }
        public string ShipToBusinessPartnerDescription { get; set; }
        public string ShipFromWarehouseDescription { get; set; }
        public string ShipToWarehouseDescription { get; set; }
        public string CarrierDescription { get; set; }
        public bool IsTransferWithoutInbound { get; set; }

        /// <summary>
        /// Looks up the label keyed by the enum's string form within the
        /// "RelatedBusinessObjectType" group, and returns that label's text.
        /// </summary>
        public string RelatedBusinessObjectTypeTranslated => Labels[Utils.EnumToLnString(RelatedBusinessObjectType), "RelatedBusinessObjectType"].LabelText;

        public System.DateTime? OrderPlannedStartDateTime
        {
            // Shares the stored key "OrderPlannedStartDateTime" with
            // OrderPlannedStartDisplayDateTime, so a write through either property changes the
            // same value.
            get { return GetValue<System.DateTime?>("OrderPlannedStartDateTime"); }
            set { SetNewValue(value, "OrderPlannedStartDateTime"); }
        }
        
        /// <summary>
        /// Has no storage of its own, so setting it rewrites the stored "PlannedReceiptDateTime"
        /// value.
        /// </summary>
        public System.DateTime? PlannedReceiptDisplayDateTime
        {
            get { return GetDisplayDateTime("PlannedReceiptDateTime"); }
            set { SetUtcDateTime("PlannedReceiptDateTime", value); }
        }

        public System.DateTime? OrderPlannedStartDisplayDateTime
        {
            get { return GetDisplayDateTime("OrderPlannedStartDateTime"); }
            set { SetUtcDateTime("OrderPlannedStartDateTime", value); }
        }

        public static bool HasOrderedMaterialsForServiceOrder(string serviceOrderCode)
        {
            // A null or blank code returns false without querying.
            if (string.IsNullOrWhiteSpace(serviceOrderCode))
            {
                return false;
            }
            // LIMIT 1 makes this an existence probe that returns at most one row.
            var orderedMaterials = CommonAppCore.DataConnection.Query<OrderedMaterialServiceOrder>(
                 @" SELECT OMS.ServiceOrderCode " +
                 @" FROM OrderedMaterialServiceOrder AS OMS " +
                 @" WHERE OMS.ServiceOrderCode = ?1 " +
                 @" LIMIT 1", serviceOrderCode);
            // This is the fallback when nothing is downloaded yet. It takes material cost lines
            // with source 'on.order', a positive to-be-delivered quantity and IsChecked either 1
            // or null. It keeps only lines with no ordered-material row matching on service order,
            // activity line and material cost line.
            if (orderedMaterials.Count == 0)
            {
                var notDownloadedorderedMaterials = CommonAppCore.DataConnection.Query<OrderedMaterialListItemModel>(
                    @" SELECT MTC.ServiceOrderCode " +
                    @" FROM MaterialCost AS MTC " +
                    @" WHERE MTC.ServiceOrderCode = ?1 " +
                    @" AND MTC.Source = 'on.order' " +
                    @" AND MTC.ToBeDeliveredQuantityValue > 0 " +
                    @" AND (MTC.IsChecked = 1 OR MTC.IsChecked IS NULL) " +
                    @" AND NOT EXISTS " +
                    @" ( " +
                    @" SELECT * FROM OrderedMaterialServiceOrder AS OMS " +
                    @" WHERE OMS.ServiceOrderCode = MTC.ServiceOrderCode " +
                    @" AND OMS.ActivityLineNumber = MTC.ActivityLineNumber " +
                    @" AND OMS.MaterialCostLineNumber = MTC.MaterialCostLineNumber" +
                    @" )", serviceOrderCode);
                // Rows from either query count the same, because only whether the list is
                // non-empty matters.
                orderedMaterials.AddRange(notDownloadedorderedMaterials);
            }
            return orderedMaterials.Count > 0;
        }

        public static bool HasOrderedMaterialsForItem(string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode))
            {
                return false;
            }
            var orderedMaterials = CommonAppCore.DataConnection.Query<OrderedMaterialServiceOrder>(
                 @" SELECT OMS.ServiceOrderCode " +
                 @" FROM OrderedMaterialServiceOrder AS OMS " +
                 @" JOIN MaterialCost AS MTC " +
                 @" ON OMS.ServiceOrderCode = MTC.ServiceOrderCode " +
                 @" AND OMS.ActivityLineNumber = MTC.ActivityLineNumber " +
                 @" AND OMS.MaterialCostLineNumber = MTC.MaterialCostLineNumber " +
                 @" JOIN Item AS ITM " +
                 @" ON MTC.ItemCode = ITM.ItemCode " +
                 @" WHERE ITM.ItemCode = ?1 " +
                 @" LIMIT 1", itemCode);
            // With LIMIT 1 the count is 0 or 1, so this is an existence test. Unlike the service
            // order check, cost lines not yet downloaded are not considered.
            return orderedMaterials.Count == 1;

        }
    }
}
