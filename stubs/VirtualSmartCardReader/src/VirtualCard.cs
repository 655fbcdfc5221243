// A stand-in for a smart-card reader device: the card file a virtual card is made of.
// Placing such a file (*.card, XML) in the reader's folder inserts the card; deleting it removes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace VirtualSmartCardReader
{
    /// <summary>One key on the card: its certificate and, as PKCS#12 (no password), the private key.</summary>
    public sealed class CardKey
    {
        /// <summary>Key reference used to ask the card for a signature, e.g. "auth" or "nonrep".</summary>
        [XmlAttribute] public string Id { get; set; }

        /// <summary>Key usage in words (Authentication, NonRepudiation, ...); the certificate's key usage extension says the same.</summary>
        [XmlAttribute] public string Usage { get; set; }

        /// <summary>Base64 DER of the certificate.</summary>
        public string Certificate { get; set; }

        /// <summary>Password of <see cref="Pfx"/>.</summary>
        public const string PfxPassword = "virtual-card";

        /// <summary>Base64 PKCS#12 (password <see cref="PfxPassword"/>) holding certificate and private key.</summary>
        public string Pfx { get; set; }

        public X509Certificate2 GetCertificate() => new X509Certificate2(Convert.FromBase64String(Certificate));

        internal X509Certificate2 GetCertificateWithKey() =>
            new X509Certificate2(Convert.FromBase64String(Pfx), PfxPassword, X509KeyStorageFlags.Exportable);
    }

    /// <summary>One recorded raw APDU exchange (hex).</summary>
    public sealed class ApduRecord
    {
        [XmlAttribute] public string Command { get; set; }
        [XmlAttribute] public string Response { get; set; }
    }

    /// <summary>The card file: ATR, personalisation state, PIN and tries left, keys and recorded APDUs.</summary>
    [XmlRoot("VirtualCard")]
    public sealed class VirtualCard
    {
        /// <summary>Tells two insertions apart that come in under the same file name (TestCards.Insert sets it).</summary>
        public string Id { get; set; }
        /// <summary>Base64 answer-to-reset.</summary>
        public string Atr { get; set; }
        public bool IsPersonalized { get; set; }
        public string Label { get; set; }
        public string Pin { get; set; }
        public int MaxTries { get; set; } = 3;
        public int TriesLeft { get; set; } = 3;
        public List<CardKey> Keys { get; set; } = new List<CardKey>();
        /// <summary>Base64 DER of the issuing CA certificates.</summary>
        public List<string> CaCertificates { get; set; } = new List<string>();
        public List<ApduRecord> Apdus { get; set; } = new List<ApduRecord>();

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(VirtualCard));

        public static VirtualCard Load(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return (VirtualCard)Serializer.Deserialize(stream);
        }

        /// <summary>Writes to a temporary name first and then swaps it in, so a reader never sees half a file or none.</summary>
        public void Save(string path)
        {
            var temporary = path + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write))
                Serializer.Serialize(stream, this);
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }
    }
}
