namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer
{
    /// <summary>
    /// Provides links between the name of Origin and it's corresponding value defined by the CID specification.
    /// </summary>
    public enum Origin
    {
        /// <summary>
        /// Values follow the CID specification, so reordering or renumbering would break the
        /// contract.
        /// </summary>
        System = 0,
        Uzi = 1,
        CopiedUzi = 2,
        LocalRegistry = 3,
        External = 4
    }
}
