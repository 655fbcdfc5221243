namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    /// <summary>
    /// Declaration of a authentication status changed event handler.
    /// </summary>
    public delegate void AuthenticationStatusChangedEventHandler(object sender, AuthenticationStatusChangedEventArgs eventArgs);
}
