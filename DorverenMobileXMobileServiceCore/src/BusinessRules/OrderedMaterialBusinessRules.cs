/*
 * Derives a simplified status for an ordered material from its related warehouse or purchase line
 * status and translates that status for display. It also decides which quantity figures apply to
 * the material's shipping route. GetTranslatedComposedStatus builds on GetComposedStatus, while
 * the two existence checks pass straight through to OrderedMaterialModel.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public static class OrderedMaterialBusinessRules
    {
        /// <summary>
        /// Maps the detailed line status onto Open, InProcess, Completed or Canceled. A null
        /// material, or a status not listed here, falls to the default and yields Unknown.
        /// </summary>
        public static OrderedMaterialComposedStatus GetComposedStatus(OrderedMaterialModel orderedMaterial)
        {
            switch (orderedMaterial?.RelatedLineStatus)
            {
                case RelatedLineStatus.WhinhLstaPlanned:
                case RelatedLineStatus.WhinhLstaOpen:
                case RelatedLineStatus.WhinhLstbPlanned:
                case RelatedLineStatus.WhinhLstbOpen:
                case RelatedLineStatus.TdpurStatusOpen:
                    return OrderedMaterialComposedStatus.Open;
                case RelatedLineStatus.WhinhLstaReceiptOpen:
                case RelatedLineStatus.WhinhLstbAdviced:
                case RelatedLineStatus.WhinhLstbReleased:
                case RelatedLineStatus.WhinhLstbPicked:
                case RelatedLineStatus.WhinhLstbToBeInspected:
                case RelatedLineStatus.WhinhLstbInspected:
                case RelatedLineStatus.WhinhLstbStaged:
                    return OrderedMaterialComposedStatus.InProcess;
                case RelatedLineStatus.WhinhLstaReceived:
                case RelatedLineStatus.WhinhLstaToBeInspected:
                case RelatedLineStatus.WhinhLstaInspected:
                case RelatedLineStatus.WhinhLstaAdviced:
                case RelatedLineStatus.WhinhLstaPutAway:
                    return OrderedMaterialComposedStatus.Completed;
                case RelatedLineStatus.WhinhLstbShipped:
                    // The material is non-null here, because a null material makes the switch
                    // value null and lands in the default branch. A shipment between two
                    // warehouses counts as InProcess, and any other route counts as Completed, for
                    // example warehouse to partner.
                    return orderedMaterial.ShipFromType == Entities.ShipFromType.Warehouse && orderedMaterial.ShipToType == Entities.ShipToType.Warehouse ? OrderedMaterialComposedStatus.InProcess : OrderedMaterialComposedStatus.Completed;
                case RelatedLineStatus.TdpurStatusInProcess:
                    return OrderedMaterialComposedStatus.InProcess;
                case RelatedLineStatus.TdpurStatusCompleted:
                    return OrderedMaterialComposedStatus.Completed;
                case RelatedLineStatus.TdpurStatusCanceled:
                    return OrderedMaterialComposedStatus.Canceled;
                default:
                    return OrderedMaterialComposedStatus.Unknown;
            }
        }

        public static string GetTranslatedComposedStatus(OrderedMaterialModel orderedMaterial)
        {
            // The label is looked up by the composed status name together with the enum type name,
            // so each status needs a matching entry in the label dictionary.
            return CommonAppCore.LabelDictionary[GetComposedStatus(orderedMaterial).ToString(), typeof(OrderedMaterialComposedStatus).Name].LabelText;
        }

        public static bool HasOrderedMaterialsForServiceOrder(string serviceOrderCode)
        {
            return OrderedMaterialModel.HasOrderedMaterialsForServiceOrder(serviceOrderCode);
        }

        public static bool HasOrderedMaterialsForItem(string itemCode)
        {
            return OrderedMaterialModel.HasOrderedMaterialsForItem(itemCode);
        }

        public static bool IsShippedQuantityApplicable(OrderedMaterialModel orderedMaterial)
        {
            // Shipped quantity applies to every route except partner to partner, and never to a
            // null material.
            if (orderedMaterial == null ||
                (orderedMaterial.ShipFromType == ShipFromType.Partner && orderedMaterial.ShipToType == Entities.ShipToType.Partner))
                return false;
            return true;
        }

        public static bool IsReceivedQuantityApplicable(OrderedMaterialModel orderedMaterial)
        {
            // Received quantity applies when shipping to a warehouse that is not a transfer
            // without inbound, or on a partner to partner route. A null material gives false.
            if (orderedMaterial != null &&
                ((orderedMaterial.ShipToType == ShipToType.Warehouse && !orderedMaterial.IsTransferWithoutInbound) ||
                (orderedMaterial.ShipFromType == Entities.ShipFromType.Partner && orderedMaterial.ShipToType == Entities.ShipToType.Partner)))
                return true;
            return false;
        }
    }
}
