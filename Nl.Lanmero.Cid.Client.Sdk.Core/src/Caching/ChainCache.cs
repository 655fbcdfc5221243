/*
 * Keeps intermediate certificate chains in memory, keyed by the Base64 text of a certificate's
 * bytes, so a lookup matches only a byte-identical certificate. The concurrent dictionary lets
 * chains be registered and looked up from several threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Caching
{
    internal interface IChainCache
    {
        /// <summary>
        /// Remembers the intermediate certificates (DER) that lead from this certificate to a
        /// trusted one.
        /// </summary>
        void RegisterChainFor(byte[] anchorCertificate, List<byte[]> chain);

        List<byte[]> ChainFor(byte[] certificate);
    }

    internal class ChainCache : IChainCache
    {
        private readonly ConcurrentDictionary<string, List<byte[]>> _chains = new ConcurrentDictionary<string, List<byte[]>>();

        public void RegisterChainFor(byte[] anchorCertificate, List<byte[]> chain)
        {
            // Registering the same certificate again replaces its earlier chain.
            _chains[Convert.ToBase64String(anchorCertificate)] = chain;
        }

        public List<byte[]> ChainFor(byte[] certificate)
        {
            _chains.TryGetValue(Convert.ToBase64String(certificate), out var chain);
            // An unknown certificate yields a new empty list, so callers never get null; a
            // registered list is returned as the same instance.
            return chain ?? new List<byte[]>();
        }
    }
}
