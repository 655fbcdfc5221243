/*
 * Checks a PIN for the currently authenticated session through the session manager, then raises
 * PinChecked with the session id as sender instead of the controller. A null PIN, or a status
 * other than Authenticated, makes CheckPin return without a call and without the event. An
 * exception from the session manager leaves the event unraised.
 */
using CommonServiceLocator;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.Sdk;
using System;
using System.Security;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class NonRepudiationController : INonRepudiationController
    {
        private readonly ISessionManager _sessionManager;
        private readonly Authentication _authentication;
        private readonly Sessions _sessions;
        private readonly IModelContainer _modelContainer;

        public event PinCheckedEventHandler PinChecked;

        public NonRepudiationController() {
            _sessionManager = ServiceLocator.Current.GetInstance<ISessionManager>();

            _modelContainer = ServiceLocator.Current.GetInstance<IModelContainer>();
            _authentication = _modelContainer.Authentication;
            _sessions = _modelContainer.Sessions;
        }

        public void CheckPin(SecureString pin)
        {
            if (pin != null && _authentication.Status == AuthenticationStatus.Authenticated)
            {
                var sessionId = _modelContainer.Authentication.SessionId;
                _sessionManager.CheckPin(sessionId, pin);
                PinChecked?.Invoke(sessionId, new EventArgs());
            }
        }
    }
}
