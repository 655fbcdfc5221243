/*
 * Holds the claim set of the proof token: an issued-at number, a unique id and three identity
 * strings. ToJsonString writes them in a fixed order under the names iat, jti, ura, uziNumber and
 * roleCode. FromJsonString requires every one of those names to be present.
 */
using System.Text.Json;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tokens
{
    public class Payload
    {
        public readonly long IssuedAt;
        public readonly string UniqueId;
        public readonly string Ura;
        public readonly string UziNumber;
        public readonly string RoleCode;

        public Payload(long issuedAt, string uniqueId, string ura, string uziNumber, string roleCode)
        {
            IssuedAt = issuedAt;
            UniqueId = uniqueId;
            Ura = ura;
            UziNumber = uziNumber;
            RoleCode = roleCode;
        }

        public string ToJsonString()
        {
            // Built by hand, so claim order and spacing never vary. iat is written as a bare
            // number and the other claims are quoted, e.g. {"iat":42,"jti":"x",...}.
            return $"{{" +
                   $"\"iat\":{IssuedAt}" +
                   $",\"jti\":\"{UniqueId}\"" +
                   $",\"ura\":\"{Ura}\"" +
                   $",\"uziNumber\":\"{UziNumber}\"" +
                   $",\"roleCode\":\"{RoleCode}\"" +
                   "}";
        }

        public static Payload FromJsonString(string jsonString)
        {
            var jsonDocument = JsonDocument.Parse(jsonString);
            var jsonElement = jsonDocument.RootElement;

            // GetProperty throws KeyNotFoundException for a missing claim. GetInt64 throws unless
            // iat is a JSON number that fits in a long, and GetString throws unless a claim is a
            // JSON string or null.
            var issuedAt = jsonElement.GetProperty("iat").GetInt64();
            var uniqueId = jsonElement.GetProperty("jti").GetString();
            var ura = jsonElement.GetProperty("ura").GetString();
            var uziNumber = jsonElement.GetProperty("uziNumber").GetString();
            var roleCode = jsonElement.GetProperty("roleCode").GetString();

            return new Payload(issuedAt, uniqueId, ura, uziNumber, roleCode);
        }
    }
}
