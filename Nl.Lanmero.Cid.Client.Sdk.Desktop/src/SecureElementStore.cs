/*
 * Tracks whether a card is inserted and whether it is ready, using two volatile flags that reader
 * events update, and raises events as those states change. On insertion it marks the card
 * inserted, raises SecureElementInserted and warm-resets the card. If the card answers the reset,
 * it marks the card ready and raises SecureElementReady; otherwise it logs the failure and leaves
 * the card inserted but not ready. Removal clears both flags. Retrieve reads the card on a pool
 * thread and raises SecureElementRetrieved with converted certificates, each carrying warnings and
 * parsed fields. Every event goes through Raise, which logs subscriber exceptions.
 */
using System;
using System.Linq;
using System.Threading;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop
{
    /// <summary>
    /// Follows the card in the reader. A card that is inserted is ready as soon as it answers with
    /// its ATR. A card already in the reader when the instance starts is inserted and ready without
    /// an event.
    /// </summary>
    internal sealed class SecureElementStore : ISecureElementStore
    {
        private readonly CardAccess _card;
        private readonly ICertificateValidator _certificateValidator;
        private readonly ICertificateParser _certificateParser;
        private readonly ILogger _logger;
        /// <summary>
        /// Both flags are written on the reader's event threads and read from any thread through
        /// the properties, so they are volatile.
        /// </summary>
        private volatile bool _inserted;
        private volatile bool _ready;

        internal SecureElementStore(CardAccess card, ICertificateValidator certificateValidator, ICertificateParser certificateParser, ILogger logger)
        {
            _card = card;
            _certificateValidator = certificateValidator;
            _certificateParser = certificateParser;
            _logger = logger;
            // Initial state comes from card presence at construction. A present card counts as
            // ready without a reset and without any event.
            _inserted = _ready = card.IsCardPresent;
            // The handlers run on whatever thread the reader raises its events on.
            card.Reader.CardInserted += Reader_CardInserted;
            card.Reader.CardRemoved += Reader_CardRemoved;
        }

        public event SecureElementInsertedEventHandler SecureElementInserted;
        public event SecureElementReadyEventHandler SecureElementReady;
        public event SecureElementRemovedEventHandler SecureElementRemoved;
        public event SecureElementRetrievedEventHandler SecureElementRetrieved;

        public bool IsSecureElementReady => _ready;

        public bool IsSecureElementInserted => _inserted;

        /// <summary>
        /// Reads the card on a pool thread: metadata, and each certificate validated (with the
        /// card's CA certificates as its chain) and parsed. Nothing is raised when the card is gone.
        /// </summary>
        public void Retrieve()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                SecureElement secureElement;
                try
                {
                    // Only a CardException thrown by the card reads is caught below; certificate
                    // conversion, validation and parsing run inside the same try.
                    var cardElement = CardServiceProxy.ReadSecureElement(_card);
                    var chain = _card.Reader.CaCertificates.Select(certificate => certificate.RawData).ToList();
                    secureElement = OutputConverter.ToExternalSecureElement(cardElement);
                    foreach (var certificate in secureElement.Certificates)
                    {
                        // RawValue is base64. It is decoded to bytes for chain registration and
                        // validation, while the parser takes the base64 string together with the
                        // card element.
                        var rawData = Convert.FromBase64String(certificate.RawValue);
                        // The chain is registered before Validate, as in the diagnose provider, so
                        // validation can use the card's CA certificates.
                        _certificateValidator.ChainCache.RegisterChainFor(rawData, chain);
                        certificate.Warnings = _certificateValidator.Validate(rawData);
                        certificate.ParsedFields = _certificateParser.Parse(certificate.RawValue, cardElement);
                    }
                }
                catch (CardException ex)
                {
                    _logger.LogError("SecureElementStore.Retrieve: card not read.", ex);
                    return;
                }
                // The event is raised outside the try, so a handler failure is logged by Raise
                // rather than mistaken for a card read error.
                Raise("SecureElementRetrieved", () => SecureElementRetrieved?.Invoke(this, new SecureElementRetrievedEventArgs(secureElement)));
            });
        }

        private void Reader_CardInserted(object sender, EventArgs e)
        {
            // The flag is set before the event, so handlers already see IsSecureElementInserted as
            // true.
            _inserted = true;
            Raise("SecureElementInserted", () => SecureElementInserted?.Invoke(this, new SecureElementInsertedEventArgs()));
            try
            {
                // Reset(false) is a warm reset (cold is Reset(true) in the winscard provider). The
                // returned ATR is ignored; only whether the card answers matters.
                _card.Reader.Reset(false);
            }
            catch (CardException ex)
            {
                _logger.LogError("SecureElementStore: card does not answer.", ex);
                // The card stays inserted but not ready, and SecureElementReady is not raised.
                return;
            }
            _ready = true;
            Raise("SecureElementReady", () => SecureElementReady?.Invoke(this, new SecureElementReadyEventArgs()));
        }

        private void Reader_CardRemoved(object sender, EventArgs e)
        {
            // Both flags are cleared before the event, so handlers see neither inserted nor ready.
            _inserted = _ready = false;
            Raise("SecureElementRemoved", () => SecureElementRemoved?.Invoke(this, new SecureElementRemovedEventArgs()));
        }

        /// <summary>
        /// Subscriber exceptions are logged and swallowed, so they cannot stop the reader.
        /// </summary>
        private void Raise(string name, Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                _logger.LogError("SecureElementStore." + name + " eventhandler exception.", ex);
            }
        }
    }
}
