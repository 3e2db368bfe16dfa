using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Alsaren.Infrastructure.Interfaces;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// A dispatcher with its own thread: queued work runs there in order.
    /// </summary>
    public class VDispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public VDispatcher(string name)
        {
            // The thread is started at construction as a background thread and runs until the
            // process exits.
            _thread = new Thread(Run) { Name = name, IsBackground = true };
            _thread.Start();
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        public void BeginInvoke(VDispatcherPriority priority, Action action)
        {
            // Priority has no effect: every action runs in the order it was queued.
            _queue.Add(action);
        }

        public void BeginInvoke<T>(VDispatcherPriority priority, Action<T> action, T arg)
        {
            _queue.Add(() => action(arg));
        }

        public void BeginInvoke<T1, T2>(VDispatcherPriority priority, Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            _queue.Add(() => action(arg1, arg2));
        }

        /// <summary>
        /// Runs the action on the dispatcher thread and waits for it; an exception comes back to
        /// the caller.
        /// </summary>
        public void Invoke(Action action)
        {
            // On the dispatcher thread the action runs inline; queueing it and then waiting would
            // deadlock.
            if (CheckAccess())
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                _queue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        // Set in finally so the caller is released even when the action throws.
                        done.Set();
                    }
                });
                done.Wait();
            }

            if (error != null)
            {
                // The action's exception is the InnerException, raised on the calling thread.
                throw new InvalidOperationException("Dispatcher invoke failed.", error);
            }
        }

        public void Invoke<T>(Action<T> action, T arg)
        {
            Invoke(() => action(arg));
        }

        /// <summary>
        /// Waits for the given time. On the dispatcher thread the queue keeps running meanwhile.
        /// </summary>
        public void UnsafeWait(double seconds, VDispatcherPriority priority, bool flag = false)
        {
            var timeout = TimeSpan.FromSeconds(seconds);
            if (!CheckAccess())
            {
                Thread.Sleep(timeout);
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                // The wait is at least 1 ms: with 0.4 ms left it waits 1 ms instead of a
                // zero-length try that returns at once.
                var left = (int)Math.Max(1, (timeout - stopwatch.Elapsed).TotalMilliseconds);
                if (_queue.TryTake(out var action, left))
                {
                    // Queued actions run nested inside the waiting one and may see its state
                    // half-changed; a long action makes the wait overrun.
                    Execute(action);
                }
            }
        }

        public IDispatcherTimer CreateTimer(VDispatcherPriority priority)
        {
            return new DispatcherTimer(this);
        }

        private void Run()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                Execute(action);
            }
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so one failing action never ends the dispatcher
        /// thread.
        /// </summary>
        private static void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Dispatcher action failed: {0}", ex);
            }
        }

        /// <summary>
        /// Ticks on the dispatcher thread every Interval while started; Start and Stop may be
        /// called from any thread, and Start on a running timer leaves it running as it is.
        /// </summary>
        private class DispatcherTimer : IDispatcherTimer
        {
            private readonly VDispatcher _dispatcher;
            private readonly object _locker = new object();
            private Timer _timer;

            public DispatcherTimer(VDispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            public TimeSpan Interval { get; set; }

            public event EventHandler Tick;

            public void Start()
            {
                lock (_locker)
                {
                    if (_timer == null)
                    {
                        // Interval is read only here: later changes apply after Stop and Start,
                        // and a zero Interval fires once, immediately.
                        _timer = new Timer(OnElapsed, null, Interval, Interval);
                    }
                }
            }

            public void Stop()
            {
                lock (_locker)
                {
                    _timer?.Dispose();
                    _timer = null;
                }
            }

            private void OnElapsed(object state)
            {
                // Ticks are queued to the dispatcher thread, so they back up when it is busy.
                _dispatcher.BeginInvoke(VDispatcherPriority.Background, () =>
                {
                    lock (_locker)
                    {
                        // A tick still queued when Stop ran is dropped unless the timer was
                        // started again; Tick is raised outside the lock, so handlers may call
                        // Stop or Start.
                        if (_timer == null)
                        {
                            return;
                        }
                    }

                    Tick?.Invoke(this, EventArgs.Empty);
                });
            }
        }
    }
}
