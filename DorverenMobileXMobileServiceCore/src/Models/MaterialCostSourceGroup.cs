/*
 * Material cost source groups, numbered explicitly in steps of ten, so values do not depend on
 * member order.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
    public enum MaterialCostSourceGroup
    {
        Used = 10,
        Returned = 20,
        Scrapped = 30,
        Ordered = 40,
        Rented = 50
    }
}
