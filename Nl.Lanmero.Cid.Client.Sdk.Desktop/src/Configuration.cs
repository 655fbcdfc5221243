using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop
{
    /// <summary>
    /// Settings of a desktop SDK instance: logging, the card reader, the card key for TLS (CSP) and
    /// how card certificates and signatures are validated.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// A null <paramref name="readerName"/> takes the default reader. With the virtual reader
        /// (stubs/VirtualSmartCardReader) a reader is named by its folder; the default is the folder
        /// from VIRTUAL_SMARTCARD_READER_DIR.
        /// </summary>
        public Configuration(LogLevel logLevel, LogTarget logTarget, string logPath, string logFilePrefix, string readerName)
        {
            LogLevel = logLevel;
            LogTarget = logTarget;
            LogPath = logPath;
            LogFilePrefix = logFilePrefix;
            ReaderName = readerName;
        }

        public LogLevel LogLevel { get; }

        public LogTarget LogTarget { get; }

        public string LogPath { get; }

        public string LogFilePrefix { get; }

        public string ReaderName { get; }

        /// <summary>
        /// Binds the card's authentication key to CspBinding.Certificate for TLS client
        /// authentication.
        /// </summary>
        public bool EnableCsp { get; set; }

        public SignatureValidationOptions SignatureValidationOptions { get; } = new SignatureValidationOptions();

        /// <summary>
        /// Roots that card certificate chains may end in.
        /// </summary>
        public List<X509Certificate2> TrustedCertificates { get; } = new List<X509Certificate2>();
    }
}
