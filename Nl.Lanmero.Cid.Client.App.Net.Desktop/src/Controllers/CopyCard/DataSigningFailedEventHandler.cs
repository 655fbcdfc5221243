/*
 * Signature for failed signing, passing DataSigningFailedEventArgs to its handlers.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void DataSigningFailed(object sender, DataSigningFailedEventArgs args);
}
