/*
 * Runs copy-card mode and the version check against HTTPS services on localhost, each test on its
 * own CopyCardApp with an empty reader into which the test inserts cards. The copy test follows
 * the full path: UZI card in, PIN login, directory registration, StartCopy, a proof signed on the
 * card, ContinueCopy, the card swapped for a blank one, Generate, then personalisation through
 * PostIssuance, checked in the blank card's file. Workflow results arrive as events, which
 * CopyCardApp.Outcome records, so each step is checked by the type of the last event args. The
 * version test publishes a version by PUT and reads the model's VersionInfo.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Tokens;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels.CopyCard;
using Caliburn.Micro;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using VirtualSmartCardReader;
using Xunit;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// Copy-card mode and the version check. Needs the stand-in servers: run stubs/start-servers.sh first.
    /// </summary>
    [Collection("App")]
    public class CopyCardTests
    {
        /// <summary>
        /// The comparison at the end of the first test uses .Date, so only the day has to survive
        /// registration and retrieval.
        /// </summary>
        private static readonly DateTime BirthDate = new DateTime(1980, 3, 7);

        [Fact]
        public async Task Directory_registers_a_new_user_with_birthdate_and_resumes_the_pending_registration()
        {
            using (var app = new CopyCardApp())
            {
                // Each call gives the card a random nine-digit UZI number, so the directory has no
                // user for it yet and the first RetrieveCurrentUser fails.
                app.InsertUziCard();
                await app.LoginAsync();

                // No user yet: CopyCardBaseViewModel asks for the birth date and registers with it.
                Assert.False((await app.DirectoryClient.RetrieveCurrentUser()).IsSuccess);
                var registered = await app.DirectoryClient.RegisterUserWithUzi(BirthDate);
                Assert.True(registered.IsSuccess);

                // On the next run the user is known and the pending copy registration is resumed.
                var user = await app.DirectoryClient.RetrieveCurrentUser();
                Assert.True(user.IsSuccess);
                Assert.Equal(BirthDate, user.BirthDate.Date);
                var pending = await app.DirectoryClient.RetrieveCurrentUserRegistrations(RegistrationStatus.Pending);
                // Exactly one pending registration must exist, and it has to carry the username
                // and code returned by RegisterUserWithUzi.
                var registration = Assert.Single(pending.Registrations);
                Assert.Equal(StorageType.SmartCard, registration.StorageType);
                Assert.Equal(Origin.CopiedUzi, registration.Origin);
                Assert.Equal(registered.Username, registration.Credentials.Username);
                Assert.Equal(registered.RegistrationCode, registration.Credentials.RegistrationCode);
            }
        }

        [Fact]
        public async Task Copy_card_signs_the_proof_on_the_uzi_card_and_personalises_the_blank_card()
        {
            using (var app = new CopyCardApp())
            {
                // The returned path is kept so the card can be taken out of the reader before the
                // blank card goes in.
                var uziCard = app.InsertUziCard();
                await app.LoginAsync();
                var user = await app.DirectoryClient.RegisterUserWithUzi(BirthDate);

                // A wrong authorisation code: the relay's error reaches StartCopyFailed.
                await app.Workflow.StartCopyAsync(user.Username, "WRONGCODE");
                var refused = Assert.IsType<BlueXWorkflowErrorEventArgs>(app.Outcome);
                Assert.Equal("202", refused.Code);
                Assert.Contains("Authorisation code", refused.Error);

                await app.Workflow.StartCopyAsync(user.Username, user.RegistrationCode);
                var started = Assert.IsType<StartCopySucceededEventArgs>(app.Outcome);

                // The proof as CopyCardBaseViewModel.OnStartCopySucceeded builds it, signed on the card.
                var uzi = app.Model.Authentication.UziCertificate;
                var certificate = app.Model.Authentication.SecureElement.SelectCertificate(CertificateKeyUsageFilter.NonRepudiation);
                // The proof combines the raw non-repudiation certificate, the IssuedAt and
                // UniqueId from the StartCopy result, and the Ura, Uzi and RoleCode of the
                // authentication certificate.
                var proof = new ProofOfOwnership(certificate.RawValue, started.IssuedAt, started.UniqueId, uzi.Ura, uzi.Uzi, uzi.RoleCode);
                // Signing answers through events. This task turns them into one awaitable result,
                // and a failure becomes an exception that the await rethrows.
                var signed = new TaskCompletionSource<DataSignedEventArgs>();
                app.Signing.DataSigned += (sender, args) => signed.TrySetResult(args);
                app.Signing.DataSigningFailed += (sender, args) => signed.TrySetException(new Exception(args.Reason));
                // SignData returns a transaction id at once. The DataSigned event must carry the
                // same id, which the assert two lines down checks.
                var transactionId = app.Signing.SignData(proof.GetSigningInputBytes());
                var signature = await CopyCardApp.Within(signed.Task);
                Assert.Equal(transactionId, signature.TransactionId);
                proof.SetSignature(signature.Signature);

                // A controller made after sign-in signs too, and two proofs signed at once each get
                // their own result.
                var late = new DesktopSigningController();
                var results = new ConcurrentQueue<Guid>();
                var both = new TaskCompletionSource<bool>();
                // The task completes when the second result arrives. The queue is concurrent
                // because the two events may come from different threads.
                late.DataSigned += (sender, args) => { results.Enqueue(args.TransactionId); if (results.Count == 2) both.TrySetResult(true); };
                var ids = new[] { late.SignData(new byte[] { 1 }), late.SignData(new byte[] { 2 }) };
                await CopyCardApp.Within(both.Task);
                // The extra half second lets any further DataSigned event arrive, so an extra or
                // duplicate result would break the equality below.
                await Task.Delay(500);
                // Both sides are sorted because the signatures may complete in either order. Each
                // id must appear exactly once.
                Assert.Equal(ids.OrderBy(id => id), results.OrderBy(id => id));

                await app.Workflow.ContinueCopyAsync(user.Username, started.SessionId, proof.SerializeCompact());
                Assert.IsType<ContinueCopySucceededEventArgs>(app.Outcome);

                // The UZI card out, the blank card in, a new PIN.
                // The new-card screen, shown and left once before: the blank card is reported once.
                TestCards.Remove(uziCard);
                var newCardScreen = new InsertCyroRoCardViewModel();
                var supported = 0;
                newCardScreen.SupportedCardInserted += sender => supported++;
                // The screen is activated, deactivated and activated again before the card goes
                // in. The count of 1 checked below shows the first activation leaves no second
                // report behind.
                await ((IActivate)newCardScreen).ActivateAsync();
                await ((IDeactivate)newCardScreen).DeactivateAsync(false);
                await ((IActivate)newCardScreen).ActivateAsync();
                // Subscribed before the blank card is inserted, so the retrieval event cannot be
                // missed.
                var retrieved = new TaskCompletionSource<bool>();
                app.Get<ISecureElementController>().SecureElementRetrieved += (sender, args) => retrieved.TrySetResult(true);
                var blankCard = await app.InsertBlankCardAsync();
                await CopyCardApp.Within(retrieved.Task);
                Assert.Equal(1, supported);
                // "abc123" is the new PIN that the final assert expects to find on the
                // personalised card.
                await app.Workflow.GenerateAsync(user.Username, started.SessionId, "abc123");
                var generated = Assert.IsType<GenerateSucceededEventArgs>(app.Outcome);
                Assert.False(string.IsNullOrEmpty(generated.Puk));

                // OnAttachPersonalizationSuccess: the card transaction and StartPersonalisation run
                // while the reader service drives the blank card through the websocket.
                Task personalisation = null;
                // The transaction work starts on a pool thread when Attached fires. It begins the
                // card transaction, runs StartPersonalisation and ends the transaction, in that
                // order. The task is stored so it can be awaited once attaching has returned.
                app.PostIssuance.Attached += sender => personalisation = Task.Run(async () =>
                {
                    await app.PostIssuance.BeginTransactionAsync();
                    await app.Workflow.StartPersonalisationAsync(user.Username, started.SessionId);
                    await app.PostIssuance.EndTransactionAsync();
                });
                // Secret comes Base64-encoded and is passed on as its UTF-8 text.
                var secret = Encoding.UTF8.GetString(Convert.FromBase64String(generated.Secret));
                // AttachPersonalizationAsync must return true within the 60 s limit of Within.
                Assert.True(await CopyCardApp.Within(app.PostIssuance.AttachPersonalizationAsync(generated.ReaderName, secret)));
                await CopyCardApp.Within(personalisation);
                Assert.IsType<StartPersonalisationSucceededEventArgs>(app.Outcome);

                // The reader recorded the card commands; the new card holds the chosen PIN.
                var card = VirtualCard.Load(blankCard);
                Assert.NotEmpty(card.Apdus);
                Assert.All(card.Apdus, apdu => Assert.EndsWith("9000", apdu.Response));
                Assert.True(card.IsPersonalized);
                Assert.Equal("abc123", card.Pin);
            }
        }

        [Fact]
        public async Task Version_check_sets_UpdateAvailable_from_the_served_version()
        {
            using (var app = new CopyCardApp())
            {
                // The running version is read as major.minor.build; for 2.5.3 the first publish
                // below serves 2.6.0, which is newer.
                var own = FileVersionInfo.GetVersionInfo(typeof(VersionInfoController).Assembly.Location);
                var current = $"{own.ProductMajorPart}.{own.ProductMinorPart}.{own.ProductBuildPart}";

                await PublishVersion($"{own.ProductMajorPart}.{own.ProductMinorPart + 1}.0", "https://localhost/downloads/next");
                // The first resolve creates the single controller. The assert right after it
                // expects the version check to have run by then, so the publish has to come first.
                var controller = app.Get<IVersionInfoController>();
                Assert.True(app.Model.VersionInfo.UpdateAvailable);
                Assert.Equal("https://localhost/downloads/next", app.Model.VersionInfo.DownloadLink);

                // Publishing the app's own version and checking again must clear UpdateAvailable;
                // the assert follows the call directly.
                await PublishVersion(current, "https://localhost/downloads/current");
                controller.CheckLatestVersion();
                Assert.False(app.Model.VersionInfo.UpdateAvailable);
            }
        }

        /// <summary>Plays the publisher: the version info stand-in serves what is put.</summary>
        private static async Task PublishVersion(string version, string link)
        {
            // The doubled braces give literal braces in the JSON, e.g.
            // {"version":"2.6.0","link":"..."}. EnsureSuccessStatusCode throws on any non-success
            // status.
            using (var client = new HttpClient())
            {
                var body = new StringContent($"{{\"version\":\"{version}\",\"link\":\"{link}\"}}", Encoding.UTF8, "application/json");
                (await client.PutAsync("https://localhost/system-rest/v1/info/app-version", body)).EnsureSuccessStatusCode();
            }
        }
    }
}
