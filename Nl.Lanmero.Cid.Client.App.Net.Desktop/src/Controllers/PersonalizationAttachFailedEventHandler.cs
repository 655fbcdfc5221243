/*
 * Signature for a failed personalization attach; handlers receive only the sender.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public delegate void PersonalizationAttachFailedEventHandler(object sender);
}
