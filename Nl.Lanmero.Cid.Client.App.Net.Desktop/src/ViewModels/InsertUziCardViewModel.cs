/*
 * Prompts for a card and decides whether an inserted card is accepted. The constructor subscribes
 * to the secure element controller resolved through the service locator. On each retrieval the
 * card goes through a chain of checks, which either replaces DisplayText with a rejection message
 * or raises SupportedCardInserted. Each removal restores the insert prompt. CloseCommand posts
 * Closed to the dispatcher instead of raising it inline.
 */
using Caliburn.Micro;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Routed;
using Nl.Lanmero.Cid.Client.Sdk;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    public class InsertUziCardViewModel : PropertyChangedBase
    {
        private string _displayText;

        internal event SupportedCardInsertedEventHandler SupportedCardInserted;
        internal event ClosedEventHandler Closed;

        public InsertUziCardViewModel()
        {
            ISecureElementController secureElementController = CommonServiceLocator.ServiceLocator.Current.GetInstance<ISecureElementController>();
            secureElementController.SecureElementRetrieved += OnSecureElementRetrieved;
            secureElementController.SecureElementRemoved += OnSecureElementRemoved;

            _displayText = Properties.StringResources.lbl_insert_uzi;

            CloseCommand = new DelegateCommand<string>(_ => Close());
        }

        public string DisplayText
        {
            get
            {
                return _displayText;
            }
            set
            {
                _displayText = value;
                NotifyOfPropertyChange(() => DisplayText);
            }
        }

        private void OnSecureElementRetrieved(object sender, SecureElementRetrievedEventArgs eventArgs)
        {
            // Both metadata values must be non-null; IsPersonalized is checked only for presence.
            var atr = eventArgs.SecureElement.MetaData["ATR"];
            var isPersonalized = eventArgs.SecureElement.MetaData["IsPersonalized"];

            if (atr == null || isPersonalized == null)
            {
                DisplayText = Properties.StringResources.lbl_invalid_non_uzi_card;
                return;
            }

            // The ATR must exactly equal one of the three Base64 constants; Contains here is LINQ
            // membership on the array.
            if (!(new string[] { Constants.AtrBase64.UziPas2, Constants.AtrBase64.UziPas3, Constants.AtrBase64.UziPas4 }).Contains(atr))
            {
                DisplayText = Properties.StringResources.lbl_invalid_non_uzi_card;
                return;
            }

            // The issuer-name checks run after the ATR check, and the first match wins: it shows
            // its own message and stops.
            if (eventArgs.SecureElement.AuthenticationCertificate.ParsedFields["IssuerName"].Contains("Medewerker niet op naam"))
            {
                DisplayText = Properties.StringResources.lbl_mnon_card;
                return;
            }

            // The card is rejected when the issuer name contains this text, unless the role code
            // contains "83.000".
            if (eventArgs.SecureElement.AuthenticationCertificate.ParsedFields["IssuerName"].Contains("Zorgverlener") && !eventArgs.SecureElement.AuthenticationCertificate.ParsedFields["RoleCode"].Contains("83.000"))
            {
                DisplayText = Properties.StringResources.lbl_zorgverlener_card;
                return;
            }

            // Raised synchronously on the thread that raised SecureElementRetrieved; a handler
            // must be attached before a card is read.
            SupportedCardInserted(this);
        }

        private void OnSecureElementRemoved(object sender, SecureElementRemovedEventArgs eventArgs)
        {
            // Writes the field and notifies by hand, with the same effect as the DisplayText
            // setter.
            _displayText = Properties.StringResources.lbl_insert_uzi;
            NotifyOfPropertyChange(() => DisplayText);
        }

        public DelegateCommand<string> CloseCommand { get; }

        private void Close()
        {
            // Background priority lets pending dispatcher work finish before the Closed handlers
            // run; the flag passed is always true.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Closed?.Invoke(this, true)));
        }

        internal delegate void SupportedCardInsertedEventHandler(object sender);
    }
}
