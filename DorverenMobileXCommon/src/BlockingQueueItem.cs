using System;
using System.Threading.Tasks;

namespace Dorveren.MobileX.Common
{
    // BlockingQueue is constrained to BlockingQueueItem T, so this class needs at least be public
    public class BlockingQueueItem : IBlockingQueueItem
    {
        public string Name { get; set; }

        /// <summary>
        /// Only this class can read the action; set it before InvokeAction, as a null action
        /// completes at once on the caller's thread.
        /// </summary>
        public Action Action { private get; set; }

        public event EventHandler ActionCompleted;
        public BlockingQueueItemStatus Status { get; set; }
        public string[] ConcurrencyKeys { get; set; }

        public void InvokeAction()
        {
            if (Action == null)
            {
                CompleteAction();
                return;
            }

            // The action runs on a pool thread; CompleteAction runs even if it throws, so the
            // queue still removes the item.
            Task.Run(() =>
            {
                try
                {
                    Action.Invoke();
                }
                finally
                {
                    CompleteAction();
                }
            });
        }

        public void CompleteAction()
        {
            // Raised with null event args; the queue handler reads only the sender.
            if (ActionCompleted != null)
                ActionCompleted(this, null);
        }
    }
}
