namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    /// <summary>
    /// Declaration of a authentication status.
    /// </summary>
    public enum AuthenticationStatus
    {
        /// <summary>
        /// Zero is the default, unauthenticated state.
        /// </summary>
        Unauthenticated = 0,
        Authenticating = 1,
        Authenticated = 2,
        Failed = 3
    }
}
