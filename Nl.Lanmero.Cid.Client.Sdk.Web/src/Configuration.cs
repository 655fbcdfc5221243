using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    /// <summary>
    /// Settings of a web client instance: the server, the signer's certificate for TLS client
    /// authentication, the application name and logging.
    /// </summary>
    public class Configuration
    {
        /// <param name="serverUri">the configured server; the diagnose provider checks it</param>
        /// <param name="clientCertificate">the card's authentication certificate (public part)</param>
        /// <param name="applicationName">the client name used towards the servers</param>
        public Configuration(string serverUri, X509Certificate2 clientCertificate, string applicationName)
        {
            ServerUri = serverUri;
            ClientCertificate = clientCertificate;
            ApplicationName = applicationName;
        }

        public string ServerUri { get; }

        public X509Certificate2 ClientCertificate { get; }

        public string ApplicationName { get; }

        public LogLevel LogLevel { get; set; } = LogLevel.Error;

        public string LogPath { get; set; }

        public string LogFilePrefix { get; set; }

        /// <summary>
        /// Takes the client certificate's private key from the card (CspBinding) for TLS client
        /// authentication.
        /// </summary>
        public bool EnableCsp { get; set; }
    }
}
