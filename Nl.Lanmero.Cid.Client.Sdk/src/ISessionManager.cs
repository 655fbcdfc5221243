using System;
using System.Security;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Opens, checks and closes card sessions. Every result arrives through the events.
    /// </summary>
    public interface ISessionManager : IDisposable
    {
        event SessionOpenedEventHandler SessionOpened;
        event SessionOpenCancelledEventHandler SessionOpenCancelled;
        event SessionClosedEventHandler SessionClosed;
        event PinCheckedEventHandler PinCheckVerified;

        /// <summary>
        /// Opens a session on the inserted card with its PIN. The returned id is the session id.
        /// </summary>
        Guid OpenAttached(SecureString pin);

        void Close(Guid sessionId);

        void CheckPin(Guid sessionId, SecureString pin);
    }
}
