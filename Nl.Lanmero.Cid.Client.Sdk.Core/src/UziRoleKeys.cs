/*
 * Defines key strings for UZI role entries: type, role code, URA and UZI number.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    public static class UziRoleKeys
    {
        public const string Type = "UziRole";
        public const string RoleCode = "UziRoleCode";
        public const string Ura = "Ura";
        public const string UziNumber = "UziNumber";
    }
}
