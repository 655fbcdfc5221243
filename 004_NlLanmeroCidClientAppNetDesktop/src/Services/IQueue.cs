using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    /// <summary>
    /// Spelled EnqueudEventHandler; implementations must match this name.
    /// </summary>
    public delegate void EnqueudEventHandler(object sender, EnqueuedEventArgs e);

    /// <summary>
    /// Represents a FIFO collection which can be blocked upon dequeue operation.
    /// </summary>
    /// <typeparam name="T">Defines the type of object in the queue.</typeparam>
    public interface IQueue<T> : IDisposable
    {
        /// <summary>
        /// Gets the number of items in the queue.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Adds an object to the ConcurrentQueue.
        /// </summary>
        /// <param name="item">The object to add to the ConcurrentQueue.</param>
        void Enqueue(T item);

        /// <summary>
        /// Attempts to remove and return the object from the concurrent queue.
        /// </summary>
        /// <returns>Returns the object when an item is dequeued. Otherwise <code>default</code> </returns>
        T Dequeue();

        /// <summary>
        /// Raised after each Enqueue on the enqueuing thread, before any blocked Dequeue is woken.
        /// </summary>
        event EnqueudEventHandler Enqueued;
    }
}
