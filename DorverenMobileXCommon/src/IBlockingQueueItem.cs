/*
 * A queued unit of work: Action is write-only, Status tracks its stage, and ActionCompleted
 * signals the end.
 */
using System;

namespace Dorveren.MobileX.Common
{
    public interface IBlockingQueueItem
    {
        event EventHandler ActionCompleted;

        string Name { get; set; }

        Action Action { set; }

        BlockingQueueItemStatus Status { get; set; }

        string[] ConcurrencyKeys { get; set; }
    }
}
