/*
 * Turns the raw bytes of an X.509 certificate into a UziCertificate. Parse first takes common
 * names and key usages from the framework's certificate object. It then walks the DER-encoded
 * subject name with AsnReader to pick out known attributes. Last, it walks the subject alternative
 * name extension and splits one matching otherName entry into its dash-separated fields.
 * ReadCharacterStringBasedOnAsnTag reads each subject attribute value, whatever its string type.
 */
using System;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Helpers
{
    public static class UziCertificateParser
    {
        /// <summary>
        /// Standard X.500 attribute type OIDs for country, organization, title, serial number,
        /// given name and surname, compared as dotted strings against ReadObjectIdentifier results.
        /// </summary>
        private const string CountryCodeOid = "2.5.4.6";
        private const string OrganizationOid = "2.5.4.10";
        private const string TitleOid = "2.5.4.12";
        private const string DeviceSerialNumberOid = "2.5.4.5";
        private const string FirstNameOid = "2.5.4.42";
        private const string LastNameOid = "2.5.4.4";

        /// <summary>
        /// Standard OID of the subject alternative name extension, used as the key into
        /// cert.Extensions.
        /// </summary>
        private const string SubjectAlternativeNameOid = "2.5.29.17";
        private const string OtherNameOid = "2.5.5.5";

        /// <summary>
        /// Universal string tags that the value reader checks for, compared by class and number
        /// only.
        /// </summary>
        private static readonly Asn1Tag PrintableStringTag = new Asn1Tag(TagClass.Universal, (int) UniversalTagNumber.PrintableString);
        private static readonly Asn1Tag Ia5StringTag = new Asn1Tag(TagClass.Universal, (int) UniversalTagNumber.IA5String);
        private static readonly Asn1Tag Utf8StringTag = new Asn1Tag(TagClass.Universal, (int) UniversalTagNumber.UTF8String);
        private static readonly Asn1Tag BmpStringTag = new Asn1Tag(TagClass.Universal, (int) UniversalTagNumber.BMPString);

        public static UziCertificate Parse(byte[] certificateContent)
        {
            var parsedCertificate = new UziCertificate();

            // The certificate is disposed when Parse returns, so only copied values leave this
            // method.
            using var cert = new X509Certificate2(certificateContent);

            parsedCertificate.SubjectCommonName = cert.GetNameInfo(X509NameType.SimpleName, false);
            // The second argument picks the issuer instead of the subject.
            parsedCertificate.IssuerCommonName = cert.GetNameInfo(X509NameType.SimpleName, true);

            var keyUsageExtension =
                cert.Extensions.OfType<X509KeyUsageExtension>().
                                FirstOrDefault();
            // With no key usage extension the flag is false rather than null.
            parsedCertificate.HasNonRepudiationKeyUsage = keyUsageExtension?.KeyUsages.
                                      HasFlag(X509KeyUsageFlags.NonRepudiation) ?? false;

            var enhancedKeyUsageExtension =
                cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();

            if (enhancedKeyUsageExtension != null)
            {
                foreach(var usage in enhancedKeyUsageExtension.EnhancedKeyUsages)
                {
                    // The friendly name is preferred, with the dotted OID as fallback; a usage
                    // with neither is left out.
                    var displayValue = string.IsNullOrEmpty(usage.FriendlyName) ?
                                            usage.Value : usage.FriendlyName;

                    if (!string.IsNullOrEmpty(displayValue))
                        parsedCertificate.EnhancedKeyUsages.Add(displayValue);
                }
            }

            // The subject is a SEQUENCE of SETs, and each SET holds SEQUENCEs of an attribute OID
            // and a value.
            var reader = new AsnReader(cert.SubjectName.RawData, AsnEncodingRules.DER);

            var innerReader = reader.ReadSequence();

            while (innerReader.HasData)
            {
                var entryReader = innerReader.ReadSetOf();

                while (entryReader.HasData)
                {
                    var sequenceReader = entryReader.ReadSequence();

                    var oid = sequenceReader.ReadObjectIdentifier();
                    // The value is read for every attribute, even unknown ones, so the reader
                    // always moves to the next entry.
                    var value = ReadCharacterStringBasedOnAsnTag(sequenceReader);

                    switch (oid)
                    {
                        case FirstNameOid:
                            // Inside the switch, continue moves to the next entry of the inner
                            // loop, so the first value of each attribute wins and later duplicates
                            // are dropped.
                            if (parsedCertificate.FirstName != null)
                                continue;

                            parsedCertificate.FirstName = value;
                            break;

                        case LastNameOid:
                            if (parsedCertificate.LastName != null)
                                continue;

                            parsedCertificate.LastName = value;
                            break;

                        case CountryCodeOid:
                            if(parsedCertificate.CountryCode != null)
                                continue;

                            parsedCertificate.CountryCode = value;
                            break;

                        case OrganizationOid:
                            if(parsedCertificate.Organization != null)
                                continue;

                            parsedCertificate.Organization = value;
                            break;

                        case TitleOid:
                            if(parsedCertificate.Title != null)
                                continue;

                            parsedCertificate.Title = value;
                            break;

                        // Same first-wins rule as the cases above, written as a null check instead
                        // of continue.
                        case DeviceSerialNumberOid:
                            if(parsedCertificate.DeviceSerialNumber == null)
                                parsedCertificate.DeviceSerialNumber = value;
                            break;
                    }
                }
            }

            // Indexing by OID gives null when the extension is absent; the result then holds only
            // subject and key-usage data.
            var subjectAlternativeNameExtension = cert.Extensions[SubjectAlternativeNameOid];

            if (subjectAlternativeNameExtension == null)
                return parsedCertificate;

            reader = new AsnReader(subjectAlternativeNameExtension.RawData, AsnEncodingRules.DER);

            innerReader = reader.ReadSequence();

            while (innerReader.HasData)
            {
                var tag = innerReader.PeekTag();

                // Within GeneralNames, the constructed context-specific tag 0 is the otherName
                // choice; every other choice is skipped whole.
                if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 0 && tag.IsConstructed)
                {
                    var sequenceReader = innerReader.ReadSequence(tag);
                    var oid = sequenceReader.ReadObjectIdentifier();

                    // innerReader has already moved past this whole entry, so skipping here leaves
                    // the loop in step.
                    if (oid != OtherNameOid)
                        continue;

                    // The encoded value includes its own tag and length bytes, so the ASCII text
                    // starts with those header characters before the readable part.
                    var encodedValue = sequenceReader.ReadEncodedValue();

                    var otherName = Encoding.ASCII.GetString(encodedValue.ToArray());
                    var otherNameParts = otherName.Split('=');
                    // Exactly one '=' gives two parts, and the part after it is kept; otherwise
                    // '@' is tried, and any other count skips this entry.
                    if (otherNameParts.Length != 2)
                    {
                        otherNameParts = otherName.Split('@');
                        if (otherNameParts.Length != 2)
                            continue;
                    }

                    // OtherName is set even when the dash split below does not give seven fields.
                    parsedCertificate.OtherName = otherNameParts[1];

                    // Seven fields are needed: for "a-b-c-d-e-f-g", Uzi is "c", the card letter is
                    // "d", Ura is "e" and RoleCode is "f", while fields 0, 1 and 6 are unused. A
                    // later matching entry overwrites these.
                    var uziParts = parsedCertificate.OtherName.Split('-');

                    if (uziParts.Length != 7)
                        continue;

                    parsedCertificate.Uzi = uziParts[2];
                    // Only a one-letter field that matches exactly maps to a named type; anything
                    // else, including lowercase, becomes UnknownType.
                    switch (uziParts[3])
                    {
                        case "Z":
                            parsedCertificate.CardType = UziCardType.HealthcareProvider;
                            break;

                        case "N":
                            parsedCertificate.CardType = UziCardType.Employee;
                            break;

                        case "M":
                            parsedCertificate.CardType = UziCardType.UnnamedEmployee;
                            break;

                        case "S":
                            parsedCertificate.CardType = UziCardType.Server;
                            break;

                        default:
                            parsedCertificate.CardType = UziCardType.UnknownType;
                            break;
                    }
                    parsedCertificate.Ura = uziParts[4];
                    parsedCertificate.RoleCode = uziParts[5];
                }
                else
                {
                    // Reading the whole encoded value moves the reader past a name that is not an
                    // otherName.
                    innerReader.ReadEncodedValue();
                }
            }

            return parsedCertificate;
        }

        private static string ReadCharacterStringBasedOnAsnTag(AsnReader reader)
        {
            // Each check peeks without reading, so only the matching branch consumes the value.
            if(reader.PeekTag().HasSameClassAndValue(PrintableStringTag))
                return reader.ReadCharacterString(UniversalTagNumber.PrintableString);

            if (reader.PeekTag().HasSameClassAndValue(Ia5StringTag))
                return reader.ReadCharacterString(UniversalTagNumber.IA5String);

            if (reader.PeekTag().HasSameClassAndValue(Utf8StringTag))
                return reader.ReadCharacterString(UniversalTagNumber.UTF8String);

            if (reader.PeekTag().HasSameClassAndValue(BmpStringTag))
                return reader.ReadCharacterString(UniversalTagNumber.BMPString);

            // Last resort attempt using UTF8 string representation
            var encodedValue = reader.ReadEncodedValue();
            // The returned text also holds the tag and length header bytes, decoded as UTF-8.
            return Encoding.UTF8.GetString(encodedValue.ToArray());
        }
    }
}
