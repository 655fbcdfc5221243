/*
 * Forwards the server connection's TransactionSubmitted and TransactionCancelled events to this
 * client's subscribers and sends signed bags back. The constructor subscribes to
 * ResponseServices.Created, so each new connection is wired up. Submit converts the public
 * SignedDataBag into the core type and runs it as a ClientCommand through the InvocationService on
 * the session's connection.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    /// <summary>
    /// The signer side of sign requests: the server's submitted transactions are raised as
    /// TransactionSubmitted, the signatures go back with Submit.
    /// </summary>
    internal sealed class TransactionClient : ITransactionClient
    {
        private readonly ResponseServices _responseServices;
        private readonly InvocationService _invocationService;
        private readonly ILogger _logger;

        internal TransactionClient(ResponseServices responseServices, InvocationService invocationService, ILogger logger)
        {
            _responseServices = responseServices;
            _invocationService = invocationService;
            _logger = logger;
            _responseServices.Created += InitializeEvents;
        }

        private void InitializeEvents(IServerConnection proxy)
        {
            // TransactionSubmitted arguments are passed on as they are; cancellations are rebuilt
            // with the reason converted by OutputConverter.
            proxy.TransactionSubmitted += (sender, eventArgs) => Raise(TransactionSubmitted, eventArgs);
            proxy.TransactionCancelled += (sender, eventArgs) =>
                Raise(TransactionCancelled, new TransactionCancelledEventArgs(eventArgs.TransactionId, OutputConverter.ToExternal(eventArgs.Reason)));
        }

        public event EventHandler<TransactionSubmittedEventArgs> TransactionSubmitted;

        public event EventHandler<TransactionCancelledEventArgs> TransactionCancelled;

        /// <summary>
        /// Sends the signatures of the bag's transaction (SignedDataBag.TransactionId, the id
        /// TransactionSubmitted gave). A transaction the server refuses or finds wrongly signed is
        /// answered with TransactionCancelled.
        /// </summary>
        public void Submit(Guid sessionId, SignedDataBag signedDataBag)
        {
            var proxy = _responseServices.ForSession(sessionId);
            // The copy keeps each signed value's id, request id and data; the transaction id is
            // sent twice, as its own argument and inside the bag.
            var proxySignedDataBag = new Core.Types.SignedDataBag(signedDataBag.TransactionId);
            foreach (var signedData in signedDataBag.Values)
                proxySignedDataBag.Add(new Core.Types.SignedData(signedData.Id, signedData.SignDataRequestId, signedData.Data));

            _invocationService.Execute(new ClientCommand(sessionId, Guid.NewGuid(), command =>
                proxy.SubmitSignedBag(command.SessionId, command.InvocationId, proxySignedDataBag.TransactionId, proxySignedDataBag)), proxy);
        }

        /// <summary>
        /// The event field is read each time the connection fires, so subscribers added later are
        /// included; a throwing subscriber is logged under the event-args type name and not
        /// rethrown.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T eventArgs)
        {
            try
            {
                handler?.Invoke(this, eventArgs);
            }
            catch (Exception ex)
            {
                _logger.LogError($"TransactionClient {typeof(T).Name} eventhandler exception.", ex);
            }
        }
    }
}
