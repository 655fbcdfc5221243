namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    /// <summary>
    /// Web: the ".../application" SignalR servers; Rest: the ".../signer-rest" servers.
    /// </summary>
    public enum Protocol
    {
        Web,
        Rest
    }

    /// <summary>
    /// How the certificate validator checks revocation (the int value comes from App.config).
    /// </summary>
    public enum RevocationValidationType
    {
        None = 0,
        Online = 1,
        Offline = 2
    }

    /// <summary>
    /// Chooses the card certificate by key usage.
    /// </summary>
    public enum CertificateKeyUsageFilter
    {
        DigitalSignature = 0,
        NonRepudiation = 1,
        DataEncipherment = 2
    }

    public class RequestOptions
    {
        public SignatureOptions SignatureOptions { get; } = new SignatureOptions();

        /// <summary>
        /// The profile a token assembler replaced with the hash profile.
        /// </summary>
        public string OriginalProfile { get; set; }
    }

    public class SignatureOptions
    {
        public CertificateFilter CertificateFilter { get; } = new CertificateFilter();
    }

    public class CertificateFilter
    {
        public CertificateKeyUsageFilter CertificateKeyUsageFilter { get; set; }
    }

    /// <summary>
    /// Whether an instance validates card certificates and the signatures the card makes.
    /// </summary>
    public class SignatureValidationOptions
    {
        public bool ValidateCertificates { get; set; }

        public bool ValidateSignatures { get; set; }
    }
}
