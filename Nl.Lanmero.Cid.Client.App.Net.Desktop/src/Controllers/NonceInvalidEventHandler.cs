/*
 * Event data holding one nonce string, and the delegate signature for handlers that receive it.
 */
using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class NonceInvalidEventArguments : EventArgs
    {
        /// <summary>
        /// Stores the nonce as given, with no check for null.
        /// </summary>
        public NonceInvalidEventArguments(string nonce) => Nonce = nonce;

        public string Nonce { get; }
    }

    public delegate void NonceInvalidEventHandler(object sender, NonceInvalidEventArguments args);
}
