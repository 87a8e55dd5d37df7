/*
 * Declares the members a material cost line must expose to be validated, extending
 * IValidatableModel with its key, item, serial and lot codes, source, six quantities, serial and
 * lot flags, delivery settings, parent placement and state. Several facts are carried twice,
 * either as a raw string beside a typed enum or as separate value, unit and format parts beside an
 * LnQuantity. Nothing in the interface links the two forms, so each implementation decides how
 * they stay in step.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public interface IValidatableMaterialCostModel : IValidatableModel
    {
        // Primary key
        string ServiceOrderCode { get; set; }
        int ActivityLineNumber { get; set; }
        int MaterialCostLineNumber { get; set; }

        // Item, Serial & Lot
        string ItemCode { get; set; }
        string SerialNumberCode { get; set; }
        string LotCode { get; set; }

        // Sources
        string SourceGroupString { get; set; }
        /// <summary>
        /// SourceGroup and Source each come in a string form and a typed form; an implementer must
        /// keep each pair consistent, because the interface cannot enforce it.
        /// </summary>
        MaterialCostSourceGroup SourceGroup { get; set; }
        string SourceString { get; set; }
        MaterialCostSource Source { get; set; }
        bool IsEstimated { get; set; }

        // Quantities
        double? ActualQuantityValue { get; set; }
        string ActualQuantityUnitCode { get; set; }
        string ActualQuantityDisplayFormat { get; set; }
        LnQuantity ActualQuantity { get; set; }
        double? UsedQuantityValue { get; set; }
        string UsedQuantityUnitCode { get; set; }
        string UsedQuantityDisplayFormat { get; set; }
        LnQuantity UsedQuantity { get; set; }
        double? ToChangeQuantityValue { get; set; }
        string ToChangeQuantityUnitCode { get; set; }
        string ToChangeQuantityDisplayFormat { get; set; }
        LnQuantity ToChangeQuantity { get; set; }
        double? LocalCumulativeUsedQuantityValue { get; set; }
        string LocalCumulativeUsedQuantityUnitCode { get; set; }
        string LocalCumulativeUsedQuantityDisplayFormat { get; set; }
        LnQuantity LocalCumulativeUsedQuantity { get; set; }
        double? IssuedQuantityValue { get; set; }
        string IssuedQuantityUnitCode { get; set; }
        string IssuedQuantityDisplayFormat { get; set; }
        LnQuantity IssuedQuantity { get; set; }
        double? ToBeDeliveredQuantityValue { get; set; }
        string ToBeDeliveredQuantityUnitCode { get; set; }
        string ToBeDeliveredQuantityDisplayFormat { get; set; }
        LnQuantity ToBeDeliveredQuantity { get; set; }

        // Serial and lot properties
        bool IsSerialized { get; set; }
        bool IsLotControlled { get; set; }
        string SerializedItemLotCode { get; set; }
        bool SerializedItemIsServiceItem { get; set; }
        SerializedItemStatus SerializedItemStatus { get; set; }

        // Delivery properties
        string WarehouseCode { get; set; }
        string DeliveryTypeString { get; set; }
        DeliveryType DeliveryType { get; set; }
        /// <summary>
        /// The default delivery type is held apart from the current one, so both the chosen and the
        /// default value stay available at once.
        /// </summary>
        string DefaultDeliveryTypeString { get; set; }
        DeliveryType DefaultDeliveryType { get; set; }
        bool HasAuthorizedWarehouse { get; set; }
        string DeliverOrderedMaterialToString { get; set; }
        DeliverTo DeliverOrderedMaterialTo { get; set; }
        string ActualSite { get; set; }
        string Carrier { get; set; }

        /// <summary>
        /// ReplacementFor and Position are non-nullable ints, so an unset value reads as 0.
        /// </summary>
        int ReplacementFor { get; set; }
        string ParentItem { get; set; }
        string ParentSerialNumber { get; set; }
        int Position { get; set; }
        bool IsParentSerialized { get; set; }
        bool IsChecked { get; set; }

        // Misc
        string DirtyFields { get; set; }
        ItemType ItemType { get; set; }
        UpdatableEntityState State { get; set; }
        string HandledByCode { get; set; }
        string ItemSignalCode { get; set; }
    }
}
