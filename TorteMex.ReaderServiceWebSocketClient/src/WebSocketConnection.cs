/*
 * Serves one authenticated session. ListenAsync reads server messages in a loop and hands each
 * CommandRequest to a parser, which splits the command text on ';' and dispatches it to the ICard.
 * It then sends back a CommandResponse with the same transaction info and text of the form
 * "OK;<result>" or "ERROR;<message>". The loop ends on a Success or ServerError message, or when
 * the socket is no longer open. The connection owns its WebSocketClient, so disposing it runs the
 * client's disconnect exchange and closes the socket; callers listen first and dispose afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorteMex.ReaderServiceWebSocketClient.Abstractions;
using TorteMex.ReaderServiceWebSocketClient.Messaging;
using Microsoft.Extensions.Logging;

namespace TorteMex.ReaderServiceWebSocketClient
{
    public class WebSocketConnection : IReaderServiceWebSocketSession, IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool); ListenAsync and HandleCommandRequest throw ObjectDisposedException
        /// once it is set.
        /// </summary>
        private bool _disposed;
        private readonly ILogger _logger;
        private readonly ICard _card;
        /// <summary>
        /// Owned by this connection and received from ReaderServiceWebSocketClient.ConnectAsync
        /// after a successful handshake.
        /// </summary>
        private readonly WebSocketClient _client;

        internal WebSocketConnection(ILogger logger, ICard card, WebSocketClient client)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _card = card ?? throw new ArgumentNullException(nameof(card));
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        #region Dispose pattern

        public void Dispose()
        {
            _logger.LogTrace("{ClassName} Dispose called", nameof(WebSocketConnection));
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    _logger.LogTrace("Disposing of {ClassName}", nameof(WebSocketConnection));
                    // Disposing the client sends ReporterDisconnect and waits up to five seconds,
                    // so this Dispose can block for that long.
                    _client?.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// As in WebSocketClient, the finalizer path leaves the client untouched.
        /// </summary>
        ~WebSocketConnection()
        {
            _logger.LogTrace("{ClassName} Finalizer called", nameof(WebSocketConnection));
            Dispose(false);
        }

        #endregion

        #region ReaderServiceWebSocket impl

        /// <summary>
        /// Runs until the server sends ServerError or Success, and then returns true; returns
        /// false when the socket is closed or broken first. Cancellation surfaces as an exception.
        /// </summary>
        public async Task<bool> ListenAsync(CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            _logger.LogInformation("Starting listening loop");

            while (true)
            {
                _logger.LogInformation("Waiting for message...");

                // Each iteration handles one message fully, including the card call and the reply,
                // before the next read, so commands are processed strictly in order.
                var message = await _client.ReceiveAsync(cancellationToken);

                // A null message covers decode failures, non-binary frames, socket errors and a
                // server close. A bad frame on an open socket is skipped; once the socket is
                // closed or broken, listening ends.
                if (message == null)
                {
                    if (!_client.IsOpen)
                    {
                        return false;
                    }

                    _logger.LogError("Error receiving message, ignoring and continuing listening");
                    continue;
                }

                bool breakFromLoop = false;
                switch (message.Type)
                {
                    // These types flow from client to server (Failure only answers the init), so
                    // receiving one is unexpected but not fatal.
                    case MessageType.Init:
                    case MessageType.Failure:
                    case MessageType.CommandResponse:
                    case MessageType.ReporterDisconnect:
                        _logger.LogWarning("Received message type normally only send by client: {MessageType}, ignoring and continuing listening", message.Type);
                        break;

                    case MessageType.ServerError:
                        _logger.LogError("Received server error message, stopping listening");
                        breakFromLoop = true;
                        break;

                    case MessageType.Success:
                        _logger.LogInformation("Received {Success} message, stopping listening", "success");
                        breakFromLoop = true;
                        break;

                    case MessageType.CommandRequest:
                        // The handler's boolean result is not used; a rejected command sends no
                        // CommandResponse, and the loop keeps listening.
                        await HandleCommandRequest((CommandRequestMessage)message, cancellationToken);
                        break;

                    // Unrecognised types are logged and skipped, so an unexpected message never
                    // stops the loop by itself.
                    default:
                        _logger.LogWarning("Unknown message type: {MessageType}, ignoring and continuing listening", message.Type);
                        break;
                }

                // The break inside the switch only leaves the switch, so this flag carries the
                // stop decision out to the while loop.
                if (breakFromLoop)
                {
                    break;
                }
            }
            _logger.LogInformation("Stopped listening loop");

            return true;
        }

        #region Helpers

        /// <summary>
        /// Splits "Transmit;00A4040000" into the name "Transmit" with args ["00A4040000"], and
        /// "SetProtocol;T0;T1" into "SetProtocol" with ["T0", "T1"]. Names match case-sensitively.
        /// It returns false, without replying, for unknown names or for arguments the handler
        /// rejects, and true once a response has been sent.
        /// </summary>
        private async Task<bool> HandleCommandRequest(CommandRequestMessage requestMessage, CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            var commandParts = requestMessage.Command.Split(';');

            if (commandParts.Length == 0)
            {
                _logger.LogWarning("Unable to parse command: \"{}\"", requestMessage.Command);
                return false;
            }

            var commandName = commandParts[0];
            // For "ResetICC" with no ';' the segment has offset 1 and count 0, which ArraySegment
            // allows for a one-element array.
            var args = new ArraySegment<string>(commandParts, 1, commandParts.Length - 1);

            switch (commandName)
            {
                // Each handler receives the request's TransactionInfo so the response carries it
                // and the server can match the reply to its request.
                case "ResetICC":
                    _logger.LogInformation("Received ResetICC Command");
                    return await HandleResetICCAsync(requestMessage.TransactionInfo, args, cancellationToken);

                case "SetProtocol":
                    _logger.LogInformation("Received SetProtocol Command");
                    return await HandleSetProtocolAsync(requestMessage.TransactionInfo, args, cancellationToken);

                case "Transmit":
                    _logger.LogInformation("Received Transmit Command");
                    return await HandleTransmitAsync(requestMessage.TransactionInfo, args, cancellationToken);

                default:
                    _logger.LogWarning("Received Unknown Command: {Command}", commandName);
                    return false;
            }
        }

        /// <summary>
        /// Accepts exactly one argument, "Cold" or "Warm". For example, "ResetICC;Warm" calls
        /// ResetICCAsync(ResetType.Warm) and replies "OK;" followed by the ATR in uppercase hex.
        /// </summary>
        private async Task<bool> HandleResetICCAsync(string transactionInfo, ArraySegment<string> args, CancellationToken cancellationToken)
        {
            _logger.LogTrace("HandleResetICC {Args}", args);

            if (args.Count != 1)
            {
                return false;
            }

            var resetTypeString = args.First();
            ResetType resetType;

            // The comparison is ordinal and case-sensitive, so "cold" is rejected.
            if (resetTypeString == "Cold")
            {
                resetType = ResetType.Cold;
            }
            else if (resetTypeString == "Warm")
            {
                resetType = ResetType.Warm;
            }
            else
            {
                _logger.LogWarning("Unknown ResetICC reset type: {ResetType}", resetTypeString);
                return false;
            }

            var result = await _card.ResetICCAsync(resetType);
            string resultString = null;

            // Reply factories only produce OK or ERROR, so one of these branches sets
            // resultString.
            switch (result.Status)
            {
                case ReplyStatus.OK:
                    byte[] atrBytes = result.Data;
                    resultString = "OK;" + Util.ConvertToHexString(atrBytes);
                    break;
                case ReplyStatus.ERROR:
                    resultString = "ERROR;" + result.ErrorMessage;
                    break;
            }

            // The reply is sent with the listening loop's cancellation token, and a failed send
            // throws out of ListenAsync.
            await _client.SendAsync(new CommandResponseMessage(transactionInfo, resultString), cancellationToken);

            return true;
        }

        /// <summary>
        /// Takes one or more protocol names, and "SetProtocol" with no arguments fails the count
        /// check. Duplicates collapse in the set, so "SetProtocol;T1;T1" asks the card for {T1}.
        /// Any unknown name rejects the whole command without calling the card.
        /// </summary>
        private async Task<bool> HandleSetProtocolAsync(string transactionInfo, ArraySegment<string> args, CancellationToken cancellationToken)
        {
            _logger.LogTrace("HandleSetProtocol {Args}", args);

            if (args.Count < 1)
            {
                return false;
            }

            var protocols = new HashSet<Protocol>();

            foreach (var protocolString in args)
            {
                if (protocolString == "T0")
                {
                    protocols.Add(Protocol.T0);
                }
                else if (protocolString == "T1")
                {
                    protocols.Add(Protocol.T1);
                }
                else
                {
                    _logger.LogWarning("Unknown SetProtocol protocol: {Protocol}", protocolString);
                    return false;
                }
            }

            var result = await _card.SetProtocolAsync(protocols);
            string resultString = null;

            switch (result.Status)
            {
                case ReplyStatus.OK:
                    var protocol = result.Data;
                    string protocolStr = null;

                    // The negotiated protocol is mapped back to its text name; a value outside T0
                    // and T1 returns false and sends no response.
                    switch (protocol)
                    {
                        case Protocol.T0:
                            protocolStr = "T0";
                            break;
                        case Protocol.T1:
                            protocolStr = "T1";
                            break;
                        default:
                            return false;
                    }

                    // For "SetProtocol;T0;T1" with the card choosing T1, the response text is
                    // "OK;T1".
                    resultString = "OK;" + protocolStr;

                    break;
                case ReplyStatus.ERROR:
                    resultString = "ERROR;" + result.ErrorMessage;
                    break;
            }

            await _client.SendAsync(new CommandResponseMessage(transactionInfo, resultString), cancellationToken);

            return true;
        }

        /// <summary>
        /// Expects one argument holding the command APDU in hex, and replies "OK;" plus the
        /// response bytes in hex, or "ERROR;" plus the card's message.
        /// </summary>
        private async Task<bool> HandleTransmitAsync(string transactionInfo, ArraySegment<string> args, CancellationToken cancellationToken)
        {
            _logger.LogTrace("HandleTransmit {Args}", args);

            if (args.Count != 1)
            {
                return false;
            }

            var commandApduString = args.ElementAt(0);
            _logger.LogTrace("commandApduString:\n{CommandAPDU}", commandApduString);

            // Checked here so that an odd-length string returns false instead of
            // ConvertFromHexString throwing FormatException; non-hex characters are not screened
            // and still throw from the conversion.
            if (commandApduString.Length % 2 != 0)
            {
                _logger.LogWarning("commandApduString.Length % 2 != 0");
                return false;
            }

            var commandApdu = Util.ConvertFromHexString(commandApduString);

            // The byte array converts implicitly to ReadOnlyMemory<byte>.
            var result = await _card.TransmitAsync(commandApdu);

            if (result == null)
            {
                _logger.LogWarning("result is null");
                return false;
            }

            string resultString = null;

            switch (result.Status)
            {
                case ReplyStatus.OK:
                    resultString = "OK;" + Util.ConvertToHexString(result.Data);
                    break;
                case ReplyStatus.ERROR:
                    resultString = "ERROR;" + result.ErrorMessage;
                    break;
            }

            await _client.SendAsync(new CommandResponseMessage(transactionInfo, resultString), cancellationToken);

            return true;
        }

        #endregion

        #endregion
    }
}
