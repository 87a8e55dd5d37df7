/*
 * Tags for job queue log entries, one per queue activity such as locking or running a job.
 */
namespace Dorveren.MobileX.Common
{
    public enum JobQueueLoggerTag {
        Lock,
        EvaluateQueue,
        AddJob,
        AddSelectCallback,
        RunJob,
        RunCallBack,
        JobCompleted,
        ErrorRunningJob,
        EventHandlers
    }
}
