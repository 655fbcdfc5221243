/*
 * Internal ViewModels signature, separate from the public Controllers delegate of the same name.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    using System;

    internal delegate void PinCheckedEventHandler(object sender, EventArgs args);
}
