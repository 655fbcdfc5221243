/*
 * Declares the entry point that opens an authenticated reader session on a server and returns a
 * session whose listening loop then serves card commands.
 */
using System;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace TorteMex.ReaderServiceWebSocketClient.Abstractions
{
    public interface IReaderServiceWebSocketClient
    {
        Task<IReaderServiceWebSocketSession> ConnectAsync(
            Uri serverUri,
            string readerName,
            string secret,
            RemoteCertificateValidationCallback remoteCertValidation = default,
            CancellationToken cancellationToken = default);
    }
}
