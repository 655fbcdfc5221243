/*
 * Signature for a submitted non-repudiation transaction, passing plain EventArgs with no data.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System;

    public delegate void NonRepudiationTransactionSubmittedEventHandler(object sender, EventArgs args);
}
