/*
 * Internal signature for a close request, passing plain EventArgs to handlers.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    using System;

    internal delegate void CloseRequestedEventHandler(object sender, EventArgs eventArgs);
}
