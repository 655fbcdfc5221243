/*
 * Drives the web SDK client end to end against the signer server over HTTPS, with the tests acting
 * as the web application through one shared HttpClient. A class fixture logs a test card in on the
 * desktop SDK once for every test of the class. Each test gets a fresh client instance named
 * DefaultInstance, created in the constructor and disposed after the test. The web application's
 * calls always go to the REST URL. The client retrieves nonces, accepts or cancels sessions and
 * relays sign requests: signing runs from the client's TransactionSubmitted event to the desktop
 * transaction manager and back through Submit. Event waits and status polls share one 30-second
 * limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using VirtualSmartCardReader;
using Xunit;
using Environment = Nl.Lanmero.Cid.Client.Sdk.Environment;

namespace Nl.Lanmero.Cid.Client.Sdk.Web.Tests
{
    /// <summary>
    /// A test card logged in on the desktop SDK (PIN verified, so its key is bound for TLS), as
    /// the app has it before SessionController opens the web client.
    /// </summary>
    public sealed class LoggedInCard : IDisposable
    {
        /// <summary>
        /// A fresh folder under the temp path for each fixture; it holds the inserted card and the
        /// desktop and client logs, and is removed with its contents on dispose.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "web-sdk-tests-" + Guid.NewGuid().ToString("N"));

        public LoggedInCard()
        {
            Directory.CreateDirectory(_folder);
            // The card goes in before the desktop SDK is initialized, and a session is then opened
            // on it with the PIN below.
            TestCards.Insert(TestCards.CreateUziCard(keySize: 1024), _folder);
            // Desktop logs go to files in this folder with the service prefix; the client
            // configuration later writes there too, with its own prefix.
            var configuration = new Desktop.Configuration(LogLevel.Debug, LogTarget.File, _folder, "ZORG-ID_SDK_Service_", _folder) { EnableCsp = true };
            configuration.TrustedCertificates.Add(TestCards.GetCertificateAuthority());
            // Initialize must run before Instance() can return the instance.
            Desktop.InstanceManager.Initialize(configuration, null);
            DesktopInstance = Desktop.InstanceManager.Instance();

            // Subscribing before OpenAttached catches a SessionOpened raised during the call;
            // TrySetResult keeps the first event and ignores repeats.
            var opened = new TaskCompletionSource<SessionOpenedEventArgs>();
            DesktopInstance.SessionManager.SessionOpened += (s, e) => opened.TrySetResult(e);
            var pin = new SecureString();
            foreach (var c in "1234")
                pin.AppendChar(c);
            DesktopInstance.SessionManager.OpenAttached(pin);
            // Blocks up to the shared limit; the session id and secure element are read only after
            // this confirms that the event arrived.
            Assert.True(opened.Task.Wait(WebClientTests.Wait), "PIN login failed");
            // SessionId is the desktop session the card later signs under; SecureElement supplies
            // the authentication certificate and the element passed to nonce retrieval.
            SessionId = opened.Task.Result.SessionId;
            SecureElement = opened.Task.Result.SecureElement;
        }

        public IInstanceManager DesktopInstance { get; }
        public Guid SessionId { get; }
        public SecureElement SecureElement { get; }
        public string Folder => _folder;

        public void Dispose()
        {
            // The desktop instance is disposed first, and then the folder it logs into is deleted
            // recursively.
            DesktopInstance.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// The web SDK client as SessionController joins it, against the stand-in signer server
    /// (stubs/start-servers.sh must have started it); the tests play the web application.
    /// </summary>
    public class WebClientTests : IClassFixture<LoggedInCard>, IDisposable
    {
        /// <summary>
        /// Shared limit for event waits and status polls, also used by the fixture's login.
        /// </summary>
        internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The server the client configuration points at, and the URL of the ZD0 environment.
        /// </summary>
        private const string ServerUri = "https://localhost/signer-rest";
        /// <summary>
        /// Web-application calls always go here, even in the gateway test; it is also the ZD5
        /// environment, which nonce retrieval uses by default.
        /// </summary>
        private const string Url = "https://signer-three.example/signer-rest";
        /// <summary>
        /// ZD1 reaches the server through this gateway with the Web protocol.
        /// </summary>
        private const string GatewayUrl = "https://signer-one.example/application";

        private readonly LoggedInCard _card;
        private readonly IInstanceManager _instance;
        private readonly ISessionClient _sessionClient;
        private readonly ITransactionClient _transactionClient;
        /// <summary>
        /// Static, so one HttpClient serves every test of the class.
        /// </summary>
        private static readonly HttpClient WebApp = new HttpClient();

        public WebClientTests(LoggedInCard card)
        {
            _card = card;
            var environments = new Dictionary<string, Environment>
            {
                { "ZD0", new Environment { Code = "ZD0", Protocol = Protocol.Rest, Url = ServerUri } },
                { "ZD5", new Environment { Code = "ZD5", Protocol = Protocol.Rest, Url = Url } },
                { "ZD1", new Environment { Code = "ZD1", Protocol = Protocol.Web, Url = GatewayUrl } },
            };
            // xUnit builds this class anew for every test, so each test initializes the client
            // again under the same name, and Dispose releases it afterwards.
            InstanceManager.InitializeClient(NewConfiguration(ServerUri), environments, "DefaultInstance");
            _instance = InstanceManager.Instance("DefaultInstance");
            _sessionClient = ((IClientInstanceManager)_instance).SessionClient;
            _transactionClient = ((IClientInstanceManager)_instance).TransactionClient;
        }

        public void Dispose()
        {
            _instance.Dispose();
        }

        [Fact]
        public void Login_request_is_retrieved_by_its_nonce_with_the_application_name()
        {
            // The web application creates the login request; the reply carries the nonce the
            // client looks up and the session id it must report.
            var request = WebAppPost("login-requests", new { applicationName = "Huisartsenpost Test", trusted = true });

            var information = Retrieve((string)request["nonce"]);

            Assert.Equal((Guid)request["sessionId"], information.SessionId);
            Assert.Equal("Huisartsenpost Test", information.ApplicationName);
            Assert.True(information.Trusted);
        }

        [Fact]
        public void Accept_opens_the_session_and_cancel_rejects_another()
        {
            var accepted = Retrieve(NewLoginRequest()).SessionId;
            var rejected = Retrieve(NewLoginRequest()).SessionId;
            // The handler is attached before Accept and Cancel run, and the assertions below
            // expect the first event to be for the rejected session, not the accepted one.
            var cancelled = Await<SessionOpenCancelledEventArgs>(set => _sessionClient.SessionOpenCancelled += (s, e) => set(e), () =>
            {
                _sessionClient.Accept(accepted);
                _sessionClient.Cancel(rejected);
            });

            Assert.Equal(rejected, cancelled.SessionId);
            Assert.Equal(SessionOpenCancelledReason.Cancelled, cancelled.Reason);
            // The server's view must agree: the cancelled request ends as OpenCancelled and the
            // accepted one as Open.
            Assert.Equal("OpenCancelled", (string)WebAppGet("sessions/" + rejected)["status"]);
            Assert.Equal("Open", (string)WebAppGet("sessions/" + accepted)["status"]);
        }

        [Fact]
        public void Sign_request_is_signed_on_the_card_and_verified_by_the_server()
        {
            var sessionId = Open();

            var transaction = SignOnTheCard(sessionId, out var submitted);

            Assert.Equal(sessionId, submitted.SessionId);
            // The sign request in SignOnTheCard sends no nonRepudiation flag and arrives with a
            // DigitalSignature filter; the close test sets the flag and gets NonRepudiation.
            Assert.Equal(CertificateKeyUsageFilter.DigitalSignature, submitted.SignDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter);
            Assert.Equal("Verified", (string)transaction["status"]);
            // The signer subject the server reports must be the subject of the card's
            // authentication certificate, decoded from its Base64 raw value.
            Assert.Equal(new X509Certificate2(Convert.FromBase64String(_card.SecureElement.AuthenticationCertificate.RawValue)).Subject,
                (string)transaction["results"][0]["certificateSubject"]);
        }

        [Fact]
        public void Session_on_a_web_environment_goes_through_the_gateway_from_login_request_to_verified_signature()
        {
            var request = WebAppPost("login-requests", new { applicationName = "Huisartsenpost Web", trusted = true });

            // With ZD1 the client fetches the nonce through the gateway, while the web application
            // still talks to the REST URL directly.
            var information = Retrieve((string)request["nonce"], "ZD1");
            Assert.Equal((Guid)request["sessionId"], information.SessionId);
            Assert.Equal("Huisartsenpost Web", information.ApplicationName);
            _sessionClient.Accept(information.SessionId);
            // Waits for the server to report the session Open before the signing starts.
            Poll("sessions/" + information.SessionId, s => (string)s["status"] == "Open");
            var transaction = SignOnTheCard(information.SessionId, out var submitted);

            Assert.Equal(information.SessionId, submitted.SessionId);
            Assert.Equal("Verified", (string)transaction["status"]);
        }

        [Fact]
        public void Close_by_the_web_application_cancels_open_transactions_and_closes_the_session()
        {
            var sessionId = Open();
            // No card handler is attached here, so the submitted transaction is still open when
            // the session is closed.
            var submitted = Await<TransactionSubmittedEventArgs>(set => _transactionClient.TransactionSubmitted += (s, e) => set(e),
                () => WebAppPost($"sessions/{sessionId}/sign-requests", new { hashAlgorithm = "sha-256", nonRepudiation = true, hashes = new[] { Convert.ToBase64String(new byte[32]) } }));
            Assert.Equal(CertificateKeyUsageFilter.NonRepudiation, submitted.SignDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter);
            // Subscribed before the close, so a TransactionCancelled raised during the close is
            // not missed.
            var cancelled = new TaskCompletionSource<TransactionCancelledEventArgs>();
            _transactionClient.TransactionCancelled += (s, e) => cancelled.TrySetResult(e);

            var closed = Await<SessionClosedEventArgs>(set => _sessionClient.SessionClosed += (s, e) => set(e),
                () => WebAppPost($"sessions/{sessionId}/close", new { }));

            Assert.Equal(sessionId, closed.SessionId);
            // A close by the web application gives ApplicationRequested, and the open transaction
            // is cancelled with reason SessionClosed.
            Assert.Equal(SessionClosedReason.ApplicationRequested, closed.Reason);
            Assert.True(cancelled.Task.Wait(Wait));
            Assert.Equal(TransactionCancelledReason.SessionClosed, cancelled.Task.Result.Reason);
        }

        [Theory]
        [InlineData(ServerUri, Protocol.Rest)]
        [InlineData("https://localhost/application", Protocol.Web)]
        public void Diagnose_reports_the_configured_server_reachable_with_the_card_certificate(string serverUri, Protocol protocol)
        {
            // Each theory row builds a single ZD0 environment: REST at the server URI, or Web at
            // the local application path.
            var environments = new Dictionary<string, Environment> { { "ZD0", new Environment { Code = "ZD0", Protocol = protocol, Url = serverUri } } };
            // A separately named instance, so DefaultInstance, created by the constructor, is left
            // untouched.
            InstanceManager.InitializeClient(NewConfiguration(serverUri), environments, "DiagnoseInstance");
            var instance = InstanceManager.Instance("DiagnoseInstance");

            // Through the gateway the status read starts with a ping echoed by the hub.
            var information = Await<DiagnoseInformationRetrievedEventArgs>(set => instance.DiagnoseProvider.DiagnoseInformationRetrieved += (s, e) => set(e),
                () => instance.DiagnoseProvider.RequestDiagnoseInformation()).DiagnoseInformation;
            // Disposed before the assertions, so a failing assertion does not leave the instance
            // open.
            instance.Dispose();

            Assert.Equal(true, information["ServerReachable"]);
            Assert.Equal("ZD0", information["Environment"]);
            Assert.NotNull(information["ClientCertificate"]);
            // The card's key was presented in the TLS handshake.
            Assert.Equal(information["ClientCertificate"], information["ServerClientCertificate"]);
        }

        #region Helpers
        private Configuration NewConfiguration(string serverUri)
        {
            // The client authenticates with the card's certificate, rebuilt from its Base64 raw
            // value.
            var certificate = new X509Certificate2(Convert.FromBase64String(_card.SecureElement.AuthenticationCertificate.RawValue));
            return new Configuration(serverUri, certificate, "Nl.Lanmero.Cid.Client.App.Net.Desktop")
            {
                LogLevel = LogLevel.Debug,
                LogPath = _card.Folder,
                LogFilePrefix = "ZORG-ID_SDK_Client_",
                EnableCsp = true
            };
        }

        /// <summary>
        /// An untrusted request with a fixed name; only the nonce is kept, and the session id comes
        /// back from Retrieve.
        /// </summary>
        private string NewLoginRequest() => (string)WebAppPost("login-requests", new { applicationName = "Test", trusted = false })["nonce"];

        /// <summary>
        /// Defaults to ZD5, the REST environment at the web application's URL; waits for
        /// NonceInformationRetrieved and returns its information.
        /// </summary>
        private NonceInformation Retrieve(string nonce, string environmentCode = "ZD5")
        {
            return Await<NonceInformationRetrievedEventArgs>(set => _sessionClient.NonceInformationRetrieved += (s, e) => set(e),
                () => _sessionClient.RetrieveNonceInformation(nonce, environmentCode, _card.SecureElement)).NonceInformation;
        }

        private Guid Open()
        {
            // Runs the login request, retrieval and accept, then polls until the server reports
            // Open, so the caller gets a ready session id.
            var sessionId = Retrieve(NewLoginRequest()).SessionId;
            _sessionClient.Accept(sessionId);
            Poll("sessions/" + sessionId, s => (string)s["status"] == "Open");
            return sessionId;
        }

        /// <summary>
        /// As SessionController: the web application asks for a signature, the card session signs
        /// it and it goes back under the server's ids. Returns the transaction once checked.
        /// </summary>
        private JsonNode SignOnTheCard(Guid sessionId, out TransactionSubmittedEventArgs submitted)
        {
            // A SHA-256 hash of a fixed text, sent Base64-encoded in the sign request.
            var hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("te ondertekenen"));
            var transactionManager = _card.DesktopInstance.TransactionManager;
            TransactionSubmittedEventArgs submittedBag = null;
            // Step one: the client raises TransactionSubmitted for the web application's request.
            // The bag is kept and the desktop SDK signs it under the card's session. This handler
            // stays attached until the client instance is disposed.
            _transactionClient.TransactionSubmitted += (s, e) =>
            {
                submittedBag = e;
                transactionManager.Sign(_card.SessionId, e.SignDataRequestBag);
            };
            // Step two: when desktop signing finishes, the signed values, keyed by Id, go back
            // through the client with the transaction id from step one; ToDictionary throws on a
            // duplicate Id.
            EventHandler<TransactionFinishedEventArgs> finished = (s, e) =>
                _transactionClient.Submit(sessionId, new SignedDataBag(e.SignedDataBag.Values.ToDictionary(signedData => signedData.Id), submittedBag.TransactionId));
            // The card session outlives this test's client: its handler goes with the test.
            transactionManager.TransactionActionFinished += finished;

            // Posting the sign request starts the chain; the reply's transactionId is the id the
            // server tracks the transaction under.
            var transactionId = (Guid)WebAppPost($"sessions/{sessionId}/sign-requests", new { hashAlgorithm = "sha-256", hashes = new[] { Convert.ToBase64String(hash) } })["transactionId"];
            // Any status other than Submitted ends the wait, so the caller's assertion decides
            // whether it was Verified.
            var transaction = Poll("transactions/" + transactionId, t => (string)t["status"] != "Submitted");
            transactionManager.TransactionActionFinished -= finished;
            submitted = submittedBag;
            return transaction;
        }

        /// <summary>Subscribes, acts and waits for the first event.</summary>
        private static T Await<T>(Action<Action<T>> subscribe, Action act)
        {
            // TrySetResult keeps the first value and ignores later events; the handler stays
            // subscribed.
            var source = new TaskCompletionSource<T>();
            subscribe(value => source.TrySetResult(value));
            // Subscribing before act catches an event raised synchronously inside act.
            act();
            // On timeout the assertion message names the event type that did not arrive.
            Assert.True(source.Task.Wait(Wait), typeof(T).Name + " not raised");
            return source.Task.Result;
        }

        private static JsonNode WebAppPost(string route, object body)
        {
            // Blocks on the result; routes sit under v1/webapp of the REST URL, and the body is
            // serialized as JSON.
            var response = WebApp.PostAsync($"{Url}/v1/webapp/{route}", new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
            var content = response.Content.ReadAsStringAsync().Result;
            // The response body becomes the failure message, so a rejected request shows the
            // server's reason.
            Assert.True(response.IsSuccessStatusCode, content);
            return JsonNode.Parse(content);
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, so a failed read ends the test with that
        /// exception.
        /// </summary>
        private static JsonNode WebAppGet(string route) => JsonNode.Parse(WebApp.GetStringAsync($"{Url}/v1/webapp/{route}").Result);

        private static JsonNode Poll(string route, Func<JsonNode, bool> until)
        {
            var deadline = DateTime.UtcNow + Wait;
            JsonNode node;
            // Reads at least once, sleeping 100 ms between reads until the condition holds or the
            // deadline passes, and returns the last node either way; if the first read already
            // matches, there is no sleep.
            while (!until(node = WebAppGet(route)) && DateTime.UtcNow < deadline)
                Thread.Sleep(100);
            return node;
        }
        #endregion
    }
}
