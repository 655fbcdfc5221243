/*
 * Contracts for hash providers: a keyed hash over bytes or streams, extended for tokens with
 * XML-DSig algorithm URIs and DigestInfo prefixing.
 */
using System.IO;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms
{
    internal interface IHashAlgorithm
    {
        string Key { get; }
        byte[] Hash(byte[] data);
        byte[] Hash(Stream data);
    }

    internal interface ITokenHashAlgorithm : IHashAlgorithm
    {
        string AlgorithmReference { get; }
        string SigningAlgorithmReference { get; }
        string AddDigestInfo(string digest);
        byte[] AddDigestInfo(byte[] digest);
    }
}
