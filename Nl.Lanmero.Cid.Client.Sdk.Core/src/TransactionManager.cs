/*
 * Runs a sign request in two asynchronous halves, joined by a table of pending transactions keyed
 * by transaction id. Sign queues a command that picks the session's certificate, lets a token
 * assembler hash the bag, records the pending entry and submits the bag to the session's proxy.
 * The proxy's finished or cancelled event is queued as another command. Its handler removes the
 * pending entry, optionally verifies the signatures, assembles tokens and raises the public event
 * with the certificate's warnings. Answers for ids not in the table are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    /// <summary>
    /// Signs bags on the proxy of the session. A token profile bag is first hashed by its
    /// assembler and afterwards assembled into signed tokens; the finished event carries the
    /// warnings of the certificate that signed. With signature validation on, a signature that
    /// does not verify with that certificate cancels the bag as SignatureInvalid.
    /// </summary>
    internal sealed class TransactionManager : ITransactionManager, IExecutionInfo
    {
        private readonly InvocationService _invocationService;
        private readonly ISessionStore _sessionStore;
        private readonly ILogger _logger;
        private readonly bool _validateSignatures;
        private readonly Dictionary<string, IAssembler> _assemblers;
        /// <summary>
        /// This table is shared by the sign handler and both answer handlers, which can run on
        /// different pool threads. TryRemove lets exactly one answer claim an entry.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PendingTransaction> _pendingTransactions = new ConcurrentDictionary<Guid, PendingTransaction>();

        internal TransactionManager(InvocationService invocationService, ISessionStore sessionStore, ILogger logger, bool validateSignatures)
        {
            _invocationService = invocationService;
            _sessionStore = sessionStore;
            _logger = logger;
            _validateSignatures = validateSignatures;

            var hashAlgorithms = new Dictionary<string, ITokenHashAlgorithm>
            {
                { HashAlgorithNames.Sha1, new Token1Sha1HashAlgorithm() },
                { HashAlgorithNames.Sha256, new Token1Sha256HashAlgorithm() }
            };
            // Only bags whose Profile is Token2 or Token3 get an assembler; the two assemblers
            // share the SHA-1 and SHA-256 hashers keyed by hash name. Other bags are signed as
            // given.
            _assemblers = new Dictionary<string, IAssembler>
            {
                { ProfileNames.Token2, new Token2Assembler(hashAlgorithms) },
                { ProfileNames.Token3, new Token3Assembler(hashAlgorithms) }
            };
        }

        public event EventHandler<TransactionFinishedEventArgs> TransactionActionFinished;

        public event EventHandler<TransactionCancelledEventArgs> TransactionActionCancelled;

        /// <summary>
        /// Proxy answers reach this manager only through these two subscriptions, so each proxy
        /// must be passed here before its bags can be answered.
        /// </summary>
        internal void InitializeEvents(IServiceProxy serviceProxy)
        {
            serviceProxy.TransactionFinished += _serviceProxy_TransactionFinished;
            serviceProxy.TransactionCancelled += _serviceProxy_TransactionCancelled;
        }

        #region ITransactionManager Members

        public Guid Sign(Guid sessionId, SignDataRequestBag signDataRequestBag)
        {
            // The id is created here and returned at once, before anything is signed. Every later
            // event for this bag carries it.
            var transactionId = Guid.NewGuid();
            var command = new SignCommand(sessionId, transactionId, signDataRequestBag, SignCommandHandler);
            var serviceProxy = _sessionStore.Fetch(sessionId)?.ServiceProxy;
            // With no session in the store, the manager's own always-true, multithreaded info is
            // used, so the command still runs and its handler cancels with SessionClosed. With a
            // session, the proxy's CanExecute can make Execute throw InvocationException out of
            // Sign.
            _invocationService.Execute(command, serviceProxy ?? (IExecutionInfo)this);
            return transactionId;
        }

        private void SignCommandHandler(SignCommand command)
        {
            var sessionStoreEntry = _sessionStore.Fetch(command.SessionId);
            // The session is fetched again because it may have been removed between Sign and this
            // handler.
            if (sessionStoreEntry?.ServiceProxy == null)
            {
                RaiseCancelled(command.TransactionId, TransactionCancelledReason.SessionClosed);
                return;
            }

            var bag = command.SignDataRequestBag;
            // A session without a secure element gives a null certificate here. That cancels token
            // bags only; plain bags are submitted with no certificate recorded.
            var certificate = sessionStoreEntry.SecureElement?.SelectCertificate(bag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter);
            IAssembler assembler = null;
            if (bag.Profile != null && _assemblers.TryGetValue(bag.Profile, out assembler))
            {
                if (certificate == null)
                {
                    RaiseCancelled(command.TransactionId, TransactionCancelledReason.SecureElementMissing);
                    return;
                }
                try
                {
                    // Prepare receives the certificate's DER bytes and produces the hashes the
                    // card will sign. Any failure cancels the bag with OtherTechnicalError.
                    assembler.Prepare(bag, Convert.FromBase64String(certificate.RawValue));
                }
                catch (Exception ex)
                {
                    _logger.LogError(string.Format("TransactionManager.Sign prepare failed. {0}|{1}", command.TransactionId, command.SessionId), ex);
                    RaiseCancelled(command.TransactionId, TransactionCancelledReason.OtherTechnicalError);
                    return;
                }
            }

            // The entry is stored before SubmitBag, so an answer that arrives right away still
            // finds it.
            _pendingTransactions[command.TransactionId] = new PendingTransaction(bag, assembler, certificate, sessionStoreEntry);
            sessionStoreEntry.ServiceProxy.SubmitBag(command.SessionId, command.InvocationId, command.TransactionId, bag);
        }

        #endregion

        #region Proxy events

        private void _serviceProxy_TransactionFinished(object sender, Types.TransactionFinishedEventArgs eventArgs)
        {
            var command = new TransactionFinishedEventCommand(eventArgs.SessionId, eventArgs.InvocationId, eventArgs.TransactionId, eventArgs.SignedDataBag, TransactionFinishedEventCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void TransactionFinishedEventCommandHandler(TransactionFinishedEventCommand command)
        {
            // Only transactions started here are answered.
            if (!_pendingTransactions.TryRemove(command.TransactionId, out var pending))
                return;

            // Duplicate or unknown answers have already returned above, so the entry is gone
            // before validation. A failed check cancels the bag with SignatureInvalid.
            if (_validateSignatures && !SignaturesVerify(command.SignedDataBag, pending))
            {
                RaiseCancelled(command.TransactionId, TransactionCancelledReason.SignatureInvalid);
                return;
            }

            // For example, a bag of two requests answered with two SignedData values becomes a
            // public bag with the same transaction id and two entries, each keeping its
            // SignDataRequestId.
            var signedDataBag = OutputConverter.ToExternalSignedDataBag(command.SignedDataBag);
            if (pending.Assembler != null)
            {
                try
                {
                    // For token bags, the raw signatures are wrapped into signed tokens using the
                    // original requests and the certificate bytes.
                    signedDataBag = pending.Assembler.Assemble(signedDataBag, pending.SignDataRequestBag, Convert.FromBase64String(pending.Certificate.RawValue));
                }
                catch (Exception ex)
                {
                    _logger.LogError(string.Format("TransactionManager assemble failed. {0}|{1}", command.TransactionId, command.SessionId), ex);
                    RaiseCancelled(command.TransactionId, TransactionCancelledReason.OtherTechnicalError);
                    return;
                }
            }

            // This gives a copy of the cached list, or an empty list when there is no certificate
            // or nothing is cached for it.
            var warnings = pending.SessionStoreEntry.CertificateWarningsCache.WarningsFor(pending.Certificate);
            try
            {
                TransactionActionFinished?.Invoke(this, new TransactionFinishedEventArgs(command.TransactionId, signedDataBag, warnings));
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("TransactionManager.TransactionActionFinished eventhandler exception. {0}|{1}{2}", command.TransactionId, command.SessionId, ex));
            }
        }

        /// <summary>
        /// Verifies as the card signs: RSA PKCS#1 v1.5 over each request's hash (for a token, the
        /// hash Prepare made).
        /// </summary>
        private static bool SignaturesVerify(Types.SignedDataBag signedDataBag, PendingTransaction pending)
        {
            var bag = pending.SignDataRequestBag;
            // Only the name Sha1 selects SHA-1; any other value, null included, selects SHA-256.
            var hashAlgorithm = bag.HashAlgorithm == HashAlgorithNames.Sha1 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
            var key = new X509Certificate2(Convert.FromBase64String(pending.Certificate.RawValue)).GetRSAPublicKey();
            // Each SignedData is checked against the request it answers, found by
            // SignDataRequestId in the bag's Content. All stops at the first signature that fails
            // and returns true for an empty answer.
            return signedDataBag.Content.All(signedData => key.VerifyHash(Convert.FromBase64String(bag.Content[signedData.SignDataRequestId].Data),
                Convert.FromBase64String(signedData.Data), hashAlgorithm, RSASignaturePadding.Pkcs1));
        }

        private void _serviceProxy_TransactionCancelled(object sender, Types.TransactionCancelledEventArgs eventArgs)
        {
            var command = new TransactionCancelledEventCommand(eventArgs.SessionId, eventArgs.InvocationId, eventArgs.TransactionId, OutputConverter.ToExternal(eventArgs.Reason), TransactionCancelledEventCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void TransactionCancelledEventCommandHandler(TransactionCancelledEventCommand command)
        {
            // Cancellations for unknown or already answered transactions are dropped, so proxy
            // answers give a bag at most one public outcome.
            if (!_pendingTransactions.TryRemove(command.TransactionId, out _))
                return;

            RaiseCancelled(command.TransactionId, command.Reason);
        }

        /// <summary>
        /// This is used both for proxy cancellations and for local cancellations decided in the
        /// sign handler before anything is submitted. Subscriber exceptions are logged and go no
        /// further.
        /// </summary>
        private void RaiseCancelled(Guid transactionId, TransactionCancelledReason reason)
        {
            try
            {
                TransactionActionCancelled?.Invoke(this, new TransactionCancelledEventArgs(transactionId, reason));
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("TransactionManager.TransactionActionCancelled eventhandler exception. {0}{1}", transactionId, ex));
            }
        }

        #endregion

        #region IExecutionInfo

        public bool CanExecute
        {
            // The manager's own commands may always run, in parallel on the thread pool. This is
            // also what Sign falls back to when the session is unknown.
            get { return true; }
        }

        public ExecutionMode ExecutionMode
        {
            get { return ExecutionMode.Multithreaded; }
        }

        #endregion

        /// <summary>
        /// Holds what the answer handlers need from the sign step: the original requests for
        /// verifying and assembling, the assembler (null for plain bags), the chosen certificate
        /// and the session entry that holds its warnings.
        /// </summary>
        private sealed class PendingTransaction
        {
            public PendingTransaction(SignDataRequestBag signDataRequestBag, IAssembler assembler, Certificate certificate, SessionStoreEntry sessionStoreEntry)
            {
                SignDataRequestBag = signDataRequestBag;
                Assembler = assembler;
                Certificate = certificate;
                SessionStoreEntry = sessionStoreEntry;
            }

            public SignDataRequestBag SignDataRequestBag { get; }
            public IAssembler Assembler { get; }
            public Certificate Certificate { get; }
            public SessionStoreEntry SessionStoreEntry { get; }
        }
    }
}
