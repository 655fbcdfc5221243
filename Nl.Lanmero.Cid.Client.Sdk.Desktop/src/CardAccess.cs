using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop
{
    /// <summary>
    /// A card certificate with the card's reference to its key and the key usage it is chosen by.
    /// </summary>
    internal sealed class CardCertificate
    {
        internal CardCertificate(string keyId, X509Certificate2 certificate)
        {
            KeyId = keyId;
            Certificate = certificate;
            var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? X509KeyUsageFlags.None;
            // Non-repudiation first: such a key may also carry the digital signature bit.
            if (keyUsage.HasFlag(X509KeyUsageFlags.NonRepudiation))
                KeyUsage = CertificateKeyUsageFilter.NonRepudiation;
            else if (keyUsage.HasFlag(X509KeyUsageFlags.DigitalSignature))
                KeyUsage = CertificateKeyUsageFilter.DigitalSignature;
            else
                KeyUsage = CertificateKeyUsageFilter.DataEncipherment;
        }

        public string KeyId { get; }

        public X509Certificate2 Certificate { get; }

        public CertificateKeyUsageFilter KeyUsage { get; }
    }

    /// <summary>
    /// The SDK's card operations on top of the reader: certificates by key usage, PIN, signing.
    /// </summary>
    internal sealed class CardAccess : IDisposable
    {
        internal CardAccess(VirtualReader reader)
        {
            Reader = reader;
        }

        public VirtualReader Reader { get; }

        public bool IsCardPresent => Reader.IsCardPresent;

        public List<CardCertificate> ReadCertificates()
        {
            return Reader.Keys.Select(key => new CardCertificate(key.Id, key.GetCertificate())).ToList();
        }

        public CardCertificate SelectCertificate(CertificateKeyUsageFilter filter)
        {
            return ReadCertificates().FirstOrDefault(certificate => certificate.KeyUsage == filter);
        }

        public PinStatus VerifyPin(SecureString pin)
        {
            return Reader.VerifyPin(ToText(pin));
        }

        /// <summary>
        /// Signs a hash with the key of the certificate that the filter selects. The hash algorithm
        /// is the bag's name ("sha-256", "sha-1", ...).
        /// </summary>
        public byte[] SignHash(CertificateKeyUsageFilter filter, byte[] hash, string hashAlgorithm)
        {
            var certificate = SelectCertificate(filter) ?? throw new CardException("No " + filter + " certificate on the card");
            return Reader.SignHash(certificate.KeyId, hash, ToHashAlgorithmName(hashAlgorithm));
        }

        /// <summary>
        /// Null when there is no card or the PIN has not been verified.
        /// </summary>
        public X509Certificate2 GetAuthenticationCertificateWithKey()
        {
            try
            {
                var certificate = SelectCertificate(CertificateKeyUsageFilter.DigitalSignature);
                return certificate == null ? null : Reader.GetCertificateWithKey(certificate.KeyId);
            }
            catch (CardException)
            {
                return null;
            }
        }

        internal static HashAlgorithmName ToHashAlgorithmName(string hashAlgorithm)
        {
            switch ((hashAlgorithm ?? string.Empty).Replace("-", string.Empty).ToLowerInvariant())
            {
                case "sha1":
                    return HashAlgorithmName.SHA1;
                case "sha256":
                    return HashAlgorithmName.SHA256;
                default:
                    throw new NotSupportedException("Hash algorithm not supported: " + hashAlgorithm);
            }
        }

        private static string ToText(SecureString pin)
        {
            if (pin == null)
                return null;
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(pin);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        public void Dispose()
        {
            Reader.Dispose();
        }
    }
}
