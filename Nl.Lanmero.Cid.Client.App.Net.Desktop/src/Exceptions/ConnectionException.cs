using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Exceptions
{
    /// <summary>
    /// Represents the exception in case the connection with a server fails.
    /// </summary>
    class ConnectionException : Exception
    {
        /// <summary>
        /// Carries no message or inner exception.
        /// </summary>
        public ConnectionException()
        {
        }
    }
}
