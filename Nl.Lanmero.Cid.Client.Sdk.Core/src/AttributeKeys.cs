/*
 * Shared string constants: three attribute key names plus the value "CareProvider1" under
 * UziAttributeTypeValue.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    public static class AttributeKeys
    {
        public const string UziAttributeTypeValue = "CareProvider1";
        public const string roleCodeNL = "roleCodeNL";
        public const string UziNumberPerson = "UZINumberPerson";
        public const string URA = "URA";
    }
}
