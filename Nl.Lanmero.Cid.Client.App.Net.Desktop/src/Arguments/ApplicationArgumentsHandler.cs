/*
 * Turns the application's argument string into one of two events. Handle replaces every "://" with
 * ":" and parses the result as a URI. A path of "c" goes to the copy-card branch and anything else
 * to the session branch, and both branches read the "e" and "n" query keys. The session branch
 * validates the values and passes them in SessionArgumentsReceivedArgs. The copy-card branch
 * writes them into the shared model container's CopyCardData and then raises an event that carries
 * no data.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments
{
    using Net.Desktop.Configuration;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using Model;
    using Nl.Lanmero.Cid.Client.Sdk.Web;
    using System;
    using System.Collections.Specialized;
    using System.Web;

    public class ApplicationArgumentsHandler : IApplicationArgumentsHandler
    {
        private static readonly string EnvironmentParameter = "e";
        private static readonly string NonceParameter = "n";
        private readonly ILogger _logger;

        public event SessionArgumentsReceivedEventHandler SessionArgumentsReceived;
        public event CopyCardArgumentsReceivedEventHandler CopyCardArgumentsReceived;

        public ApplicationArgumentsHandler(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<ApplicationArgumentsHandler>();
            _logger.LogInformation("Start {ApplicationArgumentsHandlerName} constructor",
                nameof(ApplicationArgumentsHandler));
        }

        /// <summary>
        /// Fires only when both keys are present, the nonce is exactly 8 characters and the
        /// environment code is a key of a newly built ApplicationConfiguration; otherwise it logs
        /// and returns without raising anything.
        /// </summary>
        private void SignalSessionArgumentsReceived(string query)
        {
            _logger.LogInformation(query);

            NameValueCollection collection = HttpUtility.ParseQueryString(query);

            string environmentCode = collection.Get(EnvironmentParameter);
            var nonce = collection.Get(NonceParameter);

            if (environmentCode == null || nonce == null)
            {
                _logger.LogError("EnvironmentCode or Nonce not found in query, not firing SessionArgumentsReceived");
                return;
            }

            // Get joins repeated keys with commas, so "n=1234&n=5678" gives "1234,5678" (9
            // characters), which is rejected here.
            if (nonce.Length != 8)
            {
                _logger.LogError("Nonce is not 8 characters long, not firing SessionArgumentsReceived");
                return;
            }

            ApplicationConfiguration configuration = new ApplicationConfiguration();
            if (!configuration.Environments.ContainsKey(environmentCode))
            {
                _logger.LogError("Environment {EnvironmentCode} not found in config, not firing SessionArgumentsReceived", environmentCode);
                return;
            }

            _logger.LogInformation($"Invoking SessionArgumentsReceived");

            this.SessionArgumentsReceived?.Invoke(this, new SessionArgumentsReceivedArgs(environmentCode, nonce));
        }

        /// <summary>
        /// Unlike the session branch, only the environment code is required, and neither value is
        /// checked against the configuration or for length.
        /// </summary>
        private void SignalCopyCardArgumentsReceived(string query)
        {
            NameValueCollection collection = HttpUtility.ParseQueryString(query);

            string environmentCode = collection.Get(EnvironmentParameter);
            var nonce = collection.Get(NonceParameter);

            if (environmentCode == null)
            {
                _logger.LogError("No environment code found, not firing CopyCardArgumentsReceived");
                return;
            }

            _logger.LogInformation("Setting EnvironmentCode to [[{EnvironmentCode}]]", environmentCode);
            CommonServiceLocator.ServiceLocator.Current.GetInstance<IModelContainer>().CopyCardData.EnvironmentCode =
                environmentCode;

            // A missing or blank nonce leaves CopyCardData.Nonce at the value it already held.
            if (!string.IsNullOrWhiteSpace(nonce))
            {
                _logger.LogInformation("Setting Nonce to [[{Nonce}]]", nonce);
                CommonServiceLocator.ServiceLocator.Current.GetInstance<IModelContainer>().CopyCardData.Nonce =
                    nonce;
            }

            _logger.LogInformation("Firing CopyCardArgumentsReceived", environmentCode);
            // The event carries no data, so handlers get these values only through CopyCardData,
            // and the writes above must come before this invoke.
            this.CopyCardArgumentsReceived?.Invoke(this);
        }

        public void Handle(string arguments)
        {
            _logger.LogInformation(arguments);

            var normalizedArguments = arguments.Replace("://", ":");

            _logger.LogInformation("Normalized: {NormalizedArguments}", normalizedArguments);

            Uri uri;
            try
            {
                uri = new Uri(normalizedArguments);
            }
            catch (ArgumentNullException ex)
            {
                _logger.LogError($"Exception raised because of missing application arguments: {{Exception}}", ex);
                return;
            }
            catch (UriFormatException ex)
            {
                _logger.LogError($"Exception raised parsing argument {{NormalizedArguments}} to URI: {{Exception}}", normalizedArguments, ex);
                return;
            }

            var path = uri.AbsolutePath;
            // Removing every slash makes "/c", "c/" and "c" select the same branch.
            var cleanPath = path.Replace("/", "");
            var query = uri.Query;

            _logger.LogInformation($"Path: {{Path}}, query: {{Query}}", path, query);

            if (cleanPath == "c")
            {
                SignalCopyCardArgumentsReceived(query);
                return;
            }

            SignalSessionArgumentsReceived(query);
        }
    }

    /// <summary>
    /// Immutable carrier for the environment code and nonce that passed the session checks.
    /// </summary>
    public class SessionArgumentsReceivedArgs : EventArgs
    {
        public SessionArgumentsReceivedArgs(string environmentCode, string nonce)
        {
            EnvironmentCode = environmentCode;
            Nonce = nonce;
        }
        public string EnvironmentCode { get; }
        public string Nonce { get; }
    }
}
