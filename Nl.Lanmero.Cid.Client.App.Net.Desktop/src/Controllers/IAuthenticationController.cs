namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System.Security;

    public interface IAuthenticationController
    {
        /// <summary>
        /// Occurs when the authentication status has changed.
        /// </summary>
        event AuthenticationStatusChangedEventHandler AuthenticationStatusChanged;

        /// <summary>
        /// Occurs when authentication fails.
        /// </summary>
        event AuthenticationFailedEventHandler AuthenticationFailed;

        /// <summary>
        /// True when a PIN has been set for the secure element.
        /// </summary>
        bool IsPasswordSet { get; }

        /// <summary>
        /// True when the secure element refuses further authentication.
        /// </summary>
        bool IsBlocked { get; }

        /// <summary>
        /// Perform a authentication on the secure element.
        /// </summary>
        void Authenticate(SecureString password);

        /// <summary>
        /// Perform a unauthentication on the secure element.
        /// </summary>
        void Unauthenticate();
    }
}
