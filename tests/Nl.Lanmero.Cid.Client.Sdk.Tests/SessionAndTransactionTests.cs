/*
 * Wires SessionManager and TransactionManager by hand over one SessionStore and InvocationService,
 * with TestServiceProxy as both the service proxy and the proxy factory. The constructor makes a
 * fresh CA, key and card certificate for each test. Tests open a session through the proxy and
 * wait on a ManualResetEventSlim for the public event the managers raise. The proxy's raw events
 * are checked as they come out as public events: parsed certificate fields, identity filled from
 * the certificate, and signed XML tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using VirtualSmartCardReader;
using Xunit;
using Types = Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Tests
{
    /// <summary>
    /// SessionManager and TransactionManager joined as an instance manager joins them, over the
    /// test proxy.
    /// </summary>
    public class SessionAndTransactionTests
    {
        /// <summary>
        /// A SAML assertion with a holder-of-key subject confirmation. The token profiles sign it,
        /// and the result must verify as signed XML.
        /// </summary>
        private const string Assertion =
            "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_a1\" Version=\"2.0\" IssueInstant=\"2026-01-01T00:00:00Z\">" +
            "<saml:Issuer>urn:test:app</saml:Issuer><saml:Subject><saml:NameID>123456789</saml:NameID>" +
            "<saml:SubjectConfirmation Method=\"urn:oasis:names:tc:SAML:2.0:cm:holder-of-key\"></saml:SubjectConfirmation></saml:Subject></saml:Assertion>";

        /// <summary>
        /// The card's key: the proxy signs with it and _card carries its public half, so signatures
        /// verify against _card.
        /// </summary>
        private readonly RSA _key = RSA.Create(2048);
        private readonly X509Certificate2 _card;
        private readonly SessionManager _sessionManager;
        private readonly TransactionManager _transactionManager;

        public SessionAndTransactionTests()
        {
            var ca = new TestCa("UZI-register Zorgverlener CA G3");
            // The certificate is issued for _key rather than a fresh key, so the proxy's
            // signatures match it.
            _card = ca.IssueCard(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1), _key);
            var secureElement = new Types.SecureElement(
                new Dictionary<string, string> { { "ATR", "3B00" }, { "IsPersonalized", "True" } },
                new List<Types.Certificate> { new Types.Certificate(Convert.ToBase64String(_card.RawData), CertificateKeyUsageFilter.DigitalSignature) },
                new List<Types.Attribute>());
            // The identity values are empty. The session test expects UziNumber and Ura to come
            // out filled with values found only in the certificate.
            var identityData = new Dictionary<string, string> { { "CyroRoId", "" }, { "Ura", "" }, { "UziNumber", "" } };
            var proxy = new TestServiceProxy(secureElement, identityData, _key);

            var logger = new FileLogger(LogLevel.None, LogTarget.File, Path.GetTempPath(), "sdk-tests_");
            var invocationService = new InvocationService(logger);
            var sessionStore = new SessionStore();
            var validator = new CertificateValidator(new[] { ca.Certificate }, new ChainCache(), RevocationValidationType.None, true);
            // InitializeEvents ties the proxy's transaction events to the manager before any
            // session is opened.
            _transactionManager = new TransactionManager(invocationService, sessionStore, logger, true);
            _transactionManager.InitializeEvents(proxy);
            // The card certificate together with its private key, loaded from a PFX under
            // CardKey's password, is the client certificate.
            var clientCertificate = new X509Certificate2(CertificateBuilder.ToPfx(_card, _key), CardKey.PfxPassword);
            // The proxy appears twice. The second time it is the factory that a certificate open
            // uses to make its own proxy, which is why the nonce must reach that proxy.
            _sessionManager = new SessionManager(proxy, invocationService, sessionStore, new CertificateParser(), validator, clientCertificate, proxy, _transactionManager, logger);
        }

        /// <summary>
        /// An empty SecureString is enough because the proxy never checks the PIN. The handler is
        /// attached before the open so an early event is not missed.
        /// </summary>
        private SessionOpenedEventArgs OpenSession(out Guid sessionId)
        {
            SessionOpenedEventArgs opened = null;
            var done = new ManualResetEventSlim();
            _sessionManager.SessionOpened += (sender, args) => { opened = args; done.Set(); };
            sessionId = _sessionManager.OpenAttached(new SecureString());
            Assert.True(done.Wait(10000));
            return opened;
        }

        [Fact]
        public void Proxy_session_opened_becomes_public_session_opened_with_fields_and_identity()
        {
            var opened = OpenSession(out var sessionId);

            Assert.Equal(sessionId, opened.SessionId);
            var certificate = opened.SecureElement.AuthenticationCertificate;
            Assert.Equal("123456789", certificate.ParsedFields["UziNumber"]);
            Assert.Empty(certificate.Warnings);
            Assert.Equal("123456789", opened.SecureElement.Identity.Properties["UziNumber"]);
            Assert.Equal("90000123", opened.SecureElement.Identity.Properties["Ura"]);
            var role = Assert.Single(opened.SecureElement.Identity.Roles);
            Assert.Equal("01.015", role.Properties["UziRoleCode"]);
        }

        [Fact]
        public void Certificate_open_submits_the_signed_nonce_to_its_own_proxy()
        {
            // The event is set on either outcome, so a cancellation ends the wait at once and the
            // assertion then fails on a null initialized.
            SessionInitializedEventArgs initialized = null;
            var done = new ManualResetEventSlim();
            _sessionManager.SessionInitialized += (sender, args) => { initialized = args; done.Set(); };
            _sessionManager.SessionOpenCancelled += (sender, args) => done.Set();

            // Opening with a certificate takes the nonce path. SessionInitialized must carry the
            // id returned here.
            var sessionId = _sessionManager.OpenAttached(_card);

            Assert.True(done.Wait(10000));
            Assert.Equal(sessionId, initialized?.SessionId);
        }

        [Theory]
        [InlineData("token-2")]
        [InlineData("token-3")]
        public void Token_bag_is_prepared_signed_and_assembled_into_a_verifying_token(string profile)
        {
            OpenSession(out var sessionId);
            TransactionFinishedEventArgs finished = null;
            var done = new ManualResetEventSlim();
            _transactionManager.TransactionActionFinished += (sender, args) => { finished = args; done.Set(); };
            // Each profile starts as token-2 or token-3. Signing rewrites bag.Profile to hash-1
            // and keeps the requested one in RequestOptions.OriginalProfile, as asserted below.
            var bag = new SignDataRequestBag { HashAlgorithm = "sha-256", Profile = profile };
            bag.Add(new SignDataRequest(Guid.NewGuid(), Assertion));

            var transactionId = _transactionManager.Sign(sessionId, bag);

            Assert.True(done.Wait(10000));
            Assert.Equal(transactionId, finished.TransactionId);
            Assert.Equal("hash-1", bag.Profile);
            Assert.Equal(profile, bag.RequestOptions.OriginalProfile);
            var token = new XmlDocument { PreserveWhitespace = true };
            // Each signed value is an XML token. With one request the loop loads just that one,
            // keeping whitespace so the signed digest still matches.
            foreach (var signedData in finished.SignedDataBag.Values)
                token.LoadXml(signedData.Data);
            var signedXml = new SignedXml(token);
            signedXml.LoadXml((XmlElement)token.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // Checks the signature alone against the card certificate, showing the token was
            // signed with the card key.
            Assert.True(signedXml.CheckSignature(_card, true));
        }

        [Fact]
        public void Sign_on_an_unknown_session_is_cancelled_as_session_closed()
        {
            TransactionCancelledEventArgs cancelled = null;
            var done = new ManualResetEventSlim();
            _transactionManager.TransactionActionCancelled += (sender, args) => { cancelled = args; done.Set(); };

            // A random id names no open session and the bag is empty. The manager cancels with
            // SessionClosed under the id it returned.
            var transactionId = _transactionManager.Sign(Guid.NewGuid(), new SignDataRequestBag());

            Assert.True(done.Wait(10000));
            Assert.Equal(transactionId, cancelled.TransactionId);
            Assert.Equal(TransactionCancelledReason.SessionClosed, cancelled.Reason);
        }
    }
}
