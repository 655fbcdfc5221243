using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    /// <summary>
    /// The process's web client instances, by name. InitializeClient builds one (ending an earlier
    /// one of that name); Instance returns it, or null when there is none or it was disposed.
    /// </summary>
    public static class InstanceManager
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, ClientInstance> Instances = new Dictionary<string, ClientInstance>();

        /// <param name="configuration">the server, the signer's certificate and logging</param>
        /// <param name="environments">the signer environments by the code a launch link names</param>
        /// <param name="instanceName">the name Instance is asked for</param>
        public static void InitializeClient(Configuration configuration, Dictionary<string, Environment> environments, string instanceName)
        {
            lock (Lock)
            {
                if (Instances.TryGetValue(instanceName, out var instance))
                    instance.Dispose();
                Instances[instanceName] = new ClientInstance(configuration, environments, instanceName);
            }
        }

        public static IInstanceManager Instance(string instanceName)
        {
            lock (Lock)
            {
                return Instances.TryGetValue(instanceName, out var instance) ? instance : null;
            }
        }

        internal static void Remove(ClientInstance instance)
        {
            lock (Lock)
            {
                if (Instances.TryGetValue(instance.Name, out var registered) && registered == instance)
                    Instances.Remove(instance.Name);
            }
        }
    }

    /// <summary>
    /// One web client instance: the session and transaction clients of the signer and the
    /// diagnose provider. It has no card of its own, so the desktop managers are null here.
    /// </summary>
    internal sealed class ClientInstance : IInstanceManager, IClientInstanceManager
    {
        private readonly ResponseServices _responseServices;

        internal ClientInstance(Configuration configuration, Dictionary<string, Environment> environments, string name)
        {
            Name = name;
            var logger = new FileLogger(configuration.LogLevel, LogTarget.File, configuration.LogPath, configuration.LogFilePrefix);
            var invocationService = new InvocationService(logger);
            _responseServices = new ResponseServices(configuration, environments, logger);
            SessionClient = new SessionClient(_responseServices, invocationService, logger);
            TransactionClient = new TransactionClient(_responseServices, invocationService, logger);
            DiagnoseProvider = new DiagnoseProvider(configuration, _responseServices, logger);
        }

        internal string Name { get; }

        public ISessionClient SessionClient { get; }

        public ITransactionClient TransactionClient { get; }

        public IDiagnoseProvider DiagnoseProvider { get; }

        public ISessionManager SessionManager => null;

        public ITransactionManager TransactionManager => null;

        public ISecureElementStore SecureElementStore => null;

        /// <summary>
        /// Stops listening to the server and ends the instance; Instance no longer returns it.
        /// </summary>
        public void Dispose()
        {
            InstanceManager.Remove(this);
            _responseServices.Dispose();
        }
    }
}
