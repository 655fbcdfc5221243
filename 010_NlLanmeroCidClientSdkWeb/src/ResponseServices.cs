using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Client.Sdk.Web.Rest;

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
        private readonly Dictionary<string, ResponseServiceProxy> _proxies = new Dictionary<string, ResponseServiceProxy>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<Guid, ResponseServiceProxy> _sessions = new ConcurrentDictionary<Guid, ResponseServiceProxy>();

        internal ResponseServices(Configuration configuration, Dictionary<string, Environment> environments, ILogger logger)
        {
            _configuration = configuration;
            _environments = environments;
            _logger = logger;
        }

        /// <summary>
        /// Raised for each new connection, before it is used.
        /// </summary>
        internal event Action<ResponseServiceProxy> Created;

        /// <summary>
        /// The connection to the environment of this code. Only REST environments are served by
        /// this client.
        /// </summary>
        internal ResponseServiceProxy ForEnvironment(string environmentCode)
        {
            if (!_environments.TryGetValue(environmentCode, out var environment))
                throw new InvocationException($"Unknown environment '{environmentCode}'.");
            if (environment.Protocol != Protocol.Rest)
                throw new InvocationException($"Environment '{environmentCode}' uses protocol {environment.Protocol}; this client speaks {Protocol.Rest}.");
            return ForUrl(environment.Url);
        }

        internal ResponseServiceProxy ForUrl(string url)
        {
            lock (_proxies)
            {
                if (!_proxies.TryGetValue(url, out var proxy))
                {
                    proxy = new ResponseServiceProxy(url, TlsClientCertificate(), _logger, _configuration.ApplicationName);
                    // Registered first, so the session is known before anyone hears of it.
                    proxy.NonceInformationRetrieved += (sender, eventArgs) => _sessions[eventArgs.NonceInformation.SessionId] = proxy;
                    Created?.Invoke(proxy);
                    _proxies[url] = proxy;
                }
                return proxy;
            }
        }

        /// <summary>
        /// The connection a session was retrieved on.
        /// </summary>
        internal ResponseServiceProxy ForSession(Guid sessionId)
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
