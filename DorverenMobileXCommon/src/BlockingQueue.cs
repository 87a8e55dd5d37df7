/*
 * Coordinates jobs between threads. Enqueue adds an item and subscribes to its completion, and
 * TryDequeue blocks until some item has a status below Active. TryDequeue then picks an item
 * through the selection callback, or takes the first entry, and marks it Active without removing
 * it. Items leave the list when their ActionCompleted event fires or through Remove. Every list
 * change happens under _queueLock, and each state change calls PulseAll so waiting dequeuers check
 * the list again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// The job processed by the queue. It must inherit from BlockingQueueItem
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class BlockingQueue<T>
        where T : BlockingQueueItem
    {
        private readonly int _size;
        /// <summary>
        /// Holds both pending and Active items; an Active item stays here until its completion
        /// handler removes it.
        /// </summary>
        private readonly List<T> _queue = new List<T>();
        /// <summary>
        /// Serves as both the mutex and the Monitor wait/pulse object, so every Wait and Pulse must
        /// happen inside lock on it.
        /// </summary>
        private readonly object _queueLock = new object();
        /// <summary>
        /// Raised from TryDequeue on the dequeuing thread while the lock is held, just before it
        /// waits on an empty list.
        /// </summary>
        public event EventHandler QueueIsEmpty;

        /// <summary>
        /// Receives the internal list itself, not a copy, while the lock is held; returning null
        /// makes TryDequeue wait for one pulse and then return false.
        /// </summary>
        public Func<List<T>, T> ItemSelectionCallback { get; set; }

        /// <summary>
        /// Create a reference to a queue object.
        /// </summary>
        /// <param name="size"></param>
        public BlockingQueue(Func<List<T>, T> itemSelectionCallback = null, int size = 0)
        {
            ItemSelectionCallback = itemSelectionCallback;
            _size = size;
        }

        /// <summary>
        /// Wakes waiting dequeuers without changing the contents; a woken waiter that still finds
        /// no pending item goes back to waiting.
        /// </summary>
        public void Reset()
        {
            lock (_queueLock)
                Monitor.PulseAll(_queueLock);
        }

        public bool Enqueue(T queueItem)
        {
            lock (_queueLock)
            {
                Logger.Info("BlockingQueueEnDeQueue", string.Format("Adding item: {0}, {1}", queueItem.Name,
                    string.Join("|", queueItem.ConcurrencyKeys) + Environment.NewLine));

                // Links completion to removal; enqueuing the same instance twice adds two entries
                // and two subscriptions.
                queueItem.ActionCompleted += JobCompletedHandler;
                _queue.Add(queueItem);
                Logger.Info("BlockingQueueEnDeQueue", "Execute Enqueue. PulseAll");
                Monitor.PulseAll(_queueLock);
            }

            return true;
        }

        public bool IsEmpty
        {
            get { return _queue.Count == 0; }
        }

        public int Count
        {
            get { return _queue.Count; }
        }

        /// <summary>
        /// Returns a snapshot taken under the lock, so callers can enumerate it while other threads
        /// change the queue.
        /// </summary>
        public List<T> Queue
        {
            get
            {
                lock (_queueLock)
                    return new List<T>(_queue);
            }
        }

        public bool Remove(T queueItem)
        {
            lock (_queueLock)
            {
                var result = false;

                try
                {
                    _queue.Remove(queueItem);
                    Logger.Info("BlockingQueueEnDeQueue", "Execute Remove. Remove queue item");
                    result = true;
                }
                catch (Exception)
                {
                }

                return result;
            }
        }

        /// <summary>
        /// Wakes waiting dequeuers so the pending check and the selection callback run again
        /// against the current state.
        /// </summary>
        public void ReEvaluate()
        {
            lock (_queueLock)
            {
                Logger.Info("BlockingQueueEnDeQueue", "ReEvaluate");
                Monitor.PulseAll(_queueLock);
            }
        }

        /// <summary>
        /// Runs on whichever thread raises ActionCompleted, which for BlockingQueueItem is a pool
        /// thread, so it takes the lock before changing the list.
        /// </summary>
        private void JobCompletedHandler(object sender, EventArgs e)
        {
            lock (_queueLock)
            {
                var item = sender as T;
                Logger.Info("BlockingQueueEnDeQueue", string.Format("Item Completed: {0}, {1}", item.Name,
                    string.Join("|", item.ConcurrencyKeys) + Environment.NewLine));
                if (item != null)
                {
                    item.Status = BlockingQueueItemStatus.Ready;
                    _queue.Remove(item);
                }

                Logger.Info("BlockingQueueEnDeQueue", "Execute JobCompletedHandler. PulseAll");
                Monitor.PulseAll(_queueLock);
            }
        }

        /// <summary>
        /// Returns true with selectedItem marked Active; returns false after one extra wait when
        /// selection yields null. Example: for [A Active, B pending], B passes the wait loop, and a
        /// callback that returns B gets B set to Active.
        /// </summary>
        public bool TryDequeue(out T selectedItem)
        {
            Logger.Info("BlockingQueueEnDeQueue", string.Format("Executing TryDequeue"));

            selectedItem = null;
            lock (_queueLock)
            {

                var itemCount = 0;
                foreach (var queueItem in _queue)
                {
                    Logger.Info("BlockingQueueEnDeQueue", string.Format("Select Queue: {0}: {1}, {2}", queueItem.Status, queueItem.Name,
                        string.Join("|", queueItem.ConcurrencyKeys) + ((++itemCount) >= _queue.Count ? Environment.NewLine : "")));
                }

                //// Wait for a pending item
                while (_queue.Any(x => x.Status < BlockingQueueItemStatus.Active) == false)
                {
                    Logger.Info("BlockingQueueEnDeQueue", "Execute TryDequeue, no pending items. Wait" + Environment.NewLine);

                    if (_queue.Count == 0 && QueueIsEmpty != null) QueueIsEmpty.Invoke(this, new EventArgs());

                    Monitor.Wait(_queueLock);
                    Logger.Info("BlockingQueueEnDeQueue", string.Format("Resuming execution TryDequeue"));
                }

                if (_queue.Count == 0)
                    return false;

                if (ItemSelectionCallback == null)
                {
                    selectedItem = _queue.First();
                }
                else
                {
                    selectedItem = ItemSelectionCallback(_queue);
                }

                if (selectedItem == null)
                {
                    Logger.Info("BlockingQueueEnDeQueue", "Nothing to select" + Environment.NewLine);

                    if (_queue.Count == 0 && QueueIsEmpty != null) QueueIsEmpty.Invoke(this, new EventArgs());

                    Logger.Info("BlockingQueueEnDeQueue", "Execute TryDequeue, No selection. Wait");
                    // Waits for the next pulse and then returns false, so the caller calls again
                    // and selection is retried.
                    Monitor.Wait(_queueLock);
                    return false;
                }

                Logger.Info("BlockingQueueEnDeQueue", string.Format("Selected item: {0}, {1}", selectedItem.Name,
                    string.Join("|", selectedItem.ConcurrencyKeys) + Environment.NewLine));
                // An Active item no longer counts as pending, so later dequeuers wait instead of
                // seeing it as work.
                selectedItem.Status = BlockingQueueItemStatus.Active;

                Logger.Info("BlockingQueueEnDeQueue", "Execute TryDequeue. PulseAll");
                // Wakes other waiters, such as a selection callback that depends on which items
                // are Active.
                Monitor.PulseAll(_queueLock);
            }
            return true;
        }
    }
}
