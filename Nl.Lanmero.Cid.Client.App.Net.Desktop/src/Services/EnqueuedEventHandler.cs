/*
 * Signature of the EnqueudEventHandler delegate, which passes EnqueuedEventArgs to handlers.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Services
{
    public delegate void EnqueudEventHandler(object sender, EnqueuedEventArgs args);
}
