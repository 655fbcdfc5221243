/*
 * Converts between byte arrays and uppercase hex strings without separators, the encoding used for
 * ATRs and APDUs in command text.
 */
using System;

namespace TorteMex.ReaderServiceWebSocketClient
{
    // ReSharper disable once InconsistentNaming
    internal class Util
    {
        public static string ConvertToHexString(byte[] data)
        {
            // BitConverter yields "0A-FF" for {0x0A, 0xFF}, and removing the dashes gives "0AFF".
            return BitConverter.ToString(data).Replace("-", "").ToUpperInvariant();
        }

        public static byte[] ConvertFromHexString(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("The length of the given string, is not a multiple of 2");
            }

            var bytes = new byte[hex.Length / 2];

            for (var i = 0; i < bytes.Length; ++i)
            {
                // Each two-character pair is parsed in base 16, so "0aff" gives {0x0A, 0xFF}; a
                // non-hex pair throws FormatException.
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return bytes;
        }
    }
}
