using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    /// <summary>
    /// Prepare hashes every request of a token profile bag, Assemble puts the card's signatures
    /// into the tokens; the token work itself is the subclass's.
    /// </summary>
    internal abstract class AssemblerBase : IAssembler
    {
        public Dictionary<string, ITokenHashAlgorithm> HashAlgorithms { get; protected set; }

        public SignDataRequestBag Prepare(SignDataRequestBag bag, byte[] certificate)
        {
            return CalculateHashes(bag, certificate);
        }

        public SignedDataBag Assemble(SignedDataBag bag, SignDataRequestBag signDataRequestBag, byte[] certificate)
        {
            return AssembleEntries(bag, signDataRequestBag, certificate);
        }

        public abstract string RecalculateHash(string originalData, string signedData, string hashAlgorithmKey);

        public abstract string ParseSignature(string signedData);

        protected abstract SignDataRequestBag CalculateHashes(SignDataRequestBag signDataRequestBag, byte[] certificate);

        protected abstract SignedDataBag AssembleEntries(SignedDataBag signedDataBag, SignDataRequestBag signDataRequestBag, byte[] certificate);
    }
}
