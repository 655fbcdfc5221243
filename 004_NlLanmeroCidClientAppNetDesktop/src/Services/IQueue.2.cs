namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    #region Usings
    using System;
    #endregion

    /// <summary>
    /// Defines a contract for a queue.
    /// </summary>
    /// <typeparam name="T">The type of object in queue.</typeparam>
    internal interface IQueue<T> : IDisposable
    {
        /// <summary>
        /// Occurs when a item is enqueud.
        /// </summary>
        event EnqueudEventHandler Enqueued;

        /// <summary>
        /// Removes and returns the object at the beginning of the queue.
        /// </summary>
        /// <returns>The object at the beginning of the queue.</returns>
        T Dequeue();

        /// <summary>
        /// Adds an object to the end of the queue.
        /// </summary>
        /// <param name="data">The object to add to the queue.</param>
        void Enqueue(T data);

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
    }
}
