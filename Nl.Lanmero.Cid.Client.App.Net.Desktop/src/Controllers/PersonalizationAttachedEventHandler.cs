/*
 * Signature for a successful personalization attach, passing only the sender.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public delegate void PersonalizationAttachedEventHandler(object sender);
}
