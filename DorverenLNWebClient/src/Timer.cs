namespace Dorveren.LN.WebClient
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    // t.Dispose() is used to stop the CancellatonToken and thus stopping the timer.
    // Technically this isn't like disposing an instance, yet it does the same 
    // thing for any external container. Said differently;
    //
    // after calling Dispose:
    // - the used Token is Cancelled
    // - the timer won't tick again.
    // - IsCancellationRequested will eval to true.
    // - It may be in use by framework etc., so don't try setting it to null etc.
    // - Think Dispose -> Cancel.
    internal sealed class Timer : CancellationTokenSource, IDisposable
    {
        internal Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            // Fires the callback once after dueTime milliseconds; period is never used, so there
            // is no repeat.
            Task.Delay(dueTime, Token)
                .ContinueWith((t, s) =>
                {
                    // Callback and state travel as the continuation's state object rather than
                    // being captured by the lambda.
                    var tuple = (Tuple<TimerCallback, object>)s;
                    tuple.Item1(tuple.Item2);

                }, Tuple.Create(callback, state),
               CancellationToken.None,
               TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnRanToCompletion,
               TaskScheduler.Default);
        }

        /// <summary>
        /// Hides the base Dispose, so the source is only cancelled and not released; calling
        /// through a CancellationTokenSource reference reaches the base Dispose instead.
        /// </summary>
        public new void Dispose()
        {
            base.Cancel();
        }
    }
}
