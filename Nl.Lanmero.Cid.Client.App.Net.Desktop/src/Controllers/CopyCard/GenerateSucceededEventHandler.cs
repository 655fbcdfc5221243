/*
 * Success signature for the generate step, passing GenerateSucceededEventArgs.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void GenerateSucceededEventHandler(
        object sender, GenerateSucceededEventArgs args);
}
