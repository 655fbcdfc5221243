using System;
using System.ComponentModel;
using System.Security;
using Caliburn.Micro;
using CommonServiceLocator;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    /// <summary>
    /// Session-mode login screen: collects the card PIN and signs in through the authentication
    /// controller. The warning comes from the shared Authentication model (wrong PIN, blocked card,
    /// certificate not valid).
    /// </summary>
    public class AuthenticateViewModel : PropertyChangedBase
    {
        private const int MinPinLength = 6;
        private const int MaxPinLength = 8;

        private readonly IAuthenticationController _authenticationController;
        private readonly Authentication _authenticationModel;

        private SecureString _pin;

        public AuthenticateViewModel()
        {
            _authenticationController = ServiceLocator.Current.GetInstance<IAuthenticationController>();
            _authenticationController.AuthenticationFailed += OnAuthenticationFailed;

            _authenticationModel = ServiceLocator.Current.GetInstance<IModelContainer>().Authentication;
            _authenticationModel.PropertyChanged += OnAuthenticationPropertyChanged;

            AuthenticateCommand = new DelegateCommand<string>(_ => Authenticate());
        }

        /// <summary>
        /// Set by the view from its PasswordBox; handed to the controller, which clears it.
        /// </summary>
        public SecureString Pin
        {
            get { return _pin; }
            set
            {
                _pin = value;
                NotifyOfPropertyChange(() => ConfirmButtonEnabled);
            }
        }

        public string WarningDisplayText => _authenticationModel.WarningDisplayText;

        public bool PinInputEnabled => !_authenticationModel.IsBlocked;

        public bool ConfirmButtonEnabled =>
            !_authenticationModel.IsBlocked && _pin != null && _pin.Length >= MinPinLength && _pin.Length <= MaxPinLength;

        public DelegateCommand<string> AuthenticateCommand { get; }

        private void Authenticate()
        {
            _authenticationController.Authenticate(Pin);
        }

        private void OnAuthenticationPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(Authentication.WarningDisplayText) ||
                args.PropertyName == nameof(Authentication.TriesLeft) ||
                args.PropertyName == nameof(Authentication.IsBlocked))
            {
                Refresh();
            }
        }

        private void OnAuthenticationFailed(object sender, EventArgs args)
        {
            // The controller has dropped the PIN; a new one must be typed.
            _pin = null;
            Refresh();
        }
    }
}
