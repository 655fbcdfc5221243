namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer
{
    /// <summary>
    /// Provides links between the name of UserStatus and it's corresponding value defined by the CID specification.
    /// </summary>

    public enum UserStatus
    {
        /// <summary>
        /// Value is defined by the CID specification.
        /// </summary>
        Registered = 1
    }
}
