/*
 * Defines profile name strings; the assemblers switch a request bag to Hash1 after replacing its
 * data with hashes.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    public static class ProfileNames
    {
        public const string Hash1 = "hash-1";
        public const string Token1 = "token-1";
        public const string Token2 = "token-2";
        public const string Token3 = "token-3";
    }
}
