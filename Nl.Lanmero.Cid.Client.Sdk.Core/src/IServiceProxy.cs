using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    /// <summary>
    /// The connection a SessionManager and TransactionManager drive: a card reader on the desktop,
    /// a server on the web. Every call answers later through the events, each carrying the
    /// session and invocation id of the call.
    /// </summary>
    internal interface IServiceProxy : IExecutionInfo
    {
        event EventHandler<Types.SessionOpenedEventArgs> SessionOpened;
        event EventHandler<Types.SessionInitializedEventArgs> SessionInitialized;
        event EventHandler<Types.SessionSignedEventArgs> SessionSigned;
        event EventHandler<Types.SessionOpenCancelledEventArgs> SessionOpenCancelled;
        event EventHandler<Types.SessionClosedEventArgs> SessionClosed;
        event EventHandler<Types.PinCheckedEventArgs> PinCheckVerified;
        event EventHandler<Types.TransactionFinishedEventArgs> TransactionFinished;
        event EventHandler<Types.TransactionCancelledEventArgs> TransactionCancelled;

        /// <summary>
        /// Answers with SessionInitialized (a nonce to sign) or SessionOpenCancelled.
        /// </summary>
        void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura);

        /// <summary>
        /// Verifies the PIN on the card; answers with SessionOpened or SessionOpenCancelled
        /// (IncorrectPin, IncorrectPinMaxTriesLeft, Locked, SecureElementNotAvailable...).
        /// </summary>
        void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin);

        void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate);

        /// <summary>
        /// Answers with SessionClosed.
        /// </summary>
        void CloseSession(Guid sessionId, Guid invocationId, Types.SessionClosedReason reason);

        /// <summary>
        /// Verifies the PIN again; answers with PinCheckVerified.
        /// </summary>
        void CheckPin(Guid sessionId, Guid invocationId, SecureString pin);

        /// <summary>
        /// Answers with SessionSigned or SessionOpenCancelled.
        /// </summary>
        void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce);

        /// <summary>
        /// Signs each request's Data (a base64 hash of the bag's HashAlgorithm) with the card key
        /// that RequestOptions.SignatureOptions.CertificateFilter chooses; answers with
        /// TransactionFinished (one SignedData per request, keyed back by SignDataRequestId) or
        /// TransactionCancelled.
        /// </summary>
        void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag);
    }

    internal interface IServiceProxyFactory
    {
        IServiceProxy Construct();
    }
}
