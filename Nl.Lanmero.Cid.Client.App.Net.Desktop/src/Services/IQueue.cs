using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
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
        /// Attempts to remove and return the object at the beginning of the queue.
        /// </summary>
        /// <param name="item">
        /// When this method returns, if the operation was successful, item contains the object removed.
        /// If no object was available to be removed, the value is unspecified.
        /// </param>
        /// <returns>
        /// True if an element was removed and returned from the beginning of the queue successfully; 
        /// otherwise, false.
        /// </returns>
        bool TryDequeue(out T item);

        /// <summary>
        /// Raised after each Enqueue on the enqueuing thread, before any blocked Dequeue is woken.
        /// </summary>
        event EnqueudEventHandler Enqueued;
    }
}
