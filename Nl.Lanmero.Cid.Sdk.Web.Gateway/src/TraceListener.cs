/*
 * Turns each written line into signals: lines containing the listed HTTP 400/503 or
 * socket/WebSocket error texts raise CriticalReceived, every line raises AliveReceived, and the
 * text is then logged at verbose level.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway
{
    internal class TraceListener : TextWriter
    {
        private readonly ILogger _logger;

        public delegate void AliveHandler();

        public event AliveHandler AliveReceived;

        public delegate void CriticalHandler();

        public event CriticalHandler CriticalReceived;

        public TraceListener(ILogger logger) : base(CultureInfo.InvariantCulture)
        {
            _logger = logger;
        }

        public override void WriteLine(string value)
        {
            // Skips the four substring scans when nothing is subscribed.
            if (CriticalReceived != null)
            {
                // Contains is ordinal and case-sensitive, so only exact matches trigger.
                if (value.Contains("(400) Bad Request") || value.Contains("(503) Server Unavailable") ||
                    value.Contains("System.Net.Sockets.SocketException (0x80004005)") ||
                    value.Contains("System.Net.WebSockets.WebSocketException (0x80004005)"))
                {
                    CriticalReceived?.Invoke();
                }
            }

            // Fires for every line, critical ones included.
            AliveReceived?.Invoke();

            // A null logger is allowed.
            _logger?.LogVerbose($@"Socket: {value}");
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
