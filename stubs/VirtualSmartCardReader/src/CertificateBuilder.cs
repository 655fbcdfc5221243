// A stand-in for a smart-card reader device: builds the X.509 certificates its test cards carry.
// Written with System.Formats.Asn1 because Mono has no CertificateRequest.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace VirtualSmartCardReader
{
    /// <summary>Key usage bits in the order of RFC 5280 (bit 0 first).</summary>
    [Flags]
    public enum KeyUsageBits
    {
        DigitalSignature = 1 << 0,
        NonRepudiation = 1 << 1,
        KeyEncipherment = 1 << 2,
        DataEncipherment = 1 << 3,
        KeyCertSign = 1 << 5,
        CrlSign = 1 << 6,
    }

    /// <summary>Builds and signs (sha256WithRSAEncryption) a version 3 certificate.</summary>
    public sealed class CertificateBuilder
    {
        private const string Sha256WithRsa = "1.2.840.113549.1.1.11";
        private const string RsaEncryption = "1.2.840.113549.1.1.1";

        private readonly List<KeyValuePair<string, string>> _subject = new List<KeyValuePair<string, string>>();
        private readonly List<Tuple<string, bool, byte[]>> _extensions = new List<Tuple<string, bool, byte[]>>();

        public DateTime NotBefore { get; set; } = DateTime.UtcNow.AddDays(-1);
        public DateTime NotAfter { get; set; } = DateTime.UtcNow.AddYears(3);

        /// <summary>Adds a subject attribute (e.g. "2.5.4.3" and a value); order is kept.</summary>
        public CertificateBuilder Subject(string oid, string value)
        {
            _subject.Add(new KeyValuePair<string, string>(oid, value));
            return this;
        }

        public CertificateBuilder KeyUsage(KeyUsageBits bits)
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            writer.WriteNamedBitList(bits);
            return Extension("2.5.29.15", true, writer.Encode());
        }

        public CertificateBuilder CertificateAuthority()
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
                writer.WriteBoolean(true);
            return Extension("2.5.29.19", true, writer.Encode());
        }

        public CertificateBuilder ExtendedKeyUsage(params string[] oids)
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
                foreach (var oid in oids)
                    writer.WriteObjectIdentifier(oid);
            return Extension("2.5.29.37", false, writer.Encode());
        }

        /// <summary>Subject alternative name with one otherName: type id and an [0] EXPLICIT IA5String value.</summary>
        public CertificateBuilder OtherName(string typeOid, string value)
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                writer.WriteObjectIdentifier(typeOid);
                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    writer.WriteCharacterString(UniversalTagNumber.IA5String, value);
            }
            return Extension("2.5.29.17", false, writer.Encode());
        }

        private CertificateBuilder Extension(string oid, bool critical, byte[] value)
        {
            _extensions.Add(Tuple.Create(oid, critical, value));
            return this;
        }

        /// <summary>
        /// Signs with the issuer's key; with no issuer the certificate is self-signed. Returns the
        /// certificate (public part; see <see cref="ToPfx"/> for one with its key).
        /// </summary>
        public X509Certificate2 Build(RSA key, X509Certificate2 issuer = null, RSA issuerKey = null)
        {
            var subjectName = EncodeName();
            var issuerName = issuer?.SubjectName.RawData ?? subjectName;
            var signingKey = issuerKey ?? key;

            var tbs = new AsnWriter(AsnEncodingRules.DER);
            using (tbs.PushSequence())
            {
                using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    tbs.WriteInteger(2);
                var serial = new byte[9];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(serial);
                serial[0] &= 0x7F;
                serial[0] |= 0x01;
                tbs.WriteInteger(serial);
                WriteAlgorithm(tbs, Sha256WithRsa);
                tbs.WriteEncodedValue(issuerName);
                using (tbs.PushSequence())
                {
                    tbs.WriteUtcTime(NotBefore);
                    tbs.WriteUtcTime(NotAfter);
                }
                tbs.WriteEncodedValue(subjectName);
                WritePublicKey(tbs, key.ExportParameters(false));
                using (tbs.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 3, true)))
                using (tbs.PushSequence())
                    foreach (var extension in _extensions)
                        using (tbs.PushSequence())
                        {
                            tbs.WriteObjectIdentifier(extension.Item1);
                            if (extension.Item2)
                                tbs.WriteBoolean(true);
                            tbs.WriteOctetString(extension.Item3);
                        }
            }
            var tbsBytes = tbs.Encode();

            var certificate = new AsnWriter(AsnEncodingRules.DER);
            using (certificate.PushSequence())
            {
                certificate.WriteEncodedValue(tbsBytes);
                WriteAlgorithm(certificate, Sha256WithRsa);
                certificate.WriteBitString(signingKey.SignData(tbsBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }

            return new X509Certificate2(certificate.Encode());
        }

        /// <summary>
        /// PKCS#12 of certificate and key (3DES both, password <see cref="CardKey.PfxPassword"/>),
        /// made with BouncyCastle because Mono cannot attach a key to a certificate.
        /// </summary>
        public static byte[] ToPfx(X509Certificate2 certificate, RSA key)
        {
            var store = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .Build();
            var entry = new X509CertificateEntry(new Org.BouncyCastle.X509.X509Certificate(certificate.RawData));
            store.SetKeyEntry("key", new AsymmetricKeyEntry(DotNetUtilities.GetRsaKeyPair(key).Private), new[] { entry });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, CardKey.PfxPassword.ToCharArray(), new SecureRandom());
                return stream.ToArray();
            }
        }

        /// <summary>Each attribute in its own RDN; country and serial number as PrintableString, the rest UTF8String.</summary>
        private byte[] EncodeName()
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
                foreach (var attribute in _subject)
                    using (writer.PushSetOf())
                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(attribute.Key);
                        var printable = attribute.Key == "2.5.4.6" || attribute.Key == "2.5.4.5";
                        writer.WriteCharacterString(printable ? UniversalTagNumber.PrintableString : UniversalTagNumber.UTF8String, attribute.Value);
                    }
            return writer.Encode();
        }

        private static void WriteAlgorithm(AsnWriter writer, string oid)
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(oid);
                writer.WriteNull();
            }
        }

        private static void WritePublicKey(AsnWriter writer, RSAParameters parameters)
        {
            var rsaPublicKey = new AsnWriter(AsnEncodingRules.DER);
            using (rsaPublicKey.PushSequence())
            {
                rsaPublicKey.WriteIntegerUnsigned(parameters.Modulus);
                rsaPublicKey.WriteIntegerUnsigned(parameters.Exponent);
            }
            using (writer.PushSequence())
            {
                WriteAlgorithm(writer, RsaEncryption);
                writer.WriteBitString(rsaPublicKey.Encode());
            }
        }
    }
}
