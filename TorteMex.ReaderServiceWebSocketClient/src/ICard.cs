using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorteMex.ReaderServiceWebSocketClient
{
    /// <summary>
    /// Exposes methods for performing operations on an opened card.
    /// </summary>
    public interface ICard
    {
        /// <summary>
        /// Gets the ATR of the card, available in an open session.
        /// You can consider it as an equivalent of <code>getATR</code> method of
        /// the javax.smartcardio.Card class.
        /// </summary>
        /// <param name="resetType">Specifies the valid reset type that should be performed while the command was processed.</param>
        /// <returns>The ATR bytes.</returns>
        Task<Reply<byte[]>> ResetICCAsync(ResetType resetType);

        /// <summary>
        /// Sets the protocol(s) that should be negotiated with the card. The protocol(s) that clients provide in this method, will be tried to be
        /// negotiated with the card while processing the reset, and after each reset, until the client invokes this method again and modifies the
        /// preferred protocol(s).
        /// </summary>
        /// <param name="protocols">A set of protocols we want to be negotiated with the card as preferred protocol.</param>
        /// <exception cref="ArgumentException">protocols is empty.</exception>
        Task<Reply<Protocol>> SetProtocolAsync(ISet<Protocol> protocols);

        /// <summary>
        /// Command for starting a card transaction.
        /// </summary>
        Task BeginTransactionAsync();

        /// <summary>
        /// Command for ending a card transaction.
        /// </summary>
        Task EndTransactionAsync();

        /// <summary>
        /// Process a command APDU.
        /// </summary>
        /// <param name="apdu">The APDU.</param>
        /// <returns>The response data bytes.</returns>
        Task<Reply<byte[]>> TransmitAsync(ReadOnlyMemory<byte> apdu);
    }
}
