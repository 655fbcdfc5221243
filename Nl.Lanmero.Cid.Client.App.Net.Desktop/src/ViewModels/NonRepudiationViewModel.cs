/*
 * Backs the non-repudiation PIN screen: it holds the entered PIN as a SecureString and passes it
 * to the controller's CheckPin. The verify command can run only while the shared NonRepudiation
 * model is enabled and the PIN has at least four characters. The controller's PinChecked event is
 * re-raised on the UI dispatcher.
 */
using System;
using System.Linq.Expressions;
using System.Security;
using Caliburn.Micro;
using CommonServiceLocator;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    public class NonRepudiationViewModel : PropertyChangedBase
    {
        #region Constructors

        private readonly INonRepudiationController _nonRepudiationController;

        internal NonRepudiationViewModel()
        {
            NonRepudiation = ServiceLocator.Current.GetInstance<IModelContainer>().NonRepudiation;
            _nonRepudiationController = ServiceLocator.Current.GetInstance<INonRepudiationController>();

            _nonRepudiationController.PinChecked += _nonRepudiationController_PinChecked;

            // The command ignores its string argument. Whether it can execute comes entirely from
            // AuthenticateEnabledState.
            NonRepudiationPinVerify = new DelegateCommand<string>
            (
                _ => CheckPin(),
                _ => AuthenticateEnabledState
            );
        }

        #endregion

        #region Check methods

        /// <summary>
        /// After the check is started, refreshing is queued at Background priority. This re-reads
        /// the enabled state and the command state once NonRepudiation.IsEnabled may have changed.
        /// </summary>
        public void CheckPin()
        {
            _nonRepudiationController.CheckPin(Password);

            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                NotifyOfPropertyChange(() => PasswordEnabledState);
                NonRepudiationPinVerify.RaiseCanExecuteChanged();
            }));
        }

        private void _nonRepudiationController_PinChecked(object sender, EventArgs args)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                //ReSharper disable once RedundantTypeArgumentsOfMethod
                PinChecked?.Invoke(this, new EventArgs());
            }));
        }

        #endregion

        #region Properties

        public DelegateCommand<string> NonRepudiationPinVerify { get; }

        public bool PasswordEnabledState => NonRepudiation.IsEnabled;

        /// <summary>
        /// For example, a three-character PIN keeps the command disabled, and four characters
        /// enable it if the model is enabled. A null password also disables it.
        /// </summary>
        public bool AuthenticateEnabledState => NonRepudiation.IsEnabled && _password != null && _password.Length >= 4;

        public NonRepudiation NonRepudiation { get; }

        private SecureString _password;

        public SecureString Password
        {
            get => _password;
            // Every assignment re-evaluates the command, because its can-execute result depends on
            // the password length.
            set
            {
                _password = value;
                NotifyOfPropertyChange(() => PasswordEnabledState);
                NonRepudiationPinVerify.RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region Events

        internal event PinCheckedEventHandler PinChecked;

        #endregion
    }
}
