/*
 * Implements a server connection over REST. The signer calls (nonce lookup, accept, cancel and
 * signature submission) are blocking HTTP POSTs. For each session, a background task long-polls
 * the session's event route and turns server events into this proxy's C# events.
 * RetrieveNonceInformation starts the listener for the returned session before raising
 * NonceInformationRetrieved. A listener runs until the session closes or its opening is cancelled,
 * the server answers 404, or Dispose cancels the shared token. A failed accept or submission is
 * reported as a SessionOpenCancelled or TransactionCancelled event; other failed calls are only
 * logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Types = Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Web.Rest
{
    /// <summary>
    /// The signer side of the REST gateway: JSON over HTTPS to "{restUrl}/v1/...", with the
    /// signer's certificate as TLS client certificate. Each session the signer retrieved is
    /// listened to on its event route (long polling) until it is closed or cancelled; the events
    /// are dispatched as this proxy's events.
    /// </summary>
    internal class ResponseServiceProxy : IServerConnection
    {
        /// <summary>
        /// How long the server may hold an event request open.
        /// </summary>
        private const int EventWaitSeconds = 25;
        /// <summary>
        /// The pause after a failed event fetch, so an unreachable server is not polled in a tight
        /// loop.
        /// </summary>
        private static readonly TimeSpan EventRetryDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// One HttpClient carries every POST, status probe and event poll of this connection.
        /// </summary>
        private readonly HttpClient _restClient;
        private readonly string _restUrl;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        /// <summary>
        /// Serves both as the disposed flag behind CanExecute and as the token that stops listeners
        /// and their retry waits.
        /// </summary>
        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();
        /// <summary>
        /// At most one listener task per session id, normally; the entry is removed when that
        /// listener ends.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Task> _eventListeners = new ConcurrentDictionary<Guid, Task>();

        #region Constructors
        /// <param name="restUrl">the environment's address of the rest service</param>
        /// <param name="clientCertificate">the TLS client certificate with its private key, or null</param>
        /// <param name="logger">the logger object to use</param>
        /// <param name="applicationName">the client name to use for communication</param>
        public ResponseServiceProxy(string restUrl, X509Certificate2 clientCertificate, ILogger logger, string applicationName)
        {
            _restUrl = restUrl.TrimEnd('/');
            _logger = logger;

            // The timeout is 25 + 30 = 55 seconds, longer than the server may hold an event
            // request, so a normal long poll is not cut off. The same timeout applies to every
            // POST.
            _restClient = new HttpClient(new WebRequestMessageHandler(clientCertificate)) { Timeout = TimeSpan.FromSeconds(EventWaitSeconds + 30) };
            // Added without validation, so an application name that is not a well-formed
            // User-Agent value is still sent as given.
            _restClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", applicationName);

            // Web defaults use camelCase property names and case-insensitive matching; the
            // converter reads and writes enums as their names.
            _jsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            _jsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        }
        #endregion Constructors

        public event NonceInformationRetrievedEventHandler NonceInformationRetrieved;

        public event TransactionSubmittedEventHandler TransactionSubmitted;

        public event EventHandler<Types.SessionOpenCancelledEventArgs> SessionOpenCancelled;

        public event EventHandler<Types.SessionClosedEventArgs> SessionClosed;

        public event EventHandler<Types.TransactionCancelledEventArgs> TransactionCancelled;

        #region IResponseService
        /// <summary>
        /// Looks the login request up by its nonce and hands the secure element's certificates
        /// in, the ones the server checks the signatures against. An unknown nonce is only
        /// logged: there is no session yet to report it on.
        /// </summary>
        public void RetrieveNonceInformation(Guid invocationId, string nonce, Types.SecureElement secureElement)
        {
            // The body serialises as {"certificates":["<base64>", ...]}.
            var body = new
            {
                certificates = secureElement.Certificates.Select(certificate => certificate.RawValue).ToArray()
            };
            // The nonce is escaped so it stays a single path segment.
            var response = Post($"{_restUrl}/v1/nonces/{Uri.EscapeDataString(nonce)}", body, out var responseContent);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError($"RetrieveNonceInformation ({invocationId}|{nonce}) Response: {response.StatusCode}, ResponseContent: {responseContent}");
                return;
            }

            var nonceResponse = JsonSerializer.Deserialize<NonceInformationResponse>(responseContent, _jsonSerializerOptions);
            // The listener starts before the event is raised. It fetches from sequence 0, so
            // events the server logged for the session meanwhile are still delivered.
            ListenForEvents(nonceResponse.SessionId);
            // ResponseServices maps the session to this connection when this event fires.
            NonceInformationRetrieved?.Invoke(this, new NonceInformationRetrievedEventArgs(
                new NonceInformation(nonceResponse.SessionId, nonceResponse.ApplicationName, nonceResponse.Trusted)));
        }

        /// <summary>
        /// A failed accept cancels the opening of the session.
        /// </summary>
        public void AcceptSession(Guid sessionId, Guid invocationId)
        {
            // A null body posts no content.
            var response = Post($"{_restUrl}/v1/sessions/{sessionId}/accept", null, out var responseContent);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError($"AcceptSession ({sessionId}) Response: {response.StatusCode}, ResponseContent: {responseContent}");
                SessionOpenCancelled?.Invoke(this, new Types.SessionOpenCancelledEventArgs(sessionId, invocationId, Types.SessionOpenCancelledReason.OtherTechnicalError));
            }
        }

        /// <summary>
        /// The server answers with a SessionOpenCancelled event; the reason is not sent.
        /// </summary>
        public void CancelOpenSession(Guid sessionId, Guid invocationId, Types.SessionOpenCancelledReason reason)
        {
            var response = Post($"{_restUrl}/v1/sessions/{sessionId}/cancel", null, out var responseContent);
            // Unlike AcceptSession, a failure here is only logged and no event is raised.
            if (!response.IsSuccessStatusCode)
                _logger.LogError($"CancelOpenSession ({sessionId}) Response: {response.StatusCode}, ResponseContent: {responseContent}");
        }

        /// <summary>
        /// Returns the signatures of a transaction. When the server cannot take them, or finds a
        /// signature invalid, the transaction is cancelled.
        /// </summary>
        public void SubmitSignedBag(Guid sessionId, Guid invocationId, Guid transactionId, Types.SignedDataBag signedDataBag)
        {
            // Each signature is sent with its own id, the id of the sign data request it answers,
            // and the signature data.
            var body = new
            {
                signedData = signedDataBag.Content.Select(signedData => new
                {
                    id = signedData.Id,
                    signDataRequestId = signedData.SignDataRequestId,
                    data = signedData.Data
                }).ToArray()
            };
            var response = Post($"{_restUrl}/v1/sessions/{sessionId}/transactions/{transactionId}", body, out var responseContent);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError($"SubmitSignedBag ({sessionId}|{transactionId}) Response: {response.StatusCode}, ResponseContent: {responseContent}");
                TransactionCancelled?.Invoke(this, new Types.TransactionCancelledEventArgs(sessionId, invocationId, transactionId, Types.TransactionCancelledReason.OtherTechnicalError));
                return;
            }

            var transactionResponse = JsonSerializer.Deserialize<TransactionResponse>(responseContent, _jsonSerializerOptions);
            // Only the status "InvalidSignature" is treated as a rejection; any other status in a
            // success reply raises nothing.
            if (transactionResponse.Status == "InvalidSignature")
            {
                // A result with SignDataRequestId "r1" and Error "bad" gives "r1: bad"; several
                // results are joined with "; ".
                var errors = transactionResponse.Results.Where(result => !result.Verified).Select(result => result.SignDataRequestId + ": " + result.Error);
                _logger.LogError($"SubmitSignedBag ({sessionId}|{transactionId}) InvalidSignature: {string.Join("; ", errors)}");
                TransactionCancelled?.Invoke(this, new Types.TransactionCancelledEventArgs(sessionId, invocationId, transactionId, Types.TransactionCancelledReason.SignatureInvalid));
            }
        }
        #endregion

        /// <summary>
        /// Blocks the caller. Either a status comes back with error null, or null comes back with
        /// error set.
        /// </summary>
        public StatusResponse RetrieveStatus(TimeSpan timeout, out string error)
        {
            error = null;
            try
            {
                using (var cancellation = new CancellationTokenSource(timeout))
                {
                    var response = _restClient.GetAsync($"{_restUrl}/v1/status", cancellation.Token).Result;
                    var responseContent = response.Content.ReadAsStringAsync().Result;
                    if (response.IsSuccessStatusCode)
                        return JsonSerializer.Deserialize<StatusResponse>(responseContent, _jsonSerializerOptions);
                    // A non-success reply gives the numeric code and the body, for example "503
                    // busy".
                    error = $"{(int)response.StatusCode} {responseContent}";
                }
            }
            catch (Exception ex)
            {
                // Result wraps failures in an AggregateException; GetBaseException exposes the
                // inner one, such as the cancellation raised when the timeout expires.
                error = ex.GetBaseException().Message;
            }
            return null;
        }

        #region Events
        private void ListenForEvents(Guid sessionId)
        {
            // While a listener for the session is registered, another call does not start a second
            // one.
            if (!_eventListeners.ContainsKey(sessionId))
                _eventListeners[sessionId] = Task.Run(() => Listen(sessionId));
        }

        /// <summary>
        /// Fetches the session's events in order until the session ends, the server no longer
        /// knows it or the proxy is disposed. A failed fetch is retried after a short pause.
        /// </summary>
        private async Task Listen(Guid sessionId)
        {
            // The sequence of the last event handled; 0 means the session's first event onwards.
            long after = 0;
            var token = _disposed.Token;
            while (!token.IsCancellationRequested)
            {
                List<EventResponse> events;
                try
                {
                    // For example "…/v1/sessions/{id}/events?after=0&wait=25"; the server may hold
                    // this request for up to 25 seconds.
                    var response = await _restClient.GetAsync($"{_restUrl}/v1/sessions/{sessionId}/events?after={after}&wait={EventWaitSeconds}", token).ConfigureAwait(false);
                    var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A 404 means the server does not know the session, so listening stops instead
                    // of retrying.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        _logger.LogError($"Events ({sessionId}) session unknown to the server");
                        break;
                    }
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"{response.StatusCode} {responseContent}");
                    events = JsonSerializer.Deserialize<List<EventResponse>>(responseContent, _jsonSerializerOptions);
                }
                catch (Exception ex)
                {
                    // Cancellation by Dispose ends the loop without logging a failure.
                    if (token.IsCancellationRequested)
                        break;
                    _logger.LogError($"Events ({sessionId}) fetch failed", ex);
                    try
                    {
                        // The wait is cancellable, so Dispose does not have to wait out the two
                        // seconds. The swallowed cancellation lets the loop condition end the
                        // loop.
                        await Task.Delay(EventRetryDelay, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    continue;
                }

                foreach (var eventResponse in events)
                {
                    // The sequence advances before the event is handled, so an event that ended
                    // the session is not fetched again.
                    after = eventResponse.Sequence;
                    if (token.IsCancellationRequested || !ProcessEventResponse(eventResponse))
                    {
                        // Returning here removes the listener entry, so a later ListenForEvents
                        // for this session may start a new listener.
                        _eventListeners.TryRemove(sessionId, out _);
                        return;
                    }
                }
            }
            // Reached after a 404 or after cancellation.
            _eventListeners.TryRemove(sessionId, out _);
        }

        /// <summary>
        /// Raises the event for one server event. Returns false once the session has ended.
        /// </summary>
        private bool ProcessEventResponse(EventResponse eventResponse)
        {
            EventResponseType eventResponseType;
            // Type strings that name no EventResponseType become Unknown and fall to the default
            // branch.
            if (!Enum.TryParse(eventResponse.Type, out eventResponseType))
                eventResponseType = EventResponseType.Unknown;

            switch (eventResponseType)
            {
                case EventResponseType.TransactionSubmitted:
                {
                    var submitted = eventResponse.Data.Deserialize<TransactionSubmittedResponse>(_jsonSerializerOptions);
                    // The server's request bag is copied into the SDK's SignDataRequestBag,
                    // including the key usage filter and each request's id and data.
                    var signDataRequestBag = new SignDataRequestBag
                    {
                        Profile = submitted.SignDataRequestBag.Profile,
                        HashAlgorithm = submitted.SignDataRequestBag.HashAlgorithm
                    };
                    signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = submitted.SignDataRequestBag.CertificateKeyUsageFilter;
                    foreach (var signDataRequest in submitted.SignDataRequestBag.SignDataRequests)
                        signDataRequestBag.Add(new SignDataRequest(signDataRequest.Id, signDataRequest.Data));

                    TransactionSubmitted?.Invoke(this, new TransactionSubmittedEventArgs(submitted.SessionId, submitted.TransactionId, signDataRequestBag));
                    return true;
                }
                case EventResponseType.TransactionCancelled:
                {
                    var cancelled = eventResponse.Data.Deserialize<ReasonResponse>(_jsonSerializerOptions);
                    // The event comes from the server, not from a caller's invocation, so it is
                    // given a fresh invocation id. A reason that is not a defined
                    // TransactionCancelledReason becomes OtherTechnicalError.
                    TransactionCancelled?.Invoke(this, new Types.TransactionCancelledEventArgs(
                        cancelled.SessionId, Guid.NewGuid(), cancelled.TransactionId, ParseReason(cancelled.Reason, Types.TransactionCancelledReason.OtherTechnicalError)));
                    return true;
                }
                case EventResponseType.SessionClosed:
                {
                    var closed = eventResponse.Data.Deserialize<ReasonResponse>(_jsonSerializerOptions);
                    // A reason that is not a defined SessionClosedReason becomes
                    // ApplicationRequested. Returning false ends this session's listener.
                    SessionClosed?.Invoke(this, new Types.SessionClosedEventArgs(
                        closed.SessionId, Guid.NewGuid(), ParseReason(closed.Reason, Types.SessionClosedReason.ApplicationRequested)));
                    return false;
                }
                case EventResponseType.SessionOpenCancelled:
                {
                    // The signer's own cancel comes back as "SignerCancelled", which is no
                    // reason of the SDK: it is reported as Cancelled.
                    var cancelled = eventResponse.Data.Deserialize<ReasonResponse>(_jsonSerializerOptions);
                    // Returning false ends the listener, since the session will not open.
                    SessionOpenCancelled?.Invoke(this, new Types.SessionOpenCancelledEventArgs(
                        cancelled.SessionId, Guid.NewGuid(), ParseReason(cancelled.Reason, Types.SessionOpenCancelledReason.Cancelled)));
                    return false;
                }
                default:
                    // Unknown events are logged at verbose level only, and listening continues.
                    _logger.LogVerbose($"Event {eventResponse.Type} ({eventResponse.Sequence}) ignored");
                    return true;
            }
        }

        /// <summary>
        /// Enum.TryParse also accepts numeric strings, and "99" parses even when no member has that
        /// value, so IsDefined sends such values, like null and unknown names, to the fallback.
        /// </summary>
        private static T ParseReason<T>(string reason, T fallback) where T : struct
        {
            T value;
            return Enum.TryParse(reason, out value) && Enum.IsDefined(typeof(T), value) ? value : fallback;
        }
        #endregion

        private HttpResponseMessage Post(string url, object body, out string responseContent)
        {
            // A null body sends a POST with no content.
            var content = body == null ? null : new StringContent(JsonSerializer.Serialize(body, _jsonSerializerOptions), Encoding.UTF8, "application/json");
            // Blocks the calling thread. Transport failures reach the caller as an
            // AggregateException thrown by Result.
            var response = _restClient.PostAsync(url, content).Result;
            responseContent = response.Content.ReadAsStringAsync().Result;
            return response;
        }

        /// <summary>
        /// False once Dispose has run.
        /// </summary>
        public bool CanExecute => !_disposed.IsCancellationRequested;

        /// <summary>All calls of this connection run one at a time, in the order given.</summary>
        public ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;

        public void Dispose()
        {
            // The token is cancelled before the client is disposed, so listeners see cancellation
            // and leave quietly instead of logging a failure of the disposed client.
            _disposed.Cancel();
            _restClient.Dispose();
        }
    }
}
