namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System;

    /// <summary>
    /// Declaration of a controller which handles processes.
    /// </summary>
    public interface IProcessController : IDisposable
    {
        /// <summary>
        /// Occurs when arguments from an other process have been received.
        /// </summary>
        event ArgumentsReceivedEventHandler ArgumentsReceived;

        /// <summary>
        /// Gets a flag indicating whether the application instance is the first one.
        /// </summary>
        bool IsFirstInstance { get; }

        /// <summary>
        /// Pass a sequence of application arguments to the first instance.
        /// </summary>
        /// <param name="arguments">The sequence of application arguments.</param>
        /// <returns>True when the arguments are successfully passed to the first instance.</returns>
        bool PassArgumentsToFirstInstance(string[] arguments);

        /// <summary>
        /// Start to listen for application arguments from successive instances.
        /// </summary>
        void ListenForArgumentsFromSuccessiveInstances();
    }
}
