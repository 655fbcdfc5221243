using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    /// <summary>
    /// Thrown by IWinscardProvider.Transmit when an APDU cannot be exchanged with the card.
    /// </summary>
    public class TransmitException : Exception
    {
        public TransmitException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
