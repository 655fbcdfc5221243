/*
 * Checks the copy-card client's four steps against a relay played by an HttpListener on a free
 * loopback port. The relay answers each incoming request with the next reply from its list and
 * records the request's method, query, content type and body. The tests compare the exact XML each
 * step posted with what that step parsed from its reply. A second test shows an Error element
 * failing a step, and a reply without the expected fields making the call throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.BlueX.CopyCard;
using Xunit;

namespace TorteMex.ReaderServiceWebSocketClient.Tests
{
    public class CopyCardClientTests
    {
        /// <summary>The copy-card relay, played by the test: records each request and answers the next reply.</summary>
        private sealed class Relay : IDisposable
        {
            private readonly HttpListener _listener;
            public readonly Uri Uri;
            public readonly List<string> Requests = new List<string>();

            public Relay(params string[] replies)
            {
                // HttpListener needs a concrete port in its prefix; a TcpListener on port 0 gets a
                // free one from the OS and is stopped to release it for the prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var prefix = $"http://{IPAddress.Loopback}:{((IPEndPoint)probe.LocalEndpoint).Port}/icmp/";
                probe.Stop();
                _listener = new HttpListener();
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                Uri = new Uri(prefix + "BlueX-Relay.php?entryPoint=SmartcardCopy");
                // Serves as many requests as there are replies, in order, then the loop ends; a
                // further request would get no answer.
                Task.Run(async () =>
                {
                    foreach (var reply in replies)
                    {
                        var context = await _listener.GetContextAsync();
                        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        {
                            // Stored as method, query, content type and body, the form the Sent
                            // constant and the expected strings follow.
                            Requests.Add($"{context.Request.HttpMethod} {context.Request.Url.Query} {context.Request.ContentType} {reader.ReadToEnd()}");
                        }
                        var body = Encoding.UTF8.GetBytes(reply);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        // Closing the response completes it for the client.
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// Common start of every request body: the Statement constant and the user id; each step
        /// adds its own element and the closing tag.
        /// </summary>
        private const string Sent = "POST ?entryPoint=SmartcardCopy application/xml; charset=utf-8 <PersonalisationRequest Version=\"0\"><Statement>"
            + Constants.Statement + "</Statement><UserID>jan</UserID>";

        [Fact]
        public async Task Four_steps_post_xml_and_parse_replies()
        {
            using (var relay = new Relay(
                "<R Version=\"1\"><uid>uid-1</uid><iat>1700000000</iat><UserID>jan</UserID><SessionID>s-1</SessionID></R>",
                "<R><UserID>jan</UserID><SessionID>s-2</SessionID></R>",
                "<R><PUK>87654321</PUK><ReaderName>lezer 1</ReaderName><Secret>Z2VoZWlt</Secret><UserID>jan.b</UserID><SessionID>s-1</SessionID></R>",
                "<R><Klaar /></R>"))
            {
                var client = new CopyCardClient(relay.Uri);

                // The four calls run in order against the four replies, so each result comes from
                // the reply at the same position.
                var start = await client.StartCopy("jan", "code-1");
                var next = await client.ContinueCopy("jan", "s-1", "a.b.c");
                var generated = await client.Generate("jan", "s-1", "123456");
                var personalised = await client.StartPersonalisation("jan", "s-1");

                Assert.Equal(new[]
                {
                    Sent + "<StartCopy AuthorisationCode=\"code-1\" /></PersonalisationRequest>",
                    Sent + "<ContinueCopySessionID>s-1</ContinueCopySessionID><ProofOfOwnership>a.b.c</ProofOfOwnership></PersonalisationRequest>",
                    Sent + "<GenerateSessionID>s-1</GenerateSessionID><newPIN>123456</newPIN></PersonalisationRequest>",
                    Sent + "<PersonalizeSessionID>s-1</PersonalizeSessionID></PersonalisationRequest>",
                }, relay.Requests);
                // Version is read from the root element's attribute, and iat is parsed into a
                // long.
                Assert.Equal((1, "uid-1", 1700000000L, "jan", "s-1"), (start.Version, start.UniqueId, start.IssuedAt, start.UserId, start.SessionId));
                Assert.Equal(("jan", "s-2"), (next.UserId, next.SessionId));
                Assert.Equal(("87654321", "lezer 1", "Z2VoZWlt", "jan.b", "s-1"),
                    (generated.Puk, generated.ReaderName, generated.Secret, generated.UserId, generated.SessionId));
                // The last step keeps the raw reply text as Content.
                Assert.Equal("<R><Klaar /></R>", personalised.Content);
                Assert.True(start.IsSuccessful && next.IsSuccessful && generated.IsSuccessful && personalised.IsSuccessful);
            }
        }

        [Fact]
        public async Task Error_element_fails_the_step_and_missing_field_throws()
        {
            using (var relay = new Relay(
                "<R><Error><ErrorCode>5005</ErrorCode><Description>Onbekende code</Description></Error></R>",
                "<R><uid>uid-1</uid></R>"))
            {
                var client = new CopyCardClient(relay.Uri);

                // The Error element gives an unsuccessful result carrying the code and
                // description, instead of throwing.
                var failed = await client.StartCopy("jan", "code-1");
                Assert.False(failed.IsSuccessful);
                Assert.Equal(("5005", "Onbekende code"), (failed.Error.Code, failed.Error.Description));

                // The second reply has uid but lacks the other fields the first test's start reply
                // carried, and StartCopy then throws ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => client.StartCopy("jan", "code-1"));
            }
        }
    }
}
