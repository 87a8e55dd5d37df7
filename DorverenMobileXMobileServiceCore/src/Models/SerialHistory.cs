/*
 * Two serial history enums, each starting at an explicit zero member, which is also its default;
 * later members count up from 1.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
    public enum SerialHistorySelectionLevel
    {
        Unknown = 0,
        Order,
        Activity,
        SubItem
    }

    public enum SerialHistorySubItemType
    {
        Undefined = 0,
        LaborCost,
        Inspection,
        MaterialCost,
        OtherCost,
        Notes
    }
}
