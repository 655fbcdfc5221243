/*
 * Computes SHA-256 digests for token signing and wraps a raw 32-byte digest in its DigestInfo
 * prefix, as bytes or as Base64. The URI properties give the XML digest and signature method
 * identifiers that SignedInfo templates are filled with.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms
{
    internal class Token1Sha256HashAlgorithm : ITokenHashAlgorithm
    {
        public Token1Sha256HashAlgorithm()
        {
            AlgorithmReference = "http://www.w3.org/2001/04/xmlenc#sha256";
            SigningAlgorithmReference = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        }

        public string Key => HashAlgorithNames.Sha256;

        /// <summary>
        /// Built fresh on each get, so callers cannot alter the prefix seen by later calls.
        /// </summary>
        public static byte[] DigestInfo
        {
            get
            {
                return new byte[] {
                    0x30, 0x31,  // type Sequence, length 0x31 (49)
                    0x30, 0x0d,   // type Sequence, length 0x0d
                    0x06, 0x09, // type OID, length 0x09
                    0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, // id-sha256 OID
                    0x05, 0x00, // NULL
                    0x04, 0x20 // Octet string, length 0x20 (32), followed by sha-256 hash
                };
            }
        }

        public byte[] Hash(byte[] data)
        {
            // A new SHA256Managed per call keeps no hash state between calls.
            var sha = new SHA256Managed();
            return sha.ComputeHash(data);
        }

        public byte[] Hash(Stream data)
        {
            var sha = new SHA256Managed();
            return sha.ComputeHash(data);
        }

        public byte[] AddDigestInfo(byte[] digestBytes)
        {
            // Only an exactly 32-byte input is prefixed, giving 19 + 32 = 51 bytes; other lengths,
            // such as an already prefixed 51-byte value, pass through unchanged.
            if (digestBytes.Length != 32) // length of sha-256 hash
                return digestBytes;

            var digestInfo = DigestInfo;
            var result = new byte[digestInfo.Length + digestBytes.Length];
            Buffer.BlockCopy(digestInfo, 0, result, 0, digestInfo.Length);
            Buffer.BlockCopy(digestBytes, 0, result, digestInfo.Length, digestBytes.Length);
            return result;
        }

        public string AddDigestInfo(string digest)
        {
            // Base64 in, Base64 out; invalid Base64 throws FormatException.
            var data = Convert.FromBase64String(digest);
            return Convert.ToBase64String(AddDigestInfo(data));
        }

        public string AlgorithmReference { get; set; }
        public string SigningAlgorithmReference { get; set; }
    }
}
