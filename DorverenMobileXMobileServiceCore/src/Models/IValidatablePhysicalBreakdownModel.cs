/*
 * Declares what a physical breakdown entry exposes for validation: its place under a parent item
 * and serial, and its own item, serial, lot and quantity parts. It also carries the installation
 * status as an enum and a string, plus flags for itemless serials, serialization and locking.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;


namespace Dorveren.MobileX.MobileService.Core.Models
{
    public interface IValidatablePhysicalBreakdownModel : IValidatableModel
    {
        // Displayed on Physical Breakdown List page
        string ParentItem { get; set; }
        string ParentSerialNumber { get; set; }
        int Position { get; set; }
        string Item { get; set; }
        string SerialNumber { get; set; }
        string StatusString { get; set; }
        string ReferenceDesignator { get; set; }

        // Appended to details param when navigating to subassembly view
        string Description { get; set; }
        /// <summary>
        /// The nullable quantity value keeps an unknown quantity distinct from zero.
        /// </summary>
        double? QuantityValue { get; set; }
        string QuantityUnitCode { get; set; }
        string QuantityDisplayFormat { get; set; }
        string Lot { get; set; }
        InstallationStatus Status { get; set; }

        // Status flags
        bool IsParentItemlessSerial { get; set; }
        bool IsItemlessSerial { get; set; }
        bool IsSerialized { get; set; }
        bool HasLock { get; set; }
    }
}
