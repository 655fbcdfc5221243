namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Watches the reader for a card being inserted, becoming ready and being removed.
    /// </summary>
    public interface ISecureElementStore
    {
        event SecureElementInsertedEventHandler SecureElementInserted;
        event SecureElementReadyEventHandler SecureElementReady;
        event SecureElementRemovedEventHandler SecureElementRemoved;
        event SecureElementRetrievedEventHandler SecureElementRetrieved;

        bool IsSecureElementReady { get; }
        bool IsSecureElementInserted { get; }

        /// <summary>
        /// Reads the inserted card; the result arrives through SecureElementRetrieved.
        /// </summary>
        void Retrieve();
    }
}
