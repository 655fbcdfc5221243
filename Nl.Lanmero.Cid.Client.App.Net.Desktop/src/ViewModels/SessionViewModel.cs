/*
 * Wraps a session awaiting the user's decision. It exposes text naming the requesting application
 * and stating whether its nonce is trusted. Accept and Reject forward the session id to the
 * session controller resolved from the service locator. Setting Session announces the session and
 * both derived texts, so bound views refresh together.
 */
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using Caliburn.Micro;
using CommonServiceLocator;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal class SessionViewModel : PropertyChangedBase
    {
        private readonly ISessionController _sessionController;

        private Session _sessionToAccept;

        internal SessionViewModel(Session sessionToAccept)
        {
            _sessionController = ServiceLocator.Current.GetInstance<ISessionController>();

            Session = sessionToAccept;
        }

        /// <summary>
        /// Accept and Reject both read Session.Id, so a session must be set first.
        /// </summary>
        public void Accept()
        {
            _sessionController.Accept(Session.Id);
        }

        public void Reject()
        {
            _sessionController.Reject(Session.Id);
        }

        public Session Session
        {
            get { return _sessionToAccept; }
            set
            {
                _sessionToAccept = value;
                NotifyOfPropertyChange(() => Session);
                NotifyOfPropertyChange(() => DisplayText);
                NotifyOfPropertyChange(() => TrustedText);
            }
        }

        public string DisplayText
        {
            get
            {
                if (_sessionToAccept == null)
                {
                    return string.Empty;
                }

                // Replace substitutes only the literal {0}. For example, a template "Allow {0}?"
                // with application X gives "Allow X?", and any other braces stay as they are.
                return StringResources.lbl_application_smartcard_access.Replace("{0}", _sessionToAccept.ApplicationName);
            }
        }

        public string TrustedText
        {
            get
            {
                // Unlike DisplayText, this has no null check, so reading it requires a session
                // with NonceInformation set.
                return _sessionToAccept.NonceInformation.Trusted
                    ? StringResources.msg_nonce_information_trusted
                    : StringResources.msg_nonce_information_nottrusted;
            }
        }
    }
}
