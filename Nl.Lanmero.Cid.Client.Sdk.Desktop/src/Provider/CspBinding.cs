using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Provider
{
    /// <summary>
    /// The card's authentication certificate bound to its card key, for TLS client authentication.
    /// Set while a desktop instance with EnableCsp runs; the key needs the PIN verified on the card.
    /// </summary>
    public static class CspBinding
    {
        private static Desktop.CardAccess _card;

        public static X509Certificate2 Certificate
        {
            get { return _card?.GetAuthenticationCertificateWithKey(); }
        }

        internal static void Bind(Desktop.CardAccess card)
        {
            _card = card;
        }

        /// <summary>
        /// Only the instance that bound the card unbinds it.
        /// </summary>
        internal static void Unbind(Desktop.CardAccess card)
        {
            System.Threading.Interlocked.CompareExchange(ref _card, null, card);
        }
    }
}
