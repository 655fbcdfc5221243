/*
 * Public Controllers signature for a checked PIN; the ViewModels delegate of the same name is a
 * separate type.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System;

    public delegate void PinCheckedEventHandler(object sender, EventArgs args);
}
