using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal delegate void NonceInformationRetrievedEventHandler(object sender, NonceInformationRetrievedEventArgs eventArgs);

    internal delegate void TransactionSubmittedEventHandler(object sender, TransactionSubmittedEventArgs eventArgs);

    /// <summary>
    /// The signer side of a gateway connection: the signer looks up a web application's login
    /// request by its nonce, accepts or cancels it, receives the sign requests of the open session
    /// and returns the signed bags. Answers arrive through the events.
    /// </summary>
    internal interface IResponseService
    {
        event NonceInformationRetrievedEventHandler NonceInformationRetrieved;
        event TransactionSubmittedEventHandler TransactionSubmitted;
        event EventHandler<Types.SessionOpenCancelledEventArgs> SessionOpenCancelled;
        event EventHandler<Types.SessionClosedEventArgs> SessionClosed;
        event EventHandler<Types.TransactionCancelledEventArgs> TransactionCancelled;

        void AcceptSession(Guid sessionId, Guid invocationId);

        void CancelOpenSession(Guid sessionId, Guid invocationId, Types.SessionOpenCancelledReason reason);

        void RetrieveNonceInformation(Guid invocationId, string nonce, Types.SecureElement secureElement);

        void SubmitSignedBag(Guid sessionId, Guid invocationId, Guid transactionId, Types.SignedDataBag signedDataBag);
    }
}
