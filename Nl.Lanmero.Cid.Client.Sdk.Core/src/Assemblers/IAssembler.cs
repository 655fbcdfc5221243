/*
 * Contract for an assembler that prepares sign requests using a certificate, assembles signed
 * results back into tokens, recomputes a signed token's hash, extracts its signature value, and
 * exposes hash algorithms by key.
 */
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    internal interface IAssembler
    {
        SignDataRequestBag Prepare(SignDataRequestBag bag, byte[] certificate);
        SignedDataBag Assemble(SignedDataBag bag, SignDataRequestBag signDataRequestBag, byte[] certificate);
        string RecalculateHash(string originalData, string signedData, string hashAlgorithmKey);
        string ParseSignature(string signedData);
        Dictionary<string, ITokenHashAlgorithm> HashAlgorithms { get; }
    }
}
