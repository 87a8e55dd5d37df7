using Dorveren.MobileX.Common.Lib;
using System;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// The generic Job class
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Job<T> : Job
    {
        /// <summary>
        /// Hides the base Executable, so the base one stays null; the overridden IsExecutable and
        /// InvokeExecutable make sure this typed one is what runs.
        /// </summary>
        internal new Func<JobResult<T>, JobResult<T>> Executable { get; set; }

        internal new Action<JobResult<T>> CallBack { get; set; }

        public Job() : base()
        {
            // Replaces the base result with a typed one so the casts to JobResult<T> below
            // succeed.
            Result = new JobResult<T>();
        }

        public Job(Func<JobResult<T>, JobResult<T>> action, params string[] concurrencyKeys) : this()
        {
            Executable = action;
            ConcurrencyKeys = concurrencyKeys;
        }

        public Job(Func<JobResult<T>, JobResult<T>> action, Action<JobResult<T>> callBack, params string[] concurrencyKeys) : this(action, concurrencyKeys)
        {
            CallBack = callBack;
        }

        public Job(string name, Func<JobResult<T>, JobResult<T>> action, params string[] concurrencyKeys) : this(action, concurrencyKeys)
        {
            Name = name;
        }

        public Job(string name, Func<JobResult<T>, JobResult<T>> action, Action<JobResult<T>> callBack, params string[] concurrencyKeys) : this(action, callBack, concurrencyKeys)
        {
            Name = name;
        }

        /// <summary>
        /// Invokes the Executable action with the Result as a param.
        /// </summary>
        protected override void InvokeExecutable()
        {
            // The cast throws if ExecuteJob was handed a JobResult that is not a JobResult<T>;
            // that exception is caught and logged like any job failure.
            Result = Executable((JobResult<T>)Result);
        }

        /// <summary>
        /// Invokes the CallBack action with the Result param.
        /// </summary>
        protected override void InvokeCallBack()
        {
            if (CallBack != null)
            {
                // Same cast rule as in InvokeExecutable; a failure here is caught in
                // ExecuteCallBack.
                CallBack((JobResult<T>)Result);
            }
        }

        /// <summary>
        /// Does the Job have an Executable action?
        /// </summary>
        protected override bool IsExecutable => Executable != null;

        /// <summary>
        /// Does the Job have a CallBack action?
        /// </summary>
        protected override bool HasCallBack => CallBack != null;

        /// <summary>
        /// What happens when a job has been completed?
        /// Both the Executable and CallBack action are removed to prevent being executed again.
        /// </summary>
        protected override void OnJobCompleted(object sender, EventArgs e)
        {
            // Only the typed delegates are cleared because the base delegates are never set on a
            // generic job.
            Executable = null;
            CallBack = null;
        }
    }
}
