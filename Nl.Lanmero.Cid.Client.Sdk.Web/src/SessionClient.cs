/*
 * Connects the public login-session calls to server connections. The constructor subscribes to
 * ResponseServices.Created, so each connection created afterwards has its nonce, session-closed
 * and session-open-cancelled events forwarded as this client's events, with reasons converted by
 * OutputConverter. Outgoing calls find the connection by environment or session and hand the
 * InvocationService a ClientCommand that carries the session id and a fresh invocation id,
 * together with that connection.
 */
using System;
using System.Linq;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    /// <summary>
    /// The signer side of login requests: calls go to the environment's server through the
    /// invocation service, answers come back as the server's events. Subscriber exceptions are
    /// logged and go no further.
    /// </summary>
    internal sealed class SessionClient : ISessionClient
    {
        private readonly ResponseServices _responseServices;
        private readonly InvocationService _invocationService;
        private readonly ILogger _logger;

        internal SessionClient(ResponseServices responseServices, InvocationService invocationService, ILogger logger)
        {
            _responseServices = responseServices;
            _invocationService = invocationService;
            _logger = logger;
            // Only connections created after this subscription get their events forwarded; the
            // shown class never removes this handler.
            _responseServices.Created += InitializeEvents;
        }

        private void InitializeEvents(IServerConnection proxy)
        {
            // NonceInformationRetrieved passes the connection's event args through unchanged; the
            // other two events are rebuilt with the reason converted to the public enum.
            proxy.NonceInformationRetrieved += (sender, eventArgs) =>
                Raise(nameof(NonceInformationRetrieved), () => NonceInformationRetrieved?.Invoke(this, eventArgs));
            proxy.SessionClosed += (sender, eventArgs) => Raise(nameof(SessionClosed), () =>
                SessionClosed?.Invoke(this, new SessionClosedEventArgs(eventArgs.SessionId, OutputConverter.ToExternal(eventArgs.Reason))));
            proxy.SessionOpenCancelled += (sender, eventArgs) => Raise(nameof(SessionOpenCancelled), () =>
                SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(eventArgs.SessionId, OutputConverter.ToExternal(eventArgs.Reason))));
        }

        public event EventHandler<NonceInformationRetrievedEventArgs> NonceInformationRetrieved;

        public event SessionClosedEventHandler SessionClosed;

        public event SessionOpenCancelledEventHandler SessionOpenCancelled;

        /// <summary>
        /// Answers with NonceInformationRetrieved. An environment this client cannot serve is
        /// logged and not answered.
        /// </summary>
        public void RetrieveNonceInformation(string nonce, string environmentCode, SecureElement secureElement)
        {
            IServerConnection proxy;
            try
            {
                // The InvocationException is logged with the nonce and swallowed, so the caller
                // gets neither an event nor an exception.
                proxy = _responseServices.ForEnvironment(environmentCode);
            }
            catch (InvocationException ex)
            {
                _logger.LogError($"RetrieveNonceInformation ({nonce}): {ex.Message}");
                return;
            }

            // Only the element's metadata and each certificate's raw value and key usage are
            // passed on to the server connection.
            var certificates = secureElement.Certificates.Select(certificate => new Core.Types.Certificate(certificate.RawValue, certificate.KeyUsage)).ToList();
            var proxySecureElement = new Core.Types.SecureElement(secureElement.MetaData, certificates, null);
            var invocationId = Guid.NewGuid();
            // The command carries Guid.Empty as its session id because the nonce call has no
            // session; the proxy call reads only the invocation id from it.
            _invocationService.Execute(new ClientCommand(Guid.Empty, invocationId, command =>
                proxy.RetrieveNonceInformation(command.InvocationId, nonce, proxySecureElement)), proxy);
        }

        public void Accept(Guid sessionId)
        {
            // The lambda reads the ids back from the command rather than from the method's
            // parameters.
            var proxy = _responseServices.ForSession(sessionId);
            _invocationService.Execute(new ClientCommand(sessionId, Guid.NewGuid(), command =>
                proxy.AcceptSession(command.SessionId, command.InvocationId)), proxy);
        }

        /// <summary>
        /// Rejects a session that is not open yet; answers with SessionOpenCancelled.
        /// </summary>
        public void Cancel(Guid sessionId)
        {
            var proxy = _responseServices.ForSession(sessionId);
            // The reason sent is always Cancelled.
            _invocationService.Execute(new ClientCommand(sessionId, Guid.NewGuid(), command =>
                proxy.CancelOpenSession(command.SessionId, command.InvocationId, Core.Types.SessionOpenCancelledReason.Cancelled)), proxy);
        }

        /// <summary>
        /// Catches every exception from the subscribers, so it never reaches the connection that
        /// raised the event; a throwing handler still stops the later subscribers of that event
        /// from running.
        /// </summary>
        private void Raise(string eventName, Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                _logger.LogError($"SessionClient.{eventName} eventhandler exception.", ex);
            }
        }
    }
}
