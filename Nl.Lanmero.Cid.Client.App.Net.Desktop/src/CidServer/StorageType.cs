/*
 * Storage kinds numbered 0 to 3; Mobile is the zero default.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer
{

    public enum StorageType
    {
        Mobile = 0,
        Sam = 1,
        SmartCard = 2,
        Other = 3,
    }
}
