/*
 * Success signature for starting personalisation, passing StartPersonalisationSucceededEventArgs.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void StartPersonalisationSucceededEventHandler(object sender, StartPersonalisationSucceededEventArgs args);
}
