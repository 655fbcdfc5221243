/*
 * Collects a diagnostic snapshot for subscribers of DiagnoseInformationRetrieved: the SDK assembly
 * version and the reader, and, when a card is present, the card's metadata and each card
 * certificate with its validation warnings. The work runs on a thread-pool thread, so
 * RequestDiagnoseInformation returns at once and the result arrives only through the event. A
 * CardException while reading the card becomes an "Error" entry instead of ending the request, and
 * exceptions thrown by event handlers are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop
{
    /// <summary>
    /// What the desktop SDK knows: its version, the reader, the card and its certificates with
    /// their validation warnings.
    /// </summary>
    internal sealed class DiagnoseProvider : IDiagnoseProvider
    {
        private readonly CardAccess _card;
        private readonly ICertificateValidator _certificateValidator;
        private readonly ILogger _logger;

        internal DiagnoseProvider(CardAccess card, ICertificateValidator certificateValidator, ILogger logger)
        {
            _card = card;
            _certificateValidator = certificateValidator;
            _logger = logger;
        }

        public event EventHandler<DiagnoseInformationRetrievedEventArgs> DiagnoseInformationRetrieved;

        public void RequestDiagnoseInformation()
        {
            // The event is raised later on a pool thread, not on the caller's thread, so handlers
            // must not rely on the caller's thread context.
            ThreadPool.QueueUserWorkItem(state =>
            {
                // These base entries are written before the try, so they are still in the snapshot
                // when reading the card fails below.
                var information = new Dictionary<string, object>
                {
                    { "SdkVersion", typeof(DiagnoseProvider).Assembly.GetName().Version.ToString() },
                    { "ReaderName", _card.Reader.Name },
                    { "ReaderFolder", _card.Reader.Folder },
                    { "SecureElementInserted", _card.IsCardPresent },
                };
                try
                {
                    if (_card.IsCardPresent)
                    {
                        information["ATR"] = _card.Reader.AtrBase64;
                        information["IsPersonalized"] = _card.Reader.IsPersonalized;
                        information["Label"] = _card.Reader.Label;
                        information["PinTriesLeft"] = _card.Reader.TriesLeft;
                        // The card's CA certificates form the chain that is registered for every
                        // card certificate in the loop.
                        var chain = _card.Reader.CaCertificates.Select(certificate => certificate.RawData).ToList();
                        foreach (var certificate in _card.ReadCertificates())
                        {
                            // Entries are keyed by key usage: a certificate whose KeyUsage is X
                            // gives "Certificate.X.Subject", "Certificate.X.Issuer" and so on. A
                            // later certificate with the same key usage overwrites those keys.
                            var prefix = "Certificate." + certificate.KeyUsage + ".";
                            // The chain is registered before Validate is called, so validation of
                            // this certificate can find the card's CA certificates.
                            _certificateValidator.ChainCache.RegisterChainFor(certificate.Certificate.RawData, chain);
                            information[prefix + "Subject"] = certificate.Certificate.Subject;
                            information[prefix + "Issuer"] = certificate.Certificate.Issuer;
                            information[prefix + "NotAfter"] = certificate.Certificate.NotAfter;
                            // The warnings are joined with commas; an empty warning list gives an
                            // empty string.
                            information[prefix + "Warnings"] = string.Join(",", _certificateValidator.Validate(certificate.Certificate.RawData));
                        }
                    }
                }
                catch (CardException ex)
                {
                    // Only CardException is caught. Entries written before the failure stay, so
                    // the handler receives a partial snapshot together with the error message.
                    information["Error"] = ex.Message;
                }
                try
                {
                    // The event is raised whether or not the card could be read.
                    DiagnoseInformationRetrieved?.Invoke(this, new DiagnoseInformationRetrievedEventArgs(information));
                }
                catch (Exception ex)
                {
                    // An exception that escaped a thread-pool work item would end the process, so
                    // handler exceptions are logged here instead.
                    _logger.LogError("DiagnoseProvider.DiagnoseInformationRetrieved eventhandler exception.", ex);
                }
            });
        }
    }
}
