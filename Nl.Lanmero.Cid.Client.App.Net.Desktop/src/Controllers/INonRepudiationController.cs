namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System.Security;

    /// <summary>
    /// Confirms a PIN for a non-repudiation transaction. The result arrives through PinChecked.
    /// </summary>
    internal interface INonRepudiationController
    {
        /// <summary>
        /// Occurs when pin is checked.
        /// </summary>
        event PinCheckedEventHandler PinChecked;

        /// <summary>
        /// SecureString keeps the PIN out of plain managed strings.
        /// </summary>
        void CheckPin(SecureString password);
    }
}
