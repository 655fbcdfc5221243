using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// The signer side of a web application's login request.
    /// </summary>
    public interface ISessionClient
    {
        event EventHandler<NonceInformationRetrievedEventArgs> NonceInformationRetrieved;
        event SessionClosedEventHandler SessionClosed;
        event SessionOpenCancelledEventHandler SessionOpenCancelled;

        void RetrieveNonceInformation(string nonce, string environmentCode, SecureElement secureElement);

        void Accept(Guid sessionId);

        void Cancel(Guid sessionId);
    }
}
