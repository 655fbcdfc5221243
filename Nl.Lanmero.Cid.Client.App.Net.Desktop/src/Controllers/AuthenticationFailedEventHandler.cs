namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System;

    /// <summary>
    /// Declaration of a authentication failed event handler.
    /// </summary>
    public delegate void AuthenticationFailedEventHandler(object sender, EventArgs eventArgs);
}
