/*
 * Builds XML-signed SAML assertions in two phases. CalculateHashes parses each request's
 * assertion, computes its digest and the SignedInfo hash, inserts a signature element after
 * saml:Issuer, stores that XML in a Token2AssemblerState on the request and replaces the request
 * data with the Base64 SignedInfo hash. AssembleEntries later finds each signed result's request
 * by Id and puts the returned signature value into the stored XML at the {1} placeholder.
 * RecalculateHash and ParseSignature work on a finished token, rebuilding the SignedInfo hash and
 * reading the SignatureValue. Hash algorithms are looked up by key in the HashAlgorithms
 * dictionary.
 */
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    internal class Token2Assembler : AssemblerBase
    {
        /// <summary>
        /// Keyed by hash algorithm key strings; a key missing from it makes hashing and SignedInfo
        /// construction throw ArgumentException.
        /// </summary>
        public Token2Assembler(Dictionary<string, ITokenHashAlgorithm> hashAlgorithms)
        {
            HashAlgorithms = hashAlgorithms;
        }

        /// <summary>
        /// Rebuilds the SignedInfo hash of a finished token: removing the Signature restores the
        /// assertion as it was hashed, and KeyInfo is left empty because only the SignedInfo node
        /// is hashed.
        /// </summary>
        public override string RecalculateHash(string originalData, string signedData, string hashAlgorithmKey)
        {
            XmlNamespaceManager namespaceManager;
            var doc = Open(signedData, out namespaceManager);

            var assertion = doc.SelectSingleNode("//saml:Assertion", namespaceManager);
            // The //ds:Signature search runs over the whole document, and RemoveChild needs the
            // found element to be a direct child of the assertion.
            assertion.RemoveChild(assertion.SelectSingleNode("//ds:Signature", namespaceManager));
            var signedDataId = assertion.Attributes.GetNamedItem("ID").Value;
            // "saml" is passed as the inclusive namespace prefix list for the exclusive
            // canonicalization of the assertion.
            var signedDataHash = CalculateHash(assertion, "saml", hashAlgorithmKey);

            var header = ConstructHeader(ConstructSignedInfo(signedDataId, signedDataHash, hashAlgorithmKey), string.Empty);
            var headerDoc = Open(header, out namespaceManager);

            var signedInfoNode = headerDoc.DocumentElement.FirstChild;
            return CalculateHash(signedInfoNode, string.Empty, hashAlgorithmKey);
        }

        public override string ParseSignature(string signedData)
        {
            XmlNamespaceManager namespaceManager;
            var doc = Open(signedData, out namespaceManager);

            // The token must contain ds:Signature/ds:SignatureValue; its text is the Base64
            // signature value.
            return doc.SelectSingleNode("//ds:Signature/ds:SignatureValue", namespaceManager).InnerText;
        }

        protected override SignDataRequestBag CalculateHashes(SignDataRequestBag signDataRequestBag, byte[] certificateData)
        {
            foreach (var signDataRequest in signDataRequestBag.Content.Values)
            {
                CalculateHash(signDataRequest, certificateData, signDataRequestBag.HashAlgorithm);
            }

            // Request data now holds hashes instead of XML, so the profile becomes Hash1; the
            // incoming profile is kept in RequestOptions.OriginalProfile.
            signDataRequestBag.RequestOptions.OriginalProfile = signDataRequestBag.Profile;
            signDataRequestBag.Profile = ProfileNames.Hash1;

            return signDataRequestBag;
        }

        private void CalculateHash(SignDataRequest signDataRequest, byte[] certificateData, string hashAlgorithmKey)
        {
            var assemblerState = new Token2AssemblerState();
            // Only needed to build KeyInfo; disposed when the method returns.
            using var certificate = new X509Certificate2(certificateData);

            XmlNamespaceManager namespaceManager;
            var doc = Open(signDataRequest.Data, out namespaceManager);

            var assertion = doc.SelectSingleNode("//saml:Assertion", namespaceManager);
            var signedDataId = assertion.Attributes.GetNamedItem("ID").Value;
            // The assertion is hashed before the signature element is inserted, so its digest
            // excludes the signature, which RecalculateHash mirrors by removing it.
            var signedDataHash = CalculateHash(assertion, "saml", hashAlgorithmKey);

            var header = ConstructHeader(ConstructSignedInfo(signedDataId, signedDataHash, hashAlgorithmKey), ConstructKeyInfo(certificate));
            var headerDoc = Open(header, out namespaceManager);

            var signedInfoNode = headerDoc.DocumentElement.FirstChild;
            // This hash over the canonical SignedInfo is the value to be signed; it replaces the
            // request data below.
            var signedInfoHash = CalculateHash(signedInfoNode, string.Empty, hashAlgorithmKey);

            // The header root is imported into the request document and placed right after
            // saml:Issuer inside the assertion.
            var signatureNode = doc.ImportNode(headerDoc.FirstChild, true);
            var issuerNode = doc.SelectSingleNode("//saml:Issuer", namespaceManager);
            assertion.InsertAfter(signatureNode, issuerNode);

            // Save for later...
            assemblerState.SemiFinishedSignedToken = doc.OuterXml;

            // Data becomes the Base64 SignedInfo hash; the unsigned token XML survives only in the
            // attached state, for AssembleEntry.
            signDataRequest.Data = signedInfoHash;
            signDataRequest.AssemblerState = assemblerState;
        }

        /// <summary>
        /// Fills {0} with SignedInfo and {2} with KeyInfo; {1} is left in place for the signature
        /// value inserted by AssembleEntry.
        /// </summary>
        private static string ConstructHeader(string signedInfo, string keyInfo)
        {
            return Token2SignatureTemplate.Value.Replace("{0}", signedInfo)
                .Replace("{2}", keyInfo);
        }

        /// <summary>
        /// KeyInfo is built from the certificate's issuer name, rewritten by ConvertIssuerName, and
        /// its serial number as a decimal string; a null certificate gives an empty KeyInfo.
        /// </summary>
        private static string ConstructKeyInfo(X509Certificate2 certificate)
        {
            if (certificate == null)
                return string.Empty;

            var issuerName = string.Empty;
            if (certificate?.IssuerName?.Name != null && !String.IsNullOrEmpty(certificate?.IssuerName?.Name))
            {
                issuerName = ConvertIssuerName(certificate.IssuerName.Name);
            }

            return Token2KeyInfoTemplate.Value.Replace("{0}", issuerName)
                .Replace("{1}", certificate.SerialNumberAsDecimal());
        }

        private string ConstructSignedInfo(string signedDataId, string signedDataHash, string hashAlgorithmKey)
        {
            // An unknown key leaves hashAlgorithm null and throws ArgumentException.
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);
            if (hashAlgorithm == null)
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);

            // Placeholders: {0} assertion ID, {1} digest method URI, {2} Base64 digest, {4}
            // signature method URI, the URIs coming from the algorithm found by key.
            return Token2SignedInfoTemplate.Value
                .Replace("{0}", signedDataId)
                .Replace("{1}", hashAlgorithm.AlgorithmReference)
                .Replace("{2}", signedDataHash)
                .Replace("{4}", hashAlgorithm.SigningAlgorithmReference);
        }

        private XmlDocument Open(string data, out XmlNamespaceManager namespaceManager)
        {
            var doc = new XmlDocument();
            // Whitespace is preserved because the digests are computed over the serialized nodes;
            // dropping whitespace text would change the canonical bytes and so the hashes.
            doc.PreserveWhitespace = true;
            doc.LoadXml(data);
            namespaceManager = new XmlNamespaceManager(doc.NameTable);
            // These are the prefixes the XPath queries in this class use; matching goes by
            // namespace URI, not by the prefixes written in the document.
            namespaceManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            namespaceManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            namespaceManager.AddNamespace("wss", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

            return doc;
        }

        /// <summary>
        /// Serializes the node, runs it through exclusive XML canonicalization without comments,
        /// hashes the canonical output with the algorithm found by key and returns the hash as
        /// Base64.
        /// </summary>
        private string CalculateHash(XmlNode node, string inclusiveNamespacePrefix, string hashAlgorithmKey)
        {
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);
            if (hashAlgorithm == null)
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);

            var nodeStream = node.OuterXml.ConvertToStream();
            // inclusiveNamespacePrefix lists prefixes kept as inclusive namespaces during
            // canonicalization; an empty string lists none.
            var transform = new XmlDsigExcC14NTransform(false, inclusiveNamespacePrefix);
            transform.Algorithm = SignedXml.XmlDsigExcC14NTransformUrl;
            transform.LoadInput(nodeStream);
            var outputStream = (MemoryStream)transform.GetOutput(typeof(MemoryStream));
            var hash = hashAlgorithm.Hash(outputStream);
            nodeStream.Position = 0;

            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Each signed result is matched to its request by SignDataRequestId; results are updated
        /// in place and the same bag is returned.
        /// </summary>
        protected override SignedDataBag AssembleEntries(
            SignedDataBag signedDataBag,
            SignDataRequestBag signDataRequestBag,
            byte[] certificate)
        {
            foreach (var signedData in signedDataBag.Values)
            {
                var signDataRequest =
                    signDataRequestBag.Content.Values.FirstOrDefault(p => p.Id == signedData.SignDataRequestId);
                AssembleEntry(signedData, signDataRequest, certificate);
            }

            return signedDataBag;
        }

        /// <summary>
        /// Every {1} in the stored token string is replaced by the signature value, giving the
        /// final signed assertion in signedData.Data.
        /// </summary>
        private void AssembleEntry(SignedData signedData, SignDataRequest signDataRequest, byte[] certificate)
        {
            // The request must carry the Token2AssemblerState set by CalculateHash; any other
            // state type makes the cast yield null.
            var semiFinishedSignedToken = (signDataRequest.AssemblerState as Token2AssemblerState)
                .SemiFinishedSignedToken;
            var signatureValue = signedData.Data;

            var signedToken = semiFinishedSignedToken.Replace("{1}", signatureValue);

            signedData.Data = signedToken;
        }

        private static string ConvertIssuerName(string issuerName)
        {
            if (issuerName == String.Empty)
                return String.Empty;

            var fields = ParseField(issuerName);

            var convertedFields = new List<Tuple<string, string>>();
            foreach (var fieldTuple in fields)
            {
                var newFieldTuple = fieldTuple;

                if (IsOrganizationIdentifier(fieldTuple))
                {
                    newFieldTuple = ConvertOrganizationIdentifier(fieldTuple);
                }

                convertedFields.Add(newFieldTuple);
            }

            var result = String.Empty;
            foreach (var fieldTuple in convertedFields)
            {
                // Null tuples come from empty parts, such as after a trailing comma, and are
                // skipped.
                if (fieldTuple != null)
                    result += fieldTuple.Item1.Trim() + "=" + fieldTuple.Item2.Trim() + ", ";
            }

            if (result.Length > 0)
            {
                // Removes the trailing ", " added after the last field.
                result = result.Substring(0, result.Length - 2);
            }

            return result;
        }

        private static List<Tuple<string, string>> ParseField(string field)
        {
            var subFields = field.Split(',');
            return subFields.Select(ToKeyValue).ToList();
        }

        /// <summary>
        /// Empty parts give null; a non-empty part must contain '=', since its value is read from
        /// the second split element.
        /// </summary>
        private static Tuple<string, string> ToKeyValue(string subfield)
        {
            if (subfield == String.Empty)
                return null;

            var kvp = subfield.Split('=');
            return new Tuple<string, string>(kvp[0], kvp[1]);
        }

        private static bool IsOrganizationIdentifier(Tuple<string, string> fieldTuple)
        {
            if (fieldTuple == null)
                return false;

            return fieldTuple.Item1.Contains("2.5.4.97");
        }

        /// <summary>
        /// The key loses its "OID." prefix; the value becomes "#0C", its UTF-8 byte count as at
        /// least two hex digits and its bytes as hex, all lowercased, so "AB" with bytes 41 42
        /// gives "#0c024142".
        /// </summary>
        private static Tuple<string, string> ConvertOrganizationIdentifier(Tuple<string, string> organizationTuple)
        {
            var key = organizationTuple.Item1.Replace("OID.", String.Empty);
            var bytes = System.Text.Encoding.UTF8.GetBytes(organizationTuple.Item2);

            var encoded = "#0C" + bytes.Length.ToString("X2") + BitConverter.ToString(bytes).Replace("-", string.Empty);
            encoded = encoded.ToLower();
            return new Tuple<string, string>(key, encoded);
        }
    }

    /// <summary>
    /// Carries the signed assertion XML, still holding the {1} placeholder, from CalculateHash to
    /// AssembleEntry on the same request.
    /// </summary>
    internal class Token2AssemblerState : IAssemblerState
    {
        internal string SemiFinishedSignedToken { get; set; }
    }
}
