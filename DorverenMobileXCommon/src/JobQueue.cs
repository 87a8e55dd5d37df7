/*
 * Runs application work items from one background dispatch loop. Callers add jobs tagged with
 * concurrency-key strings, a BlockingQueue holds them, and SelectJob, handed to that queue, picks
 * the pending job that may start next given the jobs already active. Each dequeued job runs on its
 * own task. Jobs added together through AddJobs share a chaining key and one seed JobResult, and a
 * chained job is skipped once that shared result reports failure or cancellation. FlushJobQueue
 * refuses most new jobs and cancels queued ones until the queue empties and JobQueueFlushed is
 * published; EndJobQueueFlush must then run before jobs are accepted again.
 */
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.LN.WebClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dorveren.MobileX.Common
{
    public class JobQueue
    {
        /// <summary>
        /// Concurrency keys are compared as plain strings. A pending job that shares any key with
        /// an active job it is checked against is held back by SelectJob, and most of these
        /// bracketed keys also carry extra rules in SelectJob, DoAddJob, CancelJob or IsUserJob.
        /// </summary>
        public static readonly string BLOCK_FOREGROUND_JOBS_FLAG = "[BlockForegroundJobs]";
        public static readonly string CHILD_JOB_BLOCK_FOREGROUND_JOBS_FLAG = "[ChildJobBlockForegroundJobs]";
        public static readonly string SYNC_FLAG = "[Sync]";
        public static readonly string BACKGROUND_SYNC_FLAG = "[BackgroundSync]";
        public static readonly string CANCEL_BACKGROUND_SYNC_FLAG = "[CancelBackgroundSync]";
        public static readonly string JOB_COMPLETION_FLAG = "[JobCompletion]";
        public static readonly string BACKGROUND_FLAG = "[Background]";
        public static readonly string AWAIT_PENDING_BEFORE = "[AwaitPendingBefore]";
        public static readonly string GENERAL_FLAG = "[General]";

        /// <summary>
        /// One-shot timer. DoAddJob arms it when a user job is added, and any job completion
        /// disarms it; if it fires, it publishes the database-busy indicator.
        /// </summary>
        private Timer _busyTimer;

        /// <summary>
        /// While _isFlushRequested is set, AddJobs refuses every job and AddJob refuses top-level
        /// jobs without [General]. _flushed makes the empty-queue handler publish JobQueueFlushed
        /// only once per flush.
        /// </summary>
        private bool _isFlushRequested = false;
        private object _flushSender;
        private bool _flushed;
        private bool _wasPreviouslyActiveJobsEmpty;

        private BlockingQueue<Job> _jobQueue;
        private LinkedList<Job> _jobList = new LinkedList<Job>();
        /// <summary>
        /// Maps each chaining key created by AddJobs to the single JobResult shared by every job of
        /// that chain; ExecuteJob reads it to decide whether a chained job still runs.
        /// </summary>
        private Dictionary<string, JobResult> _jobResultList = new Dictionary<string, JobResult>();

        /// <summary>
        /// Serialises the flush check with adding, so a job added through a method that takes this
        /// lock cannot slip in between FlushJobQueue setting the flag and cancelling the queue.
        /// </summary>
        private object _addQueueLock = new object();

        /// <summary>
        /// Tokens handed out by NewCancellationToken. An entry leaves when a finished job's result
        /// carries it, and the whole list is cleared whenever the queue reports empty.
        /// </summary>
        private List<JobQueueCancellationToken> _cancellationTokens = new List<JobQueueCancellationToken>();
        private object _cancellationTokensLock = new object();

        public JobQueue()
        {
            // Created disarmed, with Timeout.Infinite as both due time and period, so nothing is
            // published until DoAddJob arms it.
            _busyTimer = new Timer(stateInfo =>
                CommonAppCore.EventBus.PublishAsync(new ChangeBusyIndicator(this, CommonAppCore.LabelDictionary["DatabaseBusyMessage"].LabelText)), "DatabaseBusy", Timeout.Infinite, Timeout.Infinite);
            InitializeJobQueue();
        }

        public void FlushJobQueue(String flushSender)
        {
            // Repeated calls while a flush is pending return at once, so the first caller's sender
            // is the one reported. Cancelling removes pending jobs other than [JobCompletion] ones
            // and flags the tokens of active ones; then the queue is asked to re-evaluate.
            lock (_addQueueLock)
            {
                if (_isFlushRequested)
                {
                    return;
                }
                _flushSender = flushSender;
                _isFlushRequested = true;
                _flushed = false;
                Logger.Info("BlockingQueueEnDeQueue", String.Format("FlushJobQueue received. Cancel all jobs."));
                CancelAllJobs();
                _jobQueue.ReEvaluate();
            }
        }

        /// <summary>
        /// End job queue flush
        /// </summary>
        public void EndJobQueueFlush()
        {
            // Must follow every flush: until it runs, AddJobs keeps dropping jobs and
            // FlushJobQueue ignores new requests.
            _isFlushRequested = false;
            _flushed = false;
        }

        private void InitializeJobQueue()
        {
            // SelectJob is handed to the BlockingQueue as the rule for choosing the next job.
            _jobQueue = new BlockingQueue<Job>(SelectJob, 0);

            // Runs on each empty-queue event. It publishes JobQueueFlushed at most once per flush
            // and drops all tracked cancellation tokens.
            _jobQueue.QueueIsEmpty += (sender, args) =>
            {
                if (_isFlushRequested && !_flushed)
                {
                    _flushed = true;
                    Logger.Info("BlockingQueueEnDeQueue", String.Format("JobQueueFlushed published."));
                    CommonAppCore.EventBus.Publish(new JobQueueFlushed(_flushSender));
                }
                CleanCancellationList();
            };

            // Single long-running dispatch loop. Each dequeued job is started on its own task, so
            // the loop can take the next eligible job while earlier ones still run.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    Job job;
                    if (!_jobQueue.TryDequeue(out job))
                        continue;

                    // Only faults reach this continuation, meaning ExecuteJob threw, for example
                    // the ApplicationException raised for a failed result. Jobs sharing any key
                    // with the failed one are cancelled, and the failed job is removed here
                    // because CompleteAction was not reached. The queue then re-evaluates before
                    // the error messages are published.
                    Task.Factory.StartNew(() => ExecuteJob(job), CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            var ex = t.Exception;
                            ex = ex.Flatten();
                            foreach (var exex in ex.InnerExceptions)
                            {
                                Logger.Error(exex);
                            }

                            CancelRelatedJobs(job);

                            _jobQueue.Remove(job);
                            _jobQueue.ReEvaluate();

                            ShowUnexpectedErrors(ex);
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
            }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }

        public bool JobsEmpty
        {
            // Counts queued jobs in every status, active and pending alike.
            get { return JobsInQueue() == 0; }
        }

        public bool UserJobsEmpty
        {
            get { return UserJobsInQueue() == 0; }
        }

        /// <summary>
        /// Check if the job queue contains any sync job
        /// </summary>
        /// <returns></returns>
        public bool HasSyncJobs()
        {
            // Looks at jobs in every status, so an active sync job counts too.
            return _jobQueue.Queue.Where(x => x.ConcurrencyKeys.Any(y => y == SYNC_FLAG)).Count() > 0;
        }

        /// <summary>
        /// Each AddJob overload only builds a Job or Job&lt;T&gt; and passes it to the matching
        /// AddJob overload, which applies the flush check.
        /// </summary>
        public void AddJob(string name, Func<JobResult, JobResult> action, params string[] concurrencyKeys)
        {
            AddJob(new Job(name, action, concurrencyKeys));
        }

        public void AddJob(string name, Func<JobResult, JobResult> action, Action<JobResult> callBack, params string[] concurrencyKeys)
        {
            AddJob(new Job(name, action, callBack, concurrencyKeys));
        }

        public void AddJob<T>(Func<JobResult<T>, JobResult<T>> action, params string[] concurrencyKeys)
        {
            AddJob(new Job<T>(action, concurrencyKeys));
        }

        public void AddJob<T>(Func<JobResult<T>, JobResult<T>> action, Action<JobResult<T>> callBack, params string[] concurrencyKeys)
        {
            AddJob(new Job<T>(action, callBack, concurrencyKeys));
        }

        public void AddJob<T>(string name, Func<JobResult<T>, JobResult<T>> action, params string[] concurrencyKeys)
        {
            AddJob(new Job<T>(name, action, concurrencyKeys));
        }

        public void AddJob<T>(string name, Func<JobResult<T>, JobResult<T>> action, Action<JobResult<T>> callBack, params string[] concurrencyKeys)
        {
            AddJob(new Job<T>(name, action, callBack, concurrencyKeys));
        }

        public void AddJobs(params Job[] jobs)
        {
            // Every job of one call joins a chain: each gets the same fresh GUID key, and the
            // chain is seeded with a default JobResult whose IsSuccess starts true, so the first
            // job runs. SelectJob holds each job while an earlier job of the same chain is still
            // pending. Unlike AddJob, a flush drops the whole batch, [General] jobs included.
            lock (_addQueueLock)
            {
                if (_isFlushRequested)
                {
                    Logger.Info("BlockingQueueEnDeQueue", "Jobs not added bacause flush is requested.");
                    return;
                }

                string chainingKey = Guid.NewGuid().ToString();

                Logger.JobQueue(JobQueueLoggerTag.Lock, "In the _addQueueLock lock");

                _jobResultList[chainingKey] = new JobResult();

                foreach (var job in jobs)
                {
                    job.ResultChainingKey = chainingKey;
                    DoAddJob(job);
                }
            }
            Logger.JobQueue(JobQueueLoggerTag.Lock, "Out of the _addQueueLock lock");
        }

        public void AddJobs<T>(params Job<T>[] jobs)
            where T : new()
        {
            // Seeds the chain with a newly constructed T.
            AddJobs(new T(), jobs);
        }

        public void AddJobs<T>(T initialJobResult, params Job<T>[] jobs)
        {
            lock (_addQueueLock)
            {
                if (_isFlushRequested)
                {
                    Logger.Info("BlockingQueueEnDeQueue", "Jobs not added bacause flush is requested.");
                    return;
                }

                string chainingKey = Guid.NewGuid().ToString();

                Logger.JobQueue(JobQueueLoggerTag.Lock, "In the _jobListLock lock");

                // The seed holds initialJobResult as its Value and is passed to the first job of
                // the chain when it executes.
                _jobResultList[chainingKey] = new JobResult<T>(initialJobResult);

                foreach (var job in jobs)
                {
                    job.ResultChainingKey = chainingKey;
                    DoAddJob(job);
                }
            }
            Logger.JobQueue(JobQueueLoggerTag.Lock, "Out of the _jobListLock lock");
        }

        public void AddJob(Job job)
        {
            lock (_addQueueLock)
            {
                // Child jobs (those with a Parent) and [General] jobs are still accepted during a
                // flush; any other job is dropped, and the caller is not told.
                if (_isFlushRequested && job.Parent == null && !job.ConcurrencyKeys.Contains(GENERAL_FLAG))
                {
                    Logger.Info("BlockingQueueEnDeQueue", "Job not added bacause flush is requested.");
                    return;
                }

                Logger.JobQueue(JobQueueLoggerTag.Lock, "In the _addQueueLock lock");
                DoAddJob(job);
            }
            Logger.JobQueue(JobQueueLoggerTag.Lock, "Out of the _addQueueLock lock");
        }

        public void AddJob<T>(Job<T> job)
        {
            lock (_addQueueLock)
            {
                if (_isFlushRequested && job.Parent == null && !job.ConcurrencyKeys.Contains(GENERAL_FLAG))
                {
                    Logger.Info("BlockingQueueEnDeQueue", "Job not added bacause flush is requested.");
                    return;
                }

                Logger.JobQueue(JobQueueLoggerTag.Lock, "In the _addQueueLock lock");
                DoAddJob(job);
            }
            Logger.JobQueue(JobQueueLoggerTag.Lock, "Out of the _addQueueLock lock");
        }

        /// <summary>
        /// Runs synchronously: the calling thread waits until the job's callback has fired, and a
        /// result that carries an exception is rethrown wrapped.
        /// </summary>
        public JobResult RunJob(string name, Action action, params string[] concurrencyKeys)
        {
            return DoRunJob(name, null, action, concurrencyKeys);
        }

        public JobResult RunJob(string name, string parent, Action action, params string[] concurrencyKeys)
        {
            return DoRunJob(name, parent, action, concurrencyKeys);
        }

        /// <summary>
        /// Adds straight through DoAddJob, without _addQueueLock or the flush check. The callback
        /// completes the TaskCompletionSource, and ExecuteJob runs the callback before it throws
        /// for a failed result, so the waiting caller is released and raises its own wrapped
        /// exception instead.
        /// </summary>
        private JobResult DoRunJob(string name, string parent, Action action, params string[] concurrencyKeys)
        {
            var jobCompletionSource = new TaskCompletionSource<JobResult>();
            var job = new Job(
                            name,
                            parent,
                            s =>
                            {
                                action.Invoke();
                                return s;
                            },
                            r =>
                            {
                                jobCompletionSource.TrySetResult(r);
                            },
                            concurrencyKeys);

            job.SetAwaitedCallBack(true);
            DoAddJob(job);

            // The calling thread blocks here until the callback sets the result.
            JobResult result = jobCompletionSource.Task.Result;
            if (result.Exception != null)
            {
                throw new Exception("Run job '" + name + "' failed with an exception.", result.Exception);
            }
            return result;
        }

        public JobResult<T> RunJob<T>(string name, Func<T> action, params string[] concurrencyKeys)
        {
            return DoRunJob<T>(name, action, concurrencyKeys);
        }

        /// <summary>
        /// Works like the non-generic DoRunJob, except that the function's return value is stored
        /// in the result's Value.
        /// </summary>
        public JobResult<T> DoRunJob<T>(string name, Func<T> action, params string[] concurrencyKeys)
        {
            var jobCompletionSource = new TaskCompletionSource<JobResult<T>>();
            var job = new Job<T>(
                            name,
                            s =>
                            {
                                s.Value = action.Invoke();
                                return s;
                            },
                            r =>
                            {
                                jobCompletionSource.TrySetResult(r);
                            },
                            concurrencyKeys);

            job.SetAwaitedCallBack(true);
            DoAddJob(job);

            JobResult<T> result = jobCompletionSource.Task.Result;
            if (result.Exception != null)
            {
                throw new Exception("Run job '" + name + "' failed with an exception.", result.Exception);
            }
            return result;
        }

        private void DoAddJob(Job job)
        {
            //if it's a background sync request, check if the same job already exists in the queue
            if (job.ConcurrencyKeys.Contains(BACKGROUND_SYNC_FLAG) && !job.ConcurrencyKeys.Contains(CANCEL_BACKGROUND_SYNC_FLAG))
            {
                // Every queued job is checked, active ones included, and a duplicate is dropped
                // silently. A job that also carries [CancelBackgroundSync] skips this check.
                if (_jobQueue.Queue.Any(x => x.Name == job.Name && x.ConcurrencyKeys.Contains(BACKGROUND_SYNC_FLAG)))
                {
                    return;
                }
            }

            // Only user jobs arm the busy timer. It fires once after 1500 ms unless some job
            // completes first.
            if (IsUserJob(job))
            {
                _busyTimer.Change(1500, Timeout.Infinite);
            }
            // Every added job reports completion back here so the timer and busy indicator can be
            // reset.
            job.ActionCompleted += job_ActionCompleted;
            Logger.JobQueue(JobQueueLoggerTag.AddSelectCallback, "Add: {0}", job.Name, string.Join("|", job.ConcurrencyKeys));
            _jobQueue.Enqueue(job);
        }

        private void job_ActionCompleted(object sender, EventArgs e)
        {
            // Any completing job stops the timer, sync jobs included. The indicator is cleared
            // only when a user job completes and at most one user job is counted in the queue.
            _busyTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (IsUserJob(sender as Job) && UserJobsInQueue() <= 1)
            {
                CommonAppCore.EventBus.PublishAsync(new ChangeBusyIndicator(this, null));
            }
        }

        /// <summary>
        /// Returns at most one job: the first pending job, in queue order, that passes every check
        /// below, or null if none does. It also removes from the given list any pending
        /// background-sync jobs swept up by a [CancelBackgroundSync] item.
        /// </summary>
        private Job SelectJob(List<Job> jobQueue)
        {
            Job selectedJob = null;

            foreach (var job in jobQueue)
            {
                Logger.JobQueue(JobQueueLoggerTag.AddSelectCallback, "Select Queue: {0}: {1}, {2}", job.Status, job.Name, string.Join("|", job.ConcurrencyKeys));
            }

            List<Job> activeJobs = new List<Job>();
            foreach (var active in jobQueue.Where(x => x.Status == BlockingQueueItemStatus.Active))
            {
                activeJobs.Add(active);
            }

            List<Job> backgroundJobs = new List<Job>();
            bool blocked = false;
            // Statuses at or below Pending count as waiting. The query is lazy, so it is evaluated
            // again each time pendingJobs is used below.
            var pendingJobs = jobQueue.Where(x => x.Status <= BlockingQueueItemStatus.Pending);
            foreach (var item in pendingJobs)
            {
                List<Job> activeJobsForItem;
                // A top-level item is checked against all active jobs. A child skips its own
                // active parent, so it can run while that parent is active; a child carrying
                // [BlockForegroundJobs] also skips every active job that is the parent of any
                // pending job.
                if (string.IsNullOrEmpty(item.Parent))
                {
                    activeJobsForItem = activeJobs;
                }
                else
                {
                    activeJobsForItem = new List<Job>();
                    if (!string.IsNullOrEmpty(item.Parent))
                    {
                        foreach (var active in activeJobs)
                        {
                            if (!string.IsNullOrEmpty(item.Parent) && active.Name == item.Parent)
                            {
                                continue;
                            }
                            if (pendingJobs.Any(pending => active.Name == pending.Parent && item.ConcurrencyKeys.Contains(BLOCK_FOREGROUND_JOBS_FLAG)))
                            {
                                continue;
                            }
                            activeJobsForItem.Add(active);
                        }
                    }
                }

                // Any active [BlockForegroundJobs] job in the item's view holds it back, so a
                // top-level item always waits behind a running blocker.
                if (activeJobsForItem.Any(activeJob => activeJob.ConcurrencyKeys.Contains(BLOCK_FOREGROUND_JOBS_FLAG)))
                    continue;

                // blocked becomes true once a pending [BlockForegroundJobs] item has been passed
                // over earlier in this loop. Background syncs queued after it then wait, but other
                // items can still be chosen.
                if (blocked && item.ConcurrencyKeys.Contains(BACKGROUND_SYNC_FLAG))
                    continue;

                // The sweep runs as soon as a cancel item is examined, even if that item is not
                // selected. It targets [BackgroundSync] jobs of other chains: non-active ones
                // without [JobCompletion] are collected for removal, and active ones that have a
                // token are flagged cancelled.
                if (item.ConcurrencyKeys.Contains(CANCEL_BACKGROUND_SYNC_FLAG))
                {
                    foreach (var job in jobQueue.Where(x => x.ConcurrencyKeys.Contains(BACKGROUND_SYNC_FLAG) && !x.ConcurrencyKeys.Contains(CANCEL_BACKGROUND_SYNC_FLAG) && x.ResultChainingKey != item.ResultChainingKey).ToList())
                    {
                        if (job.Status != BlockingQueueItemStatus.Active && !job.ConcurrencyKeys.Contains(JOB_COMPLETION_FLAG))
                        {
                            backgroundJobs.Add(job);
                            Logger.Info("BlockingQueueEnDeQueue", string.Format("Background job {0} removed by cancel event published by: {1}", job.Name, item.Name));
                        }
                        else if (job.Status == BlockingQueueItemStatus.Active && job.Result.CancellationToken != null)
                        {
                            job.Result.CancellationToken.Cancel();
                            Logger.Info("BlockingQueueEnDeQueue", string.Format("Cancel event published by: {0}, {1}, {2}", item.Name, string.Join("|", item.ConcurrencyKeys), job.Result.CancellationToken.Guid.ToString() + Environment.NewLine));
                        }
                    }
                }

                // A blocker runs only when its view of active jobs is empty. Example: top-level
                // blocker B is pending while job A with keys [Sync] is active; B is skipped and
                // blocked becomes true, and once A has left the queue, B can be selected.
                if (item.ConcurrencyKeys.Contains(BLOCK_FOREGROUND_JOBS_FLAG))
                {
                    blocked = true;
                    if (activeJobsForItem.Count == 0)
                    {
                        Logger.Info("BlockingQueueEnDeQueue", "The block all job can be executed, no other foreground job is running.");
                        Logger.JobQueue(JobQueueLoggerTag.AddSelectCallback, "Selected: {0}", item.Name, string.Join("|", item.ConcurrencyKeys));
                        selectedJob = item;
                        break;
                    }
                    else
                    {
                        Logger.Info("BlockingQueueEnDeQueue", "Stop evaluating, a block all job is running.");
                        continue;
                    }
                }

                // Key conflict check: the item waits if it shares any key with an active job in
                // its view. Example: an item with keys [Sync] against an active job with
                // [Sync],[Background] matches and is skipped; against [General] alone it does not
                // match.
                bool itemMatchJob = false;
                if (item.ConcurrencyKeys != null)
                {
                    foreach (var activeJob in activeJobsForItem)
                    {
                        if (item.ConcurrencyKeys.Any(key => activeJob.ConcurrencyKeys.Contains(key)))
                        {
                            itemMatchJob = true;
                            break;
                        }
                    }
                }
                if (itemMatchJob)
                    continue;

                // Only pending jobs ahead of the item are examined, because the loop stops at the
                // item itself. The item waits behind an earlier pending job of its own chain. With
                // [AwaitPendingBefore], it also waits behind any earlier pending job that shares a
                // key, and since that flag is itself a key, a later [AwaitPendingBefore] job waits
                // for an earlier pending one.
                bool pendingJobMatch = false;
                foreach (var pendingJob in jobQueue.Where(x => x.Status <= BlockingQueueItemStatus.Pending))
                {
                    if (item == pendingJob)
                        break;

                    if (item.ResultChainingKey != null && item.ResultChainingKey == pendingJob.ResultChainingKey ||
                        item.ConcurrencyKeys.Contains(AWAIT_PENDING_BEFORE) && item.ConcurrencyKeys.Any(key => pendingJob.ConcurrencyKeys.Contains(key)))
                    {
                        pendingJobMatch = true;
                        break;
                    }
                }

                if (pendingJobMatch)
                    continue;

                selectedJob = item;

                //no one else can be dequeued
                break;
            }

            // Removal happens only after the loop because pendingJobs and jobQueue are enumerated
            // above.
            foreach (var job in backgroundJobs)
            {
                jobQueue.Remove(job);
            }

            return selectedJob;
        }

        /// <summary>
        /// Cancel all jobs pending or running
        /// </summary>
        private void CancelAllJobs()
        {
            foreach (var jobToRemove in _jobQueue.Queue)
            {
                CancelJob(jobToRemove, "CancelAllJobs");
            }
        }

        private void CancelRelatedJobs(Job cancelJob)
        {
            foreach (var job in _jobQueue.Queue)
            {
                // The check covers every queued job, so even unrelated chains are cancelled when
                // they share one key with the failed job.
                if (cancelJob.ConcurrencyKeys.Any(key => job.ConcurrencyKeys.Contains(key)))
                {
                    CancelJob(job, "CancelRelatedJobs");
                }
            }
        }

        private void CancelJob(Job job, string source)
        {
            // Pending jobs are removed outright unless they carry [JobCompletion], which are kept.
            // An active job cannot be stopped here, so only its token's IsCancelled flag is set,
            // and an active job without a token is left untouched.
            if (job.Status != BlockingQueueItemStatus.Active && !job.ConcurrencyKeys.Contains(JOB_COMPLETION_FLAG))
            {
                Logger.Info("BlockingQueueEnDeQueue", string.Format("Pending job {0} removed by: {1}", job.Name, source));
                _jobQueue.Remove(job);
            }
            else if (job.Status == BlockingQueueItemStatus.Active && job.Result.CancellationToken != null)
            {
                job.Result.CancellationToken.Cancel();
                Logger.Info("BlockingQueueEnDeQueue", string.Format("Active job {0} cancel event {1} published by: {2}", job.Result.CancellationToken.Guid, job.Name, source));
            }
        }

        private void ExecuteJob(Job job)
        {
            // Locking on the job keeps two runs of the same Job instance from overlapping. A job
            // without a chain key, or whose key is not in _jobResultList, gets a null shared
            // result.
            lock (job)
            {
                JobResult jobResult = null;
                if (job.ResultChainingKey != null && _jobResultList.ContainsKey(job.ResultChainingKey))
                {
                    jobResult = _jobResultList[job.ResultChainingKey];
                }

                ExecuteJob(job, jobResult);
            }
        }

        private JobResult ExecuteJob(Job job, JobResult jobResult)
        {
            JobResult result = null;
            bool skipExecution = false;

            if (jobResult != null)
            {
                // A chain stops after a failed or cancelled shared result, but [JobCompletion]
                // jobs run regardless. Example: in chain A, B, C[JobCompletion], if the shared
                // result has IsSuccess false when B and C start, B is skipped and returns that
                // result unchanged, while C runs.
                if (!jobResult.IsSuccess || jobResult.IsCancelled)
                {
                    if (!job.ConcurrencyKeys.Any(x => x == JOB_COMPLETION_FLAG))
                    {
                        Logger.Info("BlockingQueueEnDeQueue", "Don't execute job because last executed job with same chaining key was in error or canceled.");
                        result = jobResult;
                        skipExecution = true;
                    }
                }
            }

            if (!skipExecution)
            {
                // Clearing a stale exception on the shared result lets a [JobCompletion] job that
                // runs after a failure start without it.
                if (jobResult != null && jobResult.Exception != null)
                    jobResult.Exception = null;

                Logger.JobQueue(JobQueueLoggerTag.RunJob, "Job '{0}' executing. Concurrency keys '{1}'.", job.Name, string.Join(",", job.ConcurrencyKeys));
                JobResult jobActionResult = job.ExecuteJob(jobResult);

                // A ServerException left on the job's own Result is cleared before the callback
                // runs.
                if (job.Result.Exception is ServerException) job.Result.Exception = null;

                Logger.JobQueue(JobQueueLoggerTag.RunCallBack, "Callback for job '{0}' executing. Concurrency keys '{1}'", job.Name, string.Join(",", job.ConcurrencyKeys));
                job.ExecuteCallBack(jobActionResult);

                result = jobActionResult;

                lock (_cancellationTokensLock)
                {
                    // Once its job has finished, the result's token is no longer tracked; tokens
                    // are matched by Guid.
                    if (result != null && result.CancellationToken != null)
                    {
                        if (_cancellationTokens != null && _cancellationTokens.Count > 0)
                        {
                            var cancellationToken = _cancellationTokens.FirstOrDefault(x => x.Guid == result.CancellationToken.Guid);
                            if (cancellationToken != null)
                            {
                                _cancellationTokens.Remove(cancellationToken);
                            }
                        }
                    }

                }

                // A failed result carrying an exception becomes a throw, handled by the fault
                // continuation in InitializeJobQueue; on that path CompleteAction is not reached.
                if (!result.IsSuccess && result.Exception != null)
                {
                    throw new ApplicationException(null, result.Exception);
                }
            }

            // Reached for both executed and skipped jobs.
            job.CompleteAction();
            return result;
        }

        private void ShowUnexpectedErrors(AggregateException ex)
        {
            // The fault is reported as a sync system error first. Then one message is shown per
            // inner exception, using the dictionary text when the UnexpectedErrorTryAgain feature
            // is active and a fixed English text otherwise.
            CommonAppCore.EventBus.PublishAsync(new SyncFinished(this, new SyncServiceResult() { OverallSyncStatus = SyncServiceStatus.SystemError }));

            foreach (var exception in ex.InnerExceptions)
            {
                if (FeatureActive.Instance.IsActive("UnexpectedErrorTryAgain"))
                    CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.MessageDictionary["UnexpectedErrorTryAgain"], exception: exception));
                else
                    CommonAppCore.EventBus.Publish(new ShowMessage(this, "An unexpected error occurred. Please try again.", exception: exception));
            }
        }

        public JobQueueCancellationToken NewCancellationToken()
        {
            // Each token is registered so that ExecuteJob can drop it by Guid when a finished
            // result carries it.
            lock (_cancellationTokensLock)
            {
                JobQueueCancellationToken jobQueueCancellationToken = new JobQueueCancellationToken();
                _cancellationTokens.Add(jobQueueCancellationToken);
                return jobQueueCancellationToken;
            }
        }

        private void CleanCancellationList()
        {
            // Called when the queue empties; every registered token is dropped, whether or not its
            // job ran.
            lock (_cancellationTokensLock)
            {
                if (_cancellationTokens.Count > 0)
                {
                    var cancellationListDisplay = new StringBuilder();

                    foreach (var item in _cancellationTokens)
                    {
                        cancellationListDisplay.Append(" - " + item.Job.Name + Environment.NewLine);
                    }
                }

                _cancellationTokens.Clear();
            }
        }

        private int JobsInQueue()
        {
            return _jobQueue.Queue.Count();
        }

        private int UserJobsInQueue()
        {
            return _jobQueue.Queue.Where(x => IsUserJob(x)).Count();
        }

        private bool IsUserJob(Job job)
        {
            // A job counts as a user job when none of its keys is [Sync], [BackgroundSync],
            // [BlockForegroundJobs] or [Background]. For example, keys [General], or no keys at
            // all, make it a user job.
            return !job.ConcurrencyKeys.Any(x => x == SYNC_FLAG || x == BACKGROUND_SYNC_FLAG || x== BLOCK_FOREGROUND_JOBS_FLAG || x==BACKGROUND_FLAG);
        }
    }
}
