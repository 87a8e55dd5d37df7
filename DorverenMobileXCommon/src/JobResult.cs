/*
 * Outcome passed to and shared between queued jobs. A new instance starts successful and not
 * cancelled, which lets the first job of a chain run.
 */
using System;

namespace Dorveren.MobileX.Common
{
    public class JobResult
    {
        public JobResult()
        {
            IsSuccess = true;
        }

        public virtual object Value { get; set; }

        public bool IsSuccess { get; set; }

        public bool IsCancelled { get; set; }

        public Exception Exception { get; set; }

        public string Error { get; set; }

        public int ProcessedRecords { get; set; }

        public JobQueueCancellationToken CancellationToken { get; set; }
    }
}
