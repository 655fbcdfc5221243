// A stand-in for a smart-card reader device: makes test cards for it (keys and certificates are
// generated at run time, issued by a generated test CA) and puts them in or takes them out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VirtualSmartCardReader
{
    public static class TestCards
    {
        /// <summary>ATR of an UZI-pas 3 (Constants.AtrBase64.UziPas3 in the app).</summary>
        public const string UziPas3Atr = "O9wY/4GR/h/DBgorBgEEAekQBQID0Q==";
        /// <summary>ATR of a new blank card (Constants.AtrBase64.CyroRoSmartcard in the app).</summary>
        public const string BlankCardAtr = "O9wY/4GR/h/DBgorBgEEAekQBQYB1w==";
        private const string DefaultIssuerName = "TEST UZI-register Medewerker op naam CA G3";

        /// <summary>Subject alternative name otherName type that carries the UZI fields.</summary>
        private const string UziOtherNameOid = "2.5.5.5";
        private const string UziOtherNamePrefix = "2.16.528.1.1003.1.3.5.5.2-1-";

        private static readonly Dictionary<string, Tuple<X509Certificate2, RSA>> CertificateAuthorities = new Dictionary<string, Tuple<X509Certificate2, RSA>>();

        /// <summary>The generated test CA of this issuer name; one per name and process.</summary>
        public static X509Certificate2 GetCertificateAuthority(string issuerName = DefaultIssuerName) => GetAuthority(issuerName).Item1;

        private static Tuple<X509Certificate2, RSA> GetAuthority(string issuerName, int keySize = 2048)
        {
            lock (CertificateAuthorities)
            {
                if (!CertificateAuthorities.TryGetValue(issuerName, out var authority))
                {
                    var key = NewKey(keySize);
                    var certificate = new CertificateBuilder { NotAfter = DateTime.UtcNow.AddYears(10) }
                        .Subject("2.5.4.6", "NL").Subject("2.5.4.10", "Test CA").Subject("2.5.4.3", issuerName)
                        .CertificateAuthority()
                        .KeyUsage(KeyUsageBits.KeyCertSign | KeyUsageBits.CrlSign)
                        .Build(key);
                    authority = Tuple.Create(certificate, key);
                    CertificateAuthorities[issuerName] = authority;
                }
                return authority;
            }
        }

        /// <summary>
        /// An UZI card: personalised, the UZI-pas 3 ATR, PIN and three keys - "auth"
        /// (digitalSignature, client authentication), "nonrep" (nonRepudiation) and "enc"
        /// (keyEncipherment, dataEncipherment). Each certificate has the subject alternative name
        /// otherName 2.5.5.5 "&lt;oid&gt;-1-&lt;uzi&gt;-&lt;cardType&gt;-&lt;ura&gt;-&lt;role&gt;-&lt;agb&gt;",
        /// 64 characters long as Helpers/UziCertificateParser in the app reads it. <paramref name="keySize"/>
        /// is the length of the card keys and of the issuing CA's key if that is made now (Mono makes
        /// 2048-bit keys slowly; tests may pass 1024).
        /// </summary>
        public static VirtualCard CreateUziCard(
            string pin = "1234", string uziNumber = "123456789", string ura = "90000123", string roleCode = "01.015",
            string cardType = "N", string issuerName = DefaultIssuerName, string givenName = "Test", string surname = "Zorgverlener",
            int keySize = 2048)
        {
            var authority = GetAuthority(issuerName, keySize);
            var otherName = UziOtherNamePrefix + string.Join("-", uziNumber, cardType, ura, roleCode) + "-";
            if (otherName.Length >= 64)
                throw new ArgumentException("UZI fields too long for the otherName");
            otherName += new string('0', 64 - otherName.Length);

            var card = new VirtualCard
            {
                Atr = UziPas3Atr,
                IsPersonalized = true,
                Label = "UZI-pas",
                Pin = pin,
            };
            card.CaCertificates.Add(Convert.ToBase64String(authority.Item1.RawData));
            card.Keys.Add(MakeKey("auth", "Authentication", KeyUsageBits.DigitalSignature));
            card.Keys.Add(MakeKey("nonrep", "NonRepudiation", KeyUsageBits.NonRepudiation));
            card.Keys.Add(MakeKey("enc", "Encryption", KeyUsageBits.KeyEncipherment | KeyUsageBits.DataEncipherment));
            return card;

            CardKey MakeKey(string id, string usage, KeyUsageBits bits)
            {
                var builder = new CertificateBuilder()
                    .Subject("2.5.4.6", "NL").Subject("2.5.4.10", "Test Zorginstelling")
                    .Subject("2.5.4.3", givenName + " " + surname).Subject("2.5.4.4", surname).Subject("2.5.4.42", givenName)
                    .Subject("2.5.4.5", uziNumber).Subject("2.5.4.12", roleCode)
                    .KeyUsage(bits)
                    .OtherName(UziOtherNameOid, otherName);
                if (id == "auth")
                    builder.ExtendedKeyUsage("1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.4");
                var key = NewKey(keySize);
                var certificate = builder.Build(key, authority.Item1, authority.Item2);
                return new CardKey
                {
                    Id = id,
                    Usage = usage,
                    Certificate = Convert.ToBase64String(certificate.RawData),
                    Pfx = Convert.ToBase64String(CertificateBuilder.ToPfx(certificate, key)),
                };
            }
        }

        /// <summary>A new blank card: the blank-card ATR, not personalised, no PIN and no keys.</summary>
        public static VirtualCard CreateBlankCard() => new VirtualCard
        {
            Id = Guid.NewGuid().ToString("N"),
            Atr = BlankCardAtr,
            IsPersonalized = false,
            Label = "Blanco kaart",
        };

        /// <summary>
        /// Puts the card in the reader: writes "&lt;name&gt;.card" into the folder (default:
        /// VirtualReader.DefaultFolder) under a new <see cref="VirtualCard.Id"/>, as each insertion
        /// is a new one. Returns the file's path.
        /// </summary>
        public static string Insert(VirtualCard card, string folder = null, string name = "card")
        {
            card.Id = Guid.NewGuid().ToString("N");
            folder = folder ?? VirtualReader.DefaultFolder;
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name + VirtualReader.CardFileExtension);
            card.Save(path);
            return path;
        }

        /// <summary>Takes the card out: deletes its file.</summary>
        public static void Remove(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        private static RSA NewKey(int keySize) => new RSACryptoServiceProvider(keySize);
    }
}
