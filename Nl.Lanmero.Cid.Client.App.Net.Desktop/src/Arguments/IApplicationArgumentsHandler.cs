/*
 * Contract for the argument parser: Handle takes the raw argument string and may raise either
 * event, each with its own delegate type.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments
{
    public delegate void CopyCardArgumentsReceivedEventHandler(
        object sender);

    public interface IApplicationArgumentsHandler
    {
        event SessionArgumentsReceivedEventHandler SessionArgumentsReceived;
        event CopyCardArgumentsReceivedEventHandler CopyCardArgumentsReceived;
        void Handle(string arguments);
    }
}
