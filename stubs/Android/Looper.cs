// Stands in for the Android main thread's looper: one UI thread that runs posted work in order,
// with a SynchronizationContext so that `await` in a handler and RunOnUiThread come back to it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Threading;

namespace Android.Host
{
    public sealed class UiLooper : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;
        readonly Action<Exception> _onCrash;
        int _running;

        readonly int _baseline = Busy();

        public UiLooper(Action<Exception> onCrash)
        {
            _onCrash = onCrash;
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public bool IsUiThread => Thread.CurrentThread == _thread;

        public bool IsIdle => _queue.Count == 0 && Volatile.Read(ref _running) == 0;

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

        public void Post(Action action) => _queue.Add(action);

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public void Run(Action action)
        {
            if (IsUiThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _queue.Add(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref _running);
                try { action(); }
                catch (Exception ex) { _onCrash(ex); }
                finally { Interlocked.Decrement(ref _running); }
            }
        }

        /// <summary>The thread-pool threads at work, besides the caller.</summary>
        static int Busy()
        {
            ThreadPool.GetMaxThreads(out int max, out _);
            ThreadPool.GetAvailableThreads(out int available, out _);
            return max - available - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
        }

        /// <summary>
        /// Waits until the app's work has settled: the UI queue is empty, no HTTP request is in
        /// flight and the thread pool has nothing queued and no more threads at work than before
        /// the app started (or has completed nothing) for a short while; at most the bound.
        /// </summary>
        public void Settle(int boundMs = 15000, int quietMs = 200)
        {
            var clock = Stopwatch.StartNew();
            long completed = ThreadPool.CompletedWorkItemCount;
            int quiet = 0;
            while (clock.ElapsedMilliseconds < boundMs && quiet < quietMs)
            {
                Thread.Sleep(20);
                long now = ThreadPool.CompletedWorkItemCount;
                bool idle = IsIdle && HttpWatch.InFlight == 0 && ThreadPool.PendingWorkItemCount == 0 && (now == completed || Busy() <= _baseline);
                quiet = idle ? quiet + 20 : 0;
                completed = now;
            }
        }
    }

    /// <summary>Counts the HTTP requests in flight, from the runtime's own HTTP events.</summary>
    sealed class HttpWatch : EventListener
    {
        static int _inFlight;
        static HttpWatch _instance;

        public static int InFlight => Volatile.Read(ref _inFlight);

        public static void Start() => _instance ??= new HttpWatch();

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "System.Net.Http")
            {
                EnableEvents(source, EventLevel.Informational);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventName == "RequestStart")
            {
                Interlocked.Increment(ref _inFlight);
            }
            else if (e.EventName == "RequestStop")
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }
    }
}
