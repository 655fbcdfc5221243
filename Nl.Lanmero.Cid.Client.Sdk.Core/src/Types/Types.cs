/*
 * Plain data and event-argument types passed between a service proxy and the SDK core. The data
 * types are set once in their constructors and expose get-only properties, except Attribute, whose
 * Type is settable and whose Values dictionary is filled after construction. SignedDataBag gathers
 * the SignedData answers for one transaction. Each event-args class carries a SessionId and an
 * InvocationId, so an answer can be matched with the call that caused it. The three enums name why
 * a session open, a session or a transaction ended.
 */
using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    #region Data

    /// <summary>
    /// A card as a service proxy reports it. OutputConverter turns it into the public
    /// SecureElement.
    /// </summary>
    internal class SecureElement
    {
        /// <summary>
        /// Keeps the references it is given, so later changes to the caller's dictionary or lists
        /// show through these properties. The desktop card proxy passes metadata with ATR,
        /// IsPersonalized and Label keys and an empty attribute list.
        /// </summary>
        public SecureElement(Dictionary<string, string> metaData, List<Certificate> certificates, List<Attribute> attributes)
        {
            MetaData = metaData;
            Certificates = certificates;
            Attributes = attributes;
        }

        public Dictionary<string, string> MetaData { get; }

        public List<Certificate> Certificates { get; }

        public List<Attribute> Attributes { get; }
    }

    internal class Certificate
    {
        /// <param name="rawValue">base64 DER</param>
        /// <param name="keyUsage">the key usage the card gives this certificate</param>
        public Certificate(string rawValue, CertificateKeyUsageFilter keyUsage)
        {
            RawValue = rawValue;
            KeyUsage = keyUsage;
        }

        public string RawValue { get; }

        public CertificateKeyUsageFilter KeyUsage { get; }
    }

    /// <summary>
    /// The only mutable data type here: Type can be set after construction, and Values starts as an
    /// empty dictionary, never null, for the caller to fill.
    /// </summary>
    internal class Attribute
    {
        public string Type { get; set; }

        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// One signature answer. Id names the answer itself, while SignDataRequestId points back to the
    /// request it answers; the desktop proxy sets Id to a fresh Guid and Data to the base64
    /// signature bytes.
    /// </summary>
    internal class SignedData
    {
        public SignedData(Guid id, Guid signDataRequestId, string data)
        {
            Id = id;
            SignDataRequestId = signDataRequestId;
            Data = data;
        }

        public Guid Id { get; }

        public Guid SignDataRequestId { get; }

        public string Data { get; }
    }

    /// <summary>
    /// Collects the answers of one transaction. Content starts empty, and Add appends in call order
    /// without checking for duplicate request ids, so a bag signed from three requests holds three
    /// entries in the order they were signed.
    /// </summary>
    internal class SignedDataBag
    {
        public SignedDataBag(Guid transactionId)
        {
            TransactionId = transactionId;
        }

        public Guid TransactionId { get; }

        public List<SignedData> Content { get; } = new List<SignedData>();

        public void Add(SignedData signedData)
        {
            Content.Add(signedData);
        }
    }

    #endregion

    #region Reasons

    internal enum SessionClosedReason
    {
        ApplicationRequested,
        SignerRequested,
        Disconnected
    }

    internal enum SessionOpenCancelledReason
    {
        OtherTechnicalError,
        Cancelled,
        Timeout,
        Disconnected,
        ApplicationRequested,
        OperatorNotAuthorized,
        /// <summary>
        /// The desktop proxy chooses this for a wrong PIN while more than one try remains, for
        /// example with TriesLeft 2; exactly one left gives IncorrectPin and zero gives Locked.
        /// </summary>
        IncorrectPin,
        IncorrectPinMaxTriesLeft,
        Locked,
        SecureElementNotAvailable
    }

    internal enum TransactionCancelledReason
    {
        OtherTechnicalError,
        SignatureInvalid,
        Cancelled,
        Timeout,
        SessionClosed,
        /// <summary>
        /// Chosen by the desktop proxy when signing fails and the card is no longer present; if the
        /// card is still in the reader, the same failure gives OtherTechnicalError.
        /// </summary>
        SecureElementMissing
    }

    #endregion

    #region Proxy event args

    internal class SessionOpenedEventArgs : EventArgs
    {
        /// <summary>
        /// SecureElement here is the proxy type above, not the public one. The desktop proxy fills
        /// SignerCertificateChain from the reader's CA certificates and passes an empty
        /// IdentityData dictionary.
        /// </summary>
        public SessionOpenedEventArgs(Guid sessionId, Guid invocationId, SecureElement secureElement, List<string> signerCertificateChain, Dictionary<string, string> identityData)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            SecureElement = secureElement;
            SignerCertificateChain = signerCertificateChain;
            IdentityData = identityData;
        }

        public Guid SessionId { get; }
        public Guid InvocationId { get; }
        public SecureElement SecureElement { get; }

        /// <summary>
        /// base64 DER certificates that lead from the card certificates to a trusted one.
        /// </summary>
        public List<string> SignerCertificateChain { get; }

        /// <summary>
        /// "CyroRoId", "UziNumber" and "Ura", empty when unknown.
        /// </summary>
        public Dictionary<string, string> IdentityData { get; }
    }

    internal class SessionInitializedEventArgs : EventArgs
    {
        public SessionInitializedEventArgs(Guid sessionId, Guid invocationId, string nonce, DateTime serverDateTime)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Nonce = nonce;
            ServerDateTime = serverDateTime;
        }

        public Guid SessionId { get; }
        public Guid InvocationId { get; }
        public string Nonce { get; }
        public DateTime ServerDateTime { get; }
    }

    /// <summary>
    /// Adds nothing to its base; a separate type lets handlers subscribe to the signed step apart
    /// from the initialized one while reading the same nonce and server time.
    /// </summary>
    internal class SessionSignedEventArgs : SessionInitializedEventArgs
    {
        public SessionSignedEventArgs(Guid sessionId, Guid invocationId, string nonce, DateTime serverDateTime)
            : base(sessionId, invocationId, nonce, serverDateTime)
        {
        }
    }

    internal class SessionOpenCancelledEventArgs : EventArgs
    {
        public SessionOpenCancelledEventArgs(Guid sessionId, Guid invocationId, SessionOpenCancelledReason reason)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Reason = reason;
        }

        public Guid SessionId { get; }
        public Guid InvocationId { get; }
        public SessionOpenCancelledReason Reason { get; }
    }

    internal class SessionClosedEventArgs : EventArgs
    {
        public SessionClosedEventArgs(Guid sessionId, Guid invocationId, SessionClosedReason reason)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Reason = reason;
        }

        public Guid SessionId { get; }
        public Guid InvocationId { get; }
        public SessionClosedReason Reason { get; }
    }

    /// <summary>
    /// In the desktop proxy, Verified is false for a wrong PIN, for an unknown session and for a
    /// card error, so it does not say which of these happened.
    /// </summary>
    internal class PinCheckedEventArgs : EventArgs
    {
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

    internal class TransactionFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// TransactionId also appears in SignedDataBag.TransactionId; the desktop proxy builds the
        /// bag with the same id it passes here.
        /// </summary>
        public TransactionFinishedEventArgs(Guid sessionId, Guid invocationId, Guid transactionId, SignedDataBag signedDataBag)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            TransactionId = transactionId;
            SignedDataBag = signedDataBag;
        }

        public Guid SessionId { get; }
        public Guid InvocationId { get; }
        public Guid TransactionId { get; }
        public SignedDataBag SignedDataBag { get; }
    }

    internal class TransactionCancelledEventArgs : EventArgs
    {
        public TransactionCancelledEventArgs(Guid sessionId, Guid invocationId, Guid transactionId, TransactionCancelledReason reason)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            TransactionId = transactionId;
            Reason = reason;
        }

        public Guid SessionId { get; }
        public Guid InvocationId { get; }
        public Guid TransactionId { get; }
        public TransactionCancelledReason Reason { get; }
    }

    #endregion
}
