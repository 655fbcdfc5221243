/*
 * Closed signature whose confirm flag defaults to true when a caller omits it.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal delegate void ClosedEventHandler(object sender, bool confirm = true);
}
