/*
 * Turns one card certificate's DER bytes into a list of warnings instead of throwing on an
 * untrusted or out-of-date certificate. Validate first compares the validity dates with the local
 * clock. It then builds an X509Chain whose extra store holds the links the shared ChainCache has
 * for that certificate, plus the configured trusted certificates. Revocation and trust are read
 * from the statuses of every chain element and from whether the chain's last element matches a
 * trusted certificate byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal interface ICertificateValidator
    {
        IChainCache ChainCache { get; }

        List<CertificateWarning> Validate(byte[] certificateDer);
    }

    /// <summary>
    /// Checks a card certificate's validity period, builds its chain (with the chain registered
    /// for it) to one of the trusted certificates and checks revocation as configured. With
    /// certificate validation switched off it reports no warnings.
    /// </summary>
    internal class CertificateValidator : ICertificateValidator
    {
        private readonly List<X509Certificate2> _trustedCertificates;
        private readonly RevocationValidationType _revocationValidationType;
        /// <summary>
        /// When false, Validate returns an empty list before parsing the bytes, so even malformed
        /// DER yields no warnings.
        /// </summary>
        private readonly bool _validateCertificates;

        public CertificateValidator(IEnumerable<X509Certificate2> trustedCertificates, IChainCache chainCache, RevocationValidationType revocationValidationType, bool validateCertificates)
        {
            _trustedCertificates = trustedCertificates.ToList();
            ChainCache = chainCache;
            _revocationValidationType = revocationValidationType;
            _validateCertificates = validateCertificates;
        }

        public IChainCache ChainCache { get; }

        public List<CertificateWarning> Validate(byte[] certificateDer)
        {
            var warnings = new List<CertificateWarning>();
            if (!_validateCertificates)
                return warnings;

            var certificate = new X509Certificate2(certificateDer);
            // X509Certificate2 reports NotBefore and NotAfter in local time, so they are compared
            // with DateTime.Now rather than UTC; at most one of the two warnings can be added.
            var now = DateTime.Now;
            if (now > certificate.NotAfter)
                warnings.Add(CertificateWarning.Expired);
            if (now < certificate.NotBefore)
                warnings.Add(CertificateWarning.NotYetValid);

            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = ToRevocationMode(_revocationValidationType);
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority
                                                      | X509VerificationFlags.IgnoreNotTimeValid
                                                      | X509VerificationFlags.IgnoreEndRevocationUnknown
                                                      | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                                                      | X509VerificationFlags.IgnoreRootRevocationUnknown;
                // The links registered for this exact DER are added so that Build can find
                // intermediates that are in no system store.
                foreach (var link in ChainCache.ChainFor(certificateDer))
                    chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(link));
                foreach (var trusted in _trustedCertificates)
                    chain.ChainPolicy.ExtraStore.Add(trusted);

                chain.Build(certificate);

                // The statuses of all elements are flattened, so a flag on an intermediate counts
                // as much as one on the card certificate.
                var statuses = chain.ChainElements.Cast<X509ChainElement>()
                    .SelectMany(element => element.ChainElementStatus)
                    .Select(status => status.Status)
                    .ToList();
                if (statuses.Any(status => (status & X509ChainStatusFlags.Revoked) != 0))
                    warnings.Add(CertificateWarning.Revoked);

                // The last element is the top that the build reached; an empty chain gives null
                // and therefore NotTrusted.
                var root = chain.ChainElements.Count > 0 ? chain.ChainElements[chain.ChainElements.Count - 1].Certificate : null;
                // Compared by raw bytes, so a trusted root loaded as a separate object still
                // matches.
                var rootIsTrusted = root != null && _trustedCertificates.Any(trusted => trusted.RawData.SequenceEqual(root.RawData));
                var broken = statuses.Any(status => (status & (X509ChainStatusFlags.PartialChain | X509ChainStatusFlags.NotSignatureValid)) != 0);
                // Example: a chain ending in a self-signed root that is absent from the trusted
                // list gets NotTrusted even with no status flags. An expired card certificate
                // under a trusted root, with no revocation flag, gets only Expired.
                if (!rootIsTrusted || broken)
                    warnings.Add(CertificateWarning.NotTrusted);
            }

            return warnings;
        }

        /// <summary>
        /// Any value besides Online and Offline, including an undefined one, turns revocation
        /// checking off, and then no Revoked status can arise.
        /// </summary>
        private static X509RevocationMode ToRevocationMode(RevocationValidationType revocationValidationType)
        {
            switch (revocationValidationType)
            {
                case RevocationValidationType.Online:
                    return X509RevocationMode.Online;
                case RevocationValidationType.Offline:
                    return X509RevocationMode.Offline;
                default:
                    return X509RevocationMode.NoCheck;
            }
        }
    }
}
