/*
 * Declares the public event delegates and immutable event-argument classes that the SDK raises for
 * sessions, secure elements, transactions and diagnostics. Each class only stores the values given
 * to its constructor in get-only properties. The secure-element inserted, ready and removed
 * arguments carry no data. Lists and dictionaries are kept as the references passed in, so the
 * properties cannot be reassigned but their contents can still change.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    #region Delegates

    /// <summary>
    /// These delegates have the same shape as EventHandler&lt;T&gt;; SessionClient declares
    /// SessionClosed and SessionOpenCancelled with two of them, while its NonceInformationRetrieved
    /// and both TransactionClient events use EventHandler&lt;T&gt; directly.
    /// </summary>
    public delegate void SessionOpenedEventHandler(object sender, SessionOpenedEventArgs eventArgs);

    public delegate void SessionInitializedEventHandler(object sender, SessionInitializedEventArgs eventArgs);

    public delegate void SessionOpenCancelledEventHandler(object sender, SessionOpenCancelledEventArgs eventArgs);

    public delegate void SessionClosedEventHandler(object sender, SessionClosedEventArgs eventArgs);

    public delegate void PinCheckedEventHandler(object sender, PinCheckedEventArgs eventArgs);

    public delegate void SecureElementInsertedEventHandler(object sender, SecureElementInsertedEventArgs eventArgs);

    public delegate void SecureElementReadyEventHandler(object sender, SecureElementReadyEventArgs eventArgs);

    public delegate void SecureElementRemovedEventHandler(object sender, SecureElementRemovedEventArgs eventArgs);

    public delegate void SecureElementRetrievedEventHandler(object sender, SecureElementRetrievedEventArgs eventArgs);

    #endregion

    #region Session

    public class SessionOpenedEventArgs : EventArgs
    {
        public SessionOpenedEventArgs(Guid sessionId, SecureElement secureElement)
        {
            SessionId = sessionId;
            SecureElement = secureElement;
        }

        public Guid SessionId { get; }

        public SecureElement SecureElement { get; }
    }

    public class SessionInitializedEventArgs : EventArgs
    {
        public SessionInitializedEventArgs(Guid sessionId, Nonce nonce)
        {
            SessionId = sessionId;
            Nonce = nonce;
        }

        public Guid SessionId { get; }

        public Nonce Nonce { get; }
    }

    /// <summary>
    /// SessionClient builds both the cancelled and the closed arguments from the connection's
    /// events, keeping the session id and converting the reason with OutputConverter.ToExternal.
    /// </summary>
    public class SessionOpenCancelledEventArgs : EventArgs
    {
        public SessionOpenCancelledEventArgs(Guid sessionId, SessionOpenCancelledReason reason)
        {
            SessionId = sessionId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public SessionOpenCancelledReason Reason { get; }
    }

    public class SessionClosedEventArgs : EventArgs
    {
        public SessionClosedEventArgs(Guid sessionId, SessionClosedReason reason)
        {
            SessionId = sessionId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public SessionClosedReason Reason { get; }
    }

    public class PinCheckedEventArgs : EventArgs
    {
        /// <summary>
        /// This is the only session argument that carries an invocation id as well as a session id.
        /// </summary>
        public PinCheckedEventArgs(Guid sessionId, Guid invocationId, bool verified)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Verified = verified;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public bool Verified { get; }
    }

    public class NonceInformationRetrievedEventArgs : EventArgs
    {
        /// <summary>
        /// SessionClient forwards the connection's instance of this class unchanged, so the same
        /// object reaches every subscriber.
        /// </summary>
        public NonceInformationRetrievedEventArgs(NonceInformation nonceInformation)
        {
            NonceInformation = nonceInformation;
        }

        public NonceInformation NonceInformation { get; }
    }

    #endregion

    #region Secure element

    /// <summary>
    /// Subscribers learn only that the event happened.
    /// </summary>
    public class SecureElementInsertedEventArgs : EventArgs
    {
    }

    public class SecureElementReadyEventArgs : EventArgs
    {
    }

    public class SecureElementRemovedEventArgs : EventArgs
    {
    }

    public class SecureElementRetrievedEventArgs : EventArgs
    {
        public SecureElementRetrievedEventArgs(SecureElement secureElement)
        {
            SecureElement = secureElement;
        }

        public SecureElement SecureElement { get; }
    }

    #endregion

    #region Transaction

    public class TransactionFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// The list is stored as given without a null check, so it may be null.
        /// </summary>
        public TransactionFinishedEventArgs(Guid transactionId, SignedDataBag signedDataBag, List<CertificateWarning> certificateWarnings)
        {
            TransactionId = transactionId;
            SignedDataBag = signedDataBag;
            CertificateWarnings = certificateWarnings;
        }

        public Guid TransactionId { get; }

        public SignedDataBag SignedDataBag { get; }

        /// <summary>
        /// The warnings of the certificate that signed.
        /// </summary>
        public List<CertificateWarning> CertificateWarnings { get; }
    }

    public class TransactionCancelledEventArgs : EventArgs
    {
        /// <summary>
        /// TransactionClient builds this from the connection's event, converting the core reason
        /// with OutputConverter.ToExternal.
        /// </summary>
        public TransactionCancelledEventArgs(Guid transactionId, TransactionCancelledReason reason)
        {
            TransactionId = transactionId;
            Reason = reason;
        }

        public Guid TransactionId { get; }

        public TransactionCancelledReason Reason { get; }
    }

    public class TransactionSubmittedEventArgs : EventArgs
    {
        /// <summary>
        /// TransactionClient forwards the connection's instance as it is, so this SessionId is the
        /// session to pass to Submit.
        /// </summary>
        public TransactionSubmittedEventArgs(Guid sessionId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            SessionId = sessionId;
            TransactionId = transactionId;
            SignDataRequestBag = signDataRequestBag;
        }

        public Guid SessionId { get; }

        public Guid TransactionId { get; }

        public SignDataRequestBag SignDataRequestBag { get; }
    }

    #endregion

    #region Diagnose

    /// <summary>
    /// Diagnostic values by name: strings, lists, nested DiagnoseInformationRetrievedEventArgs or
    /// dictionaries, certificate warnings.
    /// </summary>
    public class DiagnoseInformationRetrievedEventArgs : EventArgs
    {
        /// <summary>
        /// The dictionary is stored by reference without copying, so later changes made by its
        /// creator show through.
        /// </summary>
        public DiagnoseInformationRetrievedEventArgs(Dictionary<string, object> diagnoseInformation)
        {
            DiagnoseInformation = diagnoseInformation;
        }

        public Dictionary<string, object> DiagnoseInformation { get; }
    }

    #endregion
}
