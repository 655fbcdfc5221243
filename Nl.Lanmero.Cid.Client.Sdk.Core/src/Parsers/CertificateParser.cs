/*
 * Parses a base64 DER certificate into a string map of fields. Subject, common name, issuer common
 * name and serial number are always set; title and organization are set only when the subject
 * carries them, and the UZI identity only when the subject alternative name holds a seven-part
 * otherName. Names and the otherName are read with a DER AsnReader walking the raw bytes.
 * ReadString reads or skips exactly one value, which keeps every loop aligned on the next element.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Parsers
{
    internal interface ICertificateParser
    {
        /// <summary>
        /// The fields of a card certificate, keyed by CertificateParsedFieldKeys.
        /// </summary>
        Dictionary<string, string> Parse(string rawValue, Types.SecureElement secureElement);
    }

    /// <summary>
    /// Reads a UZI certificate: subject and issuer names, and the UZI identity from the subject
    /// alternative name's otherName 2.5.5.5, an IA5String
    /// "{register oid}-{version}-{UZI number}-{pass type}-{subscriber number}-{role code}-{AGB code}".
    /// </summary>
    internal class CertificateParser : ICertificateParser
    {
        private const string SubjectAlternativeNameOid = "2.5.29.17";
        private const string UziOtherNameOid = "2.5.5.5";
        private const string NoAgbCode = "00000000";

        public Dictionary<string, string> Parse(string rawValue, Types.SecureElement secureElement)
        {
            // Invalid base64 or certificate bytes throw here, and the exception reaches the
            // caller.
            var certificate = new X509Certificate2(Convert.FromBase64String(rawValue));
            var fields = new Dictionary<string, string>
            {
                [CertificateParsedFieldKeys.SubjectName] = certificate.Subject,
                [CertificateParsedFieldKeys.CommonName] = certificate.GetNameInfo(X509NameType.SimpleName, false),
                [CertificateParsedFieldKeys.IssuerName] = certificate.GetNameInfo(X509NameType.SimpleName, true),
                [CertificateParsedFieldKeys.SerialNumber] = certificate.SerialNumber
            };
            AddNameField(fields, certificate.SubjectName, "2.5.4.12", CertificateParsedFieldKeys.Title);
            AddNameField(fields, certificate.SubjectName, "2.5.4.10", CertificateParsedFieldKeys.OrganizationName);

            var uziParts = ReadUziOtherName(certificate);
            if (uziParts != null)
            {
                fields[CertificateParsedFieldKeys.UziNumberOid] = uziParts[0];
                fields[CertificateParsedFieldKeys.UziNumber] = uziParts[2];
                fields[CertificateParsedFieldKeys.PassType] = uziParts[3];
                // A pass type part of "S" gives "True"; any other text gives "False".
                fields[CertificateParsedFieldKeys.IsServerPass] = (uziParts[3] == "S").ToString();
                fields[CertificateParsedFieldKeys.UziRegisterSubscriberNumber] = uziParts[4];
                fields[CertificateParsedFieldKeys.RoleCode] = uziParts[5];
                fields[CertificateParsedFieldKeys.AgbCode] = uziParts[6];
                // An empty AGB part, or one equal to "00000000", gives "False"; any other value
                // gives "True".
                fields[CertificateParsedFieldKeys.IsAgbCodeSpecified] = (uziParts[6].Length > 0 && uziParts[6] != NoAgbCode).ToString();
            }

            return fields;
        }

        private static void AddNameField(Dictionary<string, string> fields, X500DistinguishedName name, string oid, string key)
        {
            // A Name is a SEQUENCE of RDN SETs, each holding type and value pairs. Every pair is
            // visited, and the first matching pair with a string value wins.
            var relativeNames = new AsnReader(name.RawData, AsnEncodingRules.DER).ReadSequence();
            while (relativeNames.HasData)
            {
                var relativeName = relativeNames.ReadSetOf();
                while (relativeName.HasData)
                {
                    var pair = relativeName.ReadSequence();
                    var typeOid = pair.ReadObjectIdentifier();
                    var value = ReadString(pair);
                    if (typeOid == oid && value != null && !fields.ContainsKey(key))
                        fields[key] = value;
                }
            }
        }

        /// <summary>
        /// The seven dash-separated parts of the UZI otherName, or null when there is none.
        /// </summary>
        private static string[] ReadUziOtherName(X509Certificate2 certificate)
        {
            var extension = certificate.Extensions[SubjectAlternativeNameOid];
            if (extension == null)
                return null;

            var generalNames = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            var otherNameTag = new Asn1Tag(TagClass.ContextSpecific, 0, true);
            while (generalNames.HasData)
            {
                // Other GeneralName choices, such as DNS names or URIs, are skipped whole, so the
                // next PeekTag starts at the following entry.
                if (!generalNames.PeekTag().HasSameClassAndValue(otherNameTag))
                {
                    generalNames.ReadEncodedValue();
                    continue;
                }

                var otherName = generalNames.ReadSequence(otherNameTag);
                // An otherName with another type id is passed over. The outer reader has already
                // moved past it, so the loop stays aligned.
                if (otherName.ReadObjectIdentifier() != UziOtherNameOid)
                    continue;

                // The value sits under an explicit [0] tag. A value that is not a string, or does
                // not split into exactly seven parts, is skipped, and the search goes on with the
                // next name.
                var value = ReadString(otherName.ReadSequence(otherNameTag));
                var parts = value?.Split('-');
                if (parts != null && parts.Length == 7)
                    return parts;
            }

            return null;
        }

        private static string ReadString(AsnReader reader)
        {
            var tag = reader.PeekTag();
            // Only the four string types are read. Anything else is consumed and gives null, so
            // the caller's reader stays positioned.
            if (tag.TagClass == TagClass.Universal)
            {
                switch ((UniversalTagNumber)tag.TagValue)
                {
                    case UniversalTagNumber.IA5String:
                    case UniversalTagNumber.PrintableString:
                    case UniversalTagNumber.UTF8String:
                    case UniversalTagNumber.BMPString:
                        return reader.ReadCharacterString((UniversalTagNumber)tag.TagValue);
                }
            }

            reader.ReadEncodedValue();
            return null;
        }
    }
}
