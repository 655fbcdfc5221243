/*
 * Opens a WebSocket connection and runs a one-round handshake. It sends an Init message carrying a
 * fresh GUID, the reader name and the secret, and accepts the session only if the single reply
 * echoes that GUID and has type Success. Each rejected step returns null rather than throwing. On
 * success the open socket is handed to a WebSocketConnection, which relays the server's card
 * commands to the injected ICard.
 */
using System;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using TorteMex.ReaderServiceWebSocketClient.Abstractions;
using TorteMex.ReaderServiceWebSocketClient.Messaging;
using Microsoft.Extensions.Logging;

namespace TorteMex.ReaderServiceWebSocketClient
{
    public class ReaderServiceWebSocketClient : IReaderServiceWebSocketClient
    {
        private readonly ILogger<ReaderServiceWebSocketClient> _logger;
        /// <summary>
        /// The card that every session created by this client forwards commands to; each
        /// ConnectAsync call passes this same instance on.
        /// </summary>
        private readonly ICard _card;

        public ReaderServiceWebSocketClient(ILogger<ReaderServiceWebSocketClient> logger, ICard card)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _card = card ?? throw new ArgumentNullException(nameof(card));
        }

        /// <summary>
        /// Returns null when the connection, handshake, correlation check or registration fails, so
        /// callers must check for null before listening. On the failure paths after the socket
        /// opens, the client is disposed first.
        /// </summary>
        public async Task<IReaderServiceWebSocketSession> ConnectAsync(
            Uri serverUri,
            string readerName,
            string secret,
            RemoteCertificateValidationCallback remoteCertValidation = null,
            CancellationToken cancellationToken = default)
        {
            // A null client means the socket could not be opened, and the details were already
            // logged inside WebSocketClient.
            var client = await WebSocketClient.ConnectAsync(_logger, serverUri, cancellationToken, remoteCertValidation);

            if (client == null)
            {
                return null;
            }

            //
            // Send {Init} message
            //

            var info = Guid.NewGuid();
            // The GUID's string form is the correlation value the server must echo in
            // TransactionInfo; a reply with any other value, or one that does not parse, is
            // rejected below.
            await client.SendAsync(new InitMessage(info.ToString(), readerName, secret), cancellationToken);

            //
            // Receive {Success}/{Failure} message
            //

            var reply = await client.ReceiveAsync(cancellationToken);

            // A null reply means the server closed, sent a non-binary or undecodable frame, or the
            // read failed.
            if (reply == null)
            {
                client.Dispose();
                return null;
            }
            if (!Guid.TryParse(reply.TransactionInfo, out var receivedInfo))
            {
                _logger.LogWarning("Unable to parse {TransactionInfo} field as GUID, received: \"{ReceivedTransactionInfo}\"",
                    nameof(reply.TransactionInfo), reply.TransactionInfo);
                client.Dispose();
                return null;
            }
            // Guid.Equals compares values, so a reply that echoes the GUID in another letter case
            // or with braces still matches after TryParse.
            if (!receivedInfo.Equals(info))
            {
                _logger.LogWarning(
                    "{TransactionInfo} field of received message, does not match with sent message.\nExpected \"{Expected}\", was \"{Actual}\"",
                    nameof(reply.TransactionInfo), info, receivedInfo);
                client.Dispose();
                return null;
            }

            // The type is checked only after the correlation check, so even a Failure must
            // carry the matching GUID to be reported.
            switch (reply.Type)
            {
                case MessageType.Success:
                    _logger.LogInformation("Connect successful");
                    break;
                case MessageType.Failure:
                    _logger.LogWarning("Server send error: \"{ErrorMessage}\"", ((FailureMessage)reply).Reason);
                    client.Dispose();
                    return null;
                default:
                    _logger.LogWarning("Expected {Connect} or {Error} Message, received {Type}", "success", "failure",
                        reply.Type);
                    client.Dispose();
                    return null;
            }

            // The connection takes ownership of the client, and disposing it later runs the
            // disconnect exchange and disposes the socket.
            return new WebSocketConnection(_logger, _card, client);
        }
    }
}
