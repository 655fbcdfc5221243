/*
 * Drives the login screen's view model against a fresh DesktopApp for each test, which by default
 * holds the shared UZI test card with PIN "123456". Login sets the PIN, executes the screen's
 * command and blocks until the authentication controller reports a final status. The tests then
 * check the model's Authentication state and the screen's warning text. The "App" collection keeps
 * these tests from running in parallel with the other classes in that collection, since DesktopApp
 * sets a process-wide environment variable and the global service locator.
 */
using System;
using System.Collections.Concurrent;
using System.Security;
using System.Threading.Tasks;
using CommonServiceLocator;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels;
using Xunit;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// The session-mode login screen signs in with the card PIN through the desktop SDK.
    /// </summary>
    [Collection("App")]
    public class AuthenticationTests : IDisposable
    {
        private readonly DesktopApp _app = new DesktopApp();

        public void Dispose() => _app.Dispose();

        /// <summary>
        /// Types the PIN into the login screen and waits for the controller's outcome.
        /// </summary>
        private AuthenticationStatus Login(AuthenticateViewModel screen, string pin)
        {
            // DesktopApp registers the controller as a single instance, so this resolves the one
            // controller of the current app.
            var controller = ServiceLocator.Current.GetInstance<IAuthenticationController>();
            var outcome = new TaskCompletionSource<AuthenticationStatus>();
            controller.AuthenticationStatusChanged += (sender, args) =>
            {
                // Authenticating is passed over, so the task completes with the first final
                // status. TrySetResult ignores any later events.
                if (args.Status != AuthenticationStatus.Authenticating)
                    outcome.TrySetResult(args.Status);
            };

            var secure = new SecureString();
            foreach (var c in pin)
                secure.AppendChar(c);
            screen.Pin = secure;
            // Setting a PIN must enable the confirm button. Otherwise the command below would be
            // run in a state the screen does not allow.
            Assert.True(screen.ConfirmButtonEnabled);
            screen.AuthenticateCommand.Execute(null);

            // Wait returns false after 30 s, so a missing outcome fails the test instead of
            // hanging it. Result below is then already available.
            Assert.True(outcome.Task.Wait(TimeSpan.FromSeconds(30)), "no login outcome");
            return outcome.Task.Result;
        }

        [Fact]
        public void LoginWithTheCardPinAuthenticates()
        {
            // The handler runs on whatever thread raises PropertyChanged, so a concurrent queue
            // collects the names.
            var announced = new ConcurrentQueue<string>();
            _app.Model.Authentication.PropertyChanged += (sender, args) => announced.Enqueue(args.PropertyName);

            var status = Login(new AuthenticateViewModel(), DesktopApp.Pin);

            Assert.Equal(AuthenticationStatus.Authenticated, status);
            // The sign-in guard reads Status, so it is announced with it.
            Assert.Contains(nameof(Authentication.CanAuthenticate), announced);
            Assert.Equal(AuthenticationStatus.Authenticated, _app.Model.Authentication.Status);
            Assert.NotEqual(Guid.Empty, _app.Model.Authentication.SessionId);
            Assert.Equal("123456789", _app.Model.Authentication.UziCertificate.Uzi);
        }

        [Fact]
        public void WrongPinSetsTriesLeftAndTheWarning()
        {
            var screen = new AuthenticateViewModel();

            // "654321" is not DesktopApp.Pin. After this one wrong entry the test expects 2 tries
            // left and the matching warning resource.
            var status = Login(screen, "654321");

            Assert.Equal(AuthenticationStatus.Failed, status);
            Assert.Equal(2, _app.Model.Authentication.TriesLeft);
            Assert.Equal(AuthenticationFailedReason.IncorrectPin, _app.Model.Authentication.FailedReason);
            Assert.Equal(StringResources.msg_incorrect_pin_entry_2_remaining, screen.WarningDisplayText);
        }
    }
}
