/*
 * Relays secure-element store events to its own subscribers while mirroring inserted and ready
 * flags into the shared SecureElementDevice model. The constructor seeds both flags from the
 * store's current state. After that, each store event updates the model before the matching event
 * is re-raised, so listeners read current flags. A ready event also asks the store to retrieve the
 * secure element, and the retrieved event is forwarded unchanged.
 */
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.Sdk;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class SecureElementController : ISecureElementController
    {
        private readonly SecureElementDevice _secureElementDevice;
        private readonly ISecureElementStore _secureElementStore;

        /// <summary>
        /// Requires ISecureElementStore and IModelContainer to be registered in the service
        /// locator.
        /// </summary>
        public SecureElementController()
        {
            _secureElementStore = ServiceLocator.Current.GetInstance<ISecureElementStore>();

            _secureElementDevice = ServiceLocator.Current.GetInstance<IModelContainer>().SecureElementDevice;

            _secureElementStore.SecureElementRemoved += _secureElementStore_SecureElementRemoved;
            _secureElementStore.SecureElementInserted += _secureElementStore_SecureElementInserted;
            _secureElementStore.SecureElementReady += _secureElementStore_SecureElementReady;
            _secureElementStore.SecureElementRetrieved += _secureElementStore_SecureElementRetrieved;           

            _secureElementDevice.Ready = _secureElementStore.IsSecureElementReady;
            _secureElementDevice.Inserted = _secureElementStore.IsSecureElementInserted;
        }

        private void _secureElementStore_SecureElementInserted(object sender, SecureElementInsertedEventArgs eventArgs)
        {
            _secureElementDevice.Inserted = true;

            SecureElementInserted?.Invoke(this, eventArgs);
        }

        private void _secureElementStore_SecureElementRetrieved(object sender, SecureElementRetrievedEventArgs eventArgs)
        {
            SecureElementRetrieved?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Retrieve is requested before Ready is set and the event re-raised; the retrieved element
        /// is passed on separately by the retrieved handler.
        /// </summary>
        private void _secureElementStore_SecureElementReady(object sender, SecureElementReadyEventArgs eventArgs)
        {
           _secureElementStore.Retrieve();

            _secureElementDevice.Ready = true;

            SecureElementReady?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Removal clears both flags, whereas insertion sets only Inserted and leaves Ready to the
        /// ready event.
        /// </summary>
        private void _secureElementStore_SecureElementRemoved(object sender, SecureElementRemovedEventArgs eventArgs)
        {
            _secureElementDevice.Ready = false;
            _secureElementDevice.Inserted = false;

            SecureElementRemoved?.Invoke(this, eventArgs);
        }

        public event SecureElementInsertedEventHandler SecureElementInserted;
        public event SecureElementReadyEventHandler SecureElementReady;
        public event SecureElementRemovedEventHandler SecureElementRemoved;
        public event SecureElementRetrievedEventHandler SecureElementRetrieved;
    }
}
