namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System.Threading.Tasks;

    /// <summary>
    /// Callers run BeginTransactionAsync before attaching and EndTransactionAsync afterwards, so
    /// the personalization is held for one reader at a time.
    /// </summary>
    public interface IPostIssuanceController
    {
        /// <summary>
        /// Occurs when attaching personalization is succeeded.
        /// </summary>
        event PersonalizationAttachedEventHandler Attached;

        /// <summary>
        /// Occurs when attaching personalization failed.
        /// </summary>
        event PersonalizationAttachFailedEventHandler AttachFailed;

        /// <summary>
        /// Begin the BlueX post issuance protocol to activate the personalization.
        /// Verifies the pin has been correctly checked by interacting with the BlueX post issuance service.
        /// </summary>
        Task BeginTransactionAsync();

        /// <summary>
        /// End the BlueX post issuance protocol.
        /// Blocks personalization to other readers.
        /// </summary>
        Task EndTransactionAsync();

        /// <summary>
        /// Attach the personalization from the BlueX post issuance service.
        /// Verifies the pin has been correctly checked by interacting with the BlueX post issuance service.
        /// </summary>
        Task<bool> AttachPersonalizationAsync(string readerName, string secret);
    }
}
