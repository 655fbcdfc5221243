/*
 * Success signature for continuing a copy, passing ContinueCopySucceededEventArgs.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void ContinueCopySucceededEventHandler(
        object sender, ContinueCopySucceededEventArgs args);
}
