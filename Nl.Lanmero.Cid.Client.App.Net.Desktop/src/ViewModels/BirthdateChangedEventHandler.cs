/*
 * Internal signature passing the birthdate as a string rather than a DateTime.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal delegate void BirthdateChangedEventHandler(object sender, string birthdate);
}
