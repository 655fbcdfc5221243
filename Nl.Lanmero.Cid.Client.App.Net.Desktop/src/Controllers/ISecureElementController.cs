namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using Nl.Lanmero.Cid.Client.Sdk;

    /// <summary>
    /// Events arrive in card lifecycle order: inserted, retrieved or ready, then removed.
    /// </summary>
    public interface ISecureElementController
    {
        /// <summary>
        /// Occurs when a secure element is inserted.
        /// </summary>
        event SecureElementInsertedEventHandler SecureElementInserted;

        /// <summary>
        /// Occurs when a secure element is ready for synchronization.
        /// </summary>
        event SecureElementReadyEventHandler SecureElementReady;

        /// <summary>
        /// Occurs when a secure element is removed.
        /// </summary>
        event SecureElementRemovedEventHandler SecureElementRemoved;

        /// <summary>
        /// Occurs when a secure element is retrieved.
        /// </summary>
        event SecureElementRetrievedEventHandler SecureElementRetrieved;
    }
}
