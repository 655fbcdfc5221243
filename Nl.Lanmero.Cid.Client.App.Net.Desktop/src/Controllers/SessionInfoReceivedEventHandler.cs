/*
 * Reuses SessionArgumentsReceivedArgs, so handlers receive the environment code and nonce.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments;

    public delegate void SessionInfoReceivedEventHandler(object sender,
        SessionArgumentsReceivedArgs args);
}
