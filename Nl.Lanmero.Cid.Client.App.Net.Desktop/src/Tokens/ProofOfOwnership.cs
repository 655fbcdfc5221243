/*
 * Models a compact JWT that carries a certificate and identity claims. It is either built from a
 * certificate and claim values, or parsed from its three dot-separated Base64Url parts. Nothing
 * here computes or checks a signature. A caller signs GetSigningInputBytes and stores the result
 * with SetSignature before calling SerializeCompact. The encoded header and payload are rebuilt
 * from Header and Payload on every call, so for a parsed token they come from re-serialized JSON,
 * not from the original text.
 */
using System;
using System.Buffers.Text;
using System.Text;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tokens
{
    public class ProofOfOwnership
    {
        public readonly Header Header;
        public readonly Payload Payload;
        public byte[] SignatureBytes { get; private set; }

        public ProofOfOwnership(string certificateBase64, long requestedAt, string uniqueId, string ura, string uziNumber, string roleCode)
        {
            Header = new Header(new[] { certificateBase64 });
            Payload = new Payload(requestedAt, uniqueId, ura, uziNumber, roleCode);
        }

        /// <summary>
        /// Decodes the header and payload as UTF-8 JSON and keeps the signature as raw bytes.
        /// Invalid Base64Url throws, and Header.FromJsonString rejects an empty x5c list.
        /// </summary>
        public ProofOfOwnership(string token)
        {
            var parts = token.Split('.');
            // Inputs like "a.b" or "a.b.c.d" fail here. An empty part, as in "a.b.", still passes
            // the count.
            if (parts.Length != 3)
            {
                throw new ArgumentException("Compact string must contain exactly 3 parts.");
            }

            var encodedHeader = parts[0];
            var encodedPayload = parts[1];
            var encodedSignature = parts[2];

            var header = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(encodedHeader.AsSpan()));
            var payload = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(encodedPayload.AsSpan()));

            Header = Tokens.Header.FromJsonString(header);
            Payload = Tokens.Payload.FromJsonString(payload);
            SignatureBytes = Base64Url.DecodeFromChars(encodedSignature.AsSpan());
        }

        /// <summary>
        /// The signing input is the encoded header and payload joined by a dot. ASCII suffices
        /// because Base64Url output contains only ASCII characters.
        /// </summary>
        public byte[] GetSigningInputBytes()
        {
            return Encoding.ASCII.GetBytes(
                GetEncodedHeader() + "." + GetEncodedPayload());
        }

        public string GetEncodedHeader()
        {
            var headerBytes = Encoding.UTF8.GetBytes(Header.ToJsonString());

            return Base64Url.EncodeToString(headerBytes);
        }

        public string GetEncodedPayload()
        {
            var payloadBytes = Encoding.UTF8.GetBytes(Payload.ToJsonString());

            return Base64Url.EncodeToString(payloadBytes);
        }

        public string GetEncodedSignature()
        {
            return Base64Url.EncodeToString(SignatureBytes);
        }

        /// <summary>
        /// A token built from claims has no signature until this is called.
        /// </summary>
        public void SetSignature(byte[] signatureBytes)
        {
            SignatureBytes = signatureBytes;
        }

        public string SerializeCompact()
        {
            return GetEncodedHeader() + "." + GetEncodedPayload() + "." + GetEncodedSignature();
        }
    }
}
