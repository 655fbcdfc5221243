/*
 * Signature raised when data is signed, passing DataSignedEventArgs to handlers.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    public delegate void DataSigned(object sender,
        DataSignedEventArgs args);
}
