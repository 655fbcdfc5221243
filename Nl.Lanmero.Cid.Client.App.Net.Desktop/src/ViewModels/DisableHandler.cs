/*
 * Internal disable signal with plain EventArgs; EnableHandler has the same shape.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    using System;

    internal delegate void DisableHandler(object sender, EventArgs eventArgs);
}
