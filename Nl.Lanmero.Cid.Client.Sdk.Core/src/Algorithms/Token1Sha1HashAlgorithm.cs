/*
 * Computes SHA-1 digests for token signing and wraps a raw 20-byte digest in its DigestInfo
 * prefix, as bytes or as Base64. The two URI properties supply the XML-DSig digest and signature
 * method identifiers that SignedInfo templates are filled with.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms
{
    internal class Token1Sha1HashAlgorithm : ITokenHashAlgorithm
    {
        public Token1Sha1HashAlgorithm()
        {
            AlgorithmReference = "http://www.w3.org/2000/09/xmldsig#sha1";
            SigningAlgorithmReference = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        }

        public string Key => HashAlgorithNames.Sha1;

        /// <summary>
        /// A new SHA1Managed is created per call, so concurrent callers share no hash state.
        /// </summary>
        public byte[] Hash(byte[] data)
        {
            var sha = new SHA1Managed();
            return sha.ComputeHash(data);
        }

        public byte[] Hash(Stream data)
        {
            var sha = new SHA1Managed();
            return sha.ComputeHash(data);
        }

        /// <summary>
        /// Returns a new array on each get, so a caller that modifies it does not affect later
        /// calls.
        /// </summary>
        public static byte[] DigestInfo
        {
            get
            {
                return new byte[] {
                    0x30, 0x21,  // type Sequence, length 0x21 (33)
                    0x30, 0x09,  // type Sequence, length 0x09
                    0x06, 0x05,  // type OID, length 0x05
                    0x2b, 0x0e, 0x03, 0x02, 0x1a, // id-sha1 OID
                    0x05, 0x00,  // NULL
                    0x04, 0x14,  // Octet string, length 0x14 (20), followed by sha-1 hash
                };
            }
        }

        public byte[] AddDigestInfo(byte[] digestBytes)
        {
            // Any input that is not exactly 20 bytes, including an already prefixed 35-byte value,
            // is returned unchanged; a 20-byte digest yields 15 + 20 = 35 bytes.
            if (digestBytes.Length != 20) // length of sha-1 hash
                return digestBytes;

            var digestInfo = DigestInfo;
            var result = new byte[digestInfo.Length + digestBytes.Length];
            Buffer.BlockCopy(digestInfo, 0, result, 0, digestInfo.Length);
            Buffer.BlockCopy(digestBytes, 0, result, digestInfo.Length, digestBytes.Length);
            return result;
        }

        /// <summary>
        /// Decodes Base64, applies the byte overload and re-encodes; malformed Base64 throws
        /// FormatException from Convert.FromBase64String.
        /// </summary>
        public string AddDigestInfo(string digest)
        {
            var data = Convert.FromBase64String(digest);
            return Convert.ToBase64String(AddDigestInfo(data));
        }

        public string AlgorithmReference { get; }
        public string SigningAlgorithmReference { get; set; }
    }
}
