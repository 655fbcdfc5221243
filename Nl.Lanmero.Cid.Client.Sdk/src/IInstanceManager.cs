using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// One SDK instance with its managers. Disposing it ends the instance.
    /// </summary>
    public interface IInstanceManager : IDisposable
    {
        ISessionManager SessionManager { get; }
        ITransactionManager TransactionManager { get; }
        ISecureElementStore SecureElementStore { get; }
        IDiagnoseProvider DiagnoseProvider { get; }
    }

    /// <summary>
    /// The desktop instance's raw card access.
    /// </summary>
    public interface IInternalInstanceManager
    {
        IWinscardProvider WinscardProvider { get; }
    }

    /// <summary>
    /// The web client instance: the signer side of sessions and transactions.
    /// </summary>
    public interface IClientInstanceManager
    {
        ISessionClient SessionClient { get; }
        ITransactionClient TransactionClient { get; }
    }
}
