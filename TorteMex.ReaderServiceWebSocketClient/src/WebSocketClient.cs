/*
 * Wraps a ClientWebSocket that exchanges CBOR-encoded Message objects as binary WebSocket
 * messages. Instances come only from the static ConnectAsync, because the constructor is private.
 * SendAsync encodes and writes one message. ReceiveAsync reassembles frames into one message and
 * decodes it, returning null instead of throwing on a close, a bad frame, a socket error or a
 * decode failure. Separate one-slot semaphores serialize sends and receives, so one send and one
 * receive can run together but never two of either. Disposing sends a ReporterDisconnect, waits up
 * to five seconds for the matching Success, then disposes the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using TorteMex.ReaderServiceWebSocketClient.Messaging;
using Microsoft.Extensions.Logging;

namespace TorteMex.ReaderServiceWebSocketClient
{
    internal sealed class WebSocketClient : IDisposable
    {
        /// <summary>
        /// Size of each read; a longer message takes several reads, so a 2500-byte message can
        /// arrive as 1024 + 1024 + 452 bytes.
        /// </summary>
        private const int ReceiveBufferSize = 1024;
        /// <summary>
        /// Set once Dispose(bool) has run; the public methods check it and throw
        /// ObjectDisposedException.
        /// </summary>
        private bool _disposed;
        private readonly ILogger _logger;
        private readonly ClientWebSocket _socket;
        /// <summary>
        /// Allows one receive on the socket at a time, since ClientWebSocket supports at most one
        /// outstanding receive and one outstanding send.
        /// </summary>
        private readonly SemaphoreSlim _socketReceiveSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _socketSendSemaphore    = new SemaphoreSlim(1, 1);

        private WebSocketClient(ILogger logger, ClientWebSocket socket)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _socket = socket ?? throw new ArgumentNullException(nameof(socket));
        }

        /// <summary>False once the server has closed the socket or the socket has broken.</summary>
        public bool IsOpen => _socket.State == WebSocketState.Open;

        #region Dispose pattern

        public void Dispose()
        {
            _logger.LogTrace("{ClassName} Dispose called", nameof(WebSocketClient));
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _logger.LogTrace("Disposing of {ClassName}", nameof(WebSocketClient));

                    _logger.LogDebug("Disconnecting from WebSocket server");
                    // The five-second token covers both sending ReporterDisconnect and waiting for
                    // its reply, which bounds how long Dispose waits on a silent server.
                    var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(5));

                    // Dispose blocks on async work here. A timeout, cancellation or broken socket
                    // counts as a failed disconnect, so the socket is still disposed.
                    try
                    {
                        if (!this.DisconnectAsync(cancellationTokenSource.Token).GetAwaiter().GetResult())
                        {
                            _logger.LogWarning("Clean disconnect failed, continuing...");
                        }
                    }
                    catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
                    {
                        _logger.LogWarning("Clean disconnect failed, continuing...");
                    }

                    // The socket is disposed whether or not the disconnect exchange succeeded.
                    _socket.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, so it neither disconnects nor disposes the socket and only
        /// marks the object disposed.
        /// </summary>
        ~WebSocketClient()
        {
            _logger.LogTrace("{ClassName} Finalizer called", nameof(WebSocketClient));
            Dispose(false);
        }

        #endregion

        #region Low-level WebSocket communication methods

        public static async Task<WebSocketClient> ConnectAsync(ILogger logger, Uri serverUri, CancellationToken cancellationToken, RemoteCertificateValidationCallback remoteCertValidationCb = null)
        {
            logger.LogInformation("Setting up WebSocket connection...");

            var socket = new ClientWebSocket();
            // Saved before any change so that the finally block can restore it.
            var previousCertValidationCb = ServicePointManager.ServerCertificateValidationCallback;

            if (remoteCertValidationCb != null)
            {
                // ClientWebSocket on net48 has no callback of its own, so the process-wide static
                // is set for the handshake only and restored once the connect ends.
                ServicePointManager.ServerCertificateValidationCallback = remoteCertValidationCb;
            }

            try
            {
                // Only WebSocketException is turned into null; cancellation and other exceptions
                // propagate after the finally block restores the callback.
                await socket.ConnectAsync(serverUri, cancellationToken);
            }
            catch (WebSocketException e)
            {
                logger.LogWarning("WebSocket connection failed: {ErrorMessage}", e.Message);
                socket.Dispose();
                return null;
            }
            finally
            {
                if (remoteCertValidationCb != null)
                {
                    ServicePointManager.ServerCertificateValidationCallback = previousCertValidationCb;
                }
            }

            // A connect that completes without throwing but leaves the socket in any state other
            // than Open also counts as a failure.
            if (socket.State != WebSocketState.Open)
            {
                logger.LogWarning("WebSocket connection failed, state: {State}", socket.State);
                socket.Dispose();
                return null;
            }

            logger.LogInformation("Connected!");

            return new WebSocketClient(logger, socket);
        }

        public async Task SendAsync(Message message, CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            _logger.LogDebug("Sending message of type {MessageType}", MessageTypeHelper.ToString(message.Type));

            // Encoding happens before the semaphore is taken, so encode errors never hold the lock
            // and concurrent sends can encode in parallel.
            var data = message.CborEncode();

            // If cancellation fires during this wait, WaitAsync throws without acquiring a slot,
            // which is why the wait sits outside the try whose finally releases it.
            await _socketSendSemaphore.WaitAsync(cancellationToken);
            _logger.LogTrace("Entered WebSocket sending semaphore");
            try
            {
                _logger.LogTrace("Sending following data:\n{Data}", Util.ConvertToHexString(data));
                // Each Message goes out as a single binary WebSocket message with endOfMessage
                // set.
                await _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, cancellationToken);
            }
            finally
            {
                _logger.LogTrace("Releasing WebSocket sending semaphore");
                _socketSendSemaphore.Release();
            }
        }

        public async Task<Message> ReceiveAsync(CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            _logger.LogDebug("Waiting to receive message");

            var data = await ReceiveWebSocketMessageAsync(cancellationToken);

            if (data == null)
            {
                return null;
            }

            _logger.LogTrace("Received following data:\n{Data}", Util.ConvertToHexString(data));

            // Only MessageDecodingException is turned into null; any other exception from the
            // decoder propagates.
            try
            {
                var message = MessageDecoder.Decode(data);
                _logger.LogDebug("Received message of type {MessageType}", MessageTypeHelper.ToString(message.Type));
                return message;
            }
            catch (MessageDecodingException e)
            {
                _logger.LogInformation("Unable to decode received message: {Exception}", e);
            }

            return null;
        }

        private async Task<byte[]> ReceiveWebSocketMessageAsync(CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            var receiveBuffer = new byte[ReceiveBufferSize];
            // Collects the chunks until a frame marked EndOfMessage arrives.
            var messageBuffer = new List<byte>(ReceiveBufferSize);
            var endOfMessage  = false;

            // Acquired outside the try for the same reason as the send semaphore: a cancelled wait
            // must not release a slot it never took.
            await _socketReceiveSemaphore.WaitAsync(cancellationToken);
            _logger.LogTrace("Entered WebSocket receiving semaphore");
            try
            {
                while (!endOfMessage)
                {
                    _logger.LogTrace("Waiting to receive WebSocket message");
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), cancellationToken);

                    // A close frame ends the read with null, and the socket state then leaves
                    // Open, which is how WebSocketConnection.ListenAsync tells a close from a bad
                    // frame.
                    if (result.CloseStatus != null)
                    {
                        _logger.LogDebug("Server initiated close handshake, WebSocket close code: {Code}", result.CloseStatus.Value);
                        return null;
                    }

                    // A text frame rejects the whole message, even if binary data has already been
                    // gathered.
                    if (result.MessageType != WebSocketMessageType.Binary)
                    {
                        _logger.LogWarning("Received unexpected non-binary message type {MessageType}", result.MessageType);
                        return null;
                    }

                    // An empty frame is skipped. An empty final frame still ends a message that
                    // has data; a wholly empty message is skipped, so the loop waits for the next.
                    if (result.Count == 0)
                    {
                        _logger.LogWarning("Received empty WebSocket message");
                        endOfMessage = result.EndOfMessage && messageBuffer.Count > 0;
                        continue;
                    }

                    messageBuffer.AddRange(new ArraySegment<byte>(receiveBuffer, 0, result.Count));
                    // EndOfMessage on a non-empty frame ends the loop; otherwise the next read
                    // appends to messageBuffer.
                    endOfMessage = result.EndOfMessage;
                }
            }
            catch (WebSocketException e)
            {
                // Socket failures become null, while OperationCanceledException is not caught and
                // propagates after the semaphore is released.
                _logger.LogError("Unable to receive message: {Exception}", e);
                return null;
            }
            finally
            {
                _socketReceiveSemaphore.Release();
                _logger.LogTrace("Releasing WebSocket receiving semaphore");
            }

            return messageBuffer.ToArray();
        }

        #endregion

        #region Methods built upon low-level WebSocket communication

        /// <summary>
        /// Runs the disconnect exchange: a ReporterDisconnect with a fresh GUID, then one reply
        /// that must echo that GUID and be Success. It returns false on any mismatch, and send or
        /// cancellation exceptions propagate to Dispose, which catches WebSocketException and
        /// OperationCanceledException.
        /// </summary>
        private async Task<bool> DisconnectAsync(CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            _logger.LogDebug("Sending {ReporterDisconnect} Message", "reporterDisconnect");
            var transactionInfo = Guid.NewGuid();
            await SendAsync(new ReporterDisconnectMessage(transactionInfo.ToString()), cancellationToken);

            // Only the next message is read, so any other message that arrives first, such as a
            // command request, makes the exchange fail.
            var reply = await ReceiveAsync(cancellationToken);

            if (reply == null)
            {
                _logger.LogWarning("Didn't receive message after sending {ReporterDisconnect} Message", "reporterDisconnect");
                return false;
            }

            if (!Guid.TryParse(reply.TransactionInfo, out var receivedInfo))
            {
                _logger.LogWarning("Unable to parse {TransactionInfo} field as GUID, received: \"{TransactionInfoReceived}\"",
                    nameof(transactionInfo), reply.TransactionInfo);
                return false;
            }
            if (!receivedInfo.Equals(transactionInfo))
            {
                _logger.LogWarning(
                    "{TransactionInfo} field of received message, does not match with sent message.\nExpected \"{Expected}\", was \"{Actual}\"",
                    nameof(transactionInfo), transactionInfo, receivedInfo);
                return false;
            }

            // A correlated reply of any other type, such as Failure, still counts as a failed
            // disconnect.
            if (reply.Type != MessageType.Success)
            {
                _logger.LogWarning("Expected {Success} Message, received {Type}", "success", MessageTypeHelper.ToString(reply.Type));
                return false;
            }

            _logger.LogDebug("Disconnect successful");

            return true;
        }

        #endregion
    }
}
