/*
 * Defines the key strings "sha-1" and "sha-256" that the hash algorithm classes return from Key.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal static class HashAlgorithNames
    {
        public const string Sha256 = "sha-256";
        public const string Sha1 = "sha-1";
    }
}
