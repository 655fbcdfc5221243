// Stand-in for the directory server (https://<signer host>/directory-rest/v1/...), written from
// the app's CidServer/DirectoryClient: the same five routes and DTOs, camelCase JSON, numeric
// enums, D-format GUIDs, ISO dates. The user is the one whose UZI number is in the TLS client
// certificate (SAN otherName 2.5.5.5). Every reply carries errorCode and submissionId; errorCode
// 0 is success.
//
//   GET  users/me                         the current user, errorCode 4004 when unknown
//   GET  users/me/registrations?status=pending   bare array of the user's pending registrations
//   POST users/uzi      {"birthDate":"yyyy-MM-dd","registrationProfile":2}   new user + registration
//   POST certificates   {"userId":guid,"profile":5,"countryCode":"NL"}      new registration
//   POST devices        {"nonce":"..."}   completes a device preregistration made with
//   POST devices/preregistrations {"uziNumber":"...","birthDate":"yyyy-MM-dd"} -> {"nonce":"..."}
//        (the last route only exists here: it plays the issuer that hands out the n= link)
//
// A registration code is issued per registration; the copy-card relay stand-in checks it at
// StartCopy and marks the registration done (status 2, smart-card certificate listed on the user)
// once the new card is personalised.
//
// Directory:DomainGroupUras: comma-separated URAs whose users are members of a domain group
// (hasDomainGroupMembership); unset means every URA. A certificate without URA (or 00000000) has
// no domain: users/uzi answers 5005.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Stubs.Server
{
    public static class ErrorCodes
    {
        public const int NoClientCertificate = 4001;
        public const int InvalidRequest = 4000;
        public const int UserNotFound = 4004;
        public const int UserExists = 4009;
        public const int WrongUser = 4003;
        public const int UnknownNonce = 4010;
        public const int AlreadyRegistered = 4090;
        public const int DomainNotFound = 5005;
    }

    public class DirectoryRegistration
    {
        public string Username { get; set; }
        public string RegistrationCode { get; set; }
        public int StorageType { get; set; } = 2;   // SmartCard
        public int Origin { get; set; } = 2;        // CopiedUzi
        public int Status { get; set; } = 1;        // Pending; 2 = done
        public bool HasDomainGroupMembership { get; set; }
    }

    public class DirectoryUser
    {
        public Guid Id { get; set; }
        public string Uzi { get; set; }
        public string Ura { get; set; }
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime BirthDate { get; set; }
        public List<DirectoryRegistration> Registrations { get; } = new List<DirectoryRegistration>();
        public List<(Guid Id, int StorageType, int Origin)> Certificates { get; } = new List<(Guid, int, int)>();
    }

    public class DirectoryStore
    {
        private readonly Dictionary<string, DirectoryUser> _usersByUzi = new Dictionary<string, DirectoryUser>();
        private readonly Dictionary<string, (string Uzi, DateTime BirthDate)> _preregistrations = new Dictionary<string, (string, DateTime)>();
        private readonly HashSet<string> _domainGroupUras;

        public readonly object Lock = new object();

        public DirectoryStore(IConfiguration configuration)
        {
            var uras = configuration["Directory:DomainGroupUras"];
            _domainGroupUras = string.IsNullOrWhiteSpace(uras)
                ? null
                : new HashSet<string>(uras.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        public DirectoryUser FindByUzi(string uzi) => uzi != null && _usersByUzi.TryGetValue(uzi, out var user) ? user : null;

        public DirectoryUser FindByUsername(string username) => _usersByUzi.Values.FirstOrDefault(u => u.Username == username);

        public static bool HasDomain(string ura) => !string.IsNullOrEmpty(ura) && ura != "00000000";

        public DirectoryUser AddUser(UziIdentity identity, DateTime birthDate)
        {
            var user = new DirectoryUser
            {
                Id = Guid.NewGuid(),
                Uzi = identity.Uzi,
                Ura = identity.Ura,
                Username = "uzi" + identity.Uzi,
                FirstName = identity.FirstName ?? identity.CommonName,
                LastName = identity.LastName ?? string.Empty,
                BirthDate = birthDate.Date
            };
            _usersByUzi[identity.Uzi] = user;
            return user;
        }

        public DirectoryRegistration AddRegistration(DirectoryUser user)
        {
            var registration = new DirectoryRegistration
            {
                Username = user.Username,
                RegistrationCode = Codes.Random("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10),
                HasDomainGroupMembership = HasDomain(user.Ura) && (_domainGroupUras == null || _domainGroupUras.Contains(user.Ura))
            };
            user.Registrations.Add(registration);
            return registration;
        }

        public string AddPreregistration(string uzi, DateTime birthDate)
        {
            var nonce = Codes.Random("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 16);
            _preregistrations[nonce] = (uzi, birthDate);
            return nonce;
        }

        public bool TakePreregistration(string nonce, out (string Uzi, DateTime BirthDate) preregistration)
        {
            preregistration = default;
            return nonce != null && _preregistrations.Remove(nonce, out preregistration);
        }

        /// <summary>
        /// Called by the relay once the new card is personalised.
        /// </summary>
        public void CompleteRegistration(string username, string registrationCode)
        {
            lock (Lock)
            {
                var user = FindByUsername(username);
                var registration = user?.Registrations.FirstOrDefault(r => r.RegistrationCode == registrationCode);
                if (registration == null || registration.Status != 1)
                    return;
                registration.Status = 2;
                user.Certificates.Add((Guid.NewGuid(), registration.StorageType, registration.Origin));
            }
        }
    }

    public static class Codes
    {
        public static string Random(string alphabet, int length) => RandomNumberGenerator.GetString(alphabet, length);
    }

    public static class DirectoryService
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public static void Map(WebApplication app)
        {
            var store = app.Services.GetService(typeof(DirectoryStore)) as DirectoryStore;
            var group = app.MapGroup("/directory-rest/v1");

            group.MapGet("/users/me", (HttpContext context) =>
            {
                var identity = Identity(context);
                if (identity == null)
                    return Error(ErrorCodes.NoClientCertificate, 401, withCertificateInfo: true);
                lock (store.Lock)
                {
                    var user = store.FindByUzi(identity.Uzi);
                    if (user == null)
                        return Error(ErrorCodes.UserNotFound, 404, withCertificateInfo: true);
                    return Json(200, new
                    {
                        errorCode = 0,
                        submissionId = Guid.NewGuid(),
                        id = user.Id,
                        username = user.Username,
                        firstName = user.FirstName,
                        lastName = user.LastName,
                        birthDate = user.BirthDate,
                        status = 1,
                        certificateInfo = user.Certificates.Select(c => new { id = c.Id, storageType = c.StorageType, origin = c.Origin }).ToArray()
                    });
                }
            });

            group.MapGet("/users/me/registrations", (HttpContext context) =>
            {
                string status = context.Request.Query["status"];
                var identity = Identity(context);
                if (identity == null)
                    return Error(ErrorCodes.NoClientCertificate, 401);
                lock (store.Lock)
                {
                    var user = store.FindByUzi(identity.Uzi);
                    if (user == null)
                        return Error(ErrorCodes.UserNotFound, 404);
                    // "pending" gives the open registrations, an empty status all of them.
                    var registrations = user.Registrations
                        .Where(r => string.IsNullOrEmpty(status) || (status == "pending" && r.Status == 1))
                        .Select(r => new
                        {
                            credentials = new { type = 1, username = r.Username, registrationCode = r.RegistrationCode },
                            storageType = r.StorageType,
                            origin = r.Origin,
                            status = r.Status,
                            hasDomainGroupMembership = r.HasDomainGroupMembership
                        }).ToArray();
                    return Json(200, registrations);
                }
            });

            group.MapPost("/users/uzi", async (HttpContext context) =>
            {
                var identity = Identity(context);
                if (identity == null)
                    return Error(ErrorCodes.NoClientCertificate, 401);
                var body = await SignerService.ReadBody(context);
                // A new user needs a birth date; the profile must be CopyUziPassToPass (2).
                if (!TryDate(body?["birthDate"], out var birthDate) || Int(body?["registrationProfile"]) != 2)
                    return Error(ErrorCodes.InvalidRequest, 400);
                if (!DirectoryStore.HasDomain(identity.Ura))
                    return Error(ErrorCodes.DomainNotFound, 404);
                lock (store.Lock)
                {
                    if (store.FindByUzi(identity.Uzi) != null)
                        return Error(ErrorCodes.UserExists, 409);
                    var user = store.AddUser(identity, birthDate);
                    return Registered(store.AddRegistration(user));
                }
            });

            group.MapPost("/certificates", async (HttpContext context) =>
            {
                var identity = Identity(context);
                if (identity == null)
                    return Error(ErrorCodes.NoClientCertificate, 401);
                var body = await SignerService.ReadBody(context);
                if (!Guid.TryParse(SignerService.Text(body?["userId"]), out var userId) || Int(body?["profile"]) != 5)
                    return Error(ErrorCodes.InvalidRequest, 400);
                lock (store.Lock)
                {
                    var user = store.FindByUzi(identity.Uzi);
                    if (user == null)
                        return Error(ErrorCodes.UserNotFound, 404);
                    if (user.Id != userId)
                        return Error(ErrorCodes.WrongUser, 403);
                    if (user.Certificates.Any(c => c.StorageType == 2) || user.Registrations.Any(r => r.Status == 1))
                        return Error(ErrorCodes.AlreadyRegistered, 409);
                    return Registered(store.AddRegistration(user));
                }
            });

            group.MapPost("/devices", async (HttpContext context) =>
            {
                var identity = Identity(context);
                if (identity == null)
                    return Error(ErrorCodes.NoClientCertificate, 401);
                var body = await SignerService.ReadBody(context);
                lock (store.Lock)
                {
                    var nonce = SignerService.Text(body?["nonce"]);
                    if (!store.TakePreregistration(nonce, out var preregistration))
                        return Error(ErrorCodes.UnknownNonce, 404);
                    if (preregistration.Uzi != identity.Uzi)
                        return Error(ErrorCodes.WrongUser, 403);
                    var user = store.FindByUzi(identity.Uzi) ?? store.AddUser(identity, preregistration.BirthDate);
                    return Registered(store.AddRegistration(user));
                }
            });

            group.MapPost("/devices/preregistrations", async (HttpContext context) =>
            {
                var body = await SignerService.ReadBody(context);
                var uzi = SignerService.Text(body?["uziNumber"]);
                if (string.IsNullOrEmpty(uzi) || !TryDate(body?["birthDate"], out var birthDate))
                    return Error(ErrorCodes.InvalidRequest, 400);
                lock (store.Lock)
                {
                    return Json(200, new { errorCode = 0, submissionId = Guid.NewGuid(), nonce = store.AddPreregistration(uzi, birthDate) });
                }
            });
        }

        private static UziIdentity Identity(HttpContext context)
        {
            var certificate = context.Connection.ClientCertificate;
            var identity = UziCertificateReader.Read(certificate);
            return string.IsNullOrEmpty(identity?.Uzi) ? null : identity;
        }

        private static IResult Registered(DirectoryRegistration registration)
        {
            return Json(200, new
            {
                errorCode = 0,
                submissionId = Guid.NewGuid(),
                username = registration.Username,
                registrationCode = registration.RegistrationCode,
                hasDomainGroupMembership = registration.HasDomainGroupMembership
            });
        }

        private static IResult Error(int errorCode, int statusCode, bool withCertificateInfo = false)
        {
            return withCertificateInfo
                ? Json(statusCode, new { errorCode, submissionId = Guid.NewGuid(), certificateInfo = Array.Empty<object>() })
                : Json(statusCode, new { errorCode, submissionId = Guid.NewGuid() });
        }

        private static IResult Json(int statusCode, object value) => Results.Json(value, JsonOptions, statusCode: statusCode);

        private static int? Int(JsonNode node)
        {
            if (node is JsonValue value)
            {
                if (value.TryGetValue<int>(out var number))
                    return number;
                if (value.TryGetValue<string>(out var text) && int.TryParse(text, out number))
                    return number;
            }
            return null;
        }

        private static bool TryDate(JsonNode node, out DateTime date)
        {
            date = default;
            string text = null;
            if (node is JsonValue value && value.TryGetValue(out text)
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
            {
                date = date.Date;
                return date.Year > 1900 && date < DateTime.UtcNow;
            }
            return false;
        }
    }
}
