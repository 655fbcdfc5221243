namespace TorteMex.ReaderServiceWebSocketClient
{
    /// <summary>
    /// Specifies the reset type that should be performed while {@link ReaderSessionAdapter#CARD_RESET} command is processed.
    /// Please refer to {@link ReaderSessionAdapter#CARD_RESET} for more details.
    /// </summary>
    public enum ResetType
    {
        /// <summary>RDR2DCD performs a cold reset</summary>
        Cold = 0,

        /// <summary>RDR2DCD performs a warm reset</summary>
        Warm = 1
    }
}
