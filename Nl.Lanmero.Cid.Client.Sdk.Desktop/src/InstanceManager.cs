/*
 * Keeps one desktop SDK instance per process behind a lock. Initialize disposes any previous
 * instance and builds a new DesktopInstance; Instance returns it, or throws InvocationException
 * before the first Initialize. DesktopInstance opens one CardAccess on the configured reader and
 * shares it, with a single logger, session store and certificate validator, among the card service
 * proxy, session and transaction managers, secure element store, diagnose provider and raw
 * winscard provider. Dispose takes this down in order: the session manager first, then the
 * CspBinding, then the card.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Desktop.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop
{
    /// <summary>
    /// The process's desktop SDK instance. Initialize builds it (again, after a Dispose); Instance
    /// returns it.
    /// </summary>
    public static class InstanceManager
    {
        /// <summary>
        /// One lock guards both the replacement in Initialize and the read in Instance, so a caller
        /// never sees a half-replaced instance.
        /// </summary>
        private static readonly object Lock = new object();
        private static DesktopInstance _instance;

        /// <summary>
        /// Builds the instance on the configured reader. The client certificate, when given, signs
        /// the nonces of detached sessions.
        /// </summary>
        public static void Initialize(Configuration configuration, X509Certificate2 clientCertificate)
        {
            lock (Lock)
            {
                // The previous instance is disposed before the new one is built, so its session
                // manager and card access are gone before a new card access on the reader is
                // created.
                _instance?.Dispose();
                _instance = new DesktopInstance(configuration, clientCertificate);
            }
        }

        public static IInstanceManager Instance()
        {
            lock (Lock)
            {
                return _instance ?? throw new InvocationException("InstanceManager.Initialize has not been called.");
            }
        }
    }

    /// <summary>
    /// One desktop SDK instance: the reader and its card, the session and transaction managers on
    /// the card-backed proxy, the card store, diagnose and raw card access.
    /// </summary>
    internal sealed class DesktopInstance : IInstanceManager, IInternalInstanceManager
    {
        private readonly CardAccess _card;
        private readonly SessionManager _sessionManager;
        /// <summary>
        /// This flag makes Dispose idempotent: a second call returns without touching the disposed
        /// parts again.
        /// </summary>
        private bool _disposed;

        internal DesktopInstance(Configuration configuration, X509Certificate2 clientCertificate)
        {
            var logger = new FileLogger(configuration.LogLevel, configuration.LogTarget, configuration.LogPath, configuration.LogFilePrefix);
            // This single card access is passed to every component built below.
            _card = new CardAccess(new VirtualReader(configuration.ReaderName));

            var invocationService = new InvocationService(logger);
            var sessionStore = new SessionStore();
            var certificateParser = new CertificateParser();
            // Revocation is never checked here (RevocationValidationType.None). Whether
            // certificates are validated at all comes from the signature validation options.
            var certificateValidator = new CertificateValidator(
                configuration.TrustedCertificates, new ChainCache(), RevocationValidationType.None,
                configuration.SignatureValidationOptions.ValidateCertificates);
            var serviceProxyFactory = new CardServiceProxyFactory(_card, logger);
            // This builds the first proxy. The factory is also handed to the SessionManager, and
            // each Construct call gives another proxy on the same card.
            var serviceProxy = serviceProxyFactory.Construct();

            var transactionManager = new TransactionManager(invocationService, sessionStore, logger, configuration.SignatureValidationOptions.ValidateSignatures);
            // The transaction manager receives the proxy before the session manager is built on
            // that same proxy.
            transactionManager.InitializeEvents(serviceProxy);
            // A null client certificate selects the constructor that takes no certificate.
            _sessionManager = clientCertificate == null
                ? new SessionManager(serviceProxy, invocationService, sessionStore, certificateParser, certificateValidator, serviceProxyFactory, transactionManager, logger)
                : new SessionManager(serviceProxy, invocationService, sessionStore, certificateParser, certificateValidator, clientCertificate, serviceProxyFactory, transactionManager, logger);

            TransactionManager = transactionManager;
            SecureElementStore = new SecureElementStore(_card, certificateValidator, certificateParser, logger);
            DiagnoseProvider = new DiagnoseProvider(_card, certificateValidator, logger);
            WinscardProvider = new WinscardProvider(_card.Reader);
            // CspBinding is static, so the most recently bound instance wins. Unbind in Dispose
            // clears it only if it still holds this card.
            if (configuration.EnableCsp)
                CspBinding.Bind(_card);
        }

        public ISessionManager SessionManager => _sessionManager;

        public ITransactionManager TransactionManager { get; }

        public ISecureElementStore SecureElementStore { get; }

        public IDiagnoseProvider DiagnoseProvider { get; }

        public IWinscardProvider WinscardProvider { get; }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // The session manager is disposed while the card is still open. The card is then
            // unbound before it is disposed, so CspBinding.Certificate no longer reaches a
            // disposed card.
            _sessionManager.Dispose();
            CspBinding.Unbind(_card);
            _card.Dispose();
        }

        /// <summary>
        /// Each Construct call returns a new CardServiceProxy on the same card and logger.
        /// </summary>
        private sealed class CardServiceProxyFactory : IServiceProxyFactory
        {
            private readonly CardAccess _card;
            private readonly ILogger _logger;

            internal CardServiceProxyFactory(CardAccess card, ILogger logger)
            {
                _card = card;
                _logger = logger;
            }

            public IServiceProxy Construct()
            {
                return new CardServiceProxy(_card, _logger);
            }
        }
    }
}
