/*
 * Checks the certificate parser and validator directly, on certificates made by TestCa at run
 * time. The parser test reads fields back from a card whose subject and other-name are fixed in
 * TestCa. The validator test issues three cards and expects either no warning or exactly one.
 */
using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Xunit;

namespace Nl.Lanmero.Cid.Client.Sdk.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void Parser_reads_the_uzi_fields()
        {
            // Valid from yesterday for a year, so dates play no part in the parse.
            var card = new TestCa("UZI-register Zorgverlener CA G3").IssueCard(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));

            // Takes the certificate as base64 DER; the second argument is passed as null.
            var fields = new CertificateParser().Parse(Convert.ToBase64String(card.RawData), null);

            Assert.Equal("Jan Jansen", fields["CommonName"]);
            Assert.Contains("Zorgverlener", fields["IssuerName"]);
            Assert.Equal("123456789", fields["UziNumber"]);
            Assert.Equal("90000123", fields["UziRegisterSubscriberNumber"]);
            Assert.Equal("01.015", fields["RoleCode"]);
            Assert.Equal("Z", fields["PassType"]);
            Assert.Equal("False", fields["IsAgbCodeSpecified"]);
        }

        [Fact]
        public void Validator_flags_expired_and_untrusted_certificates()
        {
            var trustedRoot = new TestCa("Trusted Root");
            var otherRoot = new TestCa("Other Root");
            // Only trustedRoot is trusted and revocation is not checked, so only trust and dates
            // can produce warnings.
            var validator = new CertificateValidator(new[] { trustedRoot.Certificate }, new ChainCache(), RevocationValidationType.None, true);

            var valid = trustedRoot.IssueCard(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
            var expired = trustedRoot.IssueCard(DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddDays(-1));
            var untrusted = otherRoot.IssueCard(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));

            Assert.Empty(validator.Validate(valid.RawData));
            // This card ended yesterday but chains to the trusted root, so Expired is its only
            // warning. The next one is in date but issued by another root, so it gets only
            // NotTrusted.
            Assert.Equal(new List<CertificateWarning> { CertificateWarning.Expired }, validator.Validate(expired.RawData));
            Assert.Equal(new List<CertificateWarning> { CertificateWarning.NotTrusted }, validator.Validate(untrusted.RawData));
        }
    }
}
