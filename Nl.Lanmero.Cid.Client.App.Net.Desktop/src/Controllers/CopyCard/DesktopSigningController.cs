/*
 * Signs a byte array through the SDK transaction manager of the signed-in session and reports the
 * result through DataSigned or DataSigningFailed. The controller watches the shared Authentication
 * object: on Authenticated it resolves an ITransactionManager, and on any other status it drops
 * it. SignData hashes the data with SHA-256 locally, submits only the base64 hash and returns the
 * new transaction id at once. The result arrives later through the handlers, which turn the SDK
 * event args into this file's event args. Only the most recent transaction id is remembered.
 */
using System;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    /// <summary>
    /// Signature holds the decoded signature bytes, not the base64 text the SDK returns.
    /// </summary>
    public class DataSignedEventArgs : EventArgs
    {
        public readonly byte[] Signature;
        public readonly Guid TransactionId;
        public readonly List<CertificateWarning>? CertificateWarnings;

        public DataSignedEventArgs(Guid transactionId, byte[] signature, List<CertificateWarning>? certificateWarnings) : base()
        {
            TransactionId = transactionId;
            Signature = signature;
            CertificateWarnings = certificateWarnings;
        }
    }

    /// <summary>
    /// Reason is the SDK's cancellation reason converted with ToString.
    /// </summary>
    public class DataSigningFailedEventArgs : EventArgs
    {
        public readonly Guid TransactionId;
        public readonly string Reason;

        public DataSigningFailedEventArgs(Guid transactionId, string reason) : base()
        {
            TransactionId = transactionId;
            Reason = reason;
        }
    }

    [ExcludeFromCodeCoverage]
    public class DesktopSigningController
    {
        public event DataSigned? DataSigned;
        public event DataSigningFailed? DataSigningFailed;

        /// <summary>
        /// Each SignData call overwrites this, so only the latest transaction detaches the handlers
        /// when it ends.
        /// </summary>
        private Guid _transactionId = System.Guid.Empty;
        /// <summary>
        /// Non-null only after an Authenticated status and until the status changes to anything
        /// else.
        /// </summary>
        private ITransactionManager? _transactionManager;
        private readonly Authentication _authentication;
        private readonly ILogger _logger;

        public DesktopSigningController()
        {
            _logger = CommonServiceLocator.ServiceLocator.Current
                                          .GetInstance<ILoggerFactory>()
                                          .CreateLogger<DesktopSigningController>();
            _authentication = ServiceLocator.Current.GetInstance<IModelContainer>().Authentication;
            _authentication.PropertyChanged += OnAuthenticationPropertyChanged;
            // A controller created after sign-in takes the manager at once.
            OnAuthenticationPropertyChanged(this, new PropertyChangedEventArgs("Status"));
        }

        /// <summary>
        /// Returns before signing finishes. Callers match the returned id against TransactionId in
        /// the later event args.
        /// </summary>
        public Guid SignData(byte[] data)
        {
            string hash;
            using (var sha256 = SHA256.Create())
                hash = Convert.ToBase64String(sha256.ComputeHash(data));
            var signDataRequest = new SignDataRequest(Guid.NewGuid(), hash);
            // The label must describe the digest computed above; both are SHA-256.
            var signDataRequestBag = new SignDataRequestBag { HashAlgorithm = "sha-256" };
            // The filter picks the non-repudiation key, whose certificate the proof carries in x5c.
            signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.NonRepudiation;
            signDataRequestBag.Add(signDataRequest);

            // The null-forgiving operator assumes Authenticated was seen first; otherwise this
            // throws NullReferenceException. The handlers are attached once, before Sign so a quick
            // completion is still caught.
            _transactionManager!.TransactionActionFinished -= OnTransactionActionFinished;
            _transactionManager.TransactionActionCancelled -= OnTransactionActionCancelled;
            _transactionManager.TransactionActionFinished += OnTransactionActionFinished;
            _transactionManager.TransactionActionCancelled += OnTransactionActionCancelled;

            _logger.LogInformation("Initiating signing transaction");

            // SessionId is taken from the shared Authentication at call time and assumed non-null.
            _transactionId = _transactionManager.Sign(_authentication.SessionId!, signDataRequestBag);

            return _transactionId;
        }

        /// <summary>
        /// Runs for every transaction this manager finishes while the handler is attached, not just
        /// the latest. Only a matching id detaches the handlers, and DataSigned is raised either
        /// way with that transaction's id.
        /// </summary>
        private void OnTransactionActionFinished(object sender, TransactionFinishedEventArgs args)
        {
            _logger.LogInformation("Signing finished successfully");

            // Both handlers are removed on either outcome of the latest transaction, so each
            // SignData call receives at most one result. They are taken off the manager that
            // raised the event, since a logout may have dropped the field meanwhile.
            if (args.TransactionId == _transactionId)
            {
                var transactionManager = (ITransactionManager)sender;
                transactionManager.TransactionActionFinished -= OnTransactionActionFinished;
                transactionManager.TransactionActionCancelled -= OnTransactionActionCancelled;
            }

            var certificateWarnings = args.CertificateWarnings;
            // One request was added to the bag, so the first entry is taken. An empty bag makes
            // First throw InvalidOperationException, and invalid base64 makes FromBase64String
            // throw FormatException.
            var signatureEncoded = args.SignedDataBag.First().Value.Data;
            var signature = Convert.FromBase64String(signatureEncoded);

            this.DataSigned?.Invoke(this, new DataSignedEventArgs(args.TransactionId, signature, certificateWarnings));
        }

        private void OnTransactionActionCancelled(Object? sender, TransactionCancelledEventArgs args)
        {
            if (args.TransactionId == _transactionId)
            {
                var transactionManager = (ITransactionManager)sender!;
                transactionManager.TransactionActionFinished -= OnTransactionActionFinished;
                transactionManager.TransactionActionCancelled -= OnTransactionActionCancelled;
            }

            string reason = args.Reason.ToString();
            _logger.LogError("DataSigning failed: {Reason}", reason);
            this.DataSigningFailed?.Invoke(this, new DataSigningFailedEventArgs(args.TransactionId, reason));
        }

        /// <summary>
        /// Other property changes are ignored; only Status moves the manager reference.
        /// </summary>
        private void OnAuthenticationPropertyChanged(Object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != "Status") return;

            switch (_authentication.Status)
            {
                case AuthenticationStatus.Authenticated:
                    _logger.LogInformation("Getting TransactionManager");
                    // A manager is resolved anew on each Authenticated change. Handlers attached
                    // to a previous manager stay there until its transaction ends, and SignData
                    // attaches them to this one.
                    _transactionManager = ServiceLocator.Current.GetInstance<ITransactionManager>();

                    break;
                case AuthenticationStatus.Unauthenticated:
                case AuthenticationStatus.Failed:
                // Any status other than Authenticated clears the manager, after which SignData
                // throws until a new sign-in.
                default:
                    if (_transactionManager != null)
                    {
                        _logger.LogInformation("Setting TransactionManager to null");
                        _transactionManager = null;
                    }

                    break;
            }
        }
    }

}
