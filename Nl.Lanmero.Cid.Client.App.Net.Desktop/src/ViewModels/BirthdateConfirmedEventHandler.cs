/*
 * Internal signature passing the confirmed birthdate as a parsed DateTime value.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    using System;

    internal delegate void BirthdateConfirmedEventHandler(object sender, DateTime birthdate);
}
