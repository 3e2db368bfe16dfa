using System;
using System.Threading;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Threads
{
    public static class ThreadManager
    {
        /// <summary>
        /// Creates and starts a background thread running the given procedure.
        /// </summary>
        public static Thread Create(string name, Func<object, uint> start, object arg = null, ThreadPriority priority = ThreadPriority.Normal)
        {
            // The value start returns is discarded, and exceptions are logged so they never take
            // down the process.
            var thread = new Thread(() =>
            {
                try
                {
                    start(arg);
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Thread {0} failed: {1}", name, ex);
                }
            }) { Name = name, Priority = priority, IsBackground = true };
            thread.Start();
            return thread;
        }
    }

    /// <summary>
    /// Runs an action on a worker thread and gives up waiting after a timeout.
    /// </summary>
    public class TimeoutableExecutor
    {
        private readonly string _name;
        private readonly Action _action;

        public TimeoutableExecutor(string name, Action action)
        {
            _name = name;
            _action = action;
        }

        public void ExecuteAction(int timeoutMilliseconds)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    _action();
                }
                catch (Exception ex)
                {
                    // The exception is captured here and rethrown on the calling thread after
                    // Join.
                    error = ex;
                }
            }) { Name = _name, IsBackground = true };
            thread.Start();
            // On timeout the worker keeps running, and a later exception from the action is then
            // lost; Timeout.Infinite (-1) waits without limit.
            if (!thread.Join(timeoutMilliseconds))
            {
                throw new TimeoutException(string.Format("{0} did not finish in {1} ms.", _name, timeoutMilliseconds));
            }

            if (error != null)
            {
                // The original exception is the InnerException.
                throw new InvalidOperationException(_name + " failed.", error);
            }
        }
    }
}
