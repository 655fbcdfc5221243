/*
 * Builds XML-signed SAML assertions in two phases, with the certificate carried inside the
 * assertion. Before hashing, CalculateHash embeds a KeyInfo holding the Base64 certificate in a
 * SubjectConfirmationData element under saml:SubjectConfirmation, so the assertion digest covers
 * it. It then computes the SignedInfo hash, inserts the signature after saml:Issuer, keeps the XML
 * in a Token3AssemblerState and replaces the request data with the hash. AssembleEntries later
 * fills the stored XML's {1} placeholder with each returned signature value, while RecalculateHash
 * and ParseSignature read a finished token.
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
    internal class Token3Assembler : AssemblerBase
    {
        public Token3Assembler(Dictionary<string, ITokenHashAlgorithm> hashAlgorithms)
        {
            HashAlgorithms = hashAlgorithms;
        }

        /// <summary>
        /// Data now holds hashes, so the profile switches to Hash1 and the incoming profile is
        /// saved in RequestOptions.OriginalProfile.
        /// </summary>
        protected override SignDataRequestBag CalculateHashes(SignDataRequestBag signDataRequestBag, byte[] certificateData)
        {
            foreach (var signDataRequest in signDataRequestBag.Content.Values)
            {
                CalculateHash(signDataRequest, certificateData, signDataRequestBag.HashAlgorithm);
            }

            signDataRequestBag.RequestOptions.OriginalProfile = signDataRequestBag.Profile;
            signDataRequestBag.Profile = ProfileNames.Hash1;

            return signDataRequestBag;
        }

        /// <summary>
        /// AssembleEntry updates each entry in place, so the returned input bag holds the finished
        /// tokens; requests are matched by SignDataRequestId.
        /// </summary>
        protected override SignedDataBag AssembleEntries(
            SignedDataBag signedDataBag,
            SignDataRequestBag signDataRequestBag,
            byte[] certificate)
        {
            var result = new SignedDataBag(signedDataBag.TransactionId);

            foreach (var signedData in signedDataBag.Values)
            {
                var signDataRequest =
                    signDataRequestBag.Content.Values.FirstOrDefault(p => p.Id == signedData.SignDataRequestId);
                result.Add(AssembleEntry(signedData, signDataRequest, certificate));
            }

            return signedDataBag;
        }

        /// <summary>
        /// Requires the Token3AssemblerState set by CalculateHash; every {1} in the stored XML is
        /// replaced by the signature value.
        /// </summary>
        private SignedData AssembleEntry(SignedData signedData, SignDataRequest signDataRequest,
            byte[] certificate)
        {
            var semiFinishedSignedToken =
                (signDataRequest.AssemblerState as Token3AssemblerState).SemiFinishedSignedToken;
            var signatureValue = signedData.Data;

            var signedToken = semiFinishedSignedToken.Replace("{1}", signatureValue);

            signedData.Data = signedToken;

            return signedData;
        }

        private static List<Tuple<string, string>> ParseField(string field)
        {
            var subFields = field.Split(',');
            return subFields.Select(ToKeyValue).ToList();
        }

        private static Tuple<string, string> ToKeyValue(string subfield)
        {
            if (subfield == string.Empty)
                return null;

            var kvp = subfield.Split('=');
            return new Tuple<string, string>(kvp[0], kvp[1]);

        }

        /// <summary>
        /// Removing the Signature restores the assertion as it was hashed, still including the
        /// SubjectConfirmationData added earlier; KeyInfo is left empty since only SignedInfo is
        /// hashed.
        /// </summary>
        public override string RecalculateHash(string originalData, string signedData, string hashAlgorithmKey)
        {
            XmlNamespaceManager namespaceManager;
            var doc = Open(signedData, out namespaceManager);

            var assertion = doc.SelectSingleNode("//saml:Assertion", namespaceManager);
            // The Signature found anywhere in the document must be a direct child of the assertion
            // for RemoveChild to succeed.
            assertion.RemoveChild(assertion.SelectSingleNode("//ds:Signature", namespaceManager));
            var signedDataId = assertion.Attributes.GetNamedItem("ID").Value;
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

        private void CalculateHash(SignDataRequest signDataRequest, byte[] certificateData, string hashAlgorithmKey)
        {
            var assemblerState = new Token3AssemblerState();

            // Disposed on return; only its raw bytes are used, for KeyInfo.
            using var certificate = new X509Certificate2(certificateData);

            XmlNamespaceManager namespaceManager;
            var doc = Open(signDataRequest.Data, out namespaceManager);

            var keyInfo = ConstructKeyInfo(certificate);

            // The fragment from the template is parsed with the saml prefix predeclared, so
            // saml-prefixed names in it resolve without their own declaration; reader settings and
            // parser context share one NameTable.
            var nameTable = new NameTable();
            var namespaceManagerSaml = new XmlNamespaceManager(nameTable);
            namespaceManagerSaml.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");

            var parserContext = new XmlParserContext(nameTable,
                namespaceManagerSaml,
                null,
                XmlSpace.Default);
            var settings = new XmlReaderSettings {NameTable = nameTable};
            var reader = XmlReader.Create(new StringReader(ConstructSubjectConfirmationData(keyInfo)), settings, parserContext);
            var subjectConfirmationDataDoc = new XmlDocument();
            subjectConfirmationDataDoc.Load(reader);

            // A missing SubjectConfirmation throws InvocationException before any hashing.
            var subjectConfirmationNode = doc.SelectSingleNode("//saml:Assertion/saml:Subject/saml:SubjectConfirmation", namespaceManager);
            if (subjectConfirmationNode == null)
                throw new InvocationException("the subjectConfirmation Node is null, the xml data is invalid");

            var appendedNode = subjectConfirmationDataDoc.DocumentElement;
            // The fragment is imported into the request document and appended as the last child of
            // SubjectConfirmation.
            if (subjectConfirmationNode.AppendChild(subjectConfirmationNode.OwnerDocument.ImportNode(appendedNode, true))==null)
                throw new InvocationException("the appended Node is failed, the xml data is invalid");

            var assertion = doc.SelectSingleNode("//saml:Assertion", namespaceManager);
            var signedDataId = assertion.Attributes.GetNamedItem("ID").Value;
            // Hashed after SubjectConfirmationData is added and before the signature is inserted,
            // so the digest covers the certificate but not the signature.
            var signedDataHash = CalculateHash(assertion, "saml", hashAlgorithmKey);

            // The same KeyInfo string goes into the signature header and into
            // SubjectConfirmationData.
            var header = ConstructHeader(ConstructSignedInfo(signedDataId, signedDataHash, hashAlgorithmKey), keyInfo);
            var headerDoc = Open(header, out namespaceManager);

            var signedInfoNode = headerDoc.DocumentElement.FirstChild;
            var signedInfoHash = CalculateHash(signedInfoNode, string.Empty, hashAlgorithmKey);

            // The header root is imported and placed directly after saml:Issuer inside the
            // assertion.
            var signatureNode = doc.ImportNode(headerDoc.FirstChild, true);
            var issuerNode = doc.SelectSingleNode("//saml:Issuer", namespaceManager);
            assertion.InsertAfter(signatureNode, issuerNode);

            // Save for later...
            assemblerState.SemiFinishedSignedToken = doc.OuterXml;

            // Data becomes the Base64 SignedInfo hash to be signed; the unsigned XML is kept only
            // in the state.
            signDataRequest.Data = signedInfoHash;
            signDataRequest.AssemblerState = assemblerState;
        }

        /// <summary>
        /// Fills {0} with SignedInfo and {2} with KeyInfo, leaving {1} for the signature value.
        /// </summary>
        private static string ConstructHeader(string signedInfo, string keyInfo)
        {
            return Token3SignatureTemplate.Value.Replace("{0}", signedInfo)
                .Replace("{2}", keyInfo);
        }

        /// <summary>
        /// KeyInfo embeds the whole certificate as Base64 of its raw DER bytes; a null certificate
        /// gives an empty string.
        /// </summary>
        private static string ConstructKeyInfo(X509Certificate2 certificate)
        {
            if (certificate == null)
                return string.Empty;

            return Token3KeyInfoTemplate.Value.Replace("{0}", Convert.ToBase64String(certificate.RawData));
        }

        private string ConstructSubjectConfirmationData(string keyInfo)
        {
            return Token3SubjectConfirmationDataTemplate.Value.Replace("{0}", keyInfo);
        }

        /// <summary>
        /// Throws ArgumentException for an unknown key; fills {0} assertion ID, {1} digest method
        /// URI, {2} Base64 digest and {4} signature method URI.
        /// </summary>
        private string ConstructSignedInfo(string signedDataId, string signedDataHash, string hashAlgorithmKey)
        {
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);
            if (hashAlgorithm == null)
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);

            return Token3SignedInfoTemplate.Value
                .Replace("{0}", signedDataId)
                .Replace("{1}", hashAlgorithm.AlgorithmReference)
                .Replace("{2}", signedDataHash)
                .Replace("{4}", hashAlgorithm.SigningAlgorithmReference);
        }

        private XmlDocument Open(string data, out XmlNamespaceManager namespaceManager)
        {
            var doc = new XmlDocument();
            // Whitespace is kept because hashes are taken over serialized nodes; losing it would
            // change the canonical bytes.
            doc.PreserveWhitespace = true;
            doc.LoadXml(data);
            namespaceManager = new XmlNamespaceManager(doc.NameTable);
            namespaceManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            namespaceManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            namespaceManager.AddNamespace("wss", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

            return doc;
        }

        /// <summary>
        /// Serializes the node, applies exclusive canonicalization without comments, keeping the
        /// prefixes in inclusiveNamespacePrefix as inclusive namespaces, hashes with the keyed
        /// algorithm and returns Base64.
        /// </summary>
        private string CalculateHash(XmlNode node, string inclusiveNamespacePrefix, string hashAlgorithmKey)
        {
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);
            if (hashAlgorithm == null)
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);

            var nodeStream = node.OuterXml.ConvertToStream();
            var transform = new XmlDsigExcC14NTransform(false, inclusiveNamespacePrefix);
            transform.Algorithm = SignedXml.XmlDsigExcC14NTransformUrl;
            transform.LoadInput(nodeStream);
            var outputStream = (MemoryStream)transform.GetOutput(typeof(MemoryStream));
            var hash = hashAlgorithm.Hash(outputStream);
            nodeStream.Position = 0;

            return Convert.ToBase64String(hash);
        }
    }

    /// <summary>
    /// Carries the signed assertion XML, with its {1} placeholder, from CalculateHash to
    /// AssembleEntry.
    /// </summary>
    internal class Token3AssemblerState : IAssemblerState
    {
        internal string SemiFinishedSignedToken { get; set; }
    }
}
