/*
 * Contract exposing two events: session info with its arguments, and copy-card info with none.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public interface IApplicationController
    {
        event SessionInfoReceivedEventHandler SessionInfoReceived;
        event CopyCardInfoReceivedEventHandler CopyCardInfoReceived;
    }
}
