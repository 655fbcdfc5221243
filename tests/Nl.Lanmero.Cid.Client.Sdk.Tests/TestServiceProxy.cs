/*
 * Answers the SDK's proxy calls in memory, raising each event within the call. Opening with a PIN
 * raises SessionOpened with the given secure element and identity data. Submitting a bag signs
 * each request with the held RSA key and raises TransactionFinished. Opening with a certificate
 * records the session id and raises SessionInitialized with a nonce, and SubmitSignedNonce then
 * succeeds only on the instance that recorded that id. Construct makes a new proxy sharing the
 * element, identity data and key, but with no session recorded.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Types = Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Tests
{
    /// <summary>
    /// A proxy for the tests: opens a session with the card it is given and signs each request's
    /// hash with the card key. A certificate open asks for a nonce signature, which only the proxy
    /// that holds that session accepts; as its own factory it makes such proxies.
    /// </summary>
    internal class TestServiceProxy : IServiceProxy, IServiceProxyFactory
    {
        private readonly Types.SecureElement _secureElement;
        private readonly Dictionary<string, string> _identityData;
        private readonly RSA _key;
        /// <summary>
        /// Written by the certificate open and compared in SubmitSignedNonce.
        /// </summary>
        private Guid _certificateSessionId;

        public TestServiceProxy(Types.SecureElement secureElement, Dictionary<string, string> identityData, RSA key)
        {
            _secureElement = secureElement;
            _identityData = identityData;
            _key = key;
        }

        public event EventHandler<Types.SessionOpenedEventArgs> SessionOpened;
        public event EventHandler<Types.SessionInitializedEventArgs> SessionInitialized;
        public event EventHandler<Types.SessionSignedEventArgs> SessionSigned;
        public event EventHandler<Types.SessionOpenCancelledEventArgs> SessionOpenCancelled;
        public event EventHandler<Types.SessionClosedEventArgs> SessionClosed;
        public event EventHandler<Types.PinCheckedEventArgs> PinCheckVerified;
        public event EventHandler<Types.TransactionFinishedEventArgs> TransactionFinished;
        public event EventHandler<Types.TransactionCancelledEventArgs> TransactionCancelled;

        public bool CanExecute => true;

        public ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;

        public void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin)
        {
            // The PIN is never checked, so any SecureString opens a session.
            SessionOpened?.Invoke(this, new Types.SessionOpenedEventArgs(sessionId, invocationId, _secureElement, new List<string>(), _identityData));
        }

        public void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            // Only the exact text sha-1 selects SHA-1. Any other value, null included, signs as
            // SHA-256.
            var hashAlgorithm = signDataRequestBag.HashAlgorithm == "sha-1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
            var signedDataBag = new Types.SignedDataBag(transactionId);
            foreach (var request in signDataRequestBag.Content.Values)
            {
                // Request data is decoded from base64 and signed as a ready hash with PKCS#1 v1.5
                // padding. Each result gets a new id and keeps the request's id, so the caller can
                // match them.
                var signature = _key.SignHash(Convert.FromBase64String(request.Data), hashAlgorithm, RSASignaturePadding.Pkcs1);
                signedDataBag.Add(new Types.SignedData(Guid.NewGuid(), request.Id, Convert.ToBase64String(signature)));
            }
            TransactionFinished?.Invoke(this, new Types.TransactionFinishedEventArgs(sessionId, invocationId, transactionId, signedDataBag));
        }

        public void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
        {
            _certificateSessionId = sessionId;
            // The session id is recorded before the event, so the nonce submission that follows is
            // accepted on this instance.
            SessionInitialized?.Invoke(this, new Types.SessionInitializedEventArgs(sessionId, invocationId, "bm9uY2U=", DateTime.UtcNow));
        }

        public void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce)
        {
            // A proxy made by Construct, or one that opened another session, throws here. That
            // ties the signed nonce to the proxy that opened the session.
            if (sessionId != _certificateSessionId)
                throw new InvalidOperationException("Unknown session.");
            SessionSigned?.Invoke(this, new Types.SessionSignedEventArgs(sessionId, invocationId, nonce, DateTime.UtcNow));
        }

        /// <summary>
        /// The new proxy starts with no certificate session recorded.
        /// </summary>
        public IServiceProxy Construct() => new TestServiceProxy(_secureElement, _identityData, _key);

        public void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura) => throw new NotImplementedException();
        public void CloseSession(Guid sessionId, Guid invocationId, Types.SessionClosedReason reason) => throw new NotImplementedException();
        public void CheckPin(Guid sessionId, Guid invocationId, SecureString pin) => throw new NotImplementedException();
    }
}
