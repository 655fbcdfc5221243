// Stand-in for the web gateway of the Protocol.Web environments (https://signer-*.example/application,
// and ServerUri for ZD0 when it contains "application"): the classic ASP.NET SignalR 2 wire
// protocol over long polling, which the SDK's gateway client (003, Microsoft.AspNet.SignalR.Client)
// speaks. ASP.NET Core SignalR is another protocol and the ASP.NET SignalR server is not served,
// so these are the few routes that client uses. The hub works on the signer state of
// SignerService.cs: the web application routes there ({host}/signer-rest/v1/webapp/...) play the
// web application for the sessions of both protocols.
//
// ROUTE CONTRACT ({hub} = {environment Url}/signalr, e.g. https://signer-one.example/application/signalr)
// The query carries transport, clientProtocol, connectionToken, connectionData and messageId; only
// clientProtocol, transport and connectionToken are read. An unknown connectionToken gives 404.
//   GET  {hub}/negotiate  -> {"Url","ConnectionToken","ConnectionId","KeepAliveTimeout":null,
//                             "DisconnectTimeout":30,"ConnectionTimeout":110,"TryWebSockets":false,
//                             "ProtocolVersion":"<clientProtocol>","TransportConnectTimeout":5,"LongPollDelay":0}
//   {hub}/connect         -> {"C":"<message id>","S":1,"M":[]}   (transport=longPolling, else 400)
//   {hub}/start           -> {"Response":"started"}
//   {hub}/poll, {hub}/reconnect  held until a message is waiting or 20 s have passed
//                         -> {"C":"<message id>","M":[{"H":"Gateway","M":"<client method>","A":[<argument>]}, ...]}
//                            {"D":1} once the connection is aborted
//   {hub}/send            form data={"H":"Gateway","M":"<hub method>","A":[...],"I":"<id>"}
//                         -> {"I":"<id>","R":<result>} or {"I":"<id>","E":"<error>"}
//   {hub}/abort           ends the connection
// Hub methods; results and errors are those of the REST routes in SignerService.cs:
//   RetrieveNonceInformation(nonce, ["<base64 DER>", ...]) -> {"sessionId","applicationName","trusted"};
//        from then on the connection receives the session's events
//   AcceptSession(sessionId)     -> {"sessionId","status":"Open"}
//   CancelOpenSession(sessionId) -> {"sessionId","status":"OpenCancelled"}
//   SubmitSignedBag(sessionId, transactionId, [{"id","signDataRequestId","data"}, ...]) -> the transaction
//   RetrieveStatus()             -> {"status","host","instant","clientCertificate"}
//   Ping(id)                     -> id; the client method Ping(id) is called on the caller
// Client methods: each event of a retrieved session (types and data as in SignerService.cs) is a
// call of the method named by its type with its data as the one argument: TransactionSubmitted,
// TransactionCancelled, SessionClosed, SessionOpenCancelled; after the last two the connection
// receives no more events of that session.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Stubs.Server
{
    public static class GatewayHub
    {
        private const string HubName = "Gateway";
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(20);
        private static readonly JsonSerializerOptions Web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private class Connection
        {
            public string Token { get; } = Guid.NewGuid().ToString("N");
            public string Id { get; } = Guid.NewGuid().ToString();
            public long MessageId { get; set; }
            public bool Aborted { get; set; }
            public List<JsonNode> Pending { get; } = new List<JsonNode>();
            /// <summary>The retrieved sessions and how many of their events were sent.</summary>
            public Dictionary<Guid, int> Sessions { get; } = new Dictionary<Guid, int>();
            public TaskCompletionSource Changed { get; set; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public static void Map(WebApplication app)
        {
            var store = (SignerStore)app.Services.GetService(typeof(SignerStore));
            var connections = new ConcurrentDictionary<string, Connection>();
            var hub = app.MapGroup("/application/signalr");

            hub.MapGet("/negotiate", (HttpContext context) =>
            {
                var connection = new Connection();
                connections[connection.Token] = connection;
                return Results.Json(new
                {
                    Url = context.Request.PathBase + "/application/signalr",
                    ConnectionToken = connection.Token,
                    ConnectionId = connection.Id,
                    KeepAliveTimeout = (double?)null,
                    DisconnectTimeout = 30.0,
                    ConnectionTimeout = 110.0,
                    TryWebSockets = false,
                    ProtocolVersion = context.Request.Query["clientProtocol"].FirstOrDefault() ?? "1.5",
                    TransportConnectTimeout = 5.0,
                    LongPollDelay = 0.0
                }, new JsonSerializerOptions());
            });

            hub.Map("/connect", (HttpContext context) =>
            {
                if (Find(context, connections) is not Connection connection)
                    return Results.NotFound();
                if (context.Request.Query["transport"] != "longPolling")
                    return Results.BadRequest("only longPolling is served");
                lock (store.Lock)
                    return Envelope(new JsonObject { ["C"] = (++connection.MessageId).ToString(), ["S"] = 1, ["M"] = new JsonArray() });
            });

            hub.Map("/start", (HttpContext context) =>
                Find(context, connections) == null ? Results.NotFound() : Envelope(new JsonObject { ["Response"] = "started" }));

            RequestDelegate poll = async context =>
            {
                var result = Find(context, connections) is Connection connection ? await Poll(context, store, connection) : Results.NotFound();
                await result.ExecuteAsync(context);
            };
            hub.Map("/poll", poll);
            hub.Map("/reconnect", poll);

            hub.Map("/send", async (HttpContext context) =>
            {
                if (Find(context, connections) is not Connection connection)
                    return Results.NotFound();
                // The form is read whatever Content-Type the client's message handler sent.
                var form = QueryHelpers.ParseQuery(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var invocation = JsonNode.Parse(form["data"].ToString());
                var answer = Invoke(context, store, connection, SignerService.Text(invocation["M"]), invocation["A"] as JsonArray ?? new JsonArray());
                var response = new JsonObject { ["I"] = invocation["I"]?.ToString() };
                if (answer.Status == 200)
                    response["R"] = JsonSerializer.SerializeToNode(answer.Body, Web);
                else
                    response["E"] = (string)answer.Body;
                return Envelope(response);
            });

            hub.Map("/abort", (HttpContext context) =>
            {
                if (Find(context, connections) is Connection connection && connections.TryRemove(connection.Token, out _))
                {
                    lock (store.Lock)
                    {
                        connection.Aborted = true;
                        Signal(connection);
                    }
                }
                return Results.Ok();
            });
        }

        private static Connection Find(HttpContext context, ConcurrentDictionary<string, Connection> connections) =>
            connections.TryGetValue(context.Request.Query["connectionToken"].ToString(), out var connection) ? connection : null;

        private static (int Status, object Body) Invoke(HttpContext context, SignerStore store, Connection connection, string method, JsonArray args)
        {
            var clientCertificate = context.Connection.ClientCertificate;
            Guid Id(int index) => Guid.TryParse(SignerService.Text(args.ElementAtOrDefault(index)), out var id) ? id : Guid.Empty;
            switch (method)
            {
                case "RetrieveNonceInformation":
                {
                    var nonce = SignerService.Text(args.ElementAtOrDefault(0));
                    var answer = SignerService.RetrieveNonce(store, nonce, args.ElementAtOrDefault(1), clientCertificate);
                    if (answer.Status == 200)
                    {
                        lock (store.Lock)
                        {
                            connection.Sessions.TryAdd(store.ByNonce[nonce].Id, 0);
                            Signal(connection);
                        }
                    }
                    return answer;
                }
                case "AcceptSession":
                    return SignerService.Accept(store, Id(0), clientCertificate);
                case "CancelOpenSession":
                    return SignerService.Cancel(store, Id(0));
                case "SubmitSignedBag":
                    return SignerService.Submit(store, Id(0), Id(1), args.ElementAtOrDefault(2), clientCertificate);
                case "RetrieveStatus":
                    return (200, SignerService.Status(context));
                case "Ping":
                    lock (store.Lock)
                    {
                        connection.Pending.Add(ClientCall("Ping", args.ElementAtOrDefault(0)?.DeepClone()));
                        Signal(connection);
                    }
                    return (200, SignerService.Text(args.ElementAtOrDefault(0)));
                default:
                    return (400, $"'{method}' is no method of hub {HubName}");
            }
        }

        /// <summary>
        /// Answers with the waiting client calls and the new events of the retrieved sessions, or
        /// with none once the poll timeout has passed.
        /// </summary>
        private static async Task<IResult> Poll(HttpContext context, SignerStore store, Connection connection)
        {
            var deadline = DateTime.UtcNow + PollTimeout;
            while (true)
            {
                var waits = new List<Task>();
                lock (store.Lock)
                {
                    if (connection.Aborted)
                        return Envelope(new JsonObject { ["D"] = 1 });
                    var messages = new JsonArray(connection.Pending.ToArray());
                    connection.Pending.Clear();
                    foreach (var (sessionId, sent) in connection.Sessions.ToList())
                    {
                        var session = store.Sessions[sessionId];
                        connection.Sessions[sessionId] = session.Events.Count;
                        foreach (var serverEvent in session.Events.Skip(sent).Select(e => JsonSerializer.SerializeToNode(e, Web)))
                        {
                            var type = SignerService.Text(serverEvent["type"]);
                            messages.Add(ClientCall(type, serverEvent["data"].DeepClone()));
                            if (type == "SessionClosed" || type == "SessionOpenCancelled")
                                connection.Sessions.Remove(sessionId);
                        }
                        waits.Add(session.EventAdded.Task);
                    }
                    if (messages.Count > 0 || DateTime.UtcNow >= deadline)
                        return Envelope(new JsonObject { ["C"] = (++connection.MessageId).ToString(), ["M"] = messages });
                    waits.Add(connection.Changed.Task);
                }
                waits.Add(Task.Delay(deadline - DateTime.UtcNow, context.RequestAborted));
                await Task.WhenAny(waits);
                if (context.RequestAborted.IsCancellationRequested)
                    return Results.Empty;
            }
        }

        private static JsonNode ClientCall(string method, JsonNode argument) =>
            new JsonObject { ["H"] = HubName, ["M"] = method, ["A"] = new JsonArray(argument) };

        private static void Signal(Connection connection)
        {
            var changed = connection.Changed;
            connection.Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            changed.TrySetResult();
        }

        private static IResult Envelope(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
    }
}
