// Stand-in for the signer REST server of the Protocol.Rest environments
// (https://signer-*.example/signer-rest, and ServerUri for ZD0): what the desktop app's web SDK
// client calls as the signer, plus what a web application does (a test or a run plays it) for
// the sessions of both protocols (the Protocol.Web signer calls are in GatewayHub.cs).
// State in memory, shared by every host name. JSON is camelCase (System.Text.Json web defaults;
// names are read case-insensitively), GUIDs in D format, enum values as their names.
//
// ROUTE CONTRACT ({url} = the environment Url, e.g. https://signer-eight.example/signer-rest)
// Errors: a non-2xx status with {"error":"<text>"}.
//
// Signer side (the web SDK client; the card's authentication certificate as TLS client
// certificate is read when sent, but not required):
//   GET  {url}/v1/status
//        -> {"status":"ok","host":"...","instant":"<ISO>","clientCertificate":"<subject>"|null}
//   POST {url}/v1/nonces/{nonce}                      RetrieveNonceInformation(nonce, env, secureElement)
//        body (optional) {"certificates":["<base64 DER>", ...]}  the secure element's certificates;
//        with the TLS client certificate they are the signer's certificates the signatures are
//        checked against.
//        -> 200 {"sessionId":guid,"applicationName":"...","trusted":bool}; 404 unknown nonce;
//           409 session already accepted, cancelled or closed
//   POST {url}/v1/sessions/{sessionId}/accept         Accept -> 200 {"sessionId","status":"Open"}; 404; 409
//   POST {url}/v1/sessions/{sessionId}/cancel         Cancel (reject before accepting)
//        -> 200 {"sessionId","status":"OpenCancelled"} and event SessionOpenCancelled; 404; 409
//   GET  {url}/v1/sessions/{sessionId}/events?after={sequence}&wait={seconds, 0-30}
//        -> 200 [{"sequence":n,"type":"<type>","instant":"<ISO>","data":{...}}, ...]
//           the events with sequence > after (default 0), oldest first; with wait, the call holds
//           until one exists or the seconds pass (then []). Types and data:
//           TransactionSubmitted  {"sessionId","transactionId","signDataRequestBag":{"profile":"hash-1",
//                                  "hashAlgorithm":"sha-256"|"sha-1",
//                                  "certificateKeyUsageFilter":"DigitalSignature"|"NonRepudiation",
//                                  "signDataRequests":[{"id":guid,"data":"<base64 hash>"}]}}
//           TransactionCancelled  {"sessionId","transactionId","reason":"SessionClosed"}
//           SessionClosed         {"sessionId","reason":"ApplicationRequested"}
//           SessionOpenCancelled  {"sessionId","reason":"ApplicationRequested"|"SignerCancelled"}
//   POST {url}/v1/sessions/{sessionId}/transactions/{transactionId}     Submit(sessionId, SignedDataBag)
//        body {"signedData":[{"id":guid,"signDataRequestId":guid,"data":"<base64 signature>"}]}
//        (signDataRequestId names the request signed; when absent, id is taken as that)
//        -> 200 the transaction as GET webapp/transactions/{id} gives it; 404; 409 not open/submitted
//
// Web application side (no client certificate):
//   POST {url}/v1/webapp/login-requests   {"applicationName":"...","trusted":bool}
//        -> 200 {"sessionId":guid,"nonce":"<8 characters for the launch link n=>"}
//   GET  {url}/v1/webapp/sessions/{sessionId}
//        -> {"sessionId","nonce","applicationName","trusted",
//            "status":"Pending"|"Retrieved"|"Open"|"OpenCancelled"|"Closed",
//            "signerCertificates":[{"subject","keyUsage"}]}
//   POST {url}/v1/webapp/sessions/{sessionId}/sign-requests
//        {"hashAlgorithm":"sha-256"|"sha-1","nonRepudiation":bool,"hashes":["<base64 hash>", ...]}
//        -> 200 {"transactionId":guid,"signDataRequestIds":[guid, ...]}  (event TransactionSubmitted);
//           409 unless the session is Open
//   GET  {url}/v1/webapp/transactions/{transactionId}
//        -> {"transactionId","sessionId","nonRepudiation":bool,
//            "status":"Submitted"|"Verified"|"InvalidSignature"|"Cancelled",
//            "results":[{"signDataRequestId","verified":bool,"signature":"<base64>",
//                        "certificateSubject":"<subject of the certificate it verified with>"|null,
//                        "error":"<why not verified>"|null}]}
//        Each signature is checked (RSA PKCS#1 v1.5 over the hash) against the signer's
//        certificates; it must verify with one whose key usage has the usage the request asked
//        for: DigitalSignature, or NonRepudiation for a non-repudiation request.
//   POST {url}/v1/webapp/sessions/{sessionId}/close
//        -> {"sessionId","status"}: Open -> Closed (TransactionCancelled for unsigned transactions,
//           then SessionClosed); Pending/Retrieved -> OpenCancelled (SessionOpenCancelled)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.Server
{
    public class SignerSession
    {
        public Guid Id { get; set; }
        public string Nonce { get; set; }
        public string ApplicationName { get; set; }
        public bool Trusted { get; set; }
        public string Status { get; set; } = "Pending";
        public List<X509Certificate2> SignerCertificates { get; } = new List<X509Certificate2>();
        public List<object> Events { get; } = new List<object>();
        public TaskCompletionSource EventAdded { get; set; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public class SignTransaction
    {
        public Guid Id { get; set; }
        public Guid SessionId { get; set; }
        public string HashAlgorithm { get; set; }
        public bool NonRepudiation { get; set; }
        public List<(Guid Id, byte[] Hash)> Requests { get; } = new List<(Guid, byte[])>();
        public string Status { get; set; } = "Submitted";
        public List<SignResult> Results { get; } = new List<SignResult>();
    }

    public record SignResult(Guid SignDataRequestId, bool Verified, string Signature, string CertificateSubject, string Error);

    public class SignerStore
    {
        public readonly object Lock = new object();
        public Dictionary<Guid, SignerSession> Sessions { get; } = new Dictionary<Guid, SignerSession>();
        public Dictionary<string, SignerSession> ByNonce { get; } = new Dictionary<string, SignerSession>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<Guid, SignTransaction> Transactions { get; } = new Dictionary<Guid, SignTransaction>();

        public void AddEvent(SignerSession session, string type, object data)
        {
            session.Events.Add(new { sequence = session.Events.Count + 1, type, instant = DateTime.UtcNow, data });
            var added = session.EventAdded;
            session.EventAdded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            added.TrySetResult();
        }

        public void AddCertificate(SignerSession session, X509Certificate2 certificate)
        {
            if (certificate != null && session.SignerCertificates.All(c => c.Thumbprint != certificate.Thumbprint))
                session.SignerCertificates.Add(certificate);
        }
    }

    public static class SignerService
    {
        public static void Map(WebApplication app)
        {
            var store = (SignerStore)app.Services.GetService(typeof(SignerStore));
            var api = app.MapGroup("/signer-rest/v1");
            MapSigner(api, store);
            MapWebApplication(api.MapGroup("/webapp"), store);
        }

        private static void MapSigner(RouteGroupBuilder api, SignerStore store)
        {
            api.MapGet("/status", (HttpContext context) => Results.Json(Status(context)));

            api.MapPost("/nonces/{nonce}", async (HttpContext context, string nonce) =>
                Reply(RetrieveNonce(store, nonce, (await ReadBody(context))?["certificates"], context.Connection.ClientCertificate)));

            api.MapPost("/sessions/{sessionId:guid}/accept", (HttpContext context, Guid sessionId) =>
                Reply(Accept(store, sessionId, context.Connection.ClientCertificate)));

            api.MapPost("/sessions/{sessionId:guid}/cancel", (Guid sessionId) => Reply(Cancel(store, sessionId)));

            api.MapGet("/sessions/{sessionId:guid}/events", async (HttpContext context, Guid sessionId) =>
            {
                int.TryParse(context.Request.Query["after"], out var after);
                int.TryParse(context.Request.Query["wait"], out var wait);
                var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Clamp(wait, 0, 30));
                while (true)
                {
                    Task added;
                    lock (store.Lock)
                    {
                        if (!store.Sessions.TryGetValue(sessionId, out var session))
                            return Error(404, "unknown session");
                        var events = session.Events.Skip(Math.Max(after, 0)).ToArray();
                        if (events.Length > 0 || DateTime.UtcNow >= deadline)
                            return Results.Json(events);
                        added = session.EventAdded.Task;
                    }
                    await Task.WhenAny(added, Task.Delay(deadline - DateTime.UtcNow, context.RequestAborted));
                    if (context.RequestAborted.IsCancellationRequested)
                        return Results.Empty;
                }
            });

            api.MapPost("/sessions/{sessionId:guid}/transactions/{transactionId:guid}", async (HttpContext context, Guid sessionId, Guid transactionId) =>
                Reply(Submit(store, sessionId, transactionId, (await ReadBody(context))?["signedData"], context.Connection.ClientCertificate)));
        }

        #region Signer calls
        // Shared by the REST routes above and the gateway hub (GatewayHub.cs): each gives the
        // status code and the answer, or the error text.

        internal static object Status(HttpContext context) => new
        {
            status = "ok",
            host = context.Request.Host.Host,
            instant = DateTime.UtcNow,
            clientCertificate = context.Connection.ClientCertificate?.Subject
        };

        internal static (int Status, object Body) RetrieveNonce(SignerStore store, string nonce, JsonNode certificatesNode, X509Certificate2 clientCertificate)
        {
            var certificates = new List<X509Certificate2>();
            if (certificatesNode is JsonArray array)
            {
                foreach (var item in array)
                {
                    try
                    {
                        certificates.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Text(item) ?? string.Empty)));
                    }
                    catch (Exception e) when (e is FormatException || e is CryptographicException)
                    {
                        return (400, "certificates must be base64 DER certificates: " + e.Message);
                    }
                }
            }
            lock (store.Lock)
            {
                if (!store.ByNonce.TryGetValue(nonce ?? string.Empty, out var session))
                    return (404, "unknown nonce");
                if (session.Status != "Pending" && session.Status != "Retrieved")
                    return (409, "session is " + session.Status);
                store.AddCertificate(session, clientCertificate);
                certificates.ForEach(c => store.AddCertificate(session, c));
                session.Status = "Retrieved";
                return (200, new { sessionId = session.Id, applicationName = session.ApplicationName, trusted = session.Trusted });
            }
        }

        internal static (int Status, object Body) Accept(SignerStore store, Guid sessionId, X509Certificate2 clientCertificate)
        {
            lock (store.Lock)
            {
                if (!store.Sessions.TryGetValue(sessionId, out var session))
                    return (404, "unknown session");
                if (session.Status != "Retrieved")
                    return (409, "session is " + session.Status);
                store.AddCertificate(session, clientCertificate);
                session.Status = "Open";
                return (200, new { sessionId, status = session.Status });
            }
        }

        internal static (int Status, object Body) Cancel(SignerStore store, Guid sessionId)
        {
            lock (store.Lock)
            {
                if (!store.Sessions.TryGetValue(sessionId, out var session))
                    return (404, "unknown session");
                if (session.Status != "Pending" && session.Status != "Retrieved")
                    return (409, "session is " + session.Status);
                session.Status = "OpenCancelled";
                store.ByNonce.Remove(session.Nonce);
                store.AddEvent(session, "SessionOpenCancelled", new { sessionId, reason = "SignerCancelled" });
                return (200, new { sessionId, status = session.Status });
            }
        }

        internal static (int Status, object Body) Submit(SignerStore store, Guid sessionId, Guid transactionId, JsonNode signedDataNode, X509Certificate2 clientCertificate)
        {
            if (signedDataNode is not JsonArray signedData)
                return (400, "signedData array is required");
            lock (store.Lock)
            {
                if (!store.Sessions.TryGetValue(sessionId, out var session)
                    || !store.Transactions.TryGetValue(transactionId, out var transaction) || transaction.SessionId != sessionId)
                    return (404, "unknown session or transaction");
                if (session.Status != "Open" || transaction.Status != "Submitted")
                    return (409, $"session is {session.Status}, transaction is {transaction.Status}");
                store.AddCertificate(session, clientCertificate);
                Verify(transaction, signedData, session.SignerCertificates);
                return (200, View(transaction));
            }
        }

        private static IResult Reply((int Status, object Body) answer) =>
            answer.Status == 200 ? Results.Json(answer.Body) : Error(answer.Status, (string)answer.Body);
        #endregion

        private static void MapWebApplication(RouteGroupBuilder webapp, SignerStore store)
        {
            webapp.MapPost("/login-requests", async (HttpContext context) =>
            {
                var body = await ReadBody(context);
                var applicationName = Text(body?["applicationName"]);
                if (string.IsNullOrWhiteSpace(applicationName))
                    return Error(400, "applicationName is required");
                lock (store.Lock)
                {
                    string nonce;
                    do
                    {
                        nonce = Codes.Random("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
                    } while (store.ByNonce.ContainsKey(nonce));
                    var session = new SignerSession
                    {
                        Id = Guid.NewGuid(),
                        Nonce = nonce,
                        ApplicationName = applicationName,
                        Trusted = body?["trusted"] is JsonValue trusted && trusted.TryGetValue<bool>(out var isTrusted) && isTrusted
                    };
                    store.Sessions[session.Id] = session;
                    store.ByNonce[nonce] = session;
                    return Results.Json(new { sessionId = session.Id, nonce });
                }
            });

            webapp.MapGet("/sessions/{sessionId:guid}", (Guid sessionId) =>
            {
                lock (store.Lock)
                {
                    if (!store.Sessions.TryGetValue(sessionId, out var session))
                        return Error(404, "unknown session");
                    return Results.Json(new
                    {
                        sessionId,
                        nonce = session.Nonce,
                        applicationName = session.ApplicationName,
                        trusted = session.Trusted,
                        status = session.Status,
                        signerCertificates = session.SignerCertificates.Select(c => new { subject = c.Subject, keyUsage = UziCertificateReader.KeyUsages(c).ToString() }).ToArray()
                    });
                }
            });

            webapp.MapPost("/sessions/{sessionId:guid}/sign-requests", async (HttpContext context, Guid sessionId) =>
            {
                var body = await ReadBody(context);
                var hashAlgorithm = Text(body?["hashAlgorithm"]) ?? "sha-256";
                var hashLength = hashAlgorithm == "sha-256" ? 32 : hashAlgorithm == "sha-1" ? 20 : 0;
                if (hashLength == 0)
                    return Error(400, "hashAlgorithm must be sha-256 or sha-1");
                if (body?["hashes"] is not JsonArray hashes || hashes.Count == 0)
                    return Error(400, "hashes must be a non-empty array");
                var transaction = new SignTransaction
                {
                    Id = Guid.NewGuid(),
                    SessionId = sessionId,
                    HashAlgorithm = hashAlgorithm,
                    NonRepudiation = body["nonRepudiation"] is JsonValue flag && flag.TryGetValue<bool>(out var nonRepudiation) && nonRepudiation
                };
                foreach (var item in hashes)
                {
                    byte[] hash;
                    try
                    {
                        hash = Convert.FromBase64String(Text(item) ?? string.Empty);
                    }
                    catch (FormatException)
                    {
                        hash = null;
                    }
                    if (hash == null || hash.Length != hashLength)
                        return Error(400, $"each hash must be base64 of {hashLength} bytes");
                    transaction.Requests.Add((Guid.NewGuid(), hash));
                }
                lock (store.Lock)
                {
                    if (!store.Sessions.TryGetValue(sessionId, out var session))
                        return Error(404, "unknown session");
                    if (session.Status != "Open")
                        return Error(409, "session is " + session.Status);
                    store.Transactions[transaction.Id] = transaction;
                    store.AddEvent(session, "TransactionSubmitted", new
                    {
                        sessionId,
                        transactionId = transaction.Id,
                        signDataRequestBag = new
                        {
                            profile = "hash-1",
                            hashAlgorithm,
                            certificateKeyUsageFilter = transaction.NonRepudiation ? "NonRepudiation" : "DigitalSignature",
                            signDataRequests = transaction.Requests.Select(r => new { id = r.Id, data = Convert.ToBase64String(r.Hash) }).ToArray()
                        }
                    });
                    return Results.Json(new { transactionId = transaction.Id, signDataRequestIds = transaction.Requests.Select(r => r.Id).ToArray() });
                }
            });

            webapp.MapGet("/transactions/{transactionId:guid}", (Guid transactionId) =>
            {
                lock (store.Lock)
                {
                    return store.Transactions.TryGetValue(transactionId, out var transaction)
                        ? Results.Json(View(transaction))
                        : Error(404, "unknown transaction");
                }
            });

            webapp.MapPost("/sessions/{sessionId:guid}/close", (Guid sessionId) =>
            {
                lock (store.Lock)
                {
                    if (!store.Sessions.TryGetValue(sessionId, out var session))
                        return Error(404, "unknown session");
                    store.ByNonce.Remove(session.Nonce);
                    if (session.Status == "Pending" || session.Status == "Retrieved")
                    {
                        session.Status = "OpenCancelled";
                        store.AddEvent(session, "SessionOpenCancelled", new { sessionId, reason = "ApplicationRequested" });
                    }
                    else if (session.Status == "Open")
                    {
                        foreach (var transaction in store.Transactions.Values.Where(t => t.SessionId == sessionId && t.Status == "Submitted"))
                        {
                            transaction.Status = "Cancelled";
                            store.AddEvent(session, "TransactionCancelled", new { sessionId, transactionId = transaction.Id, reason = "SessionClosed" });
                        }
                        session.Status = "Closed";
                        store.AddEvent(session, "SessionClosed", new { sessionId, reason = "ApplicationRequested" });
                    }
                    return Results.Json(new { sessionId, status = session.Status });
                }
            });
        }

        /// <summary>
        /// Checks every request of the transaction against the signatures handed in and records a
        /// result per request.
        /// </summary>
        private static void Verify(SignTransaction transaction, JsonArray signedData, List<X509Certificate2> certificates)
        {
            var signatures = new Dictionary<Guid, string>();
            foreach (var item in signedData)
            {
                var requestId = Guid.TryParse(Text(item?["signDataRequestId"]), out var id) ? id
                    : Guid.TryParse(Text(item?["id"]), out id) ? id : Guid.Empty;
                signatures[requestId] = Text(item?["data"]);
            }

            var hashName = transaction.HashAlgorithm == "sha-1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
            var requiredUsage = transaction.NonRepudiation ? X509KeyUsageFlags.NonRepudiation : X509KeyUsageFlags.DigitalSignature;
            transaction.Results.Clear();
            foreach (var request in transaction.Requests)
            {
                string error = null;
                X509Certificate2 signer = null;
                signatures.TryGetValue(request.Id, out var signatureText);
                byte[] signature = null;
                try
                {
                    signature = signatureText == null ? null : Convert.FromBase64String(signatureText);
                }
                catch (FormatException)
                {
                }

                if (signature == null)
                    error = "no base64 signature for this request";
                else if (certificates.Count == 0)
                    error = "no signer certificate known";
                else
                {
                    signer = certificates.FirstOrDefault(c => VerifyHash(c, request.Hash, signature, hashName));
                    if (signer == null)
                        error = "signature does not verify with any of the signer's certificates";
                    else
                    {
                        var usages = UziCertificateReader.KeyUsages(signer);
                        if (usages != X509KeyUsageFlags.None && (usages & requiredUsage) == 0)
                            error = $"signed with a key whose certificate has key usage {usages}, not {requiredUsage}";
                    }
                }

                transaction.Results.Add(new SignResult(request.Id, error == null, signatureText, signer?.Subject, error));
            }
            transaction.Status = transaction.Results.All(r => r.Verified) ? "Verified" : "InvalidSignature";
        }

        private static bool VerifyHash(X509Certificate2 certificate, byte[] hash, byte[] signature, HashAlgorithmName hashName)
        {
            try
            {
                using var rsa = certificate.GetRSAPublicKey();
                return rsa.VerifyHash(hash, signature, hashName, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static object View(SignTransaction transaction) => new
        {
            transactionId = transaction.Id,
            sessionId = transaction.SessionId,
            nonRepudiation = transaction.NonRepudiation,
            status = transaction.Status,
            results = transaction.Results.ToArray()
        };

        private static IResult Error(int statusCode, string error) => Results.Json(new { error }, statusCode: statusCode);

        internal static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        internal static async Task<JsonNode> ReadBody(HttpContext context)
        {
            try
            {
                return await JsonNode.ParseAsync(context.Request.Body);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
