/*
 * Defines the key strings for fields parsed from a certificate, covering pass holder,
 * organization, UZI number, role, subscriber, serial number and issuer details.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    public static class CertificateParsedFieldKeys
    {
        /// <summary>
        /// Each value equals its constant's name; changing a value changes the key string that
        /// lookups must use.
        /// </summary>
        public const string PassholderDescription = "PassholderDescription";
        public const string PassholderName = "PassholderName";
        public const string SubjectName = "SubjectName";
        public const string CommonName = "CommonName";
        public const string Title = "Title";
        public const string OrganizationName = "OrganizationName";
        public const string UziNumber = "UziNumber";
        public const string PassType = "PassType";
        public const string IsValidUserPass = "IsValidUserPass";
        public const string IsServerPass = "IsServerPass";
        public const string IsAgbCodeSpecified = "IsAgbCodeSpecified";
        public const string AgbCode = "AgbCode";
        /// <summary>
        /// UziNumberOid and UziRegisterSubscriberOid are keys separate from UziNumber and
        /// UziRegisterSubscriberNumber.
        /// </summary>
        public const string UziNumberOid = "UziNumberOid";
        public const string RoleCode = "RoleCode";
        public const string Role = "Role";
        public const string UziRegisterSubscriberNumber = "UziRegisterSubscriberNumber";
        public const string UziRegisterSubscriberOid = "UziRegisterSubscriberOid";
        public const string SerialNumber = "SerialNumber";
        public const string IssuerName = "IssuerName";
    }
}
