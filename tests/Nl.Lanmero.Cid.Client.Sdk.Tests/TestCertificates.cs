/*
 * Builds X.509 certificates at test time with CertificateBuilder. A CA certificate is built from
 * its own fresh 2048-bit key, and card certificates are signed with that same key.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.Sdk.Tests
{
    /// <summary>
    /// A test CA and UZI-style card certificates (SAN otherName 2.5.5.5), made at test time.
    /// </summary>
    internal class TestCa
    {
        /// <summary>
        /// Parsed back from each card: its dash-separated parts hold the values CertificateTests
        /// expects for UziNumber, PassType, UziRegisterSubscriberNumber and RoleCode.
        /// </summary>
        public const string UziOtherName = "2.16.528.1.1003.1.3.5.5.2-1-123456789-Z-90000123-01.015-00000000";

        private readonly RSA _key = RSA.Create(2048);

        public TestCa(string name)
        {
            Certificate = new CertificateBuilder()
                .Subject("2.5.4.3", name)
                .CertificateAuthority()
                .KeyUsage(KeyUsageBits.KeyCertSign | KeyUsageBits.CrlSign)
                .Build(_key);
        }

        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// The caller picks the dates, so tests can make current or expired cards. Without a key a
        /// new one is made and its private half is lost, so only callers that pass a key can sign
        /// for the card.
        /// </summary>
        public X509Certificate2 IssueCard(DateTime notBefore, DateTime notAfter, RSA key = null)
        {
            var builder = new CertificateBuilder { NotBefore = notBefore, NotAfter = notAfter }
                .Subject("2.5.4.6", "NL")
                .Subject("2.5.4.10", "Huisartsenpraktijk Test")
                .Subject("2.5.4.12", "Arts")
                .Subject("2.5.4.3", "Jan Jansen")
                .KeyUsage(KeyUsageBits.DigitalSignature)
                .OtherName("2.5.5.5", UziOtherName);
            // Signed with this CA's key, with Certificate as issuer.
            return builder.Build(key ?? RSA.Create(2048), Certificate, _key);
        }
    }
}
