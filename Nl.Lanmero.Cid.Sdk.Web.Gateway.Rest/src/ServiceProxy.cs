/*
 * Connects the SDK's session, signing and data-entry calls to a REST backend. Each outgoing call
 * is a blocking HTTP request whose result is reported through one of the base class's Handle
 * methods. A non-success status is logged with its body and is usually reported as a cancellation.
 * Results pushed by the service enter through ProcessEventResponse, which reads the payload as a
 * concrete response type and maps its status onto SDK enums. Transactions submitted with the local
 * flag are kept in a shared concurrent set so that their finished or failed events reach the
 * internal handlers. Attached sessions are refused at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Event;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Sessions;
using SessionClosedReason = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SessionClosedReason;
using SignedData = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignedData;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest
{
    /// <summary>
    /// A proxy for the REST service
    /// </summary>
    // ReSharper disable once InconsistentNaming
    class ServiceProxy : WebServiceProxyBase, IResponseService, IExecutionInfo
    {
        /// <summary>
        /// Backend error codes are looked for anywhere in a failed response body with
        /// string.Contains, not in a parsed field. Because "30010" contains "3001", a body holding
        /// the first also matches the second, so its log line also gets the not-authenticated
        /// description.
        /// </summary>
        private static readonly string OperatorNotAuthenticated = "3001";
        private static readonly string OperatorNotAuthorized = "30010";

        /// <summary>
        /// Appended to error log lines as "Description: ..." whenever a failed response body
        /// contains OperatorNotAuthenticated. It is only logged and is never passed to a handler.
        /// </summary>
        private static readonly string OperatorNotAuthenticatedDescription =
            "The client certificate presented during the backend connection is not recognized by the backend server. Please verify that the correct server is being accessed and ensure that the certificate has been properly whitelisted as part of the onboarding/whitelisting procedure.";
         
        #region Constructors
        /// <summary>
        /// Initialize the proxy for the rest service
        /// </summary>
        /// <param name="restUrl">the address for the rest service</param>
        /// <param name="clientCertificate">the used client certificate</param>
        /// <param name="logger">the logger object to use</param>
        /// <param name="applicationName">the client name to use for communication</param>
        /// <param name="enableCsp">enable certificate smartcard support</param>
        /// <param name="certificateValidator">object containing the certificate validation implementation</param>
        /// <param name="chainCache">the used chain cache instance</param>
        /// <param name="revocationValidationType">the revocation checking mode to use</param>
        /// <param name="groupId">The group id to whitelist</param>
        public ServiceProxy(
            string restUrl, 
            X509Certificate2 clientCertificate, 
            ILogger logger, 
            string applicationName, 
            bool enableCsp,
            ICertificateValidator certificateValidator,
            IChainCache chainCache,
            RevocationValidationType revocationValidationType,
            Guid groupId)
            : base(
                  restUrl, 
                  clientCertificate, 
                  logger, 
                  applicationName, 
                  enableCsp,
                  certificateValidator,
                  chainCache,
                  revocationValidationType,
                  groupId)
        {
        }
        #endregion Constructors
        #region Overrides of WebServiceProxyBase
        /// <summary>Method to process responses</summary>
        /// <param name="eventResponse">Deserialized response</param>
        public override void ProcessEventResponse(EventResponse eventResponse)
        {
            // The payload is written back to JSON text so it can be read again as the concrete
            // response class for its event type. Serializing uses the default options, and
            // deserializing uses the shared serializer options.
            var objectString = JsonSerializer.Serialize(eventResponse.Data);
            // The parsed type alone selects the branch below. A type with no matching case falls
            // through the switch without any handler call.
            var eventResponseType = ParseEnum(eventResponse);

            switch (eventResponseType)
            {
                // Opened-session events carry the signer's certificates, attributes, metadata and
                // certificate chain. They are turned into a SecureElement plus a small property
                // map for HandleSessionOpened.
                case EventResponseType.SessionOpenedResponse:
                {
                    // Deserialize yields null for a JSON null payload, and the event is then
                    // dropped without reporting anything. The same check guards every branch
                    // below.
                    var sessionResponse = JsonSerializer.Deserialize<SessionOpenedResponse>(objectString, this._jsonSerializerOptions);
                    if (sessionResponse == null)
                        return;

                    // Each signer certificate is copied into an SDK Certificate with its raw bytes
                    // and key usage. The same certificate, attribute and metadata mapping is
                    // repeated in RetrieveSecureElement and RetrieveSession, so a change to how a
                    // SecureElement is built must be made in all three places.
                    var signerCertificates = new List<Certificate>();
                    foreach (var signerClientCertificate in sessionResponse?.SignerClientCertificates)
                    {
                        signerCertificates.Add(
                            new Certificate(
                                signerClientCertificate.RawData, 
                                signerClientCertificate.KeyUsage
                            )
                        );
                    }

                    // Each signer attribute keeps its content, domain URA and certificate type.
                    // Its value pairs are then copied one by one into the new attribute's Values.
                    var attributes = new List<Client.Sdk.Core.Types.Attribute>();
                    foreach (var signerAttribute in sessionResponse?.SignerAttributes)
                    {
                        var attribute = new Client.Sdk.Core.Types.Attribute()
                        {
                            Content = signerAttribute.Content,
                            URA = signerAttribute.DomainURA,
                            Type = signerAttribute.CertificateType
                        };

                        foreach (var attributeValue in signerAttribute.Values)
                        {
                            attribute.Values.Add(attributeValue.Key, attributeValue.Value);
                        }

                        attributes.Add(attribute);
                    }

                    // Metadata pairs are copied into a new dictionary, which the SecureElement
                    // receives instead of the response's own collection.
                    var signerMetaData = new Dictionary<string, string>();
                    foreach (var metaData in sessionResponse?.MetaData)
                    {
                        signerMetaData.Add(metaData.Key, metaData.Value);
                    }

                    var secureElement = new SecureElement(
                        signerMetaData,
                        signerCertificates,
                        attributes
                    );

                    // The three keys are always present, but a value is kept only if it parses as
                    // a number; otherwise the key maps to an empty string. For example, a
                    // signerUzi of "123456789" is stored as is, while "abc" or null is stored as
                    // "".
                    Dictionary<string, string> sessionProperties = new Dictionary<string, string>();
                    sessionProperties.Add("CyroRoId", IsNumeric(sessionResponse.signerName) ? sessionResponse.signerName : string.Empty);
                    // The URA gets one more check: an eight-character all-zero URA parses as
                    // numeric but is treated as absent and stored as an empty string, the same as
                    // a missing one.
                    sessionProperties.Add("Ura", IsNumeric(sessionResponse.sessionUra) && sessionResponse.sessionUra != "00000000" ? sessionResponse.sessionUra : string.Empty);
                    sessionProperties.Add("UziNumber", IsNumeric(sessionResponse.signerUzi) ? sessionResponse.signerUzi : string.Empty);

                    // Every handler call in this method gets a freshly generated invocation id, so
                    // it cannot be matched by that id to an earlier outgoing call.
                    this.HandleSessionOpened(
                        sessionResponse.SessionId, 
                        Guid.NewGuid(), 
                        secureElement, 
                        sessionResponse.SignerCertificateChain,
                        sessionProperties
                    );

                    break;
                }
                case EventResponseType.SessionClosedResponse:
                {
                    var sessionResponse = JsonSerializer.Deserialize<SessionClosedResponse>(objectString, this._jsonSerializerOptions);
                    if (sessionResponse == null)
                        return;

                    // SignerRequested is the fallback. Nill, SecureElementRemoved, Expired and any
                    // unlisted value leave it unchanged, so only Disconnected and
                    // ApplicationRequested change the reported reason.
                    var sessionClosedReason = SessionClosedReason.SignerRequested;
                    switch (sessionResponse.Reason)
                    {
                        case Session.SessionClosedReason.SignerRequested:
                            sessionClosedReason = SessionClosedReason.SignerRequested;
                            break;
                        case Session.SessionClosedReason.Disconnected:
                            sessionClosedReason = SessionClosedReason.Disconnected;
                            break;
                        case Session.SessionClosedReason.ApplicationRequested:
                            sessionClosedReason = SessionClosedReason.ApplicationRequested;
                            break;
                        case Session.SessionClosedReason.Nill:
                            break;
                        case Session.SessionClosedReason.SecureElementRemoved:
                            break;
                        case Session.SessionClosedReason.Expired:
                            break;
                    }

                    this.HandleSessionClosed(sessionResponse.SessionId, Guid.NewGuid(), sessionClosedReason);
                    break;
                }
                case EventResponseType.SessionOpenFailedResponse:
                {
                    var sessionResponse = JsonSerializer.Deserialize<SessionOpenFailedResponse>(objectString, this._jsonSerializerOptions);
                    if (sessionResponse == null)
                        return;

                    // Only three statuses are mapped: Cancelled to Cancelled, Expired to Timeout
                    // and Disconnected to Disconnected. Every other status is reported as
                    // OtherTechnicalError.
                    var sessionOpenCancelledReason = SessionOpenCancelledReason.OtherTechnicalError;
                    switch(sessionResponse.Status)
                    {
                        case SessionStatus.Cancelled:
                            sessionOpenCancelledReason = SessionOpenCancelledReason.Cancelled;
                            break;

                        case SessionStatus.Expired:
                            sessionOpenCancelledReason = SessionOpenCancelledReason.Timeout;
                            break;

                        case SessionStatus.Disconnected:
                            sessionOpenCancelledReason = SessionOpenCancelledReason.Disconnected;
                            break;
                    }

                    // A failed open is reported through HandleSessionCancelled with the session id
                    // from the event. This is the same handler OpenDetachedSession uses for its
                    // technical errors.
                    this.HandleSessionCancelled(sessionResponse.SessionId, Guid.NewGuid(), sessionOpenCancelledReason);
                    break;
                }
                case EventResponseType.TransactionFailedResponse:
                {
                    var transactionFailedResponse = JsonSerializer.Deserialize<TransactionFailedResponse>(objectString, this._jsonSerializerOptions);
                    if (transactionFailedResponse == null)
                        return;

                    // OtherTechnicalError is the fallback. Cancelled and Rejected both map to
                    // Cancelled, SessionClosed and SessionUnknownOrClosed both map to
                    // SessionClosed, Expired maps to Timeout, InvalidSignature to SignatureInvalid
                    // and UnknownSigner to SecureElementMissing. ValidSignature, SessionOpen,
                    // Responded, Signed and Stopped keep the fallback.
                    var transactionCancelledReason = TransactionCancelledReason.OtherTechnicalError;
                    switch(transactionFailedResponse.Status)
                    {
                        case SignRequestStatus.ValidSignature:
                            break;
                        case SignRequestStatus.InvalidSignature:
                            transactionCancelledReason = TransactionCancelledReason.SignatureInvalid;
                            break;
                        case SignRequestStatus.Cancelled:
                            transactionCancelledReason = TransactionCancelledReason.Cancelled;
                            break;
                        case SignRequestStatus.Rejected:
                            transactionCancelledReason = TransactionCancelledReason.Cancelled;
                            break;
                        case SignRequestStatus.Expired:
                            transactionCancelledReason = TransactionCancelledReason.Timeout;
                            break;
                        case SignRequestStatus.SessionClosed:
                            transactionCancelledReason = TransactionCancelledReason.SessionClosed;
                            break;
                        case SignRequestStatus.SessionOpen:
						    break;
                        case SignRequestStatus.UnknownSigner:
                            transactionCancelledReason = TransactionCancelledReason.SecureElementMissing;
                            break;
                        case SignRequestStatus.Responded:
                            break;
                        case SignRequestStatus.Signed:
					        break;
                        case SignRequestStatus.Stopped:
                            break;
                        case SignRequestStatus.SessionUnknownOrClosed:
                            transactionCancelledReason = TransactionCancelledReason.SessionClosed;
                            break;
                    }
                    var transactionId = transactionFailedResponse.TransactionId;
                    var sessionId = transactionFailedResponse.SessionId;

                    // A transaction recorded by the local SubmitBag overload goes to the internal
                    // handler and is then forgotten; any other transaction goes to the public
                    // handler. The entry is removed only after the handler returns, so the id
                    // still counts as local during that call.
                    if (this._localTransactions.ContainsKey(transactionId))
                    {
                        this.HandleInternalTransactionCancelled(sessionId, Guid.NewGuid(), transactionId, transactionCancelledReason);
                        this._localTransactions.TryRemove(transactionId, out _);
                    }
                    else
                    {
                        this.HandleTransactionCancelled(sessionId, Guid.NewGuid(), transactionId, transactionCancelledReason);
                    }

                    break;
                }
                case EventResponseType.TransactionFinishedResponse:
                {
                    var transactionResponse = JsonSerializer.Deserialize<TransactionFinishedResponse>(objectString, this._jsonSerializerOptions);
                    if (transactionResponse == null)
                        return;

                    var sessionId = transactionResponse.SessionId;
                    var transactionId = transactionResponse.TransactionId;
                    // The bag is keyed by the transaction id from the event. It is filled from the
                    // response's entries in the order they are enumerated.
                    var signedDataBag = new SignedDataBag(transactionId);
                    foreach (var signedDataBagItem in transactionResponse.SignedDataBag)
                    {
                        var signedDataContent = signedDataBagItem.Value;
                        // A null entry is skipped; the transaction is still reported as finished
                        // with the other entries.
                        if (signedDataContent == null) 
                            continue;
                        signedDataBag.Add(
                            new SignedData(
                                signedDataContent.Id, 
                                signedDataContent.SignDataRequestId, 
                                signedDataContent.Data,
                                signedDataContent.ReferenceId
                            )
                        );
                    }
                    
                    // Routing works as for failed transactions: the local set decides between the
                    // internal and the public finished handler. A local entry is removed once
                    // reported, so a later finished or failed event with the same id would go to
                    // the public handler.
                    if (this._localTransactions.ContainsKey(transactionId))
                    {
                        HandleInternalTransactionFinished(sessionId, Guid.NewGuid(), transactionId, signedDataBag);
                        this._localTransactions.TryRemove(transactionId, out _);
                    }
                    else
                    {
                        this.HandleTransactionFinished(sessionId, Guid.NewGuid(), transactionId, signedDataBag);
                    }
                    break;
                }
                // Only the entry id is passed on, and no session id is reported with it.
                case EventResponseType.DataEntrySubmittedResponse:
                    var dataEntrySubmittedResponse = JsonSerializer.Deserialize<DataEntrySubmittedResponse>(objectString, this._jsonSerializerOptions);
                    if (dataEntrySubmittedResponse == null)
                        return;

                    this.HandleDataEntrySubmitted(Guid.NewGuid(), dataEntrySubmittedResponse.Id);
                    break;
                // Submitted-transaction and heartbeat events are accepted but cause no handler
                // call.
                case EventResponseType.TransactionSubmittedResponse:
                    break;
                case EventResponseType.HeartbeatResponse:
                    break;
            }
        }

        /// <summary>
        /// Sees if the string passed is numeric
        /// </summary>
        /// <param name="input">Input string</param>
        /// <returns>If it is numeric</returns>
        private bool IsNumeric(string input)
        {
            // Null, empty or whitespace-only input is never numeric, so TryParse never sees it.
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // NumberStyles.Any with the invariant culture accepts more than plain digits: signs, a
            // decimal point, thousands separators, exponents and surrounding whitespace all pass.
            // So "1,234", "-5" and "1e3" count as numeric, while "12a" does not.
            return double.TryParse(
                input,
                System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, 
                out _
            );
        }

        /// <summary>
        /// Used as a set of transaction ids, with the same id as key and value. SubmitBag adds to
        /// it, and ProcessEventResponse reads and removes from it. The concurrent dictionary allows
        /// adds and removals from different threads without extra locking. An id stays here until a
        /// finished or failed event for it is processed.
        /// </summary>
        private ConcurrentDictionary<Guid, Guid> _localTransactions = new ConcurrentDictionary<Guid, Guid>();
        /// <summary>Indicates whether a Secure Element is inserted</summary>
        public override bool IsSecureElementInserted => throw new NotImplementedException();

        /// <summary>Indicates if the system is "busy".</summary>
        /// <remarks>
        /// Answers the question if the system busy.<br />
        /// This could be doing operations with the Secure Element which is allowed while waiting for responses from the service.
        /// </remarks>
        public override bool IsSecureElementReady => throw new NotImplementedException();

        /// <summary>Method to Retrieve the Secure Element Data.</summary>
        /// <remarks>
        /// Retrieves the Secure Element Data<br />
        /// Decoupled answer:<br />
        /// <see cref="IResponseService.SecureElementRetrieved" /> if the retrieval of the Secure Element was successful.<br />
        /// <see cref="IResponseService.SecureElementRetrieveCancelled" /> if the retrieval of the Secure Element was not successful.<br />
        /// </remarks>
        /// <param name="sessionId">The id of the session</param>
        /// <param name="invocationId">This invocation id</param>
        public override void RetrieveSecureElement(Guid sessionId, Guid invocationId)
        {
            // An empty session id is answered at once with a Disconnected cancellation, through
            // the handler rather than an exception, and no request is made.
            if (sessionId == Guid.Empty)
            {
                this.HandleSecureElementRetrieveCancelled(sessionId, invocationId, SecureElementRetrieveCancelledReason.Disconnected);
                return;
            }

            // This is the same GET as RetrieveSession, and .Result blocks the calling thread until
            // the response and then its body are read. The body is read before the status check so
            // that it can be logged on failure.
            var response = this._restClient.GetAsync($"{_restUrl}/v1/sessions/{sessionId}").Result;
            var responseContent = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                // The extra description is added only when the body contains
                // OperatorNotAuthenticated. Any failure, whatever its code, is reported as
                // OtherTechnicalError.
                var description = $"{(responseContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"RetrieveSecureElement({sessionId}) ResponseContent: {responseContent} {description}");
                this.HandleSecureElementRetrieveCancelled(sessionId, invocationId, SecureElementRetrieveCancelledReason.OtherTechnicalError);
                return;
            }

            // On success the session body is mapped into a SecureElement as in the session-opened
            // event branch. It is reported with the caller's own session and invocation ids.
            var sessionResponse = JsonSerializer.Deserialize<SessionOpenedResponse>(responseContent, this._jsonSerializerOptions);

            var signerCertificates = new List<Certificate>();
            foreach (var signerClientCertificate in sessionResponse?.SignerClientCertificates)
            {
                signerCertificates.Add(
                    new Certificate(
                        signerClientCertificate.RawData, 
                        signerClientCertificate.KeyUsage
                    )
                );
            }

            var attributes = new List<Client.Sdk.Core.Types.Attribute>();
            foreach (var signerAttribute in sessionResponse?.SignerAttributes)
            {
                var attribute = new Client.Sdk.Core.Types.Attribute()
                {
                    Content = signerAttribute.Content,
                    URA = signerAttribute.DomainURA,
                    Type = signerAttribute.CertificateType
                };

                foreach (var attributeValue in signerAttribute.Values)
                {
                    attribute.Values.Add(attributeValue.Key, attributeValue.Value);
                }

                attributes.Add(attribute);
            }

            var signerMetaData = new Dictionary<string, string>();
            foreach (var metaData in sessionResponse?.MetaData)
            {
                signerMetaData.Add(metaData.Key, metaData.Value);
            }

            var secureElement = new SecureElement(
                signerMetaData,
                signerCertificates,
                attributes
            );

            this.HandleSecureElementRetrieved(
                sessionId,
                invocationId,
                secureElement
            );
        }

        /// <summary>Method to open an attached session.</summary>
        /// <inheritdoc />
        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin)
        {
            // Attached sessions are not opened by this proxy: the call is answered at once with an
            // ApplicationRequested cancellation, and no request is sent.
            this.HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.ApplicationRequested);
        }

        /// <summary>Method to initialize a detached session. This starts the session process.</summary>
        /// <inheritdoc />
        public override void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura)
        {
            // With default System.Text.Json settings the JSON keys keep these Pascal-case names.
            // Description is always sent as an empty string.
            var initializeRequest = new
            {
                Application = this._applicationName,
                Description = "",
                Ura = ura
            };

            // Null values are left out, so a null URA gives a body with only Application and
            // Description instead of a "Ura": null entry.
            var data = JsonSerializer.Serialize(initializeRequest, new JsonSerializerOptions()
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            
            // Posting to the initialize endpoint starts the detached session under the session id
            // chosen by the caller.
            var response = this._restClient.PostAsync($"{_restUrl}/v1/sessions/{sessionId}/initialize",
                new StringContent(data, Encoding.UTF8, "application/json")).Result;
            var responseContent = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                var description = $"{(responseContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"OpenDetachedSession ({sessionId}) ResponseContent: {responseContent} {description}");
                // A body containing OperatorNotAuthorized is reported through
                // HandleSessionOpenCancelled with that reason. Any other failure goes through
                // HandleSessionCancelled as OtherTechnicalError.
                if (responseContent.Contains(OperatorNotAuthorized))
                    this.HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.OperatorNotAuthorized);
                else
                    this.HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.OtherTechnicalError);

                return;
            }

            // The success body carries a nonce and its instant, which are handed to
            // HandleSessionInitialized. SubmitSignedNonce posts a signature for the same session
            // to that session's nonce endpoint.
            var nonceResponse = JsonSerializer.Deserialize<InitializeSessionResponse>(responseContent, this._jsonSerializerOptions);

            this.HandleSessionInitialized(sessionId, invocationId, nonceResponse.Nonce, nonceResponse.Instant);
        }

        /// <summary>Method to open an attached session using a specific certificate.</summary>
        /// <inheritdoc />
        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
        {
            // Answered the same way as the PIN overload: an immediate ApplicationRequested
            // cancellation with no request sent.
            this.HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.ApplicationRequested);
        }

        /// <summary>Method to close a session.</summary>
        /// <inheritdoc />
        public override void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason)
        {
            // The close is posted with no body. On success nothing is reported from here, and on
            // failure the body is only logged, so no handler call follows either way.
            var closeResponse = this._restClient.PostAsync(
                $"{_restUrl}/v1/sessions/{sessionId}/close", 
                null).Result;
            var closeResponseContent = closeResponse.Content.ReadAsStringAsync().Result;
            if (!closeResponse.IsSuccessStatusCode)
            {
                var description = $"{(closeResponseContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"CloseSession ({sessionId}) ResponseContent: {closeResponseContent} {description}");
                return;
            }
        }

        /// <summary>
        /// Submit a SignDataRequestBag for asynchronous execution 
        /// </summary>
        /// <param name="sessionId">The id of the session</param>
        /// <param name="invocationId">This invocation id</param>
        /// <param name="transactionId">The transaction id</param>
        /// <param name="signDataRequestBag">The SignDataRequestBag instance to execute</param>
        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            // NonRepudiation is not sent as a filter value. It is swapped for DigitalSigning and
            // marked with a "nonrepudiation" = "true" property before serialization, so the
            // request carries DigitalSigning plus that property.
            if (signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter == CertificateKeyUsageFilter.NonRepudiation)
            {
                signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.DigitalSigning;
                signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.Add("nonrepudiation", "true");
            }
            // This overload serializes the request against a session id; the signerUserName
            // overload below targets a user instead.
            var postRequest = SignDataRequestBagExtension.Serialize(sessionId, transactionId, signDataRequestBag);
            var signDataResponse = this._restClient.PostAsync(
                $"{_restUrl}/v1/transactions", 
                new StringContent(postRequest, Encoding.UTF8, "application/json")).Result;
            var signDataResponseContent = signDataResponse.Content.ReadAsStringAsync().Result;
            // Once the response has arrived, the swap is undone whatever the status: the property
            // is removed and the filter set back to NonRepudiation. Example: a bag with
            // NonRepudiation is sent as DigitalSigning with the property, and leaves this method
            // with NonRepudiation and no property again.
            if (signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.ContainsKey("nonrepudiation") && signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag["nonrepudiation"] == "true")
            {
                signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.Remove("nonrepudiation");
                signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.NonRepudiation;
            }
            if (!signDataResponse.IsSuccessStatusCode)
            {
                // A failed post is reported as OtherTechnicalError for the transaction. A
                // successful post calls no handler here; finished and failed results for the
                // transaction are reported from ProcessEventResponse.
                this.HandleTransactionCancelled(sessionId, transactionId, TransactionCancelledReason.OtherTechnicalError);

                var description = $"{(signDataResponseContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"SubitBag ({invocationId}|{sessionId}|{transactionId}) ResponseContent: {signDataResponseContent} {description}");
                return;
            }
        }

        /// <summary>
        /// Submit a SignDataRequestBag for asynchronous execution 
        /// </summary>
        /// <param name="sessionId">The id of the session</param>
        /// <param name="invocationId">This invocation id</param>
        /// <param name="transactionId">The transaction id</param>
        /// <param name="signDataRequestBag">The SignDataRequestBag instance to execute</param>
        /// <param name="local">Is the transaction local</param>
        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag, bool local)
        {
            // Only a local submission records the transaction id before it hands over to the
            // session overload. That record is what later routes the transaction's finished or
            // failed event to the internal handlers.
            if (local)
            {
                // TryAdd leaves an existing entry untouched, so submitting the same transaction id
                // twice keeps one entry, which the first matching event removes.
                _localTransactions.TryAdd(transactionId, transactionId);
                this.SubmitBag(sessionId, invocationId, transactionId, signDataRequestBag);
            }
        }

        /// <summary>Method to submit a sign bag transaction.</summary>
        /// <inheritdoc />
        public override void SubmitBag(string signerUserName, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            // This is the same temporary NonRepudiation swap as in the session overload, and it is
            // undone after the request below.
            if (signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter == CertificateKeyUsageFilter.NonRepudiation)
            {
                signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.DigitalSigning;
                signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.Add("nonrepudiation", "true");
            }
            
            // The request is serialized against the signer's user name rather than a session id.
            var postRequest = SignDataRequestBagExtension.Serialize(signerUserName, transactionId, signDataRequestBag);
            var signDataResponse = this._restClient.PostAsync(
                $"{_restUrl}/v1/transactions", 
                new StringContent(postRequest, Encoding.UTF8, "application/json")).Result;
            var signDataResponseContent = signDataResponse.Content.ReadAsStringAsync().Result;
            if (signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.ContainsKey("nonrepudiation") && signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag["nonrepudiation"] == "true")
            {
                signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.Remove("nonrepudiation");
                signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.NonRepudiation;
            }
            if (!signDataResponse.IsSuccessStatusCode)
            {
                var description = $"{(signDataResponseContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"SubitBag ({invocationId}|{signerUserName}|{transactionId}) ResponseContent: {signDataResponseContent} {description}");
                // With no session at hand, the cancellation is reported with Guid.Empty as session
                // id. Unlike the session overload, this one logs the error before calling the
                // handler.
                this.HandleTransactionCancelled(Guid.Empty, transactionId, TransactionCancelledReason.OtherTechnicalError);
                return;
            }
            
            var jsonResponse = JsonSerializer.Deserialize<Dictionary<string, Guid>>(signDataResponseContent, this._jsonSerializerOptions);
        }

        /// <summary>
        /// Method to initialize the local cache
        /// </summary>
        /// <param name="invocationId">The invocation id</param>
        public override void InitializeCaches(Guid invocationId)
        {
            throw new NotImplementedException("Not Implemented");
        }

        /// <summary>Method to checkout a session and prove you own the private key and a nonce was provided previously.</summary>
        /// <inheritdoc />
        public override void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce)
        {
            // The JSON property named nonce carries the signature, not the nonce. The plain nonce
            // is only passed on to HandleSessionSigned.
            var signedNonce = new
            {
                nonce = signature
            };

            // Default options are used, so the key stays the lowercase "nonce" exactly as written.
            var data = JsonSerializer.Serialize(signedNonce);
            var response = this._restClient.PostAsync(
                $"{_restUrl}/v1/sessions/{sessionId}/nonce", 
                new StringContent(data, Encoding.UTF8, "application/json")).Result;
            var responseContent = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                var description = $"{(responseContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"SubmitSignedNonce ({sessionId}) ResponseContent: {responseContent} {description}");
                // A rejected signature post is reported through HandleSessionOpenCancelled as
                // OtherTechnicalError.
                this.HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.OtherTechnicalError);
                return;
            }

            // The instant passed on is this machine's current UTC time, not a time taken from the
            // response.
            this.HandleSessionSigned(sessionId, invocationId, nonce, DateTime.UtcNow);
        }

        /// <summary>Retrieve an existing session</summary>
        /// <inheritdoc />
        public override void RetrieveSession(Guid sessionId, Guid invocationId)
        {
            // Unlike RetrieveSecureElement, the session id is not checked first; it is put into
            // the URL as given.
            var response = this._restClient.GetAsync($"{_restUrl}/v1/sessions/{sessionId}").Result;
            var responseContent = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                var description = $"{(responseContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"RetrieveSession ({sessionId}) ResponseContent: {responseContent} {description}");
                // Any failed lookup is reported as NoSessionExceptionReceived, whatever the status
                // code.
                this.HandleRetrieveSessionCancelled(sessionId, invocationId, SessionRetrieveCancelledReason.NoSessionExceptionReceived);
                return;
            }

            // The session body is mapped into a SecureElement the same way as in
            // RetrieveSecureElement and the session-opened event.
            var sessionResponse = JsonSerializer.Deserialize<SessionOpenedResponse>(responseContent, this._jsonSerializerOptions);

            var signerCertificates = new List<Certificate>();
            foreach (var signerClientCertificate in sessionResponse.SignerClientCertificates)
            {
                signerCertificates.Add(
                    new Certificate(
                        signerClientCertificate.RawData, 
                        signerClientCertificate.KeyUsage
                    )
                );
            }

            var attributes = new List<Client.Sdk.Core.Types.Attribute>();
            foreach (var signerAttribute in sessionResponse?.SignerAttributes)
            {
                var attribute = new Client.Sdk.Core.Types.Attribute()
                {
                    Content = signerAttribute.Content,
                    URA = signerAttribute.DomainURA,
                    Type = signerAttribute.CertificateType
                };

                foreach (var attributeValue in signerAttribute.Values)
                {
                    attribute.Values.Add(attributeValue.Key, attributeValue.Value);
                }

                attributes.Add(attribute);
            }

            var signerMetaData = new Dictionary<string, string>();
            foreach (var metaData in sessionResponse?.MetaData)
            {
                signerMetaData.Add(metaData.Key, metaData.Value);
            }

            var secureElement = new SecureElement(
                signerMetaData,
                signerCertificates,
                attributes
            );

            this.HandleSessionRetrieved(sessionId, invocationId, secureElement);
        }

        /// <inheritdoc />
        public override bool CanExecute => true;

        /// <summary>Execution mode of this service. All operations will be performed in the default order.</summary>
        /// <inheritdoc />
        public override ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;

        /// <inheritdoc />
        public event NonceInformationRetrievedEventHandler NonceInformationRetrieved;

        /// <inheritdoc />
        public event TransactionSubmittedEventHandler TransactionSubmitted;

        /// <inheritdoc />
        public void AcceptSession(Guid sessionId, Guid invocationId)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public void CancelOpenSession(Guid sessionId, Guid invocationId, SessionOpenCancelledReason reason)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public void RetrieveNonceInformation(Guid invocationId, string nonce, SecureElement secureElement)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public void SubmitSignedBag(Guid sessionId, Guid invocationId, Guid transactionId, SignedDataBag signedDataBag)
        {
            // Not implemented by default
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public void UnregisterConnection(Guid invocationId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Fetch the data entries for a particular {sessionId}
        /// </summary>
        /// <param name="sessionId">The id to fetch the data for</param>
        /// <param name="invocationId">The id of the invocation of this method</param>
        public override void FetchDataEntries(Guid sessionId, Guid invocationId)
        {
            // Lists the data entries of a session. On failure the body is only logged and no
            // handler is called.
            var dataEntryResponse = this._restClient.GetAsync(
                $"{_restUrl}/v1/sessions/{sessionId}/entries").Result;
            var dataEntriesContent = dataEntryResponse.Content.ReadAsStringAsync().Result;
            if (!dataEntryResponse.IsSuccessStatusCode)
            {
                var description = $"{(dataEntriesContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"FetchDataEntries ({sessionId}) ResponseContent: {dataEntriesContent} {description}");
                return;
            }

            var dataEntries = new Dictionary<Guid, DateTime>();
            // The body must be a JSON array of objects, each with an "id" holding a Guid and an
            // "instant" holding a date-time. GetProperty, GetGuid and GetDateTime throw if either
            // is missing or malformed. The document is disposed when the method ends.
            using var jsonDocument = JsonDocument.Parse(dataEntriesContent);
            foreach (var element in jsonDocument.RootElement.EnumerateArray())
            {
                var dataEntryId = element.GetProperty("id").GetGuid();
                var instant = element.GetProperty("instant").GetDateTime();
                // Dictionary.Add throws on a repeated id. An empty array still reaches the
                // handler, as an empty dictionary.
                dataEntries.Add(dataEntryId, instant);
            }

            this.HandleDataEntriesRetrieved(sessionId, invocationId, dataEntries);
        }

        /// <summary>
        /// Fetch a data entry for a particular {sessionId}
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="invocationId">The id of the invocation of this method</param>
        /// <param name="dataEntryId">The data entry to fetch</param>
        public override void FetchDataEntry(Guid sessionId, Guid invocationId, Guid dataEntryId)
        {
            // The entry is fetched by its own id alone; the session id is used only in the log
            // line and the handler call.
            var dataEntryResponse = this._restClient.GetAsync($"{_restUrl}/v1/entries/{dataEntryId}").Result;
            var dataEntryContent = dataEntryResponse.Content.ReadAsStringAsync().Result;
            if (!dataEntryResponse.IsSuccessStatusCode)
            {
                var description = $"{(dataEntryContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"FetchDataEntry({sessionId}) Response: {dataEntryResponse.StatusCode}, ResponseContent: {dataEntryContent} {description}");
                return;
            }
            
            // The body is read as a single DataEntry with the shared serializer options. It is
            // handed to HandleDataEntryRetrieved with the session and entry ids.
            var dataEntry = JsonSerializer.Deserialize<Client.Sdk.DataEntry>(dataEntryContent, this._jsonSerializerOptions);

            this.HandleDataEntryRetrieved(sessionId, invocationId, dataEntryId, dataEntry);
        }

        /// <summary>
        /// Fetch a data entry for a particular {sessionId}
        /// </summary>
        /// <param name="invocationId">The id of this invocation</param>
        /// <param name="dataEntryId">The data entry to fetch</param>
        public override void FetchDataEntry(Guid invocationId, Guid dataEntryId)
        {
            // This sends the same request as the session overload, but the result goes to
            // HandleDataEntryFetched with only the invocation id and the entry. A failure is only
            // logged.
            var dataEntryResponse = this._restClient.GetAsync($"{_restUrl}/v1/entries/{dataEntryId}").Result;
            var dataEntryContent = dataEntryResponse.Content.ReadAsStringAsync().Result;
            if (!dataEntryResponse.IsSuccessStatusCode)
            {
                var description = $"{(dataEntryContent.Contains(OperatorNotAuthenticated) ? $"Description: {OperatorNotAuthenticatedDescription}" : "")}";
                this._logger.LogError($"FetchDataEntry, Response: {dataEntryResponse.StatusCode}, ResponseContent: {dataEntryContent} {description}");
                return;
            }

            var dataEntry = JsonSerializer.Deserialize<Client.Sdk.DataEntry>(dataEntryContent, this._jsonSerializerOptions);
            this.HandleDataEntryFetched(invocationId, dataEntry);
        }

        /// <summary>
        /// Check the pin value of the card
        /// </summary>
        /// <param name="sessionId">The session id</param>
        /// <param name="invocationId">The id of the invocation of this method</param>
        /// <param name="pin">A secure string object containing the pin value</param>
        public override void CheckPin(Guid sessionId, Guid invocationId, SecureString pin)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
