namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using Nl.Lanmero.Cid.Client.Sdk.Web;
    using System;

    /// <summary>
    /// Session events follow the transaction from nonce to finish or cancel. Dispose releases its
    /// subscriptions.
    /// </summary>
    public interface ISessionController : IDisposable
    {
        /// <summary>
        /// Occurs when nonce information has been received.
        /// </summary>
        event NonceInformationReceivedEventHandler NonceInformationReceived;

        /// <summary>
        /// Occurs when nonce has been received.
        /// </summary>
        event NonceReceivedEventHandler NonceReceived;

        /// <summary>
        /// Occurs when a general transaction is submitted.
        /// </summary>
        event TransactionSubmittedEventHandler TransactionSubmitted;

        /// <summary>
        /// Occurs when a non-repudiation transaction is submitted.
        /// </summary>
        event NonRepudiationTransactionSubmittedEventHandler NonRepudiationTransactionSubmitted;

        /// <summary>
        /// Occurs when pin is checked.
        /// </summary>
        event PinCheckedEventHandler PinChecked;

        /// <summary>
        /// Occurs when transaction is finished
        /// </summary>
        event TransactionFinishedEventHandler TransactionFinished;

        /// <summary>
        /// Occurs when transaction is cancelled
        /// </summary>
        event TransactionFinishedEventHandler TransactionCancelled;

        /// <summary>
        /// Accept session.
        /// </summary>
        /// <param name="sessionId">Id of session to be accepted.</param>
        void Accept(Guid sessionId);

        /// <summary>
        /// Reject session.
        /// </summary>
        /// <param name="sessionId">Id of session to be rejected.</param>
        void Reject(Guid sessionId);

        /// <summary>
        /// Overload without an id, for rejecting when no session id is available.
        /// </summary>
        void Reject();
    }
}
