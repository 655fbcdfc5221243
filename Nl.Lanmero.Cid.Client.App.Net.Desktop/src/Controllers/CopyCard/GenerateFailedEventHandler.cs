/*
 * Failure signature for the generate step, carrying the SDK's BlueXWorkflowErrorEventArgs.
 */
using Nl.Lanmero.Cid.Client.Sdk;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void GenerateFailedEventHandler(
        object sender, BlueXWorkflowErrorEventArgs args);
}
