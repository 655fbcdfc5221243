/*
 * Builds a diagnostic snapshot for a web client instance: configuration values, the code of the
 * environment matching the server URI, and the result of a status probe against that server. The
 * work runs on a thread-pool thread and ends by raising DiagnoseInformationRetrieved. Getting the
 * connection for the server URI through ResponseServices.ForUrl creates it if none exists yet, so
 * a diagnose request can open a server connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    /// <summary>
    /// What the web client knows: its version, the configured server and its environment, whether
    /// the server answers, and the client certificate (also as the server saw it).
    /// </summary>
    internal sealed class DiagnoseProvider : IDiagnoseProvider
    {
        /// <summary>
        /// Bounds the status probe, so a silent server holds the pool thread for about five seconds
        /// at most.
        /// </summary>
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(5);

        private readonly Configuration _configuration;
        private readonly ResponseServices _responseServices;
        private readonly ILogger _logger;

        internal DiagnoseProvider(Configuration configuration, ResponseServices responseServices, ILogger logger)
        {
            _configuration = configuration;
            _responseServices = responseServices;
            _logger = logger;
        }

        public event EventHandler<DiagnoseInformationRetrievedEventArgs> DiagnoseInformationRetrieved;

        public void RequestDiagnoseInformation()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                var information = new Dictionary<string, object>
                {
                    { "SdkVersion", typeof(DiagnoseProvider).Assembly.GetName().Version.ToString() },
                    { "ApplicationName", _configuration.ApplicationName },
                    { "ServerUri", _configuration.ServerUri },
                    { "Environment", _responseServices.EnvironmentOf(_configuration.ServerUri)?.Code },
                    { "ClientCertificate", _configuration.ClientCertificate.Subject },
                };
                // A null status counts as unreachable, and the error text is reported instead. On
                // the REST connection, for example, a 503 reply with body "busy" gives Error "503
                // busy".
                var status = _responseServices.ForUrl(_configuration.ServerUri).RetrieveStatus(StatusTimeout, out var error);
                information["ServerReachable"] = status != null;
                if (status != null)
                {
                    // ServerClientCertificate is the client certificate as the server reports
                    // having received it, which can be compared with the configured one above.
                    information["ServerInstant"] = status.Instant;
                    information["ServerClientCertificate"] = status.ClientCertificate;
                }
                else
                {
                    information["Error"] = error;
                }
                try
                {
                    // Handler exceptions are logged rather than left to escape the pool thread.
                    DiagnoseInformationRetrieved?.Invoke(this, new DiagnoseInformationRetrievedEventArgs(information));
                }
                catch (Exception ex)
                {
                    _logger.LogError("DiagnoseProvider.DiagnoseInformationRetrieved eventhandler exception.", ex);
                }
            });
        }
    }
}
