/*
 * Drives the user's authentication state by reacting to session-manager and secure-element events
 * and writing the results into the shared Authentication model from the model container. A session
 * opens only when a password is held and the model reports it can authenticate. It can start from
 * Authenticate or from a later SecureElementReady event. Session-manager outcomes update status,
 * failure reason, tries left and secure element, then raise AuthenticationStatusChanged and, on
 * failure, AuthenticationFailed. The password is cleared and dropped on every failure or close
 * path, so a new Authenticate call is needed after each one.
 */
using System;
using System.Security;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.Sdk;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class AuthenticationController : IAuthenticationController
    {
        private readonly ISessionManager _sessionManager;
        private readonly IModelContainer _modelContainer;

        private readonly Authentication _authentication;

        /// <summary>
        /// Id returned by the last OpenAttached call; CloseSession passes it to the session
        /// manager.
        /// </summary>
        private Guid _sessionId;
        /// <summary>
        /// Held from Authenticate until a failure or close; a non-null value is what IsPasswordSet
        /// reports.
        /// </summary>
        private SecureString _password;

        /// <summary>
        /// Dependencies come from the service locator, so ISessionManager, IModelContainer and
        /// ISecureElementController must be registered before this is constructed.
        /// </summary>
        public AuthenticationController()
        {
            _sessionManager = ServiceLocator.Current.GetInstance<ISessionManager>();
            _modelContainer = ServiceLocator.Current.GetInstance<IModelContainer>();

            var secureElementController = ServiceLocator.Current.GetInstance<ISecureElementController>();

            _authentication = _modelContainer.Authentication;     

            _sessionManager.SessionOpenCancelled += _sessionManager_SessionOpenCancelled;
            _sessionManager.SessionOpened += _sessionManager_SessionOpened;
            _sessionManager.SessionClosed += _sessionManager_SessionClosed;
            _sessionManager.PinCheckVerified += _sessionManager_PinCheckVerified;

            secureElementController.SecureElementRemoved += _secureElementController_SecureElementRemoved;
            secureElementController.SecureElementReady += _secureElementController_SecureElementReady;
            secureElementController.SecureElementRetrieved += _secureElementController_OnSecureElementRetrieved;
        }

        /// <summary>
        /// A failed PIN check closes the session, which also drops the stored password; a passing
        /// check only records Verified.
        /// </summary>
        private void _sessionManager_PinCheckVerified(object sender, PinCheckedEventArgs eventArgs)
        {
            _modelContainer.NonRepudiation.VerifiedStatus = eventArgs.Verified
                ? VerificationStatus.Verified
                : VerificationStatus.NotVerified;

            if (!eventArgs.Verified)
            {
                CloseSession();
            }
        }

        /// <summary>
        /// Stores the retrieved secure element on the model; the opened, closed and cancelled
        /// handlers overwrite it later.
        /// </summary>
        private void _secureElementController_OnSecureElementRetrieved(object sender, SecureElementRetrievedEventArgs eventArgs)
        {
            _authentication.SecureElement = eventArgs.SecureElement;
        }

        /// <summary>
        /// Covers a password entered before the secure element was ready: once ready, the stored
        /// password opens a session without another Authenticate call.
        /// </summary>
        private void _secureElementController_SecureElementReady(object sender, SecureElementReadyEventArgs eventArgs)
        {
            if (IsPasswordSet && _authentication.CanAuthenticate)
            {
                OpenSession();
            }
        }

        /// <summary>
        /// Removing the secure element resets non-repudiation status to None and closes any session
        /// through Unauthenticate.
        /// </summary>
        private void _secureElementController_SecureElementRemoved(object sender, SecureElementRemovedEventArgs eventArgs)
        {
            _modelContainer.NonRepudiation.VerifiedStatus = VerificationStatus.None;

            Unauthenticate();
        }

        public event AuthenticationStatusChangedEventHandler AuthenticationStatusChanged;
        public event AuthenticationFailedEventHandler AuthenticationFailed;

        /// <summary>
        /// Resets every session-related model field, TriesLeft included, and always reports
        /// Unauthenticated.
        /// </summary>
        private void _sessionManager_SessionClosed(object sender, SessionClosedEventArgs eventArgs)
        {
            _authentication.SessionId = Guid.Empty;
            _authentication.FailedReason = null;
            _authentication.Status = AuthenticationStatus.Unauthenticated;
            _authentication.SecureElement = null;
            _authentication.TriesLeft = null;

            AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(AuthenticationStatus.Unauthenticated));
        }

        private void _sessionManager_SessionOpened(object sender, SessionOpenedEventArgs eventArgs)
        {
            // A session that opens while the model reports blocked counts as a failure: the
            // session id is discarded, the password dropped and both events raised with reason
            // Other.
            if (!_authentication.IsBlocked)
            {
                _authentication.SessionId = eventArgs.SessionId;
                _authentication.FailedReason = null;
                _authentication.Status = AuthenticationStatus.Authenticated;
                _authentication.SecureElement = eventArgs.SecureElement;
                _authentication.TriesLeft = null;

                AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(AuthenticationStatus.Authenticated));
            }
            else
            {
                _authentication.SessionId = Guid.Empty;
                _authentication.Status = AuthenticationStatus.Failed;
                _authentication.TriesLeft = null;
                _password?.Clear();
                _password = null;
                _authentication.FailedReason = AuthenticationFailedReason.Other;

                AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(AuthenticationStatus.Failed));
                AuthenticationFailed?.Invoke(this, new EventArgs());
            }
        }

        private void _sessionManager_SessionOpenCancelled(object sender, SessionOpenCancelledEventArgs eventArgs)
        {
            // TriesLeft is cleared first so reasons without a count, such as timeout or an
            // unavailable secure element, leave it null.
            _authentication.Status = AuthenticationStatus.Failed;
            _authentication.SecureElement = null;
            _authentication.TriesLeft = null;
            _password?.Clear();
            _password = null;

            switch (eventArgs.Reason)
            {
                // Maps the reason to remaining attempts: IncorrectPinMaxTriesLeft gives 2,
                // IncorrectPin gives 1, and Locked gives 0 with reason Locked.
                case SessionOpenCancelledReason.IncorrectPinMaxTriesLeft:
                    _authentication.TriesLeft = 2;
                    _authentication.FailedReason = AuthenticationFailedReason.IncorrectPin;
                    break;
                case SessionOpenCancelledReason.IncorrectPin:
                    _authentication.TriesLeft = 1;
                    _authentication.FailedReason = AuthenticationFailedReason.IncorrectPin;
                    break;
                case SessionOpenCancelledReason.Locked:
                    _authentication.TriesLeft = 0;
                    _authentication.FailedReason = AuthenticationFailedReason.Locked;
                    break;
                case SessionOpenCancelledReason.SecureElementNotAvailable:
                    _authentication.FailedReason = AuthenticationFailedReason.SecureElementNotAvailable;
                    break;
                case SessionOpenCancelledReason.Timeout:
                    _authentication.FailedReason = AuthenticationFailedReason.TimedOut;
                    break;
                default:
                    _authentication.FailedReason = AuthenticationFailedReason.Other;
                    break;
            }

            // The status change is raised before AuthenticationFailed, so status listeners see
            // Failed first.
            AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(AuthenticationStatus.Failed));
            AuthenticationFailed?.Invoke(this, new EventArgs());
        }

        public bool IsPasswordSet => _password != null;

        public bool IsBlocked => _authentication.IsBlocked;

        /// <summary>
        /// Ignored while Authenticating or Authenticated. A null password leaves IsPasswordSet
        /// false and opens nothing; otherwise a session opens now if the model allows it, or later
        /// on SecureElementReady.
        /// </summary>
        public void Authenticate(SecureString password)
        {
            if (_authentication.Status == AuthenticationStatus.Unauthenticated || _authentication.Status == AuthenticationStatus.Failed)
            {
                _password = password;

                if (IsPasswordSet && _authentication.CanAuthenticate)
                {
                    OpenSession();
                }
            }
        }

        public void Unauthenticate()
        {
            CloseSession();
        }

        /// <summary>
        /// The password is cleared before Close so a later SecureElementReady cannot reuse it.
        /// Unlike the SessionClosed handler, this raises no status event and leaves SessionId and
        /// TriesLeft unchanged.
        /// </summary>
        private void CloseSession()
        {
            _password?.Clear();
            _password = null;

            _sessionManager?.Close(_sessionId);

            _authentication.FailedReason = null;
            _authentication.Status = AuthenticationStatus.Unauthenticated;
            _authentication.SecureElement = null;
        }

        /// <summary>
        /// Listeners get Authenticating before OpenAttached is called; the SessionOpened and
        /// SessionOpenCancelled handlers set the final status.
        /// </summary>
        private void OpenSession()
        {               
            _authentication.FailedReason = null;
            _authentication.Status = AuthenticationStatus.Authenticating;
            _authentication.SecureElement = null;

            AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(_authentication.Status));

            _sessionId = _sessionManager.OpenAttached(_password);
        }
    }
}
