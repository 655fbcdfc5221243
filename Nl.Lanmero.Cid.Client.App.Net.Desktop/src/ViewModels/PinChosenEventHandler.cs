/*
 * Internal signature passing the chosen PIN to handlers as a plain string.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal delegate void PinChosenEventHandler(object sender, string pin);
}
