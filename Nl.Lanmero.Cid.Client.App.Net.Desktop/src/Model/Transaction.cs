/*
 * Plain record of one transaction id and the client session and client transaction ids linked to
 * it.
 */
using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public class Transaction
    {
        /// <summary>
        /// The parameter order is transaction, client session, client transaction; swapping the two
        /// client ids still compiles because all three are Guid.
        /// </summary>
        public Transaction(Guid transactionId, Guid clientSessionId, Guid clientTransactionId)
        {
            TransactionId = transactionId;
            ClientTransactionId = clientTransactionId;
            ClientSessionId = clientSessionId;
        }

        public Guid TransactionId { get; set; }
        public Guid ClientSessionId { get; set; }
        public Guid ClientTransactionId { get; set; }
    }
}
