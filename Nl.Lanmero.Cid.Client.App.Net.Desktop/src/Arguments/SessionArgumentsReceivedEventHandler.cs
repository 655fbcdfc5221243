/*
 * Signature for session-argument events; the args carry the environment code and nonce.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments
{
    public delegate void SessionArgumentsReceivedEventHandler(object sender,
        SessionArgumentsReceivedArgs args);
}
