/*
 * Defines key strings for identity data: IdentityDocumentKeys holds Dutch-language labels for
 * identity document fields, while IdentityKeys holds English keys for UZI, URA and role
 * identifiers.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    public static class IdentityDocumentKeys
    {
        /// <summary>
        /// These values are Dutch phrases with spaces, so lookups must use the exact text,
        /// including capitalization.
        /// </summary>
        public const string CitizenNumber = "Persoonlijk nummer";
        public const string BirthDate = "Geboortedatum";
        public const string IssuingCountryCode = "Code van de staat van uitgifte";
        public const string FirstName = "Voornaam";
        public const string Sex = "Geslacht";
        public const string IssuingCountry = "Staat van uitgifte";
        public const string LastName = "Achternaam";
        public const string DocumentNumber = "Documentnummer";
        public const string Nationality = "Nationaliteit";
        public const string DocumentType = "Type document";
        public const string NationalityCode = "Nationaliteitscode";
        public const string ExpirationDate = "Vervaldatum";
    }

    public static class IdentityKeys
    {
        /// <summary>
        /// Ura here has the same text as OpenSessionParameterKeys.Ura and UziRoleKeys.Ura.
        /// </summary>
        public const string UziNumber = "UziNumber";
        public const string CyroRoId = "CyroRoId";
        public const string Ura = "Ura";
        public const string UziRoles = "UziRoles";
    }
}
