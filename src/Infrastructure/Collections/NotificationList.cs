using System;
using System.Collections;
using System.Collections.Generic;

namespace Alsaren.Infrastructure.Collections
{
    public interface IReadableList<T> : IEnumerable<T>
    {
        int Count { get; }

        T this[int index] { get; }
    }

    public enum CollectionChangedAction
    {
        Add,
        Remove,
        Reset
    }

    public class CollectionChangedArgs<T> : EventArgs
    {
        public CollectionChangedArgs(CollectionChangedAction action, IList<T> items)
        {
            Action = action;
            Items = items;
        }

        public CollectionChangedAction Action { get; }

        public IList<T> Items { get; }
    }

    /// <summary>
    /// A thread-safe list that reports each change. While a LockOnCollectionChanged scope is open
    /// the changes are held back and reported as one Reset when the outermost scope closes.
    /// </summary>
    public class NotificationList<T> : IReadableList<T>
    {
        private readonly List<T> _items;
        private readonly EventHandler<CollectionChangedArgs<T>> _changed;
        private int _lockLevel;
        private bool _changedWhileLocked;

        public NotificationList(EventHandler<CollectionChangedArgs<T>> changed, int capacity = 0)
        {
            _changed = changed;
            _items = new List<T>(capacity);
        }

        public int Count
        {
            get
            {
                lock (_items)
                {
                    return _items.Count;
                }
            }
        }

        public T this[int index]
        {
            get
            {
                lock (_items)
                {
                    return _items[index];
                }
            }
        }

        public void Add(T item)
        {
            lock (_items)
            {
                _items.Add(item);
            }

            // The event is raised after the lock is released, so handlers never run while holding
            // it.
            Raise(CollectionChangedAction.Add, new[] { item });
        }

        public void AddRange(IEnumerable<T> items)
        {
            // The input is copied first, so it is enumerated once and outside the lock, and the
            // event reports exactly what was added.
            var added = new List<T>(items);
            lock (_items)
            {
                _items.AddRange(added);
            }

            Raise(CollectionChangedAction.Add, added);
        }

        public bool Remove(T item)
        {
            bool removed;
            lock (_items)
            {
                removed = _items.Remove(item);
            }

            // No event is raised when no equal item was found; only the first equal item is
            // removed.
            if (removed)
            {
                Raise(CollectionChangedAction.Remove, new[] { item });
            }

            return removed;
        }

        public void Clear()
        {
            lock (_items)
            {
                _items.Clear();
            }

            // Reset is raised even when the list was already empty.
            Raise(CollectionChangedAction.Reset, new T[0]);
        }

        /// <summary>
        /// Scopes nest; each returned object must be disposed once, and only the outermost close
        /// reports.
        /// </summary>
        public IDisposable LockOnCollectionChanged()
        {
            lock (_items)
            {
                _lockLevel++;
            }

            return new ChangeLock(this);
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (_items)
            {
                // This enumerates a copy, so the list may change during a loop without breaking
                // it.
                return ((IEnumerable<T>)_items.ToArray()).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void Raise(CollectionChangedAction action, IList<T> items)
        {
            lock (_items)
            {
                // While locked, the change itself is not reported; the closing Reset carries the
                // whole contents instead.
                if (_lockLevel > 0)
                {
                    _changedWhileLocked = true;
                    return;
                }
            }

            _changed?.Invoke(this, new CollectionChangedArgs<T>(action, items));
        }

        private void Unlock()
        {
            T[] snapshot;
            lock (_items)
            {
                _lockLevel--;
                if (_lockLevel > 0 || !_changedWhileLocked)
                {
                    return;
                }

                _changedWhileLocked = false;
                snapshot = _items.ToArray();
            }

            // Here Reset's items are the full contents, just as Clear's empty array is.
            _changed?.Invoke(this, new CollectionChangedArgs<T>(CollectionChangedAction.Reset, snapshot));
        }

        private class ChangeLock : IDisposable
        {
            private NotificationList<T> _owner;

            public ChangeLock(NotificationList<T> owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // Dropping the owner makes a second Dispose harmless instead of lowering the level
                // twice.
                _owner?.Unlock();
                _owner = null;
            }
        }
    }
}
