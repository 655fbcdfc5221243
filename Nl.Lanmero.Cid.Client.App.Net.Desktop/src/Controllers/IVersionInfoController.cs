/*
 * Contract with a single operation, CheckLatestVersion, which returns nothing to its caller.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public interface IVersionInfoController
    {
        void CheckLatestVersion();
    }
}
