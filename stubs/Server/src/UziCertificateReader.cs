// Part of the stand-in servers (directory and copy-card relay): reads the UZI fields of a card
// certificate the way the app's Helpers/UziCertificateParser does, from the subject alternative
// name's otherName 2.5.5.5 ("...=a-b-<uzi>-<type>-<ura>-<role>-c" or the same after '@').
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Stubs.Server
{
    public class UziIdentity
    {
        public string Uzi { get; set; }
        public string Ura { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CommonName { get; set; }
    }

    public static class UziCertificateReader
    {
        private const string OtherNameOid = "2.5.5.5";

        /// <summary>
        /// Null when the certificate carries no otherName 2.5.5.5 with seven dash parts.
        /// </summary>
        public static UziIdentity Read(X509Certificate2 certificate)
        {
            if (certificate == null)
                return null;

            var extension = certificate.Extensions["2.5.29.17"];
            if (extension == null)
                return null;

            UziIdentity identity = null;
            var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (reader.HasData)
            {
                var tag = reader.PeekTag();
                if (tag.TagClass != TagClass.ContextSpecific || tag.TagValue != 0 || !tag.IsConstructed)
                {
                    reader.ReadEncodedValue();
                    continue;
                }

                var otherName = reader.ReadSequence(tag);
                if (otherName.ReadObjectIdentifier() != OtherNameOid)
                    continue;

                var text = Encoding.ASCII.GetString(otherName.ReadEncodedValue().ToArray());
                var parts = text.Split('=');
                if (parts.Length != 2)
                {
                    parts = text.Split('@');
                    if (parts.Length != 2)
                        continue;
                }

                var uziParts = parts[1].Split('-');
                if (uziParts.Length != 7)
                    continue;

                identity = new UziIdentity { Uzi = uziParts[2], Ura = uziParts[4] };
            }

            if (identity == null)
                return null;

            identity.CommonName = certificate.GetNameInfo(X509NameType.SimpleName, false);
            foreach (var rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
            {
                if (rdn.HasMultipleElements)
                    continue;
                var oid = rdn.GetSingleElementType().Value;
                if (oid == "2.5.4.42" && identity.FirstName == null)
                    identity.FirstName = rdn.GetSingleElementValue();
                else if (oid == "2.5.4.4" && identity.LastName == null)
                    identity.LastName = rdn.GetSingleElementValue();
            }

            return identity;
        }

        public static X509KeyUsageFlags KeyUsages(X509Certificate2 certificate)
        {
            return certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? X509KeyUsageFlags.None;
        }
    }
}
