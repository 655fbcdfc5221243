/*
 * Internal signature raised with only the sender once the directory client is ready.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels
{
    internal delegate void DirectoryClientReadyEventHandler(object sender);
}
