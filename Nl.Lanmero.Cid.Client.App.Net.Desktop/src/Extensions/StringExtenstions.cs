/*
 * Two string helpers: one copies a password character by character into a SecureString, and the
 * other deserializes JSON text to a chosen type with default Newtonsoft settings.
 */
using System;
using System.Security;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Extensions
{
    static class StringExtenstions
    {
        public static SecureString ConvertToSecureString(this string password)
        {
            // A null password throws at once, but an empty string gives an empty SecureString.
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            var chars = password.ToCharArray();
            var securePassword = new SecureString();

            for (int i = 0; i < chars.Length; i++)
            {
                securePassword.AppendChar(chars[i]);
            }

            // Freezing the result means no caller can append to it or change it afterwards.
            securePassword.MakeReadOnly();
            return securePassword;
        }

        public static T ToObject<T>(this string data)
        {
            return JsonConvert.DeserializeObject<T>(data);
        }
    }
}
