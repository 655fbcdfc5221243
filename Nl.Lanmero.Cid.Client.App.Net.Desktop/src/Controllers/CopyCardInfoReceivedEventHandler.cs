/*
 * Signature that passes only the sender, so handlers receive no copy-card data through it.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public delegate void CopyCardInfoReceivedEventHandler(object sender);
}
