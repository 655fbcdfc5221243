using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Specialized;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    /// <summary>
    /// Routes session operations through the invocation service and turns service proxy events into
    /// its own public events. Every handler checks the disposed flag before it touches the store or
    /// raises an event.
    /// </summary>
    internal sealed class SessionManager : ISessionManager, IExecutionInfo
    {
        private readonly InvocationService _invocationService;
        private readonly IServiceProxy _serviceProxy;
        private readonly ISessionStore _sessionStore;
        private readonly ICertificateParser _certificateParser;
        private readonly ICertificateValidator _certificateValidator;
        private readonly X509Certificate2 _clientCertificate;
        private readonly IServiceProxyFactory _serviceProxyFactory;
        private readonly TransactionManager _transactionManager;
        private readonly ILogger _logger;
        private bool _disposed;

        /// <summary>
        /// Without a client certificate, SignNonce cannot produce a signature, so session
        /// initialization ends in a cancel.
        /// </summary>
        internal SessionManager(
            IServiceProxy serviceProxy,
            InvocationService invocationService,
            ISessionStore sessionStore,
            ICertificateParser certificateParser,
            ICertificateValidator certificateValidator,
            IServiceProxyFactory serviceProxyFactory,
            TransactionManager transactionManager,
            ILogger logger)
        {
            _serviceProxy = serviceProxy;
            _invocationService = invocationService;
            _sessionStore = sessionStore;
            _certificateParser = certificateParser;
            _certificateValidator = certificateValidator;
            // Subscribing in the constructor means proxy events can arrive before the logger and
            // factory fields below are assigned.
            InitializeEvents(serviceProxy);

            _serviceProxyFactory = serviceProxyFactory;
            _transactionManager = transactionManager;
            _logger = logger;
        }

        internal SessionManager(
            IServiceProxy serviceProxy,
            InvocationService invocationService,
            ISessionStore sessionStore,
            ICertificateParser certificateParser,
            ICertificateValidator certificateValidator,
            X509Certificate2 clientCertificate,
            IServiceProxyFactory serviceProxyFactory,
            TransactionManager transactionManager,
            ILogger logger)
        {
            _serviceProxy = serviceProxy;
            _invocationService = invocationService;
            _sessionStore = sessionStore;
            _certificateParser = certificateParser;
            _certificateValidator = certificateValidator;
            InitializeEvents(serviceProxy);

            _clientCertificate = clientCertificate;
            _serviceProxyFactory = serviceProxyFactory;
            _transactionManager = transactionManager;
            _logger = logger;
        }

        /// <summary>
        /// Also called for each extra proxy made for certificate opens. Those subscriptions are
        /// never removed, so every such proxy keeps this manager reachable.
        /// </summary>
        private void InitializeEvents(IServiceProxy serviceProxy)
        {
            serviceProxy.SessionOpened += _serviceProxy_SessionOpened;
            serviceProxy.SessionInitialized += _serviceProxy_SessionInitialized;
            serviceProxy.SessionSigned += _serviceProxy_SessionSigned;
            serviceProxy.SessionOpenCancelled += _serviceProxy_SessionOpenCancelled;
            serviceProxy.SessionClosed += _serviceProxy_SessionClosed;
            serviceProxy.PinCheckVerified += _serviceProxy_PinCheckVerified;
        }


        /// <summary>
        /// Occurs when a session is successfully opened.
        /// </summary>
        public event SessionOpenedEventHandler SessionOpened;

        /// <summary>
        /// Occurs when the cryptographic functions are initialized and a call to ISessionManager.OpenAttached can be made.
        /// </summary>
        public event SessionInitializedEventHandler SessionInitialized;

        /// <summary>
        /// Occurs when the opening of a session is successfully cancelled.
        /// After the opening of a session is cancelled the session may not be used anymore.
        /// </summary>
        public event SessionOpenCancelledEventHandler SessionOpenCancelled;


        /// <summary>
        /// Occurs when a session is successfully closed.
        /// After a session is closed it may not be used anymore.
        /// </summary>
        public event SessionClosedEventHandler SessionClosed;

        public event PinCheckedEventHandler PinCheckVerified;

        #region ISessionManager Members

        /// <summary>
        /// Opens a SessionContext in the 'detached mode'.
        /// Detached means that no secure element (SE) is required. The client application (or web
        /// application, on webserver) is not able to identify the callee; just the caller.
        /// Only limited signing functionality is provided.
        /// </summary>
        public Guid OpenDetached()
        {
            return OpenDetached(null);
        }

        /// <summary>
        /// Opens a SessionContext in the 'detached mode'.
        /// Detached means that no secure element (SE) is required. The client application (or web
        /// application, on webserver) is not able to identify the callee; just the caller.
        /// Only limited signing functionality is provided.
        /// </summary>
        public Guid OpenDetached(StringDictionary parameters)
        {
            // Disposal is only a flag: public calls throw, while handlers already queued return
            // silently.
            if (_disposed)
                throw new InvocationException("This object is disposed.");

            var invocationId = Guid.NewGuid();

            string ura = null;
            if (parameters != null)
            {
                // A missing key gives null, so the session opens without a care provider number.
                ura = parameters["Ura"];
            }

            // Schedule the open command for execution in the InvocationService.
            var command = new OpenDetachedSessionCommand(
                invocationId,
                OpenDetachedCommandHandler, ura);
            // The caller gets the invocation id at once; the outcome arrives only through the
            // events.
            _invocationService.Execute(command, _serviceProxy);

            return invocationId;
        }

        private void OpenDetachedCommandHandler(OpenDetachedSessionCommand command)
        {
            if (_disposed)
                return;

            // Create a new proxy and session entry
            var sessionStoreEntry = new SessionStoreEntry(command.SessionId, _serviceProxy);
            // The entry is stored before the open request so that a quick close or opened event
            // can find it.
            _sessionStore.Store(sessionStoreEntry);

            // Now open the session
            _serviceProxy.OpenDetachedSession(command.SessionId, command.InvocationId, command.Ura);
        }

        /// <summary>
        /// Attempt to open a session in the 'attached mode'.
        /// Attached means that a secure element (SE) is required; the host (microcontroller plus software) is able to 
        /// identify the caller and the callee, and to create an electronic signature. This enables
        /// strong authentication.
        /// </summary>
        public Guid OpenAttached(SecureString pin)
        {
            if (_disposed)
                throw new InvocationException("This object is disposed.");

            var invocationId = Guid.NewGuid();

            // Schedule the open command for execution in the InvocationService
            var command = new OpenAttachedSessionCommand(
                invocationId,
                pin, OpenAttachedCommandHandler);
            _invocationService.Execute(command, _serviceProxy);

            return invocationId;
        }

        /// <summary>
        /// Attempt to open a session in the 'attached mode' specifying the certificate.
        /// Attached means that a secure element (SE) is required; the host (microcontroller plus software) is able to 
        /// identify the caller and the callee, and to create an electronic signature. This enables
        /// strong authentication.
        /// </summary>
        public Guid OpenAttached(X509Certificate2 certificate)
        {

            if (_disposed)
                throw new InvocationException("This object is disposed.");

            var invocationId = Guid.NewGuid();

            // Schedule the open command for execution in the InvocationService
            var command = new OpenAttachedSessionCommand(
                invocationId,
                certificate, OpenAttachedCommandHandler);
            _invocationService.Execute(command, _serviceProxy);

            return invocationId;
        }

        public void CheckPin(Guid sessionId, SecureString pin)
        {
            if (_disposed)
                throw new InvocationException("This object is disposed.");
            // Unlike the open methods, no invocation id is created or returned here. The result
            // arrives through PinCheckVerified.
            var command = new PinCheckedSessionCommand(sessionId,
                                                       pin,
                                                       PinCheckSessionCommandHandler);
            _invocationService.Execute(command, _serviceProxy);
        }

        private void PinCheckSessionCommandHandler(PinCheckedSessionCommand command)
        {
            // There is no disposed check here, so a PIN check queued before Dispose still reaches
            // the proxy.
            _serviceProxy.CheckPin(command.SessionId, command.InvocationId, command.Pin);
        }

        private void OpenAttachedCommandHandler(OpenAttachedSessionCommand command)
        {
            if (_disposed)
                return;

            // A null certificate selects the PIN path on the shared proxy; any certificate selects
            // a new proxy.
            if (command.Certificate == null)
            {
                //PIN opening the session on the already open persistant ServiceProxy

                var sessionStoreEntry = new SessionStoreEntry(command.SessionId, _serviceProxy);
                _sessionStore.Store(sessionStoreEntry);

                _serviceProxy.OpenAttachedSession(command.SessionId, command.InvocationId, command.Pin);
            }
            else
            {
                //Certificate opening another service proxy based connection to the client mw
                //So we can do concurrent opening of sessions, whatever the client MW may..

                var newServiceProxy = _serviceProxyFactory.Construct();
                // The transaction manager subscribes before this manager does, so on the new proxy
                // its handlers run first for each event.
                _transactionManager.InitializeEvents(newServiceProxy);
                InitializeEvents(newServiceProxy);

                var sessionStoreEntry = new SessionStoreEntry(command.SessionId, newServiceProxy);
                _sessionStore.Store(sessionStoreEntry);

                // The store entry keeps the new proxy, and Close finds it through that entry
                // rather than through _serviceProxy.
                sessionStoreEntry.ServiceProxy.OpenAttachedSession(command.SessionId, command.InvocationId, command.Certificate);

            }


        }

        /// <summary>
        /// Closes the specified session.
        /// Once a session is closed, it may no longer be used.
        /// </summary>
        /// <param name="sessionId">Identifies the session to close.</param>
        public void Close(Guid sessionId)
        {
            if (_disposed)
                throw new InvocationException("This object is disposed.");

            // Schedule the closed command for execution in the InvocationService.
            var command = new CloseSessionCommand(sessionId, CloseSessionCommandHandler, Types.SessionClosedReason.ApplicationRequested);
            _invocationService.Execute(command, _serviceProxy);
        }

        private void CloseSessionCommandHandler(CloseSessionCommand command)
        {
            if (_disposed)
                return;

            var sessionStoreEntry = _sessionStore.Fetch(command.SessionId);
            // Closing an unknown or already removed session does nothing and raises no event.
            if (sessionStoreEntry == null || sessionStoreEntry.ServiceProxy == null)
                return;

            sessionStoreEntry.ServiceProxy.CloseSession(command.SessionId, command.InvocationId, command.SessionClosedReason);
        }

        private void _serviceProxy_SessionClosed(object sender, Types.SessionClosedEventArgs eventArgs)
        {
            if (_disposed)
                return;

            var command = new SessionClosedEventCommand(eventArgs.SessionId, eventArgs.InvocationId, eventArgs.Reason, SessionClosedEventCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void SessionClosedEventCommandHandler(SessionClosedEventCommand command)
        {
            if (_disposed)
                return;

            // The entry is removed before the event is raised, so handlers can no longer fetch it.
            _sessionStore.Remove(command.SessionId);

            if (SessionClosed == null)
                _logger.LogVerbose(string.Format("SessionManager.SessionClosed eventhandler not set. {0}|{1}", command.InvocationId, command.SessionId));
            // Exceptions from subscribers are logged and swallowed so they cannot disturb the
            // invocation service.
            try
            {
                SessionClosed?.Invoke(this, new SessionClosedEventArgs(command.SessionId, command.Reason));
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("SessionManager.SessionClosed eventhandler exception. {0}|{1}{2}", command.InvocationId, command.SessionId, ex.ToString()));
            }
        }

        private void _serviceProxy_SessionOpenCancelled(object sender, Types.SessionOpenCancelledEventArgs eventArgs)
        {
            if (_disposed)
                return;

            var command = new SessionOpenCancelledEventCommand(eventArgs.SessionId, eventArgs.InvocationId, eventArgs.Reason, SessionOpenCancelledEventCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void SessionOpenCancelledEventCommandHandler(SessionOpenCancelledEventCommand command)
        {
            if (_disposed)
                return;

            _sessionStore.Remove(command.SessionId);

            if (SessionOpenCancelled == null)
                _logger.LogVerbose(string.Format("SessionManager.SessionOpenCancelled eventhandler not set. {0}|{1}", command.InvocationId, command.SessionId));
            try
            {
                SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(command.SessionId, command.Reason));
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("SessionManager.SessionOpenCancelled eventhandler exception. {0}|{1}{2}", command.InvocationId, command.SessionId, ex.ToString()));
            }
        }

        private void _serviceProxy_SessionInitialized(object sender, Types.SessionInitializedEventArgs eventArgs)
        {
            if (_disposed)
                return;

            // Schedule this event for execution in the InvocationService.
            var command = new SessionInitializedEventCommand(eventArgs.SessionId, eventArgs.InvocationId, eventArgs.Nonce, eventArgs.ServerDateTime, SessionInitializedEventCommandHandler);
            _invocationService.Execute(command, this); // Pass 'this', because '_serviceProxy' cannot be caught in a closure.
        }

        private void SessionInitializedEventCommandHandler(SessionInitializedEventCommand command)
        {
            if (_disposed)
                return;

            try
            {
                // A failure here covers bad base64, a missing certificate or key, failed signing
                // and a session no longer in the store.
                var signedNonce = SignNonce(command.Nonce, command.ServerDateTime);

                // Submit the signed nonce through the proxy that holds the session.
                _sessionStore.Fetch(command.SessionId).ServiceProxy.SubmitSignedNonce(command.SessionId, Guid.NewGuid(), signedNonce, command.Nonce);
            }
            catch (Exception)
            {
                // Cancel the entire open session operation, so client may try again (and avoid 
                // a never ending series of invocation timeouts).
                Close(command.SessionId);
                // This is raised directly and not queued, and it is not guarded against subscriber
                // exceptions.
                SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(command.SessionId, SessionOpenCancelledReason.ErrorWhileSigningNonce));
                // The rethrow sends the original error to the invocation service after the
                // cleanup.
                throw;
            }
        }

        private void _serviceProxy_SessionSigned(object sender, SessionSignedEventArgs eventArgs)
        {
            if (_disposed)
                return;

            // Schedule this event for execution in the InvocationService.
            var command = new SessionSignedEventCommand(eventArgs.SessionId, eventArgs.InvocationId, eventArgs.Nonce, eventArgs.ServerDateTime, SessionSignedEventCommandHandler);
            _invocationService.Execute(command, this); // Pass 'this', because '_serviceProxy' cannot be caught in a closure.
        }

        /// <summary>
        /// The proxy's SessionSigned event is reported to clients as SessionInitialized, carrying
        /// the nonce.
        /// </summary>
        private void SessionSignedEventCommandHandler(SessionSignedEventCommand command)
        {
            if (_disposed)
                return;

            if (SessionInitialized == null)
                _logger.LogVerbose(string.Format("SessionManager.SessionInitialized eventhandler not set. {0}|{1}", command.InvocationId, command.SessionId));
            try
            {
                SessionInitialized?.Invoke(this, new SessionInitializedEventArgs(command.SessionId, new Nonce(command.Nonce)));
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("SessionManager.SessionInitialized eventhandler exception. {0}|{1}{2}", command.InvocationId, command.SessionId, ex.ToString()));
            }
        }

        /// <summary>
        /// The nonce is base64 input. The result is base64 of a CMS SignedData that embeds the
        /// content, because detached is false. It holds only the end certificate and a signing time
        /// in UTC taken from the server clock.
        /// </summary>
        private string SignNonce(string nonce, DateTime serverDateTime)
        {
            // Sign the nonce.
            var contentInfo = new ContentInfo(Convert.FromBase64String(nonce));
            var signedCms = new SignedCms(contentInfo, false);

            var signer = new CmsSigner(_clientCertificate);
            signer.IncludeOption = X509IncludeOption.EndCertOnly;
            signer.SignedAttributes.Add(new Pkcs9SigningTime(serverDateTime.ToUniversalTime()));

            signedCms.ComputeSignature(signer);

            return Convert.ToBase64String(signedCms.Encode());
        }

        /// <summary>
        /// There is no disposed check here; the queued handler checks instead. The sender is passed
        /// on so that a session whose entry is missing is stored with the proxy that raised the
        /// event.
        /// </summary>
        private void _serviceProxy_SessionOpened(object sender, Types.SessionOpenedEventArgs args)
        {
            // Schedule this event for execution in the InvocationService.
            var command = new SessionOpenedEventCommand(args.SessionId, args.InvocationId, args.SecureElement, args.SignerCertificateChain, args.IdentityData, SessionOpenedEventCommandHandler, sender as IServiceProxy);
            _invocationService.Execute(command, this); // Pass 'this', because '_serviceProxy' cannot be caught in a closure.
        }

        private void SessionOpenedEventCommandHandler(SessionOpenedEventCommand command)
        {
            if (_disposed)
                return;

            // Convert the secure element to the external format
            var secureElement = OutputConverter.ToExternalSecureElement(command.SecureElement);

            var sessionStoreEntry = _sessionStore.Fetch(command.SessionId);

            // A missing entry is created here from the sending proxy, which may be null if the
            // sender is not an IServiceProxy.
            if (sessionStoreEntry == null)
            {
                sessionStoreEntry = new SessionStoreEntry(command.SessionId, command.ServiceProxy);
                _sessionStore.Store(sessionStoreEntry);
            }
            sessionStoreEntry.SecureElement = secureElement;

            // For each card certificate, any chain sent with the open is registered first, then
            // the certificate is validated, so validation can use that chain. The same chain list
            // is registered for every certificate.
            foreach (var cert in secureElement.Certificates)
            {
                if (command.SignerCertificateChain != null && command.SignerCertificateChain.Count > 0)
                {
                    var chainLinks = command.SignerCertificateChain
                        .Select(ce => Convert.FromBase64String(ce)).ToList();

                    var anchorCert = Convert.FromBase64String(cert.RawValue);
                    _certificateValidator.ChainCache.RegisterChainFor(
                        anchorCert,
                        chainLinks);
                }

                var warnings = _certificateValidator.Validate(Convert.FromBase64String(cert.RawValue));

                cert.Warnings = warnings;
                // The parser receives the internal secure element, not the converted one.
                cert.ParsedFields = _certificateParser.Parse(cert.RawValue, command.SecureElement);

                sessionStoreEntry.CertificateWarningsCache.CacheWarningsFor(cert, warnings);
            }

            // Only ArgumentException is caught: a duplicate key from Add or a missing key from the
            // indexers. A failure part way leaves a partly built identity attached, and
            // SessionOpened is still raised. Other exceptions, such as a null IdentityData or
            // authentication certificate, skip the event.
            try
            {
                // Add/parse whatever info can be gleaned from the certificates on the card at the application level
                var identity = new Identity();
                secureElement.Identity = identity;

                var idData = command.IdentityData;
                var certAuth = secureElement.AuthenticationCertificate;
                idData.TryGetValue("CyroRoId", out var cyroRo);
                idData.TryGetValue("UziNumber", out var uziFromIdentityData);
                idData.TryGetValue("Ura", out var uraFromIdentityData);

                // The "UziRegisterSubscriberNumber" field is the fallback source for the Ura
                // value.
                certAuth.ParsedFields.TryGetValue("UziNumber", out var uziFromCertificate);
                certAuth.ParsedFields.TryGetValue("UziRegisterSubscriberNumber", out var uraFromCertificate);
                certAuth.ParsedFields.TryGetValue("RoleCode", out var roleCodeFromCertificate);

                // Absent identity values are stored as empty strings and never as null.
                identity.Properties.Add("CyroRoId", cyroRo ?? string.Empty);

                // Precedence for UziNumber: identity data, then the certificate, then CyroRoId,
                // then empty. For example, with no identity-data number, certificate "123" and
                // cyroRo "Z9", the result is "123".
                if (!string.IsNullOrEmpty(uziFromIdentityData))
                {
                    identity.Properties.Add("UziNumber", uziFromIdentityData);
                }
                else if (!string.IsNullOrEmpty(uziFromCertificate))
                {
                    identity.Properties.Add("UziNumber", uziFromCertificate);
                }
                else if (!string.IsNullOrEmpty(cyroRo))
                {
                    identity.Properties.Add("UziNumber", cyroRo);
                }
                else
                {
                    identity.Properties.Add("UziNumber", string.Empty);
                }

                // Precedence for Ura: identity data, then the certificate subscriber number, then
                // empty.
                if (!string.IsNullOrEmpty(uraFromIdentityData))
                {
                    identity.Properties.Add("Ura", uraFromIdentityData);
                }
                else if (!string.IsNullOrEmpty(uraFromCertificate))
                {
                    identity.Properties.Add("Ura", uraFromCertificate);
                }
                else
                {
                    identity.Properties.Add("Ura", string.Empty);
                }

                var roles = new List<IdentityRole>();
                identity.Roles = roles;

                var certificateRoleMatched = false;
                foreach (var attribute in secureElement.Attributes)
                {
                    // Only attributes typed "CareProvider1" produce roles. Each one adds a role,
                    // and missing values become empty strings.
                    if (attribute.Type == "CareProvider1")
                    {
                        attribute.Values.TryGetValue("UZINumberPerson", out var roleUziNumber);
                        attribute.Values.TryGetValue("URA", out var careProviderNumber);

                        attribute.Values.TryGetValue("roleCodeNL", out var roleCode);
                        var role = new IdentityRole("UziRole");
                        role.Properties.Add("Ura", careProviderNumber ?? string.Empty);
                        role.Properties.Add("UziNumber", roleUziNumber ?? string.Empty);
                        role.Properties.Add("UziRoleCode", roleCode ?? string.Empty);
                        roles.Add(role);

                        // Any CareProvider1 attribute that matches the certificate's role sets
                        // the flag, so that role is not added twice. The comparison is ordinal
                        // and counts null as equal to null.
                        certificateRoleMatched |= (roleUziNumber == uziFromCertificate) && (careProviderNumber == uraFromCertificate) && (roleCode == roleCodeFromCertificate);
                    }
                }

                // The certificate's own role is added only when it has a role code and no
                // attribute already matched it.
                if (!certificateRoleMatched && !string.IsNullOrEmpty(roleCodeFromCertificate))
                {
                    var role = new IdentityRole("UziRole");
                    role.Properties.Add("Ura", uraFromCertificate ?? string.Empty);
                    role.Properties.Add("UziNumber", uziFromCertificate ?? string.Empty);
                    role.Properties.Add("UziRoleCode", roleCodeFromCertificate ?? string.Empty);
                    roles.Add(role);
                }
                // With no roles found, a fallback role with code "00.000" is built from the
                // identity properties. This makes the role list never empty on success.
                if (identity.Roles.Count == 0)
                {
                    var role = new IdentityRole("UziRole");
                    role.Properties.Add("Ura", identity.Properties["Ura"]);
                    role.Properties.Add("UziNumber", identity.Properties["UziNumber"]);
                    role.Properties.Add("UziRoleCode", "00.000");
                    roles.Add(role);
                }
            }
            catch (ArgumentException errArg)
            {
                _logger.LogError(string.Format("SessionManager.SessionOpened error while parsing identity, a dictionary key already exists. {0}|{1}", command.InvocationId, command.SessionId), errArg);
            }
            if (SessionOpened == null)
                _logger.LogVerbose(string.Format("SessionManager.SessionOpened eventhandler not set. {0}|{1}", command.InvocationId, command.SessionId));
            try
            {
                SessionOpened?.Invoke(this, new SessionOpenedEventArgs(command.SessionId, secureElement));
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("SessionManager.SessionOpened eventhandler exception. {0}|{1}{2}", command.InvocationId, command.SessionId, ex.ToString()));
            }
        }

        private void _serviceProxy_PinCheckVerified(object sender, Types.PinCheckedEventArgs eventArgs)
        {
            if (_disposed)
                return;
            var command = new PinCheckedEventCommand(eventArgs.SessionId, eventArgs.InvocationId, eventArgs.Verified, PinCheckedEventCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void PinCheckedEventCommandHandler(PinCheckedEventCommand command)
        {
            if (_disposed)
                return;

            try
            {
                PinCheckVerified?.Invoke(this, new PinCheckedEventArgs(command.SessionId, command.InvocationId, command.Verified));
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("SessionManager.PinCheckedEventC eventhandler exception. {0}|{1}{2}", command.InvocationId, command.SessionId, ex.ToString()));
            }
        }


        #endregion

        #region IExecutionInfo

        public bool CanExecute
        {
            get { return true; }
        }

        public ExecutionMode ExecutionMode
        {
            get { return ExecutionMode.Multithreaded; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            _disposed = true;
        }

        #endregion
    }
}
