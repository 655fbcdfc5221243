using System;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Types = Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway
{
    /// <summary>
    /// The signer side of the web gateway: one SignalR hub connection ("{url}/signalr", long
    /// polling) to the environment's Url. The gateway calls are hub methods of the same names;
    /// the server calls the client methods TransactionSubmitted, TransactionCancelled,
    /// SessionClosed and SessionOpenCancelled of the sessions this connection retrieved, with
    /// the same data as the REST events. The connection is made at the first call, and made anew
    /// when it was lost or its trace reported a critical error.
    /// </summary>
    internal class GatewayServiceProxy : IServerConnection
    {
        internal const string HubName = "Gateway";

        private readonly string _url;
        private readonly Func<HttpMessageHandler> _createHandler;
        private readonly ILogger _logger;
        private readonly object _lock = new object();
        private HubConnection _connection;
        private IHubProxy _hubProxy;
        private bool _critical;
        private bool _disposed;
        private DateTime _lastAlive;

        #region Constructors
        /// <param name="url">the environment's address of the gateway</param>
        /// <param name="createHandler">makes the message handler that sends the TLS client certificate</param>
        /// <param name="logger">the logger object to use</param>
        public GatewayServiceProxy(string url, Func<HttpMessageHandler> createHandler, ILogger logger)
        {
            _url = url.TrimEnd('/');
            _createHandler = createHandler;
            _logger = logger;
        }
        #endregion Constructors

        public event NonceInformationRetrievedEventHandler NonceInformationRetrieved;

        public event TransactionSubmittedEventHandler TransactionSubmitted;

        public event EventHandler<Types.SessionOpenCancelledEventArgs> SessionOpenCancelled;

        public event EventHandler<Types.SessionClosedEventArgs> SessionClosed;

        public event EventHandler<Types.TransactionCancelledEventArgs> TransactionCancelled;

        #region IResponseService
        /// <summary>
        /// An unknown nonce is only logged: there is no session yet to report it on.
        /// </summary>
        public void RetrieveNonceInformation(Guid invocationId, string nonce, Types.SecureElement secureElement)
        {
            var certificates = secureElement.Certificates.Select(certificate => certificate.RawValue).ToArray();
            if (!TryInvoke(out var result, $"RetrieveNonceInformation ({invocationId}|{nonce})", "RetrieveNonceInformation", nonce, certificates))
                return;

            NonceInformationRetrieved?.Invoke(this, new NonceInformationRetrievedEventArgs(
                new NonceInformation((Guid)result["sessionId"], (string)result["applicationName"], (bool)result["trusted"])));
        }

        /// <summary>
        /// A failed accept cancels the opening of the session.
        /// </summary>
        public void AcceptSession(Guid sessionId, Guid invocationId)
        {
            if (!TryInvoke(out _, $"AcceptSession ({sessionId})", "AcceptSession", sessionId))
                SessionOpenCancelled?.Invoke(this, new Types.SessionOpenCancelledEventArgs(sessionId, invocationId, Types.SessionOpenCancelledReason.OtherTechnicalError));
        }

        /// <summary>
        /// The server answers with a SessionOpenCancelled call; the reason is not sent.
        /// </summary>
        public void CancelOpenSession(Guid sessionId, Guid invocationId, Types.SessionOpenCancelledReason reason)
        {
            TryInvoke(out _, $"CancelOpenSession ({sessionId})", "CancelOpenSession", sessionId);
        }

        /// <summary>
        /// When the server cannot take the signatures, or finds one invalid, the transaction is
        /// cancelled.
        /// </summary>
        public void SubmitSignedBag(Guid sessionId, Guid invocationId, Guid transactionId, Types.SignedDataBag signedDataBag)
        {
            var signedData = signedDataBag.Content.Select(data => new
            {
                id = data.Id,
                signDataRequestId = data.SignDataRequestId,
                data = data.Data
            }).ToArray();
            if (!TryInvoke(out var result, $"SubmitSignedBag ({sessionId}|{transactionId})", "SubmitSignedBag", sessionId, transactionId, signedData))
            {
                TransactionCancelled?.Invoke(this, new Types.TransactionCancelledEventArgs(sessionId, invocationId, transactionId, Types.TransactionCancelledReason.OtherTechnicalError));
                return;
            }

            if ((string)result["status"] == "InvalidSignature")
            {
                var errors = result["results"].Where(item => !(bool)item["verified"]).Select(item => item["signDataRequestId"] + ": " + item["error"]);
                _logger.LogError($"SubmitSignedBag ({sessionId}|{transactionId}) InvalidSignature: {string.Join("; ", errors)}");
                TransactionCancelled?.Invoke(this, new Types.TransactionCancelledEventArgs(sessionId, invocationId, transactionId, Types.TransactionCancelledReason.SignatureInvalid));
            }
        }
        #endregion

        /// <summary>
        /// The hub's status after a ping; null when the ping is not echoed or the hub cannot be
        /// reached.
        /// </summary>
        public StatusResponse RetrieveStatus(TimeSpan timeout, out string error)
        {
            error = null;
            try
            {
                var hubProxy = Connect();
                var roundTrip = new PingHelper(hubProxy).Ping();
                if (roundTrip < 0)
                {
                    error = $"No ping echo from {_url} (last sign of life {_lastAlive:O})";
                    return null;
                }
                _logger.LogVerbose($"Ping {_url}: {roundTrip} ms");
                var status = hubProxy.Invoke<JObject>("RetrieveStatus");
                if (status.Wait(timeout))
                    return status.Result.ToObject<StatusResponse>();
                error = $"No status from {_url} within {timeout}";
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
            }
            return null;
        }

        #region Connection
        /// <summary>
        /// The hub proxy of a started connection: a new connection when there is none, it was
        /// closed, or its trace reported a critical error.
        /// </summary>
        private IHubProxy Connect()
        {
            lock (_lock)
            {
                if (_connection != null && !_critical && _connection.State != ConnectionState.Disconnected)
                    return _hubProxy;

                _connection?.Dispose();
                _critical = false;
                var traceListener = new TraceListener(_logger);
                traceListener.AliveReceived += () => _lastAlive = DateTime.UtcNow;
                traceListener.CriticalReceived += () =>
                {
                    _logger.LogError($"Gateway connection to {_url}: critical error, the next call connects anew");
                    _critical = true;
                };

                _connection = new HubConnection(_url) { TraceWriter = traceListener, TraceLevel = TraceLevels.All };
                _hubProxy = _connection.CreateHubProxy(HubName);
                _hubProxy.On<JObject>("TransactionSubmitted", OnTransactionSubmitted);
                _hubProxy.On<JObject>("TransactionCancelled", data => TransactionCancelled?.Invoke(this, new Types.TransactionCancelledEventArgs(
                    (Guid)data["sessionId"], Guid.NewGuid(), (Guid)data["transactionId"], ParseReason(data, Types.TransactionCancelledReason.OtherTechnicalError))));
                _hubProxy.On<JObject>("SessionClosed", data => SessionClosed?.Invoke(this, new Types.SessionClosedEventArgs(
                    (Guid)data["sessionId"], Guid.NewGuid(), ParseReason(data, Types.SessionClosedReason.ApplicationRequested))));
                // The signer's own cancel comes back as "SignerCancelled", which is no reason of
                // the SDK: it is reported as Cancelled.
                _hubProxy.On<JObject>("SessionOpenCancelled", data => SessionOpenCancelled?.Invoke(this, new Types.SessionOpenCancelledEventArgs(
                    (Guid)data["sessionId"], Guid.NewGuid(), ParseReason(data, Types.SessionOpenCancelledReason.Cancelled))));

                _connection.Start(new LongPollingTransport(new HandlerHttpClient(_createHandler))).Wait();
                return _hubProxy;
            }
        }

        private void OnTransactionSubmitted(JObject data)
        {
            var bag = data["signDataRequestBag"];
            var signDataRequestBag = new SignDataRequestBag
            {
                Profile = (string)bag["profile"],
                HashAlgorithm = (string)bag["hashAlgorithm"]
            };
            signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = bag["certificateKeyUsageFilter"].ToObject<CertificateKeyUsageFilter>();
            foreach (var signDataRequest in bag["signDataRequests"])
                signDataRequestBag.Add(new SignDataRequest((Guid)signDataRequest["id"], (string)signDataRequest["data"]));

            TransactionSubmitted?.Invoke(this, new TransactionSubmittedEventArgs((Guid)data["sessionId"], (Guid)data["transactionId"], signDataRequestBag));
        }

        private static T ParseReason<T>(JObject data, T fallback) where T : struct
        {
            T value;
            return Enum.TryParse((string)data["reason"], out value) && Enum.IsDefined(typeof(T), value) ? value : fallback;
        }

        /// <summary>
        /// Invokes a hub method and waits for its result; a failure is logged with the call.
        /// </summary>
        private bool TryInvoke(out JObject result, string call, string method, params object[] args)
        {
            try
            {
                result = Connect().Invoke<JObject>(method, args).Result;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"{call} Error: {ex.GetBaseException().Message}");
                result = null;
                return false;
            }
        }

        /// <summary>
        /// SignalR's HTTP client on the message handler given (see the constructor).
        /// </summary>
        private class HandlerHttpClient : DefaultHttpClient
        {
            private readonly Func<HttpMessageHandler> _createHandler;

            public HandlerHttpClient(Func<HttpMessageHandler> createHandler)
            {
                _createHandler = createHandler;
            }

            protected override HttpMessageHandler CreateHandler() => _createHandler();
        }
        #endregion

        public bool CanExecute => !_disposed;

        /// <summary>All calls of this connection run one at a time, in the order given.</summary>
        public ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                _connection?.Dispose();
            }
        }
    }
}
