namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    // XML-DSig enveloped signature over a SAML 2.0 assertion. Placeholders: signature {0} =
    // SignedInfo, {1} = SignatureValue (filled by Assemble), {2} = KeyInfo; SignedInfo {0} =
    // assertion ID, {1} = digest method, {2} = digest value, {4} = signature method. SignedInfo
    // must be the signature's first child: Prepare digests DocumentElement.FirstChild.

    internal static class Token2SignatureTemplate
    {
        public static string Value =
            "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">{0}<ds:SignatureValue>{1}</ds:SignatureValue>{2}</ds:Signature>";
    }

    internal static class Token2SignedInfoTemplate
    {
        public static string Value =
            "<ds:SignedInfo>" +
            "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"/>" +
            "<ds:SignatureMethod Algorithm=\"{4}\"/>" +
            "<ds:Reference URI=\"#{0}\">" +
            "<ds:Transforms>" +
            "<ds:Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\"/>" +
            "<ds:Transform Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"><ec:InclusiveNamespaces xmlns:ec=\"http://www.w3.org/2001/10/xml-exc-c14n#\" PrefixList=\"saml\"/></ds:Transform>" +
            "</ds:Transforms>" +
            "<ds:DigestMethod Algorithm=\"{1}\"/>" +
            "<ds:DigestValue>{2}</ds:DigestValue>" +
            "</ds:Reference>" +
            "</ds:SignedInfo>";
    }

    /// <summary>
    /// {0} = issuer name, {1} = decimal serial number.
    /// </summary>
    internal static class Token2KeyInfoTemplate
    {
        public static string Value =
            "<ds:KeyInfo><ds:X509Data><ds:X509IssuerSerial><ds:X509IssuerName>{0}</ds:X509IssuerName><ds:X509SerialNumber>{1}</ds:X509SerialNumber></ds:X509IssuerSerial></ds:X509Data></ds:KeyInfo>";
    }

    internal static class Token3SignatureTemplate
    {
        public static string Value = Token2SignatureTemplate.Value;
    }

    internal static class Token3SignedInfoTemplate
    {
        public static string Value = Token2SignedInfoTemplate.Value;
    }

    /// <summary>
    /// {0} = base64 DER certificate. It declares ds itself, because it also goes into the
    /// subject confirmation data, where only saml is bound.
    /// </summary>
    internal static class Token3KeyInfoTemplate
    {
        public static string Value =
            "<ds:KeyInfo xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"><ds:X509Data><ds:X509Certificate>{0}</ds:X509Certificate></ds:X509Data></ds:KeyInfo>";
    }

    /// <summary>
    /// {0} = KeyInfo; holder-of-key confirmation of the signer's certificate.
    /// </summary>
    internal static class Token3SubjectConfirmationDataTemplate
    {
        public static string Value = "<saml:SubjectConfirmationData>{0}</saml:SubjectConfirmationData>";
    }
}
