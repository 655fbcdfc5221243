/*
 * Failure signature for starting a copy, carrying the SDK's BlueXWorkflowErrorEventArgs.
 */
using Nl.Lanmero.Cid.Client.Sdk;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void StartCopyFailedEventHandler(
        object sender,
        BlueXWorkflowErrorEventArgs args);
}
