/*
 * Decides which single child screen the main window shows, based on shared model state: whether a
 * secure element is inserted, the authentication status, any session waiting to be accepted, and
 * whether a non-repudiation PIN is being verified. Controller and collection events are subscribed
 * when the view attaches, and nearly all of them funnel into ActivateItem, which re-reads that
 * state and picks the screen. Enabled and Disabled events tell the host window whether to accept
 * input. Transaction events from the session controller are passed on unchanged.
 * CopyCardInfoReceived removes every subscription and closes the window.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Bootstrapping;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.Sdk;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal class MainViewModel : Conductor<object>
    {
        #region Constructors

        private readonly ILogger _logger;

        /// <summary>
        /// The session whose PropertyChanged this view model is subscribed to. ActivateItem
        /// replaces it when a new pending session is chosen.
        /// </summary>
        private Session _currentSession;
        private readonly IModelContainer _modelContainer;
        /// <summary>
        /// Cached once from the model container. Its Inserted flag is read live on every
        /// ActivateItem call.
        /// </summary>
        private readonly SecureElementDevice _secureElementDevice;
        private readonly IApplicationController _applicationController;
        private readonly ISecureElementController _secureElementController;
        private readonly IAuthenticationController _authenticationController;
        private readonly ISessionController _sessionController;
        private readonly IDiagnoseController _diagnoseController;
        private readonly IVersionInfoController _versionInfoController;

        /// <summary>
        /// Every dependency is resolved from the service locator, so the container must be
        /// configured before this view model is created. Event subscriptions wait until a view is
        /// attached.
        /// </summary>
        public MainViewModel()
        {
            _modelContainer = ServiceLocator.Current.GetInstance<IModelContainer>();
            _secureElementController = ServiceLocator.Current.GetInstance<ISecureElementController>();
            _authenticationController = ServiceLocator.Current.GetInstance<IAuthenticationController>();
            _sessionController = ServiceLocator.Current.GetInstance<ISessionController>();
            _diagnoseController = ServiceLocator.Current.GetInstance<IDiagnoseController>();
            _versionInfoController = ServiceLocator.Current.GetInstance<IVersionInfoController>();
            _secureElementDevice = _modelContainer.SecureElementDevice;
            _applicationController = ServiceLocator.Current.GetInstance<IApplicationController>();
            _logger = ServiceLocator.Current.GetInstance<ILoggerFactory>().CreateLogger<MainViewModel>();
            
            ViewAttached += MainViewModel_ViewAttached;
        }

        /// <summary>
        /// The title falls back to the plain header. Subscriptions are made only once a view
        /// exists, and ActivateItem then picks the first screen from the current state.
        /// </summary>
        private void MainViewModel_ViewAttached(object sender, ViewAttachedEventArgs e)
        {
            DisplayName = Header;

            _secureElementController.SecureElementRemoved += _secureElementController_SecureElementRemoved;
            _secureElementController.SecureElementInserted += _secureElementController_SecureElementInserted;
            _secureElementController.SecureElementRetrieved += _secureElementController_SecureElementRetrieved;

            _modelContainer.Sessions.CollectionChanged += Sessions_CollectionChanged;

            _sessionController.NonceInformationReceived += _sessionController_NonceInformationReceived;
            _sessionController.NonceReceived += _sessionController_NonceReceived;
            _sessionController.TransactionSubmitted += _sessionController_TransactionSubmitted;
            _sessionController.NonRepudiationTransactionSubmitted += _sessionController_NonRepudiationTransactionSubmitted;
            _sessionController.TransactionFinished += _sessionController_TransactionFinished;
            _sessionController.TransactionCancelled += _sessionController_TransactionCancelled;
            _sessionController.PinChecked += _sessionController_CheckedPin;

            _authenticationController.AuthenticationStatusChanged += AuthenticationControllerAuthenticationStatusChanged;
            _diagnoseController.DiagnoseInformationRetrieved += _diagnoseController_DiagnoseInformationRetrieved;

            _applicationController.CopyCardInfoReceived += _applicationController_CopyCardInfoReceived;

            ActivateItem();
        }

        /// <summary>
        /// Unsubscribes exactly the handlers added in MainViewModel_ViewAttached, so controllers
        /// that outlive this view model stop calling into it.
        /// </summary>
        private void Detach()
        {
            _secureElementController.SecureElementRemoved -= _secureElementController_SecureElementRemoved;
            _secureElementController.SecureElementInserted -= _secureElementController_SecureElementInserted;
            _secureElementController.SecureElementRetrieved -= _secureElementController_SecureElementRetrieved;

            _modelContainer.Sessions.CollectionChanged -= Sessions_CollectionChanged;

            _sessionController.NonceInformationReceived -= _sessionController_NonceInformationReceived;
            _sessionController.NonceReceived -= _sessionController_NonceReceived;
            _sessionController.TransactionSubmitted -= _sessionController_TransactionSubmitted;
            _sessionController.NonRepudiationTransactionSubmitted -= _sessionController_NonRepudiationTransactionSubmitted;
            _sessionController.TransactionFinished -= _sessionController_TransactionFinished;
            _sessionController.TransactionCancelled -= _sessionController_TransactionCancelled;
            _sessionController.PinChecked -= _sessionController_CheckedPin;

            _authenticationController.AuthenticationStatusChanged -= AuthenticationControllerAuthenticationStatusChanged;
            _diagnoseController.DiagnoseInformationRetrieved -= _diagnoseController_DiagnoseInformationRetrieved;

            _applicationController.CopyCardInfoReceived -= _applicationController_CopyCardInfoReceived;
        }

        /// <summary>
        /// Handlers are removed before closing so that no controller event can re-activate a screen
        /// while the window is shutting down. Listeners to CloseRequested are notified last.
        /// </summary>
        private void _applicationController_CopyCardInfoReceived(object sender)
        {
            _logger.LogTrace("Received CopyCardInfoReceived event");

            Detach();
            CloseWindow();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Session Events

        private void _sessionController_NonRepudiationTransactionSubmitted(object sender, EventArgs args)
        {
            ActivateItem();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the block on the UI thread and waits for it, because the event
        /// may be raised off that thread. The ExpandoObject properties are applied by the window
        /// manager as settings on the dialog window. The dialog task is not awaited, so the handler
        /// returns as soon as the dialog has been started.
        /// </summary>
        private void _diagnoseController_DiagnoseInformationRetrieved(object sender, DiagnoseInformationRetrievedEventArgs eventArgs)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var windowManager = new WindowManager();
                dynamic settings = new ExpandoObject();
                settings.WindowStyle = WindowStyle.None;
                settings.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color) System.Windows.Media.ColorConverter.ConvertFromString("#E6E6E6"));
                settings.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                settings.ResizeMode = ResizeMode.NoResize;
                settings.MinWidth = 600;
                settings.Title = "Diagnose-informatie";
                windowManager.ShowDialogAsync(new DiagnoseViewModel(eventArgs), null, settings);
            });
        }

        private void _sessionController_TransactionCancelled(object sender, EventArgs args)
        {
            TransactionCancelled?.Invoke(this, args);
        }

        private void _sessionController_TransactionSubmitted(object sender, EventArgs args)
        {
            TransactionSubmitted?.Invoke(this, args);
        }

        private void _sessionController_TransactionFinished(object sender, EventArgs args)
        {
            TransactionFinished?.Invoke(this, args);
        }

        #endregion

        #region Secure element Events

        /// <summary>
        /// Any missing link in the certificate chain, or a missing CommonName key, leaves the plain
        /// header. For example, a CommonName of "ABC" gives the title "ZORG-ID (ABC)".
        /// </summary>
        private void _secureElementController_SecureElementRetrieved(object sender, SecureElementRetrievedEventArgs eventArgs)
        {
            if (eventArgs?.SecureElement?.AuthenticationCertificate?.ParsedFields == null)
            {
                DisplayName = Header;
                return;
            }

            if (!eventArgs.SecureElement.AuthenticationCertificate.ParsedFields.ContainsKey("CommonName"))
            {
                DisplayName = Header;
                return;
            }

            DisplayName = "ZORG-ID (" + eventArgs.SecureElement.AuthenticationCertificate.ParsedFields["CommonName"] + ")";
        }

        #endregion

        #region Consent methods

        private void _sessionController_NonceReceived(object sender, EventArgs args)
        {
            ActivateItem();
        }

        private void _sessionController_NonceInformationReceived(object sender, EventArgs args)
        {
            ActivateItem();
        }

        #endregion

        #region Session methods

        /// <summary>
        /// Marking the status Verified first makes ShowNonRepudiationPin false, so ActivateItem
        /// moves past the PIN screen instead of showing it again.
        /// </summary>
        private void _sessionController_CheckedPin(object sender, EventArgs args)
        {
            _modelContainer.NonRepudiation.VerifiedStatus = VerificationStatus.Verified;
            ActivateItem();
        }

        /// <summary>
        /// Only additions can create a new Initialized session to accept. Removals and resets do
        /// not trigger a re-evaluation here.
        /// </summary>
        private void Sessions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                ActivateItem();
            }
        }

        #endregion

        #region Authentication methods

        /// <summary>
        /// Authenticating and Authenticated both re-evaluate. Authenticating makes ActivateItem
        /// disable the window until the status changes again.
        /// </summary>
        private void AuthenticationControllerAuthenticationStatusChanged(object sender, AuthenticationStatusChangedEventArgs eventArgs)
        {
            if (eventArgs.Status != AuthenticationStatus.Unauthenticated)
            {
                ActivateItem();
            }
        }

        #endregion

        #region Device methods

        private void _secureElementController_SecureElementInserted(object sender, SecureElementInsertedEventArgs eventArgs)
        {
            ActivateItem();
        }

        /// <summary>
        /// The title is reset because the element's name no longer applies. With Inserted now
        /// false, ActivateItem shows the secure element screen.
        /// </summary>
        private void _secureElementController_SecureElementRemoved(object sender, SecureElementRemovedEventArgs eventArgs)
        {
            DisplayName = Header;

            ActivateItem();
        }

        #endregion

        #region Show methods

        public void ShowSecureElementView()
        {
            ActivateItemAsync(new SecureElementViewModel());
        }

        public void ShowAuthenticateView()
        {
            ActivateItemAsync(new AuthenticateViewModel());
        }

        public void ShowNonRepudiationView()
        {
            ActivateItemAsync(new NonRepudiationViewModel());
        }

        #endregion

        #region Can Close methods

        /// <summary>
        /// The close is always refused, after first rejecting any session and closing the active
        /// screen through DeactivateItem.
        /// </summary>
        public override async Task<bool> CanCloseAsync(System.Threading.CancellationToken cancellationToken)
        {
            DeactivateItem();

            return await Task.FromResult(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// True only while a PIN check is in progress. Verified or any other status hides the PIN
        /// screen.
        /// </summary>
        private bool ShowNonRepudiationPin => _modelContainer.NonRepudiation.VerifiedStatus == VerificationStatus.Verifying;

        private bool SecureElementInserted => _secureElementDevice.Inserted;

        private bool Authenticated => _modelContainer.Authentication.Status == AuthenticationStatus.Authenticated;

        private bool Authenticating => _modelContainer.Authentication.Status == AuthenticationStatus.Authenticating;

        /// <summary>
        /// The first session in collection order with status Initialized. For example, with
        /// statuses [Closed, Initialized, Initialized], the second session is returned.
        /// </summary>
        private Session SessionToAccept => _modelContainer.Sessions.FirstOrDefault(item => item.Status == SessionStatus.Initialized);

        private const string Header = "ZORG-ID";

        #endregion

        #region Activation and state methods

        /// <summary>
        /// Rejects through the session controller first. The active screen is then closed, but only
        /// if it is one of the five screen types listed, and the window is disabled afterwards.
        /// </summary>
        private void DeactivateItem()
        {
            _sessionController.Reject();

            if (ActiveItem is SecureElementViewModel)
            {
                DeactivateItemAsync(ActiveItem, true);
            }

            if (ActiveItem is AuthenticateViewModel)
            {
                DeactivateItemAsync(ActiveItem, true);
            }

            if (ActiveItem is SessionViewModel)
            {
                DeactivateItemAsync(ActiveItem, true);
            }

            if (ActiveItem is DiagnoseViewModel)
            {
                DeactivateItemAsync(ActiveItem, true);
            }

            if (ActiveItem is NonRepudiationViewModel)
            {
                DeactivateItemAsync(ActiveItem, true);
            }

            Disable();
        }

        /// <summary>
        /// The checks run in a fixed priority order, and the first match wins: an authentication in
        /// progress disables the window; then a missing secure element; then authentication; then a
        /// pending session; then the PIN screen; otherwise the window is disabled. For example,
        /// with an element inserted, the user authenticated and no Initialized session, but the PIN
        /// status Verifying, the non-repudiation screen is shown. The first two screens and the PIN
        /// screen are only created when a different screen is active.
        /// </summary>
        public void ActivateItem()
        {
            var sessionToAccept = SessionToAccept;

            if (Authenticating)
            {
                Disable();
                return;
            }

            if (!SecureElementInserted)
            {
                if (!(ActiveItem is SecureElementViewModel))
                {
                    ShowSecureElementView();
                }

                Enable();
                return;
            }

            if (!Authenticated)
            {
                if (!(ActiveItem is AuthenticateViewModel))
                {
                    ShowAuthenticateView();
                }

                Enable();
                return;
            }

            if (sessionToAccept != null)
            {
                // Removed from the previous session first, so activating a session again, or
                // another one, does not add a second handler.
                if (_currentSession != null)
                    _currentSession.PropertyChanged -= _currentSession_PropertyChanged;
                // From here on, any property change on this session re-runs the screen selection.
                _currentSession = sessionToAccept;
                _currentSession.PropertyChanged += _currentSession_PropertyChanged;

                // Unlike the other branches, a new SessionViewModel is activated on every call
                // while a session is pending, even if one is already shown.
                ActivateItemAsync(new SessionViewModel(sessionToAccept));
                Enable();
                return;
            }

            if (ShowNonRepudiationPin)
            {
                if (!(ActiveItem is NonRepudiationViewModel))
                {
                    ShowNonRepudiationView();
                }

                Enable();
                return;
            }

            Disable();
        }

        /// <summary>
        /// Once the session is Closed its changes are ignored. Any other change, such as the status
        /// leaving Initialized, re-runs ActivateItem so the next screen is chosen.
        /// </summary>
        private void _currentSession_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_currentSession.Status == SessionStatus.Closed)
            {
                return;
            }

            ActivateItem();
        }

        #endregion

        #region Disable and enable events

        /// <summary>
        /// The event is posted at Background priority, so listeners run after pending UI work
        /// rather than inside the current handler.
        /// </summary>
        private void Disable()
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                //ReSharper disable once RedundantTypeArgumentsOfMethod
                Disabled?.Invoke(this, new EventArgs());
            }));
        }

        /// <summary>
        /// Same queuing as Disable, but it does nothing when no application or dispatcher exists.
        /// </summary>
        private void Enable()
        {
            Application.Current?.Dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                //ReSharper disable once RedundantTypeArgumentsOfMethod
                Enabled?.Invoke(this, new EventArgs());
            }));
        }

        public event EnableHandler Enabled;

        public event DisableHandler Disabled;

        public event TransactionSubmittedEventHandler TransactionSubmitted;

        public event TransactionFinishedEventHandler TransactionFinished;

        public event TransactionFinishedEventHandler TransactionCancelled;

        #endregion

        #region Close methods

        public void CloseWindow()
        {
            TryCloseAsync();
        }

        /// <summary>
        /// Disposes the session controller and the bootstrapper, then asks WPF to shut down. The
        /// finally block always schedules a forced process exit after about 100 ms, so the process
        /// ends even if any earlier step threw or shutdown did not finish.
        /// </summary>
        public void Exit()
        {
            _exited = true;

            try
            {
                _sessionController?.Dispose();
                ServiceLocator.Current.GetInstance<IBootstrapper>()?.Dispose();
                Application.Current.Shutdown(0);
            }
            catch
            {
            }
            finally
            {

                Task.Factory.StartNew(() =>

                {
                    System.Threading.Thread.Sleep(100);
                    System.Environment.Exit(0);
                });
            }
        }

        public event CloseRequestedEventHandler CloseRequested;

        private bool _exited;

        #endregion
    }
}
