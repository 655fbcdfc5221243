/*
 * Turns the SDK's IServiceProxy calls into operations on one card and answers them with events
 * raised before the method returns. The only state is the set of open session ids. A successful
 * PIN open adds to it, CloseSession and card removal take from it, and CheckPin and SubmitBag
 * consult it before touching the card. A session must therefore be opened with a PIN before its
 * PIN checks or bags do anything. The set is locked at each use because the reader's CardRemoved
 * handler also clears it. Detached sessions, certificate opens and nonces are refused with
 * OtherTechnicalError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop
{
    // Inside the namespace, so the proxy types win over the public ones of the same names.
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

    /// <summary>
    /// The desktop service proxy: sessions are opened on the card in the reader by verifying its
    /// PIN, and bags are signed with the card key that each bag's certificate filter chooses. The
    /// answers are raised as events on the calling thread. Removing the card closes its sessions.
    /// </summary>
    internal sealed class CardServiceProxy : IServiceProxy
    {
        private readonly CardAccess _card;
        private readonly ILogger _logger;
        private readonly HashSet<Guid> _sessions = new HashSet<Guid>();

        internal CardServiceProxy(CardAccess card, ILogger logger)
        {
            _card = card;
            _logger = logger;
            _card.Reader.CardRemoved += Reader_CardRemoved;
        }

        public event EventHandler<SessionOpenedEventArgs> SessionOpened;
        public event EventHandler<SessionInitializedEventArgs> SessionInitialized;
        public event EventHandler<SessionSignedEventArgs> SessionSigned;
        public event EventHandler<SessionOpenCancelledEventArgs> SessionOpenCancelled;
        public event EventHandler<SessionClosedEventArgs> SessionClosed;
        public event EventHandler<PinCheckedEventArgs> PinCheckVerified;
        public event EventHandler<TransactionFinishedEventArgs> TransactionFinished;
        public event EventHandler<TransactionCancelledEventArgs> TransactionCancelled;

        #region IExecutionInfo

        /// <summary>
        /// Always true: the proxy takes calls whether or not a card is present and reports a
        /// missing card through its events.
        /// </summary>
        public bool CanExecute
        {
            get { return true; }
        }

        /// <summary>
        /// One card: calls run one after another.
        /// </summary>
        public ExecutionMode ExecutionMode
        {
            get { return ExecutionMode.SingleThreaded; }
        }

        #endregion

        #region Sessions

        /// <summary>
        /// A card has no detached sessions; those belong to the web side.
        /// </summary>
        public void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura)
        {
            SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(sessionId, invocationId, SessionOpenCancelledReason.OtherTechnicalError));
        }

        /// <summary>
        /// Presence, then PIN, then reading the card: a failure at any step ends in
        /// SessionOpenCancelled, and only full success stores the id and raises SessionOpened.
        /// </summary>
        public void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin)
        {
            SessionOpenCancelledReason reason;
            try
            {
                // Without a card the PIN is never sent, so no try is spent.
                if (!_card.IsCardPresent)
                {
                    reason = SessionOpenCancelledReason.SecureElementNotAvailable;
                }
                else
                {
                    var status = _card.VerifyPin(pin);
                    // For a wrong PIN the reason follows TriesLeft: 3 gives
                    // IncorrectPinMaxTriesLeft, 1 gives IncorrectPin, and 0 or less gives Locked.
                    if (status.Verified)
                    {
                        // The card is read before the id is stored, so a CardException while
                        // reading cancels the open without leaving the session registered.
                        var secureElement = ReadSecureElement(_card);
                        var chain = _card.Reader.CaCertificates.Select(certificate => Convert.ToBase64String(certificate.RawData)).ToList();
                        lock (_sessions)
                            _sessions.Add(sessionId);
                        _logger.LogVerbose(string.Format("CardServiceProxy: session opened. {0}|{1}", invocationId, sessionId));
                        // IdentityData is empty because the card path supplies none; the chain is
                        // the reader's CA certificates as base64 DER.
                        SessionOpened?.Invoke(this, new SessionOpenedEventArgs(sessionId, invocationId, secureElement, chain, new Dictionary<string, string>()));
                        // Returning here keeps the cancel event below from also firing.
                        return;
                    }
                    // The card counts down: more than one try left, the last try, or locked.
                    reason = status.TriesLeft > 1 ? SessionOpenCancelledReason.IncorrectPinMaxTriesLeft
                        : status.TriesLeft == 1 ? SessionOpenCancelledReason.IncorrectPin
                        : SessionOpenCancelledReason.Locked;
                }
            }
            catch (CardException ex)
            {
                _logger.LogError(string.Format("CardServiceProxy: opening a session failed. {0}|{1}", invocationId, sessionId), ex);
                // Any card error while opening is reported as the card not being available,
                // whatever its cause.
                reason = SessionOpenCancelledReason.SecureElementNotAvailable;
            }
            SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(sessionId, invocationId, reason));
        }

        /// <summary>
        /// Sessions on the card are opened with its PIN only.
        /// </summary>
        public void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
        {
            SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(sessionId, invocationId, SessionOpenCancelledReason.OtherTechnicalError));
        }

        public void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason)
        {
            // Removing an unknown id does nothing, yet SessionClosed is still raised with the
            // caller's reason.
            lock (_sessions)
                _sessions.Remove(sessionId);
            SessionClosed?.Invoke(this, new SessionClosedEventArgs(sessionId, invocationId, reason));
        }

        /// <summary>
        /// Verifies the PIN on the card of an open session; a wrong PIN costs a try.
        /// </summary>
        public void CheckPin(Guid sessionId, Guid invocationId, SecureString pin)
        {
            // Stays false for an unknown session, which skips the card and so spends no try, and
            // for a card error.
            var verified = false;
            try
            {
                if (IsOpen(sessionId))
                    verified = _card.VerifyPin(pin).Verified;
            }
            catch (CardException ex)
            {
                _logger.LogError(string.Format("CardServiceProxy: PIN check failed. {0}|{1}", invocationId, sessionId), ex);
            }
            PinCheckVerified?.Invoke(this, new PinCheckedEventArgs(sessionId, invocationId, verified));
        }

        /// <summary>
        /// Nonces belong to detached sessions, which a card does not have.
        /// </summary>
        public void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce)
        {
            // Answered with SessionOpenCancelled, not a transaction event, using the given session
            // and invocation ids.
            SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(sessionId, invocationId, SessionOpenCancelledReason.OtherTechnicalError));
        }

        private bool IsOpen(Guid sessionId)
        {
            lock (_sessions)
                return _sessions.Contains(sessionId);
        }

        private void Reader_CardRemoved(object sender, EventArgs e)
        {
            List<Guid> closed;
            lock (_sessions)
            {
                // The ids are copied and cleared under the lock, and the events are raised after
                // it is released, so handlers run without holding it.
                closed = _sessions.ToList();
                _sessions.Clear();
            }
            foreach (var sessionId in closed)
                SessionClosed?.Invoke(this, new SessionClosedEventArgs(sessionId, Guid.NewGuid(), SessionClosedReason.Disconnected));
        }

        #endregion

        #region Transactions

        public void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            if (!IsOpen(sessionId))
            {
                // A closed or unknown session is refused before any card access.
                TransactionCancelled?.Invoke(this, new TransactionCancelledEventArgs(sessionId, invocationId, transactionId, TransactionCancelledReason.SessionClosed));
                return;
            }

            var signedDataBag = new SignedDataBag(transactionId);
            try
            {
                // One key-usage filter, and so one card key, serves every request in the bag.
                var filter = signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter;
                foreach (var request in signDataRequestBag.Content.Values)
                {
                    // Data is the base64 hash to sign. CardAccess.ToHashAlgorithmName normalizes
                    // the bag's algorithm name, so "sha-256" becomes SHA256 and "sha-512" throws
                    // NotSupportedException, which the catch below handles.
                    var signature = _card.SignHash(filter, Convert.FromBase64String(request.Data), signDataRequestBag.HashAlgorithm);
                    signedDataBag.Add(new SignedData(Guid.NewGuid(), request.Id, Convert.ToBase64String(signature)));
                }
            }
            catch (Exception ex) when (ex is CardException || ex is FormatException || ex is NotSupportedException)
            {
                // The first failure stops the loop; signatures already made are dropped and no
                // partial bag is reported.
                _logger.LogError(string.Format("CardServiceProxy: signing failed. {0}|{1}", transactionId, sessionId), ex);
                // Presence is checked after the failure, so a card pulled out mid-bag yields
                // SecureElementMissing.
                var reason = _card.IsCardPresent ? TransactionCancelledReason.OtherTechnicalError : TransactionCancelledReason.SecureElementMissing;
                TransactionCancelled?.Invoke(this, new TransactionCancelledEventArgs(sessionId, invocationId, transactionId, reason));
                return;
            }
            // Reached only when every request was signed; a bag with no requests finishes with an
            // empty SignedDataBag.
            TransactionFinished?.Invoke(this, new TransactionFinishedEventArgs(sessionId, invocationId, transactionId, signedDataBag));
        }

        #endregion

        /// <summary>
        /// The card as the SDK sees it: metadata (ATR base64, IsPersonalized, Label) and the
        /// certificates with the key usage each is chosen by.
        /// </summary>
        internal static SecureElement ReadSecureElement(CardAccess card)
        {
            // IsPersonalized is stored via bool.ToString, so as "True" or "False".
            var metaData = new Dictionary<string, string>
            {
                { SecureElementMetaDataKeys.ATR, card.Reader.AtrBase64 },
                { SecureElementMetaDataKeys.IsPersonalized, card.Reader.IsPersonalized.ToString() },
                { SecureElementMetaDataKeys.Label, card.Reader.Label },
            };
            // One entry per key that the reader lists, in the reader's order, each with the key
            // usage CardCertificate derived from the certificate.
            var certificates = card.ReadCertificates()
                .Select(certificate => new Certificate(Convert.ToBase64String(certificate.Certificate.RawData), certificate.KeyUsage))
                .ToList();
            return new SecureElement(metaData, certificates, new List<Attribute>());
        }
    }
}
