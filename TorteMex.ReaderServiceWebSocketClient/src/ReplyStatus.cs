namespace TorteMex.ReaderServiceWebSocketClient
{
    /// <summary>
    /// Specifies whether the command was handled successfully or not
    /// </summary>
    public enum ReplyStatus
    {
        /// <summary>
        /// Could not perform the command and received an error when trying to interact with the reader.
        /// </summary>
        ERROR = 0,

        /// <summary>
        /// Successfully handled the command.
        /// </summary>
        OK = 1
    }
}
