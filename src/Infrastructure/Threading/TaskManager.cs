using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.Infrastructure;

namespace UtilityService
{
    public interface ITaskManager
    {
        TaskProxy StartNewTaskProxy(string name, Action action, Action<TaskProxy> continueWith = null);

        TaskProxy StartNewTaskProxy(string name, Action<object> action, object state);

        TaskProxy StartNewTaskProxy(string name, Action<TaskProxy> action, Action<TaskProxy> continueWith);
    }

    /// <summary>
    /// A serial queue: its tasks run one after another on a thread of the manager's own, which
    /// ends when the queue is empty.
    /// </summary>
    public class TaskManager : ITaskManager
    {
        private readonly Queue<TaskProxy> _queue = new Queue<TaskProxy>();
        private readonly string _name;
        private readonly ThreadPriority _priority;
        private bool _running;

        public TaskManager(string name, ThreadPriority priority, uint maxCount = 0)
        {
            _name = name;
            _priority = priority;
        }

        public TaskProxy StartNewTaskProxy(string name, Action action, Action<TaskProxy> continueWith = null)
        {
            return StartNewTaskProxy(name, proxy => action(), continueWith);
        }

        public TaskProxy StartNewTaskProxy(string name, Action<object> action, object state)
        {
            return StartNewTaskProxy(name, proxy => action(state), null);
        }

        public TaskProxy StartNewTaskProxy(string name, Action<TaskProxy> action, Action<TaskProxy> continueWith)
        {
            var proxy = new TaskProxy(name, action, continueWith);
            lock (_queue)
            {
                _queue.Enqueue(proxy);
                // _running is set and cleared under the queue lock, so a task queued while the
                // thread is exiting gets a new thread instead of being stranded.
                if (!_running)
                {
                    _running = true;
                    // This is a background thread, so tasks still queued are abandoned when the
                    // process exits.
                    new Thread(Run) { Name = _name, Priority = _priority, IsBackground = true }.Start();
                }
            }

            return proxy;
        }

        private void Run()
        {
            while (true)
            {
                TaskProxy proxy;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _running = false;
                        return;
                    }

                    proxy = _queue.Dequeue();
                }

                // Execute runs outside the lock, so a task may queue further tasks; Execute
                // catches everything, so the loop survives failures.
                proxy.Execute();
            }
        }
    }

    /// <summary>
    /// One queued task: its Task ends canceled when it stopped on a cancel request, faulted when
    /// it threw; the continuation runs after it either way.
    /// </summary>
    public class TaskProxy
    {
        private readonly Action<TaskProxy> _action;
        private readonly Action<TaskProxy> _continueWith;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Completing this source may run awaiting code inline on the queue thread, holding up the
        /// next task.
        /// </summary>
        private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>();

        internal TaskProxy(string name, Action<TaskProxy> action, Action<TaskProxy> continueWith)
        {
            Name = name;
            _action = action;
            _continueWith = continueWith;
        }

        public string Name { get; }

        public Task Task => _completion.Task;

        public void Cancel()
        {
            // Cancellation is cooperative: a running action stops only where it calls
            // ThrowIfCancellationRequested.
            _cancellation.Cancel();
        }

        public void ThrowIfCancellationRequested()
        {
            _cancellation.Token.ThrowIfCancellationRequested();
        }

        internal void Execute()
        {
            try
            {
                // A task canceled before it starts never runs its action, yet it still ends
                // canceled and runs its continuation.
                ThrowIfCancellationRequested();
                _action(this);
                _completion.TrySetResult(true);
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                _completion.TrySetCanceled();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Task {0} failed: {1}", Name, ex);
                _completion.TrySetException(ex);
            }

            try
            {
                // The continuation runs on the queue thread before the next task; its exceptions
                // are only logged.
                _continueWith?.Invoke(this);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("Task {0} continuation failed: {1}", Name, ex);
            }
        }
    }

    public class TaskManagerFactory
    {
        private readonly Dictionary<string, ITaskManager> _managers = new Dictionary<string, ITaskManager>();

        public static TaskManagerFactory Instance { get; } = new TaskManagerFactory();

        public ITaskManager GetTaskManager(string name, ThreadPriority priority, uint maxCount)
        {
            lock (_managers)
            {
                // A name already in use returns the existing manager, and the priority passed in
                // later calls is ignored.
                if (!_managers.TryGetValue(name, out var manager))
                {
                    manager = new TaskManager(name, priority, maxCount);
                    _managers[name] = manager;
                }

                return manager;
            }
        }
    }
}
