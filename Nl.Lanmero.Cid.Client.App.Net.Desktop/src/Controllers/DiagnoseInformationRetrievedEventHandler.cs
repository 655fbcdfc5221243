/*
 * Internal signature that delivers the SDK's DiagnoseInformationRetrievedEventArgs to its
 * handlers.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using Nl.Lanmero.Cid.Client.Sdk;

    internal delegate void DiagnoseInformationRetrievedEventHandler(
        object sender,
        DiagnoseInformationRetrievedEventArgs eventArgs);
}
