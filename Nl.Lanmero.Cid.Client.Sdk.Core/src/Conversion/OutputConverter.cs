/*
 * Copies proxy-level values into new public objects: a secure element with its metadata,
 * certificates and attributes, a signed data bag, and three reason enums. The reason enums are
 * mapped by member name, not by number, so each proxy member needs a public member of the same
 * name.
 */
using System;
using System.Linq;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Conversion
{
    /// <summary>
    /// Turns the proxy-level types into the public ones. Reasons are matched by name.
    /// </summary>
    internal static class OutputConverter
    {
        public static SecureElement ToExternalSecureElement(Types.SecureElement secureElement)
        {
            // ToDictionary and ToList build new collections, so the public element does not share
            // the proxy's dictionaries or lists.
            return new SecureElement(
                secureElement.MetaData.ToDictionary(pair => pair.Key, pair => pair.Value),
                secureElement.Certificates.Select(certificate => new Certificate(certificate.RawValue, certificate.KeyUsage)).ToList(),
                secureElement.Attributes.Select(attribute => new Attribute(attribute.Type, attribute.Values.ToDictionary(pair => pair.Key, pair => pair.Value))).ToList());
        }

        public static SignedDataBag ToExternalSignedDataBag(Types.SignedDataBag signedDataBag)
        {
            var result = new SignedDataBag(signedDataBag.TransactionId);
            foreach (var signedData in signedDataBag.Content)
                result.Add(new SignedData(signedData.Id, signedData.SignDataRequestId, signedData.Data));
            return result;
        }

        public static SessionClosedReason ToExternal(Types.SessionClosedReason reason)
        {
            // A proxy value named X becomes the public member named X, whatever its number. A name
            // with no public counterpart makes Enum.Parse throw ArgumentException.
            return (SessionClosedReason)Enum.Parse(typeof(SessionClosedReason), reason.ToString());
        }

        public static SessionOpenCancelledReason ToExternal(Types.SessionOpenCancelledReason reason)
        {
            return (SessionOpenCancelledReason)Enum.Parse(typeof(SessionOpenCancelledReason), reason.ToString());
        }

        public static TransactionCancelledReason ToExternal(Types.TransactionCancelledReason reason)
        {
            return (TransactionCancelledReason)Enum.Parse(typeof(TransactionCancelledReason), reason.ToString());
        }
    }
}
