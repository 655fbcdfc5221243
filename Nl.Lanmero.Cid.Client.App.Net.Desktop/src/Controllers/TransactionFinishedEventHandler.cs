/*
 * ISessionController uses this signature for both finished and cancelled transactions; EventArgs
 * carries no data.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System;

    public delegate void TransactionFinishedEventHandler(object sender, EventArgs args);
}
