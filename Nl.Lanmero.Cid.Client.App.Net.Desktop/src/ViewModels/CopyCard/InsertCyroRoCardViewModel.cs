using Nl.Lanmero.Cid.Client.Sdk;

using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Caliburn.Micro;
using CommonServiceLocator;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels.CopyCard
{
    /// <summary>
    /// Waits for the user to insert a blank smartcard of the supported type. While the screen is
    /// active, each secure element the controller reports is checked by its ATR and IsPersonalized
    /// metadata. Missing metadata, a different ATR or an already personalized card sets a warning
    /// text and stops. A card that passes every check raises SupportedCardInserted. Removing a card
    /// clears the warning, so the next insertion starts without a stale message.
    /// </summary>
    public class InsertCyroRoCardViewModel : Screen
    {
        internal delegate void SupportedCardInsertedEventHandler(object sender);

        private string _warningDisplayText;

        internal event SupportedCardInsertedEventHandler SupportedCardInserted;
        internal event ClosedEventHandler Closed;

        public InsertCyroRoCardViewModel()
        {
            // Starts with an empty warning, so nothing is shown before a card is inserted.
            WarningDisplayText = string.Empty;

            CloseCommand = new DelegateCommand<string>(_ => Close());
        }

        /// <summary>
        /// Subscribes on every activation; OnDeactivateAsync unsubscribes again.
        /// </summary>
        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);

            var secureElementController = ServiceLocator.Current.GetInstance<ISecureElementController>();
            secureElementController.SecureElementRetrieved += OnSecureElementRetrieved;
            secureElementController.SecureElementRemoved += OnSecureElementRemoved;
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            // The controller is resolved again here. The handlers detach only if the locator
            // returns the same instance that OnActivateAsync subscribed to.
            var secureElementController = ServiceLocator.Current.GetInstance<ISecureElementController>();
            secureElementController.SecureElementRetrieved -= OnSecureElementRetrieved;
            secureElementController.SecureElementRemoved -= OnSecureElementRemoved;

            await base.OnDeactivateAsync(close, cancellationToken);
        }

        public string WarningDisplayText
        {
            get { return _warningDisplayText; }
            set
            {
                _warningDisplayText = value;
                NotifyOfPropertyChange(() => WarningDisplayText);
            }
        }

        private void OnSecureElementRetrieved(object sender, SecureElementRetrievedEventArgs eventArgs)
        {
            // Both values are metadata strings. A null for either is treated the same as an
            // unsupported card.
            var atr = eventArgs.SecureElement.MetaData["ATR"];
            var isPersonalized = eventArgs.SecureElement.MetaData["IsPersonalized"];

            if (atr == null || isPersonalized == null)
            {
                WarningDisplayText = StringResources.lbl_not_a_cyroro_smartcard;

                return;
            }

            // The ATR must equal the stored Base64 constant exactly. Any other card gets the same
            // warning as missing metadata.
            if (atr != Constants.AtrBase64.CyroRoSmartcard)
            {
                WarningDisplayText = StringResources.lbl_not_a_cyroro_smartcard;

                return;
            }

            //If the smartcard is fine, but it is already personalized, alert and return.
            if (bool.Parse(isPersonalized))
            {
                // Reached when IsPersonalized parses as true. bool.Parse accepts only "true" or
                // "false", ignoring case and surrounding whitespace, and throws FormatException
                // for any other text.
                WarningDisplayText = StringResources.lbl_non_empty_cyroro_smartcard;

                return;
            }

            //If a supported smartcard is inserted.
            SupportedCardInserted(this);
        }

        private void OnSecureElementRemoved(object sender, SecureElementRemovedEventArgs eventArgs)
        {
            // Clears the message left by a rejected card, so the next card is judged without an
            // old warning on screen.
            WarningDisplayText = string.Empty;
            NotifyOfPropertyChange(() => WarningDisplayText);
        }

        public DelegateCommand<string> CloseCommand { get; }
        private void Close()
        {
            // Closed is raised later at background priority with true, the same value the PIN
            // screens pass.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { Closed?.Invoke(this, true); }));
        }
    }
}
