// Stand-in for the copy-card relay (POST https://relay-*.example/icmp/BlueX-Relay.php?entryPoint=SmartcardCopy),
// written from 005's CopyCardClient: one URL, XML, four steps told apart by the request body
// <PersonalisationRequest Version="0"><Statement/><UserID/>...:
//   StartCopy            <StartCopy AuthorisationCode="..."/>   the user is a directory username with
//                        a pending registration of that code -> uid, iat, UserID, SessionID
//   ContinueCopy         <ContinueCopySessionID/><ProofOfOwnership/>   compact RS256 JWT: claims iat
//                        and jti equal StartCopy's iat and uid, uziNumber is the user's, signature
//                        verifies with the x5c[0] certificate -> UserID, SessionID
//   Generate             <GenerateSessionID/><newPIN/>   PIN of 6-8 letters/digits -> PUK, ReaderName,
//                        Secret (base64 of UTF-8 text), UserID, SessionID
//   StartPersonalisation <PersonalizeSessionID/>   answers once the reader service websocket session
//                        of that ReaderName has personalised the blank card (ReaderService.cs), or
//                        with an error when it failed or after Relay:PersonalisationTimeoutSeconds
//                        (default 90; the client gives up after 100 s).
// Replies: <PersonalisationResponse Version="0"> with the fields above as direct children, or
// <Error><ErrorCode/><Description/></Error>. Always XML, no namespace.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Stubs.Server
{
    public class CopySession
    {
        public string SessionId { get; set; }
        public string UserId { get; set; }
        public string Uzi { get; set; }
        public string RegistrationCode { get; set; }
        public string UniqueId { get; set; }
        public long IssuedAt { get; set; }
        public string Step { get; set; }
        public byte[] IdentityCertificate { get; set; }
        public string Pin { get; set; }
        public string Puk { get; set; }
        public string ReaderName { get; set; }
        public string Secret { get; set; }

        /// <summary>
        /// Set by the reader service session: null on success, else the reason it failed.
        /// </summary>
        public TaskCompletionSource<string> Personalised { get; } = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public class RelayStore
    {
        private readonly Dictionary<string, CopySession> _sessions = new Dictionary<string, CopySession>();
        public readonly object Lock = new object();

        public CopySession Find(string sessionId) => sessionId != null && _sessions.TryGetValue(sessionId, out var session) ? session : null;

        public CopySession FindByReader(string readerName) => _sessions.Values.FirstOrDefault(s => s.ReaderName != null && s.ReaderName == readerName);

        public void Add(CopySession session) => _sessions[session.SessionId] = session;
    }

    public static class CopyCardRelay
    {
        private const string Statement = "Copy-card relay stand-in.";

        public static void Map(WebApplication app)
        {
            var relay = (RelayStore)app.Services.GetService(typeof(RelayStore));
            var directory = (DirectoryStore)app.Services.GetService(typeof(DirectoryStore));
            var timeout = TimeSpan.FromSeconds(int.Parse(app.Configuration["Relay:PersonalisationTimeoutSeconds"] ?? "90"));

            app.MapPost("/icmp/BlueX-Relay.php", async (HttpContext context) =>
            {
                if (context.Request.Query["entryPoint"] != "SmartcardCopy")
                    return Error("100", "Unknown entry point", 404);

                XElement request;
                try
                {
                    request = await XElement.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
                }
                catch (XmlException e)
                {
                    return Error("101", "Request is not XML: " + e.Message, 400);
                }
                if (request.Name.LocalName != "PersonalisationRequest" || (string)request.Attribute("Version") != "0")
                    return Error("102", "Expected PersonalisationRequest Version 0", 400);

                var userId = (string)request.Element("UserID");
                if (request.Element("StartCopy") != null)
                    return StartCopy(relay, directory, userId, (string)request.Element("StartCopy").Attribute("AuthorisationCode"));
                if (request.Element("ContinueCopySessionID") != null)
                    return ContinueCopy(relay, directory, userId, (string)request.Element("ContinueCopySessionID"), (string)request.Element("ProofOfOwnership"));
                if (request.Element("GenerateSessionID") != null)
                    return Generate(relay, userId, (string)request.Element("GenerateSessionID"), (string)request.Element("newPIN"));
                if (request.Element("PersonalizeSessionID") != null)
                    return await StartPersonalisation(relay, directory, userId, (string)request.Element("PersonalizeSessionID"), timeout);
                return Error("103", "Unknown step", 400);
            });
        }

        private static IResult StartCopy(RelayStore relay, DirectoryStore directory, string userId, string authorisationCode)
        {
            string uzi;
            lock (directory.Lock)
            {
                var user = directory.FindByUsername(userId);
                if (user == null)
                    return Error("201", "Unknown user", 403);
                if (!user.Registrations.Any(r => r.Status == 1 && r.RegistrationCode == authorisationCode))
                    return Error("202", "Authorisation code is not valid for this user", 403);
                uzi = user.Uzi;
            }

            var session = new CopySession
            {
                SessionId = Guid.NewGuid().ToString(),
                UserId = userId,
                Uzi = uzi,
                RegistrationCode = authorisationCode,
                UniqueId = Guid.NewGuid().ToString("N"),
                IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Step = "StartCopy"
            };
            lock (relay.Lock)
            {
                relay.Add(session);
            }

            return Reply(
                new XElement("uid", session.UniqueId),
                new XElement("iat", session.IssuedAt),
                new XElement("UserID", session.UserId),
                new XElement("SessionID", session.SessionId));
        }

        private static IResult ContinueCopy(RelayStore relay, DirectoryStore directory, string userId, string sessionId, string proofOfOwnership)
        {
            CopySession session;
            lock (relay.Lock)
            {
                session = relay.Find(sessionId);
            }
            if (session == null || session.UserId != userId)
                return Error("301", "Unknown session", 404);
            if (session.Step != "StartCopy")
                return Error("302", "Session is not waiting for a proof of ownership", 409);

            var problem = CheckProof(session, proofOfOwnership, out var certificate);
            if (problem != null)
                return Error("303", "Proof of ownership rejected: " + problem, 403);

            session.IdentityCertificate = certificate;
            session.Step = "ContinueCopy";
            return Reply(new XElement("UserID", session.UserId), new XElement("SessionID", session.SessionId));
        }

        /// <summary>
        /// Returns null when the token is good, else what is wrong with it.
        /// </summary>
        private static string CheckProof(CopySession session, string token, out byte[] certificateBytes)
        {
            certificateBytes = null;
            var parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3)
                return "not a compact JWT";
            try
            {
                using var header = JsonDocument.Parse(Base64UrlDecode(parts[0]));
                using var payload = JsonDocument.Parse(Base64UrlDecode(parts[1]));
                if (header.RootElement.GetProperty("alg").GetString() != "RS256")
                    return "alg is not RS256";
                var x5c = header.RootElement.GetProperty("x5c");
                if (x5c.GetArrayLength() == 0)
                    return "x5c is empty";
                certificateBytes = Convert.FromBase64String(x5c[0].GetString());

                var claims = payload.RootElement;
                if (claims.GetProperty("iat").GetInt64() != session.IssuedAt)
                    return "iat does not match StartCopy";
                if (claims.GetProperty("jti").GetString() != session.UniqueId)
                    return "jti does not match StartCopy uid";
                if (claims.GetProperty("uziNumber").GetString() != session.Uzi)
                    return "uziNumber is not the user's";

                using var certificate = X509CertificateLoader.LoadCertificate(certificateBytes);
                using var rsa = certificate.GetRSAPublicKey();
                if (rsa == null)
                    return "x5c certificate has no RSA key";
                var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!rsa.VerifyData(signingInput, Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return "signature does not verify with the x5c certificate";
                return null;
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is KeyNotFoundException
                                      || e is InvalidOperationException || e is CryptographicException)
            {
                return e.Message;
            }
        }

        private static IResult Generate(RelayStore relay, string userId, string sessionId, string pin)
        {
            CopySession session;
            lock (relay.Lock)
            {
                session = relay.Find(sessionId);
            }
            if (session == null || session.UserId != userId)
                return Error("401", "Unknown session", 404);
            if (session.Step != "ContinueCopy")
                return Error("402", "Session is not waiting for Generate", 409);
            if (pin == null || pin.Length < 6 || pin.Length > 8 || !pin.All(c => c < 128 && char.IsLetterOrDigit(c)))
                return Error("403", "New PIN must be 6 to 8 letters or digits", 400);

            lock (relay.Lock)
            {
                session.Pin = pin;
                session.Puk = Codes.Random("0123456789", 8);
                session.ReaderName = "relay-reader-" + Codes.Random("0123456789abcdef", 8);
                session.Secret = Convert.ToBase64String(Encoding.UTF8.GetBytes(Codes.Random("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 32)));
                session.Step = "Generate";
            }

            return Reply(
                new XElement("UserID", session.UserId),
                new XElement("SessionID", session.SessionId),
                new XElement("PUK", session.Puk),
                new XElement("ReaderName", session.ReaderName),
                new XElement("Secret", session.Secret));
        }

        private static async Task<IResult> StartPersonalisation(RelayStore relay, DirectoryStore directory, string userId, string sessionId, TimeSpan timeout)
        {
            CopySession session;
            lock (relay.Lock)
            {
                session = relay.Find(sessionId);
            }
            if (session == null || session.UserId != userId)
                return Error("501", "Unknown session", 404);
            if (session.Step != "Generate")
                return Error("502", "Session has no generated card data", 409);

            var finished = await Task.WhenAny(session.Personalised.Task, Task.Delay(timeout));
            if (finished != session.Personalised.Task)
                return Error("503", "The card was not personalised in time", 504);
            var failure = session.Personalised.Task.Result;
            if (failure != null)
                return Error("504", "Personalisation failed: " + failure, 500);

            directory.CompleteRegistration(session.UserId, session.RegistrationCode);
            return Reply(
                new XElement("UserID", session.UserId),
                new XElement("SessionID", session.SessionId),
                new XElement("ReaderName", session.ReaderName),
                new XElement("Result", "Personalised"));
        }

        private static IResult Reply(params XElement[] fields)
        {
            var root = new XElement("PersonalisationResponse", new XAttribute("Version", "0"), new XElement("Statement", Statement), fields);
            return Results.Text(root.ToString(SaveOptions.DisableFormatting), "application/xml; charset=utf-8", Encoding.UTF8, 200);
        }

        private static IResult Error(string code, string description, int statusCode)
        {
            var root = new XElement("PersonalisationResponse", new XAttribute("Version", "0"), new XElement("Statement", Statement),
                new XElement("Error", new XElement("ErrorCode", code), new XElement("Description", description)));
            return Results.Text(root.ToString(SaveOptions.DisableFormatting), "application/xml; charset=utf-8", Encoding.UTF8, statusCode);
        }

        public static byte[] Base64UrlDecode(string text)
        {
            var s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
