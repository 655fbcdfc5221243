using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    public class EnqueuedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Represents a FIFO collection which can be blocked upon dequeue operation.
    /// </summary>
    /// <typeparam name="T">Defines the type of object in the queue.</typeparam>
    internal class Queue<T> : IQueue<T>
    {
        /// <summary>
        /// Milliseconds per wait; Dequeue re-checks the disposed flags at least this often even
        /// when no Enqueue signals.
        /// </summary>
        private const int QueueBlockingWaitTimeout = 10;
        private readonly AutoResetEvent _dequeueAutoResetWaitEvent;
        private readonly ConcurrentQueue<T> _queue;
        /// <summary>
        /// Not volatile or locked; Dequeue on another thread sees the change only through its next
        /// loop check.
        /// </summary>
        private bool _disposed;
        private bool _disposing;

        public Queue()
        {
            _queue = new ConcurrentQueue<T>();
            _dequeueAutoResetWaitEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Gets the number of items in the queue.
        /// </summary>
        public int Count => _queue.Count;

        public void Dispose()
        {
            // Setting _disposing before the private Dispose makes a waiting Dequeue leave its loop
            // and return default.
            _disposing = true;
            Dispose(_disposing);
            _disposing = false;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Adds an object to the ConcurrentQueue.
        /// </summary>
        /// <param name="item">The object to add to the ConcurrentQueue.</param>
        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            // Handlers run on the enqueuing thread before the wait event is set, so a slow handler
            // delays a blocked Dequeue.
            Enqueued?.Invoke(this, new EnqueuedEventArgs());
            _dequeueAutoResetWaitEvent.Set();
        }

        /// <summary>
        /// Attempts to removes and return the next object from the concurrent queue.
        /// </summary>
        /// <param name="item"></param>
        /// <returns>Returns TRUE when an item is dequeqed. Otherwise returns FALSE.</returns>
        public bool TryDequeue(out T item)
        {
            return _queue.TryDequeue(out item);
        }

        public event EnqueudEventHandler Enqueued;

        /// <summary>
        /// Blocks until an item arrives or the queue is disposed; after disposal it returns
        /// default, which for reference types is null and cannot be told apart from a null item.
        /// </summary>
        public T Dequeue()
        {
            while (!_disposing && !_disposed)
            {
                if (TryDequeue(out T item))
                {
                    return item;
                }
                // AutoResetEvent wakes at most one waiter per Set; other waiters rely on the
                // timeout to poll again.
                _dequeueAutoResetWaitEvent.WaitOne(QueueBlockingWaitTimeout);
            }
            return default;
        }

        /// <summary>
        /// Does not dispose the AutoResetEvent; it only marks the queue so Dequeue stops blocking.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposing = true;
                _disposed = true;
            }
        }
    }
}
