using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// A signer environment: its code (as in a launch link), protocol and server URL.
    /// </summary>
    public class Environment
    {
        public string Code { get; set; }

        public Protocol Protocol { get; set; }

        public string Url { get; set; }
    }

    /// <summary>
    /// Debug also writes the verbose lines; Error writes errors only.
    /// </summary>
    public enum LogLevel
    {
        None,
        Error,
        Debug
    }

    public enum LogTarget
    {
        File
    }
}
