/*
 * The three status values a blocking queue item can hold: Pending, Active and Ready.
 */
namespace Dorveren.MobileX.Common
{
    public enum BlockingQueueItemStatus
    {
        Pending,
        Active,
        Ready
    }
}
