/*
 * Success signature for starting a copy, passing StartCopySucceededEventArgs.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void StartCopySucceededEventHandler(object sender, StartCopySucceededEventArgs args);
}
