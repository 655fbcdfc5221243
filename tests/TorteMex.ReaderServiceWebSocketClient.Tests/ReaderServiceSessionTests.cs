/*
 * Runs the reader-service websocket client against a service that the test plays on a raw
 * TcpListener, with a card that echoes each APDU plus status 9000. ConnectAsync starts the client,
 * completes the upgrade handshake, checks the init message and answers it. The tests then exchange
 * CBOR messages in single websocket frames. They cover relaying a transmit command until a success
 * message ends listening, refusal on a failure or a foreign transaction info, a dropped
 * connection, and commands that get no reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using TorteMex.ReaderServiceWebSocketClient.Abstractions;
using TorteMex.ReaderServiceWebSocketClient.Messaging;
using Xunit;

namespace TorteMex.ReaderServiceWebSocketClient.Tests
{
    public class ReaderServiceSessionTests
    {
        /// <summary>Answers each APDU with the APDU itself followed by 9000.</summary>
        private sealed class EchoCard : ICard
        {
            public readonly List<byte[]> Apdus = new List<byte[]>();

            public Task<Reply<byte[]>> ResetICCAsync(ResetType resetType) => throw new NotSupportedException();
            public Task<Reply<Protocol>> SetProtocolAsync(ISet<Protocol> protocols) => throw new NotSupportedException();
            public Task BeginTransactionAsync() => Task.CompletedTask;
            public Task EndTransactionAsync() => Task.CompletedTask;

            public Task<Reply<byte[]>> TransmitAsync(ReadOnlyMemory<byte> apdu)
            {
                Apdus.Add(apdu.ToArray());
                // For example, APDU 00 A4 04 0C comes back as 00 A4 04 0C 90 00; each APDU is also
                // recorded for the assertions.
                return Task.FromResult(Reply<byte[]>.CreateOk(apdu.ToArray().Concat(new byte[] { 0x90, 0x00 }).ToArray()));
            }
        }

        /// <summary>
        /// The reader service's websocket end, played by the test on a plain TcpListener (Mono's
        /// HttpListener cannot accept websockets): the upgrade handshake and single binary frames.
        /// </summary>
        private sealed class ReaderService : IDisposable
        {
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private Stream _stream;
            public readonly Uri Uri;

            public ReaderService()
            {
                _listener.Start();
                Uri = new Uri($"ws://{IPAddress.Loopback}:{((IPEndPoint)_listener.LocalEndpoint).Port}/ws");
            }

            public async Task AcceptAsync()
            {
                _stream = (await _listener.AcceptTcpClientAsync()).GetStream();
                var request = new StringBuilder();
                // Reads one byte at a time until the blank line that ends the headers, so no bytes
                // after the handshake are consumed.
                while (!request.ToString().EndsWith("\r\n\r\n"))
                {
                    request.Append((char)await ReadByteAsync());
                }
                var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key: *(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
                // Accept value of the WebSocket handshake: the SHA-1 of the client's key joined
                // with the fixed GUID, Base64-encoded.
                var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                    + $"Sec-WebSocket-Accept: {accept}\r\n\r\n");
                await _stream.WriteAsync(response, 0, response.Length);
            }

            public Task SendAsync(Message message)
            {
                // One final, unmasked binary frame; the test's messages stay under 126 bytes.
                var payload = message.CborEncode();
                // The single length byte carries the size directly, so a 40-byte payload gets the
                // header bytes 82 28.
                var frame = new byte[] { 0x82, (byte)payload.Length }.Concat(payload).ToArray();
                return _stream.WriteAsync(frame, 0, frame.Length);
            }

            public async Task<Message> ReceiveAsync()
            {
                // Client frames are masked; the client's messages stay under 65536 bytes.
                await ReadByteAsync();
                // The high bit of the second byte is the mask flag, and the low seven bits are the
                // length; 126 means a 16-bit length follows, high byte first, so 7E 01 2C gives
                // 300.
                var length = await ReadByteAsync() & 0x7F;
                if (length == 126)
                {
                    length = (await ReadByteAsync() << 8) | await ReadByteAsync();
                }
                var mask = await ReadAsync(4);
                var payload = await ReadAsync(length);
                // Each payload byte is XORed with the mask byte at its position modulo 4.
                for (var i = 0; i < length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }
                return MessageDecoder.Decode(payload);
            }

            private async Task<byte[]> ReadAsync(int count)
            {
                var data = new byte[count];
                // A stream read may return fewer bytes than asked, so this loops; a read of zero
                // means the peer closed, and raises EndOfStreamException.
                for (var read = 0; read < count;)
                {
                    var n = await _stream.ReadAsync(data, read, count - read);
                    read += n > 0 ? n : throw new EndOfStreamException();
                }
                return data;
            }

            private async Task<int> ReadByteAsync() => (await ReadAsync(1))[0];

            public void Dispose()
            {
                // The stream is null if no client was ever accepted.
                _stream?.Dispose();
                _listener.Stop();
            }

            /// <summary>Connects a client, checks its init and answers it with the given reply.</summary>
            public async Task<IReaderServiceWebSocketSession> ConnectAsync(ICard card, Func<string, Message> reply)
            {
                var client = new ReaderServiceWebSocketClient(NullLogger<ReaderServiceWebSocketClient>.Instance, card);
                // The connect is started but not awaited, so the handshake and the init can be
                // answered before the session is returned.
                var session = client.ConnectAsync(Uri, "lezer 1", "geheim");
                await AcceptAsync();
                var init = Assert.IsType<InitMessage>(await ReceiveAsync());
                Assert.Equal(("lezer 1", "geheim"), (init.ReaderName, init.Secret));
                // The reply gets the init's transaction info, so a test can echo it or send a
                // different one.
                await SendAsync(reply(init.TransactionInfo));
                return await session;
            }
        }

        [Fact]
        public async Task Session_relays_transmit_to_card_until_success()
        {
            using (var server = new ReaderService())
            {
                var card = new EchoCard();
                // Echoing the transaction info in a SuccessMessage makes the connect succeed.
                var session = await server.ConnectAsync(card, info => new SuccessMessage(info));
                Assert.NotNull(session);

                var listening = session.ListenAsync(CancellationToken.None);
                // The command names the action, with a hex APDU after the semicolon.
                await server.SendAsync(new CommandRequestMessage("tx-1", "Transmit;00a4040c"));
                var response = Assert.IsType<CommandResponseMessage>(await server.ReceiveAsync());
                await server.SendAsync(new SuccessMessage("einde"));

                Assert.True(await listening);
                // The response is OK followed by the card's reply in upper-case hex, and the later
                // success message ends listening with true.
                Assert.Equal(("tx-1", "OK;00A4040C9000"), (response.TransactionInfo, response.Response));
                Assert.Equal(new byte[] { 0x00, 0xA4, 0x04, 0x0C }, card.Apdus.Single());
            }
        }

        [Fact]
        public async Task Connect_gives_null_on_failure_or_foreign_transaction_info()
        {
            using (var server = new ReaderService())
            {
                Assert.Null(await server.ConnectAsync(new EchoCard(), info => new FailureMessage(info, "onbekende lezer")));
                // The refused client is released: it says goodbye instead of keeping the socket open.
                var goodbye = server.ReceiveAsync();
                // Waits up to 5 seconds, so a goodbye that never comes fails the test instead of
                // hanging it.
                Assert.Same(goodbye, await Task.WhenAny(goodbye, Task.Delay(5000)));
                Assert.IsType<ReporterDisconnectMessage>(await goodbye);
                // A success naming a different transaction info than the init also gives null.
                Assert.Null(await server.ConnectAsync(new EchoCard(), info => new SuccessMessage(Guid.NewGuid().ToString())));
            }
        }

        [Fact]
        public async Task Dropped_connection_ends_listening_and_dispose_does_not_throw()
        {
            using (var server = new ReaderService())
            {
                var session = await server.ConnectAsync(new EchoCard(), info => new SuccessMessage(info));
                var listening = session.ListenAsync(CancellationToken.None);
                // Closing the server side drops the connection while the session is listening.
                server.Dispose();

                Assert.Same(listening, await Task.WhenAny(listening, Task.Delay(5000)));
                // Listening ends within 5 seconds with false rather than an exception.
                Assert.False(await listening);
                ((IDisposable)session).Dispose();
            }
        }

        [Fact]
        public async Task Unknown_command_and_odd_length_apdu_get_no_response()
        {
            using (var server = new ReaderService())
            {
                var card = new EchoCard();
                var session = await server.ConnectAsync(card, info => new SuccessMessage(info));
                var listening = session.ListenAsync(CancellationToken.None);

                // Neither the unknown action nor the three-digit hex reaches the card.
                await server.SendAsync(new CommandRequestMessage("unknown", "Eject;now"));
                await server.SendAsync(new CommandRequestMessage("odd", "Transmit;00A"));
                await server.SendAsync(new CommandRequestMessage("ok", "Transmit;00"));
                // The first response that comes back belongs to the only valid command.
                var response = await server.ReceiveAsync();
                await server.SendAsync(new SuccessMessage("einde"));

                Assert.True(await listening);
                Assert.Equal("ok", response.TransactionInfo);
                // Only one APDU reached the card: the one from the command with valid one-byte
                // hex.
                Assert.Single(card.Apdus);
            }
        }
    }
}
