/*
 * Signature for a received nonce, passing plain EventArgs with no payload.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System;

    public delegate void NonceReceivedEventHandler(object sender, EventArgs args);
}
