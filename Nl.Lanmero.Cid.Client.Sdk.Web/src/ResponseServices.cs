using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Client.Sdk.Web.Rest;
using Nl.Lanmero.Cid.Sdk.Web.Gateway;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    /// <summary>
    /// The instance's server connections: one per environment URL, made when first needed, and
    /// which connection each retrieved session belongs to.
    /// </summary>
    internal sealed class ResponseServices : IDisposable
    {
        private readonly Configuration _configuration;
        private readonly Dictionary<string, Environment> _environments;
        private readonly ILogger _logger;
        private readonly Dictionary<string, IServerConnection> _proxies = new Dictionary<string, IServerConnection>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<Guid, IServerConnection> _sessions = new ConcurrentDictionary<Guid, IServerConnection>();

        internal ResponseServices(Configuration configuration, Dictionary<string, Environment> environments, ILogger logger)
        {
            _configuration = configuration;
            _environments = environments;
            _logger = logger;
        }

        /// <summary>
        /// Raised for each new connection, before it is used.
        /// </summary>
        internal event Action<IServerConnection> Created;

        /// <summary>
        /// The connection to the environment of this code.
        /// </summary>
        internal IServerConnection ForEnvironment(string environmentCode)
        {
            if (!_environments.TryGetValue(environmentCode, out var environment))
                throw new InvocationException($"Unknown environment '{environmentCode}'.");
            return ForUrl(environment.Url);
        }

        /// <summary>
        /// The URL of a Protocol.Web environment is reached through the SignalR gateway, any other
        /// over REST.
        /// </summary>
        internal IServerConnection ForUrl(string url)
        {
            lock (_proxies)
            {
                if (!_proxies.TryGetValue(url, out var proxy))
                {
                    var certificate = TlsClientCertificate();
                    if (EnvironmentOf(url)?.Protocol == Protocol.Web)
                        proxy = new GatewayServiceProxy(url, () => new WebRequestMessageHandler(certificate), _logger);
                    else
                        proxy = new ResponseServiceProxy(url, certificate, _logger, _configuration.ApplicationName);
                    // Registered first, so the session is known before anyone hears of it.
                    proxy.NonceInformationRetrieved += (sender, eventArgs) => _sessions[eventArgs.NonceInformation.SessionId] = proxy;
                    Created?.Invoke(proxy);
                    _proxies[url] = proxy;
                }
                return proxy;
            }
        }

        /// <summary>
        /// The environment with this URL, or null.
        /// </summary>
        internal Environment EnvironmentOf(string url)
        {
            return _environments.Values.FirstOrDefault(environment =>
                string.Equals(environment.Url.TrimEnd('/'), url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The connection a session was retrieved on.
        /// </summary>
        internal IServerConnection ForSession(Guid sessionId)
        {
            if (!_sessions.TryGetValue(sessionId, out var proxy))
                throw new InvocationException($"Unknown session {sessionId}.");
            return proxy;
        }

        /// <summary>
        /// With EnableCsp the configured certificate is presented with the card's key, which
        /// CspBinding gives once the PIN is verified; without it, or when the card is not bound,
        /// the configured certificate is used only if it carries its own key.
        /// </summary>
        private X509Certificate2 TlsClientCertificate()
        {
            var certificate = _configuration.ClientCertificate;
            if (_configuration.EnableCsp)
            {
                var bound = CspBinding.Certificate;
                if (bound != null && bound.Thumbprint == certificate.Thumbprint)
                    return bound;
                _logger.LogError($"No card key bound for client certificate {certificate.Subject}.");
            }
            return certificate.HasPrivateKey ? certificate : null;
        }

        public void Dispose()
        {
            lock (_proxies)
            {
                foreach (var proxy in _proxies.Values)
                    proxy.Dispose();
            }
        }
    }
}
