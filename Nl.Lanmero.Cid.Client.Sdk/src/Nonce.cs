/*
 * Read-only carriers for a login request: NonceInformation holds the server's answer, set once in
 * its constructor, and Nonce wraps the request's raw string.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// What the signer server tells about a login request.
    /// </summary>
    public class NonceInformation
    {
        public NonceInformation(Guid sessionId, string applicationName, bool trusted)
        {
            SessionId = sessionId;
            ApplicationName = applicationName;
            Trusted = trusted;
        }

        public Guid SessionId { get; }

        public string ApplicationName { get; }

        /// <summary>
        /// The web gateway reads this from the server's "trusted" field when it looks up a nonce.
        /// </summary>
        public bool Trusted { get; }
    }

    public class Nonce
    {
        public Nonce(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
