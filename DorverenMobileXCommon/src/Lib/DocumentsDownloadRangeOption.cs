/*
 * Download range for documents: all orders, or orders starting within some number of days.
 */
namespace Dorveren.MobileX.Common.Lib
{
    public enum DocumentsDownloadRangeOption
    {
        Undefined,
        ForAllOrders,
        ForOrdersStartingWithinDaysFromNow
    }
}
