/*
 * Plain data holder that UziCertificateParser.Parse fills with subject and issuer names, key-usage
 * facts and the fields split out of the subject alternative name. Any property the parser does not
 * reach stays null.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Helpers
{
    public class UziCertificate
    {
        public string SubjectCommonName { get; set; }
        public string IssuerCommonName { get; set; }

        public UziCardType CardType { get; set; }

        public bool HasNonRepudiationKeyUsage { get; set; }
        /// <summary>
        /// Getter only and created empty; the parser adds the usage names to this list.
        /// </summary>
        public List<string> EnhancedKeyUsages { get; } = new List<string>();

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CountryCode { get; set; }
        public string Organization { get; set; }
        public string Title { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string Uzi { get; set; }
        public string Ura { get; set; }
        public string RoleCode { get; set; }
        public string OtherName { get; set; }
    }
}
