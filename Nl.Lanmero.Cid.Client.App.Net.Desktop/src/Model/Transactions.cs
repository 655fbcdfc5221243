/*
 * Observable set of open transactions keyed by transaction id. The add and remove methods refresh
 * the count and the InTransaction flag, which is true while at least one transaction is open.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public class Transactions : PropertyChangedBase
    {
        public Transactions()
        {
            Content = new Dictionary<Guid, Transaction>();
        }

        public int TransactionCount => Content.Count;

        public bool InTransaction => TransactionCount > 0;

        public void AddTransaction(Guid transactionId, Guid clientSessionId, Guid clientTransactionId)
        {
            // A duplicate transaction id makes Dictionary.Add throw before any notification is
            // raised.
            Content.Add(transactionId, new Transaction(transactionId, clientSessionId, clientTransactionId));
            NotifyOfPropertyChange(() => TransactionCount);
            NotifyOfPropertyChange(() => InTransaction);
        }

        public void RemoveTransaction(Guid transactionId)
        {
            // Removing an unknown id does nothing but still raises both notifications.
            Content.Remove(transactionId);
            NotifyOfPropertyChange(() => TransactionCount);
            NotifyOfPropertyChange(() => InTransaction);
        }

        /// <summary>
        /// Changes made to this dictionary directly raise no notifications.
        /// </summary>
        public Dictionary<Guid, Transaction> Content { get; private set; }
    }
}
