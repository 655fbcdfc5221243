namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer
{
    /// <summary>
    /// Provides links between the name of RegistrationStatus and it's corresponding value defined by the CID specification.
    /// </summary>
    public enum RegistrationStatus
    {
        /// <summary>
        /// Value is defined by the CID specification.
        /// </summary>
        Pending = 1
    }
}
