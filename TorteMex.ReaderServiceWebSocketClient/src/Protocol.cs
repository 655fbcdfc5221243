namespace TorteMex.ReaderServiceWebSocketClient
{
    /// <summary>
    /// Specifies the valid protocol that should be negotiated with the card while {@link ReaderSessionAdapter#CARD_RESET}
    /// command is processed. Please refer to {@link ReaderSessionAdapter#CARD_RESET} for more details.
    /// </summary>
    public enum Protocol
    {
        /// Protocol T=0
        T0 = 0,

        /// Protocol T=1
        T1 = 1
    }
}
