/*
 * Connects the desktop session model to the SDK's session and transaction clients. Authentication
 * changes open or close the SDK client on the thread pool. Environment code and nonce pairs wait
 * in a queue until the user is authenticated, then become nonce lookups whose results appear as
 * Initialized sessions that the user can Accept or Reject. SDK sign requests go to the transaction
 * manager, and non-repudiation requests wait for a successful PIN check. Signatures are sent back
 * while the session is Open, and removing the last session logs the user out and closes the
 * client.
 */
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Configuration;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    class SessionController : ISessionController, IDisposable
    {
        public event NonceInformationReceivedEventHandler NonceInformationReceived;

        public event NonceReceivedEventHandler NonceReceived;

        public event TransactionSubmittedEventHandler TransactionSubmitted;

        public event NonRepudiationTransactionSubmittedEventHandler NonRepudiationTransactionSubmitted;

        public event TransactionFinishedEventHandler TransactionFinished;

        public event TransactionFinishedEventHandler TransactionCancelled;

        public event PinCheckedEventHandler PinChecked;

        private readonly IApplicationController _applicationController;
        private readonly ITransactionManager _transactionManager;
        private readonly IModelContainer _modelContainer;
        private readonly Sessions _sessions;
        private readonly Transactions _transactions;
        private readonly Authentication _authentication;
        /// <summary>
        /// Pending pairs received before authentication; Item1 is the environment code and Item2
        /// the nonce, matching RetrieveNonceInformation's parameter order.
        /// </summary>
        private readonly Queue<Tuple<string, string>> _sessionQueue;

        /// <summary>
        /// Non-repudiation sign requests waiting for a PIN check, keyed by the authentication
        /// session id that was current when they were parked; a second request under the same key
        /// replaces the first.
        /// </summary>
        private readonly Dictionary<Guid, TransactionSubmittedEventArgs> _submittedTransactions = new Dictionary<Guid, TransactionSubmittedEventArgs>();

        private IInstanceManager _clientInstanceManager;
        /// <summary>
        /// _sessionClient and _transactionClient are assigned in OpenSessionClient and set back to
        /// null in CloseSessionClient.
        /// </summary>
        private ISessionClient _sessionClient;
        private ITransactionClient _transactionClient;
        /// <summary>
        /// Serializes client opening, closing and nonce lookups; Monitor locks are re-entrant, so
        /// the nested lock taken on the same thread in OpenSessionClient does not block.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IAuthenticationController _authenticationController;

        /// <summary>
        /// Resolves its collaborators through the service locator and subscribes to their events,
        /// so constructing the controller is enough to start reacting; the model container's
        /// collections are captured once and reused.
        /// </summary>
        public SessionController()
        {
            _applicationController = CommonServiceLocator.ServiceLocator.Current.GetInstance<IApplicationController>();
            _modelContainer = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModelContainer>();
            _transactionManager = CommonServiceLocator.ServiceLocator.Current.GetInstance<ITransactionManager>();
            CommonServiceLocator.ServiceLocator.Current.GetInstance<ISessionManager>().PinCheckVerified += SessionManager_PinCheckVerified;
            _authenticationController = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAuthenticationController>();

            _sessions = _modelContainer.Sessions;
            _authentication = _modelContainer.Authentication;
            _transactions = _modelContainer.Transactions;
            _sessionQueue = new Queue<Tuple<string, string>>();

            _transactionManager.TransactionActionFinished += _transactionManager_TransactionActionFinished;
            _transactionManager.TransactionActionCancelled += _transactionManager_TransactionActionCancelled;
            _authenticationController.AuthenticationStatusChanged += AuthenticationControllerAuthenticationStatusChanged;
            _applicationController.SessionInfoReceived += OnSessionArgumentsReceived;
        }

        /// <summary>
        /// On success PinChecked is raised first, then the parked request is signed, recorded
        /// against its session and announced through TransactionSubmitted; on failure the parked
        /// request is dropped, so nothing is signed and no event fires.
        /// </summary>
        private void SessionManager_PinCheckVerified(object sender, PinCheckedEventArgs eventArgs)
        {
            var sessionId = eventArgs.SessionId;

            if (eventArgs.Verified)
            {
                PinChecked?.Invoke(sender, eventArgs);

                var submittedTransaction = _submittedTransactions[sessionId];
                var signedTransactionRequestId = _transactionManager.Sign(sessionId, submittedTransaction.SignDataRequestBag);
                // The parked request's own SDK session id selects the UI session, not the id used
                // as the dictionary key.
                var session = FindSession(submittedTransaction.SessionId);
                _transactions.AddTransaction(signedTransactionRequestId, session.Id, submittedTransaction.TransactionId);

                // Removing the entry keeps a later PIN check under the same id from signing the
                // same request again.
                _submittedTransactions.Remove(sessionId);

                TransactionSubmitted?.Invoke(this, submittedTransaction);
            }
            else
            {
                _submittedTransactions.Remove(sessionId);
            }
        }

        /// <summary>
        /// The bookkeeping entry is dropped only if known, but the cancellation is forwarded in
        /// every case, including transactions this controller never recorded.
        /// </summary>
        private void _transactionManager_TransactionActionCancelled(object sender, TransactionCancelledEventArgs eventArgs)
        {
            if (_transactions.Content.ContainsKey(eventArgs.TransactionId))
            {
                _transactions?.RemoveTransaction(eventArgs.TransactionId);
            }

            TransactionCancelled?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Client setup and teardown run on the thread pool so the caller does not wait on SDK
        /// initialization; other status values are ignored.
        /// </summary>
        private void AuthenticationControllerAuthenticationStatusChanged(object sender, EventArgs eventArgs)
        {
            switch (_authentication.Status)
            {
                case AuthenticationStatus.Unauthenticated:
                {

                    ThreadPool.QueueUserWorkItem(CloseSessionClient);
                    break;
                }
                case AuthenticationStatus.Authenticated:
                {
                    ThreadPool.QueueUserWorkItem(OpenSessionClient);
                    break;
                }
            }
        }

        /// <summary>
        /// Only an authenticated user gets a session; otherwise listeners receive a plain
        /// notification and the nonce information is discarded.
        /// </summary>
        private void _sessionClient_NonceInformationRetrieved(object sender, NonceInformationRetrievedEventArgs eventArgs)
        {
            if (_authentication.Status == AuthenticationStatus.Authenticated)
            {
                RenderSession(eventArgs.NonceInformation);
            }
            else
            {
                NonceInformationReceived?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Iterates over a ToList copy, so sessions added or removed on the dispatcher meanwhile do
        /// not break enumeration. Example: with three sessions, one Open and two Initialized,
        /// Cancel is called twice and the Open one is left alone.
        /// </summary>
        public void Reject()
        {
            foreach (var session in Sessions.ToList())
            {
                if (session.Status == SessionStatus.Initialized)
                {
                    _sessionClient.Cancel(session.Id);
                    session.Status = SessionStatus.OpenCancelling;
                }
            }
        }

        /// <summary>
        /// Builds the SDK configuration from ApplicationConfiguration and the card certificate,
        /// initializes the client named DefaultInstance, takes its session and transaction clients
        /// and subscribes to their events.
        /// </summary>
        private void OpenSessionClient(object stateInfo)
        {

            lock (_lock)
            {
                try
                {
                    var configuration = new ApplicationConfiguration();

                    var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2();
                    // The SDK client authenticates with the card's authentication certificate,
                    // which is stored base64-encoded; this throws if no secure element is present,
                    // and the catch below then logs the user out.
                    certificate.Import(Convert.FromBase64String(_modelContainer.Authentication.SecureElement.AuthenticationCertificate.RawValue));
                    var clientConfiguration = new Sdk.Web.Configuration(configuration.ServerUri, certificate, "Nl.Lanmero.Cid.Client.App.Net.Desktop")
                    {
                        LogLevel = LogLevel.Debug,
                        LogPath = Bootstrapping.Bootstrapper.ApplicationDataFolderPath,
                        LogFilePrefix = Bootstrapping.Bootstrapper.ClientLogPrefix,
                        EnableCsp = true

                    };

                    Sdk.Web.InstanceManager.InitializeClient(clientConfiguration, configuration.Environments, "DefaultInstance");

                    _clientInstanceManager = Sdk.Web.InstanceManager.Instance("DefaultInstance");
                    // The as casts yield null if the instance manager is not an
                    // IClientInstanceManager; the subscription below then throws and the catch
                    // logs the user out.
                    _sessionClient = (_clientInstanceManager as IClientInstanceManager)?.SessionClient;
                    _transactionClient = (_clientInstanceManager as IClientInstanceManager)?.TransactionClient;
                    _transactionClient.TransactionCancelled += _transactionManager_TransactionActionCancelled;
                    _transactionClient.TransactionSubmitted += _transactionClient_TransactionSubmitted;
                    _sessionClient.SessionClosed += _sessionClient_SessionClosed;
                    _sessionClient.NonceInformationRetrieved += _sessionClient_NonceInformationRetrieved;
                    _sessionClient.SessionOpenCancelled += _sessionClient_SessionOpenCancelled;

                    // Only one pending pair is replayed per open: with two queued pairs the first
                    // is looked up now and the second stays queued.
                    if (_sessionQueue.Count > 0)
                    {
                        var environmentCodeNonce = _sessionQueue.Dequeue();

                        lock (_lock)
                        {
                            RetrieveNonceInformation(environmentCodeNonce.Item1, environmentCodeNonce.Item2);
                        }
                    }
                }
                catch
                {
                    // The user is logged out, so the UI does not remain authenticated without a
                    // client.
                    _authenticationController.Unauthenticate();
                }
            }
        }

        /// <summary>
        /// Unsubscribes handlers and forgets both clients; whatever happens, the finally block
        /// schedules clearing all sessions and disposes the instance manager.
        /// </summary>
        private void CloseSessionClient(object stateInfo)
        {
            lock (_lock)
            {
                try
                {
                    if (_transactionClient != null)
                    {
                        _transactionClient.TransactionSubmitted -= _transactionClient_TransactionSubmitted;
                    }

                    if (_sessionClient != null)
                    {
                        _sessionClient.SessionClosed -= _sessionClient_SessionClosed;
                        _sessionClient.NonceInformationRetrieved -= _sessionClient_NonceInformationRetrieved;
                        _sessionClient.SessionOpenCancelled -= _sessionClient_SessionOpenCancelled;
                    }

                    _sessionClient = null;
                    _transactionClient = null;
                }
                catch
                {
                    _authenticationController.Unauthenticate();
                }
                finally
                {
                    // BeginInvoke returns at once, so the sessions leave the collection later on
                    // the UI thread, after the client may already be disposed.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => _sessions.Clear()));
                    _clientInstanceManager?.Dispose();
                }
            }
        }

        /// <summary>
        /// Transactions not recorded here, or whose session is gone, are ignored. For an Open
        /// session the signed values, keyed by their Id, go back to the SDK under the client
        /// transaction id; in any other status the signature is dropped, yet the record is removed
        /// and TransactionFinished raised either way.
        /// </summary>
        private void _transactionManager_TransactionActionFinished(object sender, TransactionFinishedEventArgs eventArgs)
        {
            if (!_transactions.Content.ContainsKey(eventArgs.TransactionId))
            {
                return;
            }

            var transaction = _transactions.Content[eventArgs.TransactionId];

            var session = Sessions.FirstOrDefault(p => p.Id == transaction.ClientSessionId);
            if (session == null)
            {
                return;
            }

            if (session.Status == SessionStatus.Open)
            {
                // ToDictionary throws ArgumentException if two signed values share an Id, before
                // anything is submitted.
                var signedDataBag = new SignedDataBag(eventArgs.SignedDataBag.Values.ToDictionary(signedData => signedData.Id), transaction.ClientTransactionId);
                _transactionClient.Submit(session.Id, signedDataBag);
            }

            _transactions.RemoveTransaction(eventArgs.TransactionId);

            TransactionFinished?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Returns null when the collection is null, empty, or holds no session with the id.
        /// </summary>
        private Session FindSession(Guid sessionId)
        {
            if (Sessions != null && Sessions.Any())
            {
                // An unknown id gives null, so nothing is signed under another session.
                return Sessions.FirstOrDefault(p => p.Id == sessionId);
            }

            return null;
        }

        /// <summary>
        /// Both branches act only when the submitting session is Open; requests for unknown or
        /// non-open sessions are ignored without any event.
        /// </summary>
        private void _transactionClient_TransactionSubmitted(object sender, TransactionSubmittedEventArgs eventArgs)
        {
            // Requests for the NonRepudiation key usage are parked until the PIN is checked
            // instead of being signed right away.
            if (eventArgs.SignDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter == Sdk.Options.CertificateKeyUsageFilter.NonRepudiation)
            {
                if (FindSession(eventArgs.SessionId)?.Status == SessionStatus.Open)
                {
                    // Non-repudiation
                    _submittedTransactions[_modelContainer.Authentication.SessionId] = eventArgs;
                    // The status is set before the event is raised, so handlers already observe
                    // Verifying.
                    _modelContainer.NonRepudiation.VerifiedStatus = VerificationStatus.Verifying;
                    NonRepudiationTransactionSubmitted?.Invoke(this, eventArgs);
                }
            }
            else
            {
                var session = FindSession(eventArgs.SessionId);
                if (session?.Status == SessionStatus.Open)
                {
                    // Signing uses the authentication session id, while the record links the
                    // returned request id to the SDK session and transaction ids, which
                    // TransactionActionFinished later uses to find both.
                    var signedTransactionRequestId = _transactionManager.Sign(_modelContainer.Authentication.SessionId, eventArgs.SignDataRequestBag);

                    _transactions.AddTransaction(signedTransactionRequestId, session.Id, eventArgs.TransactionId);
                    TransactionSubmitted?.Invoke(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// NonceReceived fires for every pair, authenticated or not; before authentication the pair
        /// is queued for OpenSessionClient to replay.
        /// </summary>
        private void OnSessionArgumentsReceived(object sender, SessionArgumentsReceivedArgs eventArgs)
        {
            NonceReceived?.Invoke(this, new EventArgs());

            if (_authentication.Status != AuthenticationStatus.Authenticated)
            {
                _sessionQueue.Enqueue(new Tuple<string, string>(eventArgs.EnvironmentCode, eventArgs.Nonce));
            }
            else
            {
                lock (_lock)
                {
                    RetrieveNonceInformation(eventArgs.EnvironmentCode, eventArgs.Nonce);
                }
            }
        }

        private Sessions Sessions => _sessions;

        /// <summary>
        /// Marks the session OpenCancelled at once on the callback thread and removes it later on
        /// the UI dispatcher, which logs the user out if it was the last session; unknown ids are
        /// ignored.
        /// </summary>
        private void _sessionClient_SessionOpenCancelled(object sender, SessionOpenCancelledEventArgs eventArgs)
        {
            var session = _sessions.FirstOrDefault(p => p.Id == eventArgs.SessionId);
            if (session != null)
            {
                session.Status = SessionStatus.OpenCancelled;

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    RemoveSession(session);
                }));
            }
        }

        /// <summary>
        /// Same pattern as the open-cancelled handler, with status Closed.
        /// </summary>
        private void _sessionClient_SessionClosed(object sender, SessionClosedEventArgs eventArgs)
        {
            var session = _sessions.FirstOrDefault(p => p.Id == eventArgs.SessionId);
            if (session != null)
            {
                session.Status = SessionStatus.Closed;

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    RemoveSession(session);
                }));
            }
        }

        /// <summary>
        /// Only an Initialized session can be accepted; a second Accept or an unknown id does
        /// nothing. ModifySession then looks the session up by id and copies its status.
        /// </summary>
        public void Accept(Guid sessionId)
        {
            var session = _sessions.FirstOrDefault(p => p.Id == sessionId);
            if (session != null && session.Status == SessionStatus.Initialized)
            {
                _sessionClient.Accept(sessionId);
                session.Status = SessionStatus.Open;

                ModifySession(session);
            }
        }

        /// <summary>
        /// The session stays in the collection as OpenCancelling until the SDK reports
        /// SessionOpenCancelled.
        /// </summary>
        public void Reject(Guid sessionId)
        {
            var session = _sessions.FirstOrDefault(p => p.Id == sessionId);
            if (session != null && session.Status == SessionStatus.Initialized)
            {
                _sessionClient.Cancel(sessionId);
                session.Status = SessionStatus.OpenCancelling;

                ModifySession(session);
            }
        }

        /// <summary>
        /// Without a secure element the lookup is skipped, so no session appears for that nonce.
        /// The SDK call takes the nonce first, then the environment code.
        /// </summary>
        private void RetrieveNonceInformation(string environmentCode, string nonce)
        {
            if (_modelContainer.Authentication.SecureElement != null)
            {
                _sessionClient.RetrieveNonceInformation(nonce, environmentCode, _modelContainer.Authentication.SecureElement);
            }
        }

        /// <summary>
        /// The SDK session id from the nonce information becomes the session's Id, which Accept,
        /// Reject and the SDK callbacks match on.
        /// </summary>
        private void RenderSession(NonceInformation nonceInformation)
        {
            var session = new Session(nonceInformation.SessionId, nonceInformation)
            {
                Status = SessionStatus.Initialized
            };

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                AddSession(session);
            }));
        }

        private void AddSession(Session session)
        {
            Sessions.Add(session);
        }

        /// <summary>
        /// Example: with two sessions, removing one leaves a count of 1 and nothing else happens;
        /// removing the second brings it to 0, which logs the user out and queues
        /// CloseSessionClient on the thread pool.
        /// </summary>
        private void RemoveSession(Session session)
        {
            Sessions.Remove(session);

            if (_sessions.Count == 0)
            {
                _authenticationController.Unauthenticate();
                ThreadPool.QueueUserWorkItem(CloseSessionClient);
            }
        }

        /// <summary>
        /// Does nothing when the id is not in the collection.
        /// </summary>
        private void ModifySession(Session session)
        {
            var localSession = Sessions.FirstOrDefault(s => s.Id == session.Id);
            if (localSession != null)
            {
                localSession.Status = session.Status;
            }
        }

        /// <summary>
        /// Disposes only the SDK instance manager.
        /// </summary>
        public void Dispose()
        {
            _clientInstanceManager?.Dispose();
        }
    }
}
