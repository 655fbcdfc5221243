using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Signs a bag of requests with the card of an open session.
    /// </summary>
    public interface ITransactionManager
    {
        event EventHandler<TransactionFinishedEventArgs> TransactionActionFinished;
        event EventHandler<TransactionCancelledEventArgs> TransactionActionCancelled;

        /// <summary>
        /// Starts signing and returns the transaction id that the finished or cancelled event
        /// carries.
        /// </summary>
        Guid Sign(Guid sessionId, SignDataRequestBag signDataRequestBag);
    }
}
