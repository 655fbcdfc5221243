/*
 * Drives the PIN entry screen of the authentication step. The confirm button is enabled only for a
 * PIN of 6 to 8 characters while the card is not blocked. AuthenticateCommand raises PinEntered
 * and then passes the PIN to the authentication controller. Results come back as controller and
 * model events. A failure shows a message chosen by the remaining tries and raises IncorrectPin.
 * Success clears the warning. A change to IsBlocked shows the model's warning when the
 * authentication certificate is not yet valid, expired or revoked.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Windows;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Nl.Lanmero.Cid.Client.Sdk;
using Caliburn.Micro;
using CommonServiceLocator;
using Autofac;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels.CopyCard
{
    public class EnterPinViewModel : PropertyChangedBase
    {
        private readonly IAuthenticationController _authenticationController;
        private readonly Authentication _authenticationModel;

        private SecureString _pin;

        internal event PinEnteredEventHandler PinEntered;
        internal event IncorrectPinEventHandler IncorrectPin;
        internal event ClosedEventHandler Closed;

        /// <summary>
        /// Both the controller and the model come from ServiceLocator, so the container must be
        /// configured before this view model is created.
        /// </summary>
        public EnterPinViewModel()
        {
            _authenticationController = ServiceLocator.Current.GetInstance<IAuthenticationController>();
            _authenticationController.AuthenticationFailed += OnAuthenticationFailed;
            _authenticationController.AuthenticationStatusChanged += OnAuthenticationStatusChanged;

            _authenticationModel = ServiceLocator.Current.GetInstance<IModelContainer>().Authentication;
            _authenticationModel.PropertyChanged += OnAuthenticationPropertyChanged;

            AuthenticateCommand = new DelegateCommand<string>(_ => Authenticate());
            CloseCommand = new DelegateCommand<string>(_ => Close());
        }

        public SecureString Pin
        {
            get { return _pin; }
            set
            {
                _pin = value;
                // Only the confirm button's state depends on the PIN, so it is re-evaluated on
                // every change.
                NotifyOfPropertyChange(() => ConfirmButtonEnabled);
            }
        }

        public string WarningDisplayText { get; set; }

        public bool PinInputEnabled => !_authenticationModel.IsBlocked;

        /// <summary>
        /// Example: lengths 5 and 9 give false, lengths 6 and 8 give true, and any length gives
        /// false while the model reports IsBlocked.
        /// </summary>
        public bool ConfirmButtonEnabled
        {
            get
            {
                var minPinLength = 6;
                var maxPinLength = 8;

                return !_authenticationModel.IsBlocked && _pin != null && _pin.Length >= minPinLength && _pin.Length <= maxPinLength;
            }
        }

        private void OnAuthenticationPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Acts only on IsBlocked changes and only when an authentication certificate is known.
            // The view is updated only if that certificate carries one of the three warnings
            // below; otherwise nothing changes.
            if (args.PropertyName == nameof(Authentication.IsBlocked) && _authenticationModel.SecureElement?.AuthenticationCertificate != null)
            {
                if (_authenticationModel.SecureElement.AuthenticationCertificate.Warnings
                        .Contains(CertificateWarning.NotYetValid) ||
                    _authenticationModel.SecureElement.AuthenticationCertificate.Warnings
                        .Contains(CertificateWarning.Expired) ||
                    _authenticationModel.SecureElement.AuthenticationCertificate.Warnings
                        .Contains(CertificateWarning.Revoked))
                {
                    WarningDisplayText = _authenticationModel.WarningDisplayText;

                    NotifyOfPropertyChange(() => PinInputEnabled);
                    NotifyOfPropertyChange(() => ConfirmButtonEnabled);
                    NotifyOfPropertyChange(() => WarningDisplayText);
                }
            }
        }

        private void OnAuthenticationFailed(object sender, EventArgs args)
        {
            // Only 2, 1 or 0 remaining tries set a message. Any other count keeps the previous
            // WarningDisplayText.
            switch (_authenticationModel.TriesLeft)
            {
                case 2:
                    WarningDisplayText = StringResources.msg_copycard_incorrect_pin_2_remaining;
                    break;
                case 1:
                    WarningDisplayText = StringResources.msg_copycard_incorrect_pin_1_remaining;
                    break;
                case 0:
                    WarningDisplayText = StringResources.msg_copycard_incorrect_pin_0_remaining;
                    break;
            }

            // All three are announced because a failure can block the card, which disables both
            // PIN input and the confirm button.
            NotifyOfPropertyChange(() => PinInputEnabled);
            NotifyOfPropertyChange(() => ConfirmButtonEnabled);
            NotifyOfPropertyChange(() => WarningDisplayText);

            // IncorrectPin is raised at background priority, so listeners run after this handler
            // returns and after higher-priority dispatcher work such as rendering the updated
            // warning.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { IncorrectPin?.Invoke(this); }));
        }

        private void OnAuthenticationStatusChanged(object sender, AuthenticationStatusChangedEventArgs args)
        {
            // Clears the warning of an earlier failed attempt once authentication succeeds.
            if (args.Status == AuthenticationStatus.Authenticated)
            {
                WarningDisplayText = string.Empty;
                NotifyOfPropertyChange(() => WarningDisplayText);
            }
        }

        public DelegateCommand<string> AuthenticateCommand { get; }

        private void Authenticate()
        {
            // Raised before Authenticate is called, so its handlers always run before the
            // controller receives the PIN.
            PinEntered?.Invoke(this);

            _authenticationController.Authenticate(Pin);
        }

        public DelegateCommand<string> CloseCommand { get; }

        /// <summary>
        /// Deferred to the dispatcher at background priority. It passes true to Closed, while
        /// FinishedViewModel passes false.
        /// </summary>
        private void Close()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { Closed?.Invoke(this, true); }));
        }
    }
}
