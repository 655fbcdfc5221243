using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    /// <summary>
    /// A call of the session or transaction client, queued on the invocation service so that the
    /// server calls of one connection run in order and off the caller's thread.
    /// </summary>
    internal class ClientCommand : CommandBase<ClientCommand>
    {
        public ClientCommand(Guid sessionId, Guid invocationId, Action<ClientCommand> handler)
            : base(sessionId, invocationId, handler)
        {
        }
    }
}
