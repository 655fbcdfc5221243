// Stand-in for the reader service websocket (wss://relay-*.example/ws), written from the 001
// client and the 002 messages (linked into this program): binary CBOR frames.
//   client -> init {transactionInfo G, readername, secret}: the ReaderName and Secret (decoded from
//             base64) that the relay's Generate issued. Answer success G, or failure G + reason.
//   server -> commandRequest {transactionInfo T, command} one at a time, each answered by
//             commandResponse {T, response}; a command left unanswered for 30 s fails the session.
//   server -> success when every response checked out, else error {reason}; the relay's
//             StartPersonalisation then answers. reporterDisconnect G2 is answered with success G2.
// The commands personalise the blank card with the session's data:
//   ResetICC;Cold                          OK;<ATR hex>, first byte 3B or 3F
//   SetProtocol;T0;T1                      OK;T0 or OK;T1
//   Transmit;00A4040C0C A000000063504B43532D3135   SELECT the PKCS#15 application
//   Transmit;00A4020C02 C001               SELECT the identity file, then UPDATE BINARY
//   Transmit;00D6<offset><len><data>       the copied certificate (x5c of the proof), 240-byte parts
//   Transmit;00A4020C02 C002 + 00D60000..  the user name (UTF-8)
//   Transmit;00240182<len><PUK>            CHANGE REFERENCE DATA, new value only: the PUK (reference 82)
//   Transmit;00240181<len><PIN>            the same for the new PIN (reference 81), after the PUK
//   Transmit;80F0800F                      SET STATUS: the card is personalised (as the virtual
//                                          reader stand-in of stubs/VirtualSmartCardReader reads it)
// Every Transmit answer must be OK;<hex> ending in 9000 (or 61xx).
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TorteMex.ReaderServiceWebSocketClient.Messaging;

namespace Stubs.Server
{
    public static class ReaderService
    {
        private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(30);

