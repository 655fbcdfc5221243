/*
 * Event payload carrying the authentication status, fixed at construction, that
 * AuthenticationStatusChanged subscribers receive.
 */
using System;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class AuthenticationStatusChangedEventArgs : EventArgs
    {
        public AuthenticationStatusChangedEventArgs(AuthenticationStatus status)
        {
            Status = status;
        }

        public AuthenticationStatus Status { get; }
    }
}
