using System.Globalization;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal static class X509Certificate2Extensions
    {
        /// <summary>
        /// The serial number as a decimal string, as XML-DSig's X509SerialNumber wants it.
        /// </summary>
        public static string SerialNumberAsDecimal(this X509Certificate2 certificate)
        {
            // The leading zero keeps the hex value positive.
            return BigInteger.Parse("0" + certificate.SerialNumber, NumberStyles.HexNumber).ToString(CultureInfo.InvariantCulture);
        }
    }
}
