/*
 * Runs a callback once after dueTime milliseconds using Task.Delay; Dispose cancels the shared
 * token so that a pending callback is skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Dorveren.LN.WebClient
{
    internal delegate void TimerCallback(object state);

    internal sealed class Timer : CancellationTokenSource, IDisposable
    {
        internal Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            // OnlyOnRanToCompletion drops the callback after cancellation; the callback and its
            // state travel together as the continuation's Tuple state.
            Task.Delay(dueTime, base.Token).ContinueWith(delegate (Task t, object s)
            {
                Tuple<TimerCallback, object> tuple = (Tuple<TimerCallback, object>)s;
                tuple.Item1(tuple.Item2);
            }, Tuple.Create(callback, state), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        public new void Dispose()
        {
            base.Cancel();
        }
    }
}