        public static void Map(WebApplication app)
        {
            var relay = (RelayStore)app.Services.GetService(typeof(RelayStore));
            var logger = app.Services.GetService(typeof(ILoggerFactory)) is ILoggerFactory factory ? factory.CreateLogger("ReaderService") : null;

            app.Map("/ws", async (HttpContext context) =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    return;
                }
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                await new Connection(socket, relay, logger).RunAsync();
            });
        }

        private sealed class Connection
        {
            private readonly WebSocket _socket;
            private readonly RelayStore _relay;
            private readonly ILogger _logger;
            private readonly Channel<Message> _received = Channel.CreateUnbounded<Message>();

            public Connection(WebSocket socket, RelayStore relay, ILogger logger)
            {
                _socket = socket;
                _relay = relay;
                _logger = logger;
            }

            public async Task RunAsync()
            {
                var receiving = ReceiveLoopAsync();
                var init = await ReceiveAsync(ResponseTimeout) as InitMessage;
                if (init == null)
                {
                    await CloseAsync();
                    return;
                }

                CopySession session;
                lock (_relay.Lock)
                {
                    session = _relay.FindByReader(init.ReaderName);
                }
                var secret = session == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(session.Secret));
                if (session == null || init.Secret == null
                    || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(init.Secret)))
                {
                    await SendAsync(new FailureMessage(init.TransactionInfo, "Unknown reader or wrong secret"));
                    await CloseAsync();
                    return;
                }
                if (session.Personalised.Task.IsCompleted)
                {
                    await SendAsync(new FailureMessage(init.TransactionInfo, "Card of this reader is already personalised"));
                    await CloseAsync();
                    return;
                }

                await SendAsync(new SuccessMessage(init.TransactionInfo));
                _logger?.LogInformation("Reader {ReaderName} attached, personalising", init.ReaderName);

                var failure = await PersonaliseAsync(session);
                if (failure == null)
                    await SendAsync(new SuccessMessage(Guid.NewGuid().ToString()));
                else
                    await SendAsync(new ServerErrorMessage(Guid.NewGuid().ToString(), failure));
                _logger?.LogInformation("Reader {ReaderName} finished: {Result}", init.ReaderName, failure ?? "personalised");
                session.Personalised.TrySetResult(failure);

                // The client may still say goodbye; then close.
                var last = await ReceiveAsync(TimeSpan.FromSeconds(10));
                if (last is ReporterDisconnectMessage disconnect)
                    await SendAsync(new SuccessMessage(disconnect.TransactionInfo));
                await CloseAsync();
                await Task.WhenAny(receiving, Task.Delay(TimeSpan.FromSeconds(5)));
            }

            /// <summary>
            /// Null when every command was answered as expected, else the reason.
            /// </summary>
            private async Task<string> PersonaliseAsync(CopySession session)
            {
                var atr = await CommandAsync("ResetICC;Cold");
                if (atr == null || !TryHex(atr, out var atrBytes) || atrBytes.Length < 2 || (atrBytes[0] != 0x3B && atrBytes[0] != 0x3F))
                    return "ResetICC gave no valid ATR: " + (atr ?? "no answer");

                var protocol = await CommandAsync("SetProtocol;T0;T1");
                if (protocol != "T0" && protocol != "T1")
                    return "SetProtocol gave " + (protocol ?? "no answer");

                foreach (var apdu in Apdus(session))
                {
                    var response = await CommandAsync("Transmit;" + Convert.ToHexString(apdu));
                    if (response == null || !TryHex(response, out var bytes) || bytes.Length < 2)
                        return $"Transmit {Convert.ToHexString(apdu, 0, 4)} gave " + (response ?? "no answer");
                    var sw1 = bytes[bytes.Length - 2];
                    var sw2 = bytes[bytes.Length - 1];
                    if (!(sw1 == 0x90 && sw2 == 0x00) && sw1 != 0x61)
                        return $"Transmit {Convert.ToHexString(apdu, 0, 4)} gave status {sw1:X2}{sw2:X2}";
                }
                return null;
            }

            private static IEnumerable<byte[]> Apdus(CopySession session)
            {
                yield return Apdu(0x00, 0xA4, 0x04, 0x0C, Convert.FromHexString("A000000063504B43532D3135"));

                yield return Apdu(0x00, 0xA4, 0x02, 0x0C, new byte[] { 0xC0, 0x01 });
                var certificate = session.IdentityCertificate ?? Array.Empty<byte>();
                for (var offset = 0; offset < certificate.Length; offset += 240)
                {
                    var part = certificate.AsSpan(offset, Math.Min(240, certificate.Length - offset)).ToArray();
                    yield return Apdu(0x00, 0xD6, (byte)(offset >> 8), (byte)offset, part);
                }

                yield return Apdu(0x00, 0xA4, 0x02, 0x0C, new byte[] { 0xC0, 0x02 });
                yield return Apdu(0x00, 0xD6, 0x00, 0x00, Encoding.UTF8.GetBytes(session.UserId));

                var puk = Encoding.ASCII.GetBytes(session.Puk);
                var pin = Encoding.ASCII.GetBytes(session.Pin);
                yield return Apdu(0x00, 0x24, 0x01, 0x82, puk);
                yield return Apdu(0x00, 0x24, 0x01, 0x81, pin);

                yield return new byte[] { 0x80, 0xF0, 0x80, 0x0F };
            }

            private static bool TryHex(string text, out byte[] bytes)
            {
                try
                {
                    bytes = Convert.FromHexString(text);
                    return true;
                }
                catch (FormatException)
                {
                    bytes = null;
                    return false;
                }
            }

            private static byte[] Apdu(byte cla, byte ins, byte p1, byte p2, byte[] data)
            {
                var apdu = new byte[5 + data.Length];
                apdu[0] = cla;
                apdu[1] = ins;
                apdu[2] = p1;
                apdu[3] = p2;
                apdu[4] = (byte)data.Length;
                data.CopyTo(apdu, 5);
                return apdu;
            }

            /// <summary>
            /// Sends one command and waits for its answer: the text after "OK;", or null for an
            /// ERROR answer, no answer in time, or a closed socket.
            /// </summary>
            private async Task<string> CommandAsync(string command)
            {
                var transactionInfo = Guid.NewGuid().ToString();
                await SendAsync(new CommandRequestMessage(transactionInfo, command));
                var deadline = DateTime.UtcNow + ResponseTimeout;
                while (DateTime.UtcNow < deadline)
                {
                    var message = await ReceiveAsync(deadline - DateTime.UtcNow);
                    if (message == null)
                        return null;
                    if (message is CommandResponseMessage response && response.TransactionInfo == transactionInfo)
                    {
                        _logger?.LogDebug("{Command} -> {Response}", command, response.Response);
                        return response.Response.StartsWith("OK;") ? response.Response.Substring(3) : null;
                    }
                    if (message is ReporterDisconnectMessage disconnect)
                    {
                        await SendAsync(new SuccessMessage(disconnect.TransactionInfo));
                        return null;
                    }
                }
                return null;
            }

            private async Task SendAsync(Message message)
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.SendAsync(message.CborEncode(), WebSocketMessageType.Binary, true, CancellationToken.None);
            }

            /// <summary>
            /// Reads frames into the queue until the socket closes. Waiting on the queue with a
            /// timeout leaves the socket alone, where a cancelled socket read would abort it.
            /// </summary>
            private async Task ReceiveLoopAsync()
            {
                var buffer = new byte[4096];
                var data = new List<byte>();
                try
                {
                    while (_socket.State == WebSocketState.Open)
                    {
                        var result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                            break;
                        data.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                        if (!result.EndOfMessage)
                            continue;
                        var bytes = data.ToArray();
                        data.Clear();
                        if (result.MessageType != WebSocketMessageType.Binary || bytes.Length == 0)
                            continue;
                        try
                        {
                            await _received.Writer.WriteAsync(MessageDecoder.Decode(bytes));
                        }
                        catch (MessageDecodingException e)
                        {
                            _logger?.LogWarning("Undecodable message: {Message}", e.Message);
                        }
                    }
                }
                catch (WebSocketException)
                {
                }
                finally
                {
                    _received.Writer.TryComplete();
                }
            }

            /// <summary>
            /// The next message, or null on timeout or once the socket has closed.
            /// </summary>
            private async Task<Message> ReceiveAsync(TimeSpan timeout)
            {
                if (timeout <= TimeSpan.Zero)
                    return null;
                using var cancellation = new CancellationTokenSource(timeout);
                try
                {
                    return await _received.Reader.ReadAsync(cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                catch (ChannelClosedException)
                {
                    return null;
                }
            }

            private async Task CloseAsync()
            {
                try
                {
                    if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
                }
                catch (WebSocketException)
                {
                }
            }
        }
    }
}
