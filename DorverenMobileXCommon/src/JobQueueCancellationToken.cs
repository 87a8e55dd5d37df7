/*
 * Cooperative cancellation flag for queued jobs. Cancel and Reset only toggle IsCancelled, so
 * running code has to check it, and the Guid identifies the token when JobQueue drops it from its
 * registry.
 */
using System;

namespace Dorveren.MobileX.Common
{
    public class JobQueueCancellationToken
    {
        public JobQueueCancellationToken()
        {
            Guid = Guid.NewGuid();
            IsCompleted = false;
            Reset();
        }

        public bool IsCancelled { get; private set; }
        public bool IsCompleted { get; private set; }
        public Guid Guid { get; private set; }
        public Job Job { get; set; }

        public void Reset()
        {
            IsCancelled = false;
        }

        public void Cancel()
        {
            IsCancelled = true;
        }

        public void Complete()
        {
            IsCompleted = true;
        }
    }
}
