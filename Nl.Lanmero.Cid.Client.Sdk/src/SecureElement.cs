using System.Collections.Generic;
using System.Linq;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// The public view of a card: its metadata ("ATR", "IsPersonalized"), certificates and
    /// attributes, and the identity read from them once a session is open.
    /// </summary>
    public class SecureElement
    {
        internal SecureElement(Dictionary<string, string> metaData, List<Certificate> certificates, List<Attribute> attributes)
        {
            MetaData = metaData;
            Certificates = certificates;
            Attributes = attributes;
        }

        public Dictionary<string, string> MetaData { get; }

        public List<Certificate> Certificates { get; }

        public List<Attribute> Attributes { get; }

        public Identity Identity { get; set; }

        /// <summary>
        /// The card's authentication certificate: the one with the digital signature key usage.
        /// </summary>
        public Certificate AuthenticationCertificate
        {
            get { return SelectCertificate(CertificateKeyUsageFilter.DigitalSignature); }
        }

        /// <summary>
        /// The first certificate with the given key usage, or null.
        /// </summary>
        public Certificate SelectCertificate(CertificateKeyUsageFilter filter)
        {
            return Certificates.FirstOrDefault(certificate => certificate.KeyUsage == filter);
        }
    }

    /// <summary>
    /// A card certificate, base64 DER, with its parsed fields and validation warnings.
    /// </summary>
    public class Certificate
    {
        internal Certificate(string rawValue, CertificateKeyUsageFilter keyUsage)
        {
            RawValue = rawValue;
            KeyUsage = keyUsage;
        }

        public string RawValue { get; }

        public CertificateKeyUsageFilter KeyUsage { get; }

        public Dictionary<string, string> ParsedFields { get; set; } = new Dictionary<string, string>();

        public List<CertificateWarning> Warnings { get; set; } = new List<CertificateWarning>();

        public bool HasWarnings
        {
            get { return Warnings != null && Warnings.Count > 0; }
        }
    }

    public enum CertificateWarning
    {
        Expired,
        NotYetValid,
        Revoked,
        /// <summary>
        /// The certificate does not chain to a trusted certificate.
        /// </summary>
        NotTrusted
    }

    /// <summary>
    /// A card attribute, e.g. type "CareProvider1" with values "UZINumberPerson", "URA" and
    /// "roleCodeNL".
    /// </summary>
    public class Attribute
    {
        internal Attribute(string type, Dictionary<string, string> values)
        {
            Type = type;
            Values = values;
        }

        public string Type { get; }

        public Dictionary<string, string> Values { get; }
    }

    public class Identity
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public List<IdentityRole> Roles { get; set; } = new List<IdentityRole>();
    }

    public class IdentityRole
    {
        public IdentityRole(string type)
        {
            Type = type;
        }

        public string Type { get; }

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }
}
