using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    /// <summary>
    /// A connection of the web client to one signer server, REST or gateway: the gateway calls,
    /// how the invocation service runs them, and the server's status for the diagnose provider.
    /// </summary>
    internal interface IServerConnection : IResponseService, IExecutionInfo, IDisposable
    {
        /// <summary>
        /// The server's status, as the diagnose provider shows it; null when it cannot be reached.
        /// </summary>
        StatusResponse RetrieveStatus(TimeSpan timeout, out string error);
    }

    internal class StatusResponse
    {
        public DateTime Instant { get; set; }
        public string ClientCertificate { get; set; }
    }
}
