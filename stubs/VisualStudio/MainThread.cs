// Stand-in for Visual Studio's UI thread: one thread that runs, in order, the work posted to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace VisualStudio
{
    sealed class MainThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;

        public MainThread()
        {
            _thread = new Thread(Pump) { Name = "Main", IsBackground = true };
            _thread.Start();
        }

        public Thread Thread => _thread;

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == _thread)
            {
                d(state);
                return;
            }
            InvokeAsync(() => { d(state); return true; }).Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs the work on this thread and hands back its result, or its exception, when it ends.
        /// </summary>
        public Task<T> InvokeAsync<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            return done.Task;
        }

        /// <summary>
        /// Waits on another thread for work done on this one.
        /// </summary>
        public T Invoke<T>(Func<T> work) => InvokeAsync(work).GetAwaiter().GetResult();

        void Pump()
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"Unhandled on the main thread: {e}");
                }
            }
        }
    }
}
