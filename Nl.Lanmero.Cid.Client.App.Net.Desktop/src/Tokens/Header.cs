/*
 * Represents a JWT header whose only variable part is the x5c certificate list. ToJsonString
 * writes compact JSON with fixed alg RS256 and typ JWT values. FromJsonString parses a header
 * back, reading only x5c and ignoring any other members.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tokens
{
    /// <summary>
    /// https://www.iana.org/assignments/jwt/jwt.xhtml#web-token-header-parameters
    /// </summary>
    public class Header
    {
        /// <summary>
        /// Non-indented output keeps the serialized x5c array free of whitespace, so the encoded
        /// header stays compact.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions()
        {
            WriteIndented = false,
            AllowTrailingCommas = false,
        };

        [JsonPropertyName("x5c")]
        public string[] Certificates { get; }

        public Header(string[] certificates)
        {
            Certificates = certificates;
        }

        public string ToJsonString()
        {
            var certificatesJson = JsonSerializer.Serialize(Certificates, SerializerOptions);

            // The JSON is assembled by hand, so member order is fixed. For example, certificates
            // ["a","b"] give {"alg":"RS256","typ":"JWT","x5c":["a","b"]}.
            return $"{{\"alg\":\"RS256\",\"typ\":\"JWT\",\"x5c\":{certificatesJson}}}";
        }

        public static Header FromJsonString(string jsonString)
        {
            var jsonDocument = JsonDocument.Parse(jsonString);
            var jsonElement = jsonDocument.RootElement;

            // GetProperty throws if x5c is absent. An empty array is rejected just below, so a
            // parsed header always has at least one certificate.
            var certificates = JsonSerializer.Deserialize<string[]>(jsonElement.GetProperty("x5c"));
            if (certificates.Length == 0)
            {
                throw new ArgumentException("No certificates found in x5c element");
            }

            return new Header(certificates);
        }
    }
}
