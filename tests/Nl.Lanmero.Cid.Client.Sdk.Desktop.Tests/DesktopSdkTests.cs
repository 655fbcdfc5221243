/*
 * Runs the desktop SDK end to end against a virtual smart-card reader. Each test creates a
 * temporary folder, may insert a card file there, and initializes the process-wide instance with a
 * configuration that gets that folder. It then drives the session manager, card store, transaction
 * manager or Winscard provider. Events are awaited through TaskCompletionSource or
 * BlockingCollection with a fifteen-second limit, so a missing event fails the test instead of
 * hanging it. Dispose disposes the shared instance and deletes the folder before the next test
 * initializes again.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using VirtualSmartCardReader;
using Xunit;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop.Tests
{
    /// <summary>
    /// The desktop SDK as the Bootstrapper joins it (Initialize, Instance, the managers), on a
    /// virtual reader in a folder of its own with cards from TestCards. One class: the instance
    /// is one per process.
    /// </summary>
    public class DesktopSdkTests : IDisposable
    {
        /// <summary>
        /// Lazy, so the card is built once and shared by every test that inserts one. Each Start
        /// writes it into that test's own folder, and tests then load and change the card through
        /// the returned path.
        /// </summary>
        private static readonly Lazy<VirtualCard> UziCard = new Lazy<VirtualCard>(() => TestCards.CreateUziCard(keySize: 1024));
        /// <summary>
        /// Upper bound for every event wait below. Await and Login fail the test when it runs out.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "desktop-sdk-tests-" + Guid.NewGuid().ToString("N"));
        private string _cardPath;

        public void Dispose()
        {
            // An InvocationException from reaching or disposing the instance is swallowed, so the
            // folder below is still deleted.
            try { ((IDisposable)InstanceManager.Instance()).Dispose(); } catch (InvocationException) { }
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The folder and any card must exist before Initialize. The login tests then find a card
        /// already present, while the store test starts with an empty reader and inserts one later.
        /// </summary>
        private IInstanceManager Start(bool uziCardInserted)
        {
            Directory.CreateDirectory(_folder);
            if (uziCardInserted)
                _cardPath = TestCards.Insert(UziCard.Value, _folder);
            // Certificate and signature validation are both on. Trust problems surface as
            // warnings, and a signature that does not match its certificate can be reported, as
            // the invalid-signature test expects.
            var configuration = new Configuration(LogLevel.Debug, LogTarget.File, _folder, "ZORG-ID_SDK_Service_", _folder)
            {
                EnableCsp = true,
                SignatureValidationOptions = { ValidateCertificates = true, ValidateSignatures = true }
            };
            // Without this CA the card's chain would not end in a trusted root, and the login
            // test's HasWarnings check would fail.
            configuration.TrustedCertificates.Add(TestCards.GetCertificateAuthority());
            InstanceManager.Initialize(configuration, null);
            return InstanceManager.Instance();
        }

        /// <summary>
        /// Copies the PIN characters into a SecureString, the form the session manager's open and
        /// check calls take.
        /// </summary>
        private static SecureString Pin(string pin)
        {
            var secure = new SecureString();
            foreach (var c in pin)
                secure.AppendChar(c);
            return secure;
        }

        /// <summary>
        /// Turns one event into a return value. The subscribe callback receives a setter, attaches
        /// it to the event and starts the action. TrySetResult keeps only the first value, so a
        /// repeat of the event does not throw. The wait is bounded by Wait, and on timeout the
        /// message names the missing event.
        /// </summary>
        private static T Await<T>(Action<Action<T>> subscribe)
        {
            var source = new TaskCompletionSource<T>();
            subscribe(value => source.TrySetResult(value));
            Assert.True(source.Task.Wait(Wait), "event not raised");
            return source.Task.Result;
        }

        /// <summary>
        /// Both handlers are attached before OpenAttached, so an event raised quickly is not
        /// missed. A cancellation faults the task with the reason's name, which the Wait call
        /// rethrows. A refused PIN therefore shows up as an exception rather than as a timeout.
        /// </summary>
        private static SessionOpenedEventArgs Login(ISessionManager sessionManager, string pin, out Guid sessionId)
        {
            var opened = new TaskCompletionSource<SessionOpenedEventArgs>();
            sessionManager.SessionOpened += (s, e) => opened.TrySetResult(e);
            sessionManager.SessionOpenCancelled += (s, e) => opened.TrySetException(new Exception(e.Reason.ToString()));
            sessionId = sessionManager.OpenAttached(Pin(pin));
            Assert.True(opened.Task.Wait(Wait));
            return opened.Task.Result;
        }

        [Fact]
        public void Login_with_the_right_pin_opens_a_session_under_the_returned_id()
        {
            var instance = Start(uziCardInserted: true);

            // The inserted card's PIN is 1234. The id returned here must match the one
            // SessionOpened carries.
            var opened = Login(instance.SessionManager, "1234", out var sessionId);

            Assert.Equal(sessionId, opened.SessionId);
            Assert.Equal("123456789", opened.SecureElement.Identity.Properties["UziNumber"]);
            Assert.Equal("01.015", opened.SecureElement.AuthenticationCertificate.ParsedFields["RoleCode"]);
            Assert.Equal(TestCards.UziPas3Atr, opened.SecureElement.MetaData["ATR"]);
            Assert.False(opened.SecureElement.AuthenticationCertificate.HasWarnings);
            // The card key is bound for TLS once the PIN is verified.
            Assert.True(CspBinding.Certificate.HasPrivateKey);

            // The handler is attached before Close, so the closed event is caught even if it is
            // raised during the call.
            var closed = Await<SessionClosedEventArgs>(set =>
            {
                instance.SessionManager.SessionClosed += (s, e) => set(e);
                instance.SessionManager.Close(sessionId);
            });
            Assert.Equal(sessionId, closed.SessionId);
        }

        [Fact]
        public void Wrong_pins_count_down_to_locked_and_then_the_right_pin_is_refused()
        {
            var sessionManager = Start(uziCardInserted: true).SessionManager;
            var reasons = new System.Collections.Concurrent.BlockingCollection<SessionOpenCancelledReason>();
            sessionManager.SessionOpenCancelled += (s, e) => reasons.Add(e.Reason);

            // Each wrong PIN lowers the card's counter. The first is reported as
            // IncorrectPinMaxTriesLeft, the second as IncorrectPin, and the third as Locked. After
            // that even the right PIN 1234 is refused as Locked, and the card file keeps TriesLeft
            // at 0.
            var expected = new[] { SessionOpenCancelledReason.IncorrectPinMaxTriesLeft, SessionOpenCancelledReason.IncorrectPin, SessionOpenCancelledReason.Locked, SessionOpenCancelledReason.Locked };
            var pins = new[] { "9999", "9999", "9999", "1234" };
            for (var i = 0; i < pins.Length; i++)
            {
                // One attempt at a time: TryTake waits for this attempt's reason before the next
                // PIN is sent, so reasons line up with pins by index.
                sessionManager.OpenAttached(Pin(pins[i]));
                Assert.True(reasons.TryTake(out var reason, Wait));
                Assert.Equal(expected[i], reason);
            }
            Assert.Equal(0, VirtualCard.Load(_cardPath).TriesLeft);
        }

        [Fact]
        public void Inserting_and_removing_a_card_raises_the_events_and_retrieve_reads_it()
        {
            // Started without a card, so the store first reports nothing inserted.
            var store = Start(uziCardInserted: false).SecureElementStore;
            Assert.False(store.IsSecureElementInserted);

            // Writing a blank card file while the reader runs must raise SecureElementReady. The
            // handler reads both flags at that moment.
            var ready = Await<bool>(set =>
            {
                store.SecureElementReady += (s, e) => set(store.IsSecureElementInserted && store.IsSecureElementReady);
                _cardPath = TestCards.Insert(TestCards.CreateBlankCard(), _folder);
            });
            Assert.True(ready);

            // Retrieve reports through SecureElementRetrieved rather than returning a value. The
            // blank card's metadata holds its ATR, and IsPersonalized as the text False.
            var retrieved = Await<SecureElement>(set =>
            {
                store.SecureElementRetrieved += (s, e) => set(e.SecureElement);
                store.Retrieve();
            });
            Assert.Equal(TestCards.BlankCardAtr, retrieved.MetaData["ATR"]);
            Assert.False(bool.Parse(retrieved.MetaData["IsPersonalized"]));

            // Deleting the card file counts as removal. By the time SecureElementRemoved is
            // raised, the store no longer reports a card.
            var removed = Await<bool>(set =>
            {
                store.SecureElementRemoved += (s, e) => set(store.IsSecureElementInserted);
                TestCards.Remove(_cardPath);
            });
            Assert.False(removed);
        }

        [Fact]
        public void Sign_with_digital_signature_uses_the_authentication_key()
        {
            var instance = Start(uziCardInserted: true);
            var opened = Login(instance.SessionManager, "1234", out var sessionId);
            // The SDK is given a ready hash: the base64 SHA-256 of three bytes becomes the request
            // data.
            var hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            var bag = new SignDataRequestBag { HashAlgorithm = "sha-256" };
            // The filter picks the key whose usage is DigitalSignature. The signature must
            // therefore verify under the authentication certificate read at login.
            bag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.DigitalSignature;
            bag.Add(new SignDataRequest(Guid.NewGuid(), Convert.ToBase64String(hash)));

            var finished = Await<TransactionFinishedEventArgs>(set =>
            {
                instance.TransactionManager.TransactionActionFinished += (s, e) => set(e);
                instance.TransactionManager.Sign(sessionId, bag);
            });

            // Only one request was added, so First is its signature. PKCS#1 v1.5 verification
            // against the certificate's public key shows which key signed.
            var signature = Convert.FromBase64String(finished.SignedDataBag.Values.First().Data);
            var certificate = new X509Certificate2(Convert.FromBase64String(opened.SecureElement.AuthenticationCertificate.RawValue));
            Assert.True(((RSA)certificate.PublicKey.Key).VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void A_signature_that_does_not_verify_cancels_the_transaction()
        {
            var instance = Start(uziCardInserted: true);
            // The card signs with its non-repudiation key under the authentication certificate.
            var card = VirtualCard.Load(_cardPath);
            card.Keys[0].Pfx = card.Keys[1].Pfx;
            // The altered card is saved before login, so the reader works from the changed file
            // when the signature is made.
            card.Save(_cardPath);
            Login(instance.SessionManager, "1234", out var sessionId);
            var bag = new SignDataRequestBag { HashAlgorithm = "sha-256" };
            // Thirty-two zero bytes, the length of a SHA-256 hash, are sent as the hash to sign.
            bag.Add(new SignDataRequest(Guid.NewGuid(), Convert.ToBase64String(new byte[32])));

            var cancelled = Await<TransactionCancelledEventArgs>(set =>
            {
                instance.TransactionManager.TransactionActionCancelled += (s, e) => set(e);
                instance.TransactionManager.Sign(sessionId, bag);
            });

            Assert.Equal(TransactionCancelledReason.SignatureInvalid, cancelled.Reason);
        }

        [Fact]
        public void Check_pin_verifies_the_right_pin_and_not_a_wrong_one()
        {
            var sessionManager = Start(uziCardInserted: true).SessionManager;
            Login(sessionManager, "1234", out var sessionId);
            var results = new System.Collections.Concurrent.BlockingCollection<bool>();
            // The handler folds the session id into the result, so an event for another session
            // counts as not verified.
            sessionManager.PinCheckVerified += (s, e) => results.Add(e.Verified && e.SessionId == sessionId);

            // Checks are sent one at a time with a take in between, so the first result belongs to
            // 1234 and the second to 0000.
            sessionManager.CheckPin(sessionId, Pin("1234"));
            Assert.True(results.TryTake(out var right, Wait));
            sessionManager.CheckPin(sessionId, Pin("0000"));
            Assert.True(results.TryTake(out var wrong, Wait));

            Assert.True(right);
            Assert.False(wrong);
        }

        [Fact]
        public void Winscard_provider_reaches_the_card_and_fails_without_one()
        {
            // The Winscard provider is exposed only on the internal interface, reached by casting
            // the instance.
            var provider = ((IInternalInstanceManager)Start(uziCardInserted: true)).WinscardProvider;

            // A cold reset returns the card's ATR, which TestCards keeps as base64.
            Assert.Equal(Convert.FromBase64String(TestCards.UziPas3Atr), provider.ResetIccCold());
            provider.BeginTransaction();
            // The command is sent inside a transaction. The card file records each command as a
            // hex string, which the assertion below compares with these same bytes.
            var response = provider.Transmit(new byte[] { 0x00, 0x20, 0x00, 0x01, 0x04, 0x39, 0x39, 0x39, 0x39 });
            provider.EndTransaction();
            Assert.Equal(new byte[] { 0x63, 0xC2 }, response);
            Assert.Equal("0020000104" + "39393939", VirtualCard.Load(_cardPath).Apdus[0].Command);

            // Deleting the file takes the card away. The one-second pause gives the reader time to
            // notice before Transmit is expected to throw.
            File.Delete(_cardPath);
            System.Threading.Thread.Sleep(1000);
            Assert.Throws<TransmitException>(() => provider.Transmit(new byte[] { 0x00, 0xA4, 0x04, 0x00 }));
        }
    }
}
