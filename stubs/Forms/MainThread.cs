// Stands in for the Android main looper of the Xamarin.Forms platform: one queue of work run by the thread that calls Run.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.Forms
{
    class MainThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        public volatile Thread Thread;

        public bool IsCurrent => Thread.CurrentThread == Thread;

        public void Enqueue(Action action) => _queue.Add(action);

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        // Runs the callback on this thread after each interval for as long as it answers true, as Device.StartTimer does.
        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            Task.Delay(interval).ContinueWith(_ => Enqueue(() => { if (callback()) StartTimer(interval, callback); }));

        public void Run(CancellationToken token)
        {
            Thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            try
            {
                foreach (var action in _queue.GetConsumingEnumerable(token))
                    action();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }
    }
}
