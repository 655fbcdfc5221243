using System;
using System.Text;
using System.Security;
using System.IO;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal static class StringExtenstions
    {
        public static SecureString ConvertToSecureString(this string password)
        {
            // Null is rejected, while an empty string gives an empty read-only SecureString.
            if (password == null)
                throw new ArgumentNullException("password");
            // The characters are copied into a plain array that is never cleared.
            char[] pass = password.ToCharArray();

            var secureString = new SecureString();
            for (int i = 0; i < pass.Length; i++)
            {
                secureString.AppendChar(pass[i]);
            }

            // If we do not want the user to change the pin we'll have to make the securestring read only.
            secureString.MakeReadOnly();
            return secureString;
        }
        public static Stream ConvertToStream(this string value)
        {
            // Null is turned into an empty stream. Disposing the stream is left to the caller.
            return new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
        }
    }
}
