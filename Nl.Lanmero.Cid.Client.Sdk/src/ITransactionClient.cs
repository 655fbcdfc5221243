using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// The signer side of a web application's sign requests.
    /// </summary>
    public interface ITransactionClient
    {
        event EventHandler<TransactionSubmittedEventArgs> TransactionSubmitted;
        event EventHandler<TransactionCancelledEventArgs> TransactionCancelled;

        void Submit(Guid sessionId, SignedDataBag signedDataBag);
    }
}
