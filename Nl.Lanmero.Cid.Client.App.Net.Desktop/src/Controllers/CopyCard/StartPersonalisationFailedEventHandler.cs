/*
 * Failure signature for starting personalisation, carrying BlueXWorkflowErrorEventArgs.
 */
using Nl.Lanmero.Cid.Client.Sdk;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void StartPersonalisationFailedEventHandler(object sender, BlueXWorkflowErrorEventArgs args);
}
