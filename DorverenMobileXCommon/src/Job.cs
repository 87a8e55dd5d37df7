using Dorveren.MobileX.Common.Lib;
using System;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// The non generic job class
    /// </summary>
    public class Job : BlockingQueueItem
    {
        public string ResultChainingKey { get; set; } = null;

        /// <summary>
        /// Receives the current Result and its return value replaces Result, so returning null
        /// leaves Result null for the callback step.
        /// </summary>
        internal Func<JobResult, JobResult> Executable { get; set; }

        internal Action<JobResult> CallBack { get; set; }

        /// <summary>
        /// When true, the callback runs even after the executable failed; see ExecuteCallBack.
        /// </summary>
        internal bool AwaitedCallBack { get; set; } = false;

        public string Parent { get; set; }

        internal JobResult Result { get; set; }

        public Job() : base()
        {
            // Every job starts with a result, so ExecuteJob can read Result.CancellationToken
            // without a null check.
            Result = new JobResult();
        }

        public Job(string name, Func<JobResult, JobResult> action, params string[] concurrencyKeys) : this()
        {
            Name = name;
            Executable = action;
            ConcurrencyKeys = concurrencyKeys;
        }

        public Job(string name, Func<JobResult, JobResult> action, Action<JobResult> callBack, params string[] concurrencyKeys) : this(name, action, concurrencyKeys)
        {
            CallBack = callBack;
        }

        public Job(string name, string parent, Func<JobResult, JobResult> action, Action<JobResult> callBack, params string[] concurrencyKeys) : this(name, action, callBack, concurrencyKeys)
        {
            Parent = parent;
        }

        /// <summary>
        /// Invokes the Executable action with the Result as a param.
        /// </summary>
        protected virtual void InvokeExecutable()
        {
            Result = Executable(Result);
        }

        /// <summary>
        /// Invokes the CallBack action with the Result param.
        /// </summary>
        protected virtual void InvokeCallBack()
        {
            if (CallBack != null)
            {
                CallBack(Result);
            }
        }

        /// <summary>
        /// Does the Job have an Executable action?
        /// </summary>
        protected virtual bool IsExecutable => Executable != null;

        /// <summary>
        /// Does the Job have a CallBack action?
        /// </summary>
        protected virtual bool HasCallBack => CallBack != null;

        /// <summary>
        /// What happens when a job has been completed?
        /// Both the Executable and CallBack action are removed to prevent being executed again.
        /// </summary>
        protected virtual void OnJobCompleted(object sender, EventArgs e)
        {
            Executable = null;
            CallBack = null;
        }

        /// <summary>
        /// Sets a job to be executed asynchronously or synchronously based on the awaited bool.
        /// </summary>
        /// <param name="awaited"></param>
        public void SetAwaitedCallBack(bool awaited)
        {
            AwaitedCallBack = awaited;
        }

        public virtual JobResult ExecuteJob(JobResult jobResult = null)
        {
            // A result passed in replaces the one created in the constructor, including its
            // cancellation token if set.
            if (jobResult != null)
            {
                // this seems strange since this should get called in a JobQueue runOnce or run action
                // but the job param gets created in the Run and not yet in the constructor
                Result = jobResult;
            }

            if (IsExecutable)
            {
                try
                {
                    // A token is made only when the result has none, so a result passed in with
                    // its own token keeps it.
                    if (Result.CancellationToken == null)
                        Result.CancellationToken = CommonAppCore.JobQueue.NewCancellationToken();
                    Logger.JobQueue(JobQueueLoggerTag.RunJob, "Cancellation token {0}.", Result.CancellationToken.Guid);
                    // Links the token back to this job before the work starts.
                    Result.CancellationToken.Job = this;
                    InvokeExecutable();
                }
                catch (Dorveren.LN.WebClient.ServerException e)
                {
                    // Result can be null here if an earlier executable returned null.
                    if (Result != null)
                    {
                        Result.IsSuccess = false;
                        Result.Exception = e;
                    }
                    // A null ConcurrencyKeys would make string.Join throw inside this catch.
                    Logger.JobQueue(JobQueueLoggerTag.ErrorRunningJob, "Error in job '{0}'. Concurrency keys '{1}'", Name, string.Join(",", ConcurrencyKeys));
                    Logger.Error(e);
                }
                catch (Exception e)
                {
                    if (Result != null)
                    {
                        Result.IsSuccess = false;
                        Result.Exception = e;
                    }
                    Logger.JobQueue(JobQueueLoggerTag.ErrorRunningJob, "Error in job '{0}'. Concurrency keys '{1}'", Name, string.Join(",", ConcurrencyKeys));
                    Logger.Error(e);
                }
                finally
                {
                    // Only jobs without a callback are cleared here; jobs with one keep their
                    // delegates until ExecuteCallBack has run.
                    if (!HasCallBack)
                    {
                        // Without a CallBack, ExecuteCallBack is never called,
                        // so we release the resources of the Executable and CallBack here.
                        OnJobCompleted(this, new EventArgs());
                    }
                }
            }

            return Result;
        }

        /// <summary>
        /// Returns the argument as given, not Result, so callback errors show only on Result.
        /// </summary>
        public virtual JobResult ExecuteCallBack(JobResult jobResult)
        {
            try
            {
                // A failed job's callback is skipped unless AwaitedCallBack is set.
                if (Result.IsSuccess ||
                    // NOTE: If we want to have a recovering mechanism for syncs, we need to be able to execute a call back
                    // after a execution failed.
                    AwaitedCallBack)
                {
                    InvokeCallBack();
                }

            }
            catch (Exception e)
            {
                // Errors thrown by the callback mark the job as failed after the fact, overwriting
                // any earlier exception.
                Result.IsSuccess = false;
                Result.Exception = e;
                Logger.JobQueue(JobQueueLoggerTag.ErrorRunningJob, "Error in job '{0}' call back. Concurrency keys '{1}'", Name, string.Join(",", ConcurrencyKeys));
                Logger.Error(e);
            }
            finally
            {
                // Either we can execute the CallBack or not, the resources has to be released
                OnJobCompleted(this, new EventArgs());
            }

            return jobResult;
        }
    }
}
