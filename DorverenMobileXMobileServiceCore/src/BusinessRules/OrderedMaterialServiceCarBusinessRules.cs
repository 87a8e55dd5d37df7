/*
 * Derives a simplified status for a service car ordered material from its line status, translates
 * it for display, and decides whether shipped and received quantities apply. The rules differ from
 * the ordered material rules in this document. Here ReceiptOpen counts as Open, and a shipped line
 * is judged by the transfer-without-inbound flag rather than by its route. The private
 * IsTransferWithoutInbound helper is shared by the status rule and the received quantity rule, and
 * it treats a null material as false.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public static class OrderedMaterialServiceCarBusinessRules
    {
        public static OrderedMaterialServiceCarComposedStatus GetComposedStatus(OrderedMaterialServiceCarModel orderedMaterial)
        {
            // A null material, or a status not listed here, returns Unknown through the default
            // branch.
            switch (orderedMaterial?.Status)
            {
                case OrderedMaterialServiceCarLineStatus.WhinhLstaPlanned:
                case OrderedMaterialServiceCarLineStatus.WhinhLstaOpen:
                case OrderedMaterialServiceCarLineStatus.WhinhLstaReceiptOpen:
                case OrderedMaterialServiceCarLineStatus.WhinhLstbPlanned:
                case OrderedMaterialServiceCarLineStatus.WhinhLstbOpen:
                case OrderedMaterialServiceCarLineStatus.TdpurStatusOpen:
                    return OrderedMaterialServiceCarComposedStatus.Open;
                case OrderedMaterialServiceCarLineStatus.WhinhLstbAdviced:
                case OrderedMaterialServiceCarLineStatus.WhinhLstbReleased:
                case OrderedMaterialServiceCarLineStatus.WhinhLstbPicked:
                case OrderedMaterialServiceCarLineStatus.WhinhLstbToBeInspected:
                case OrderedMaterialServiceCarLineStatus.WhinhLstbInspected:
                case OrderedMaterialServiceCarLineStatus.WhinhLstbStaged:
                case OrderedMaterialServiceCarLineStatus.TdpurStatusInProcess:
                    return OrderedMaterialServiceCarComposedStatus.InProcess;
                case OrderedMaterialServiceCarLineStatus.WhinhLstaReceived:
                case OrderedMaterialServiceCarLineStatus.WhinhLstaToBeInspected:
                case OrderedMaterialServiceCarLineStatus.WhinhLstaInspected:
                case OrderedMaterialServiceCarLineStatus.WhinhLstaAdviced:
                case OrderedMaterialServiceCarLineStatus.WhinhLstaPutAway:
                case OrderedMaterialServiceCarLineStatus.TdpurStatusCompleted:
                    return OrderedMaterialServiceCarComposedStatus.Completed;
                case OrderedMaterialServiceCarLineStatus.WhinhLstbShipped:
                    // A shipped line is Completed when it is a transfer without inbound and
                    // InProcess otherwise.
                    return IsTransferWithoutInbound(orderedMaterial) ? OrderedMaterialServiceCarComposedStatus.Completed : OrderedMaterialServiceCarComposedStatus.InProcess;
                case OrderedMaterialServiceCarLineStatus.TdpurStatusCanceled:
                    return OrderedMaterialServiceCarComposedStatus.Canceled;
                default:
                    return OrderedMaterialServiceCarComposedStatus.Unknown;
            }
        }

        public static string GetTranslatedComposedStatus(OrderedMaterialServiceCarModel orderedMaterial)
        {
            // The label lookup uses the status name and the enum type name as its key pair.
            return CommonAppCore.LabelDictionary[GetComposedStatus(orderedMaterial).ToString(), typeof(OrderedMaterialServiceCarComposedStatus).Name].LabelText;
        }

        public static bool IsShippedQuantityApplicable(OrderedMaterialServiceCarModel orderedMaterial)
        {
            // Only a work center origin rules out shipped quantity. A null material compares as
            // null rather than WorkCenter, so it returns true.
            if (orderedMaterial?.ShipFromType == ShipFromType.WorkCenter)
            {
                return false;
            }
            return true;
        }

        public static bool IsReceivedQuantityApplicable(OrderedMaterialServiceCarModel orderedMaterial)
        {
            // Received quantity applies unless the material is a transfer without inbound. A null
            // material counts as not being such a transfer, so it returns true.
            if (!IsTransferWithoutInbound(orderedMaterial))
            {
                return true;
            }
            return false;
        }

        private static bool IsTransferWithoutInbound(OrderedMaterialServiceCarModel orderedMaterial)
        {
            return orderedMaterial?.IsTransferWithoutInbound ?? false;
        }
    }
}
