/*
 * A session exposes one listening call that runs the server's command exchange.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorteMex.ReaderServiceWebSocketClient.Abstractions
{
    public interface IReaderServiceWebSocketSession
    {
        Task<bool> ListenAsync(CancellationToken cancellationToken);
    }
}
