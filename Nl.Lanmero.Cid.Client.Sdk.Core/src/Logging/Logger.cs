/*
 * Logs SDK messages by appending time-stamped lines to one file per day, with a level threshold
 * deciding what gets written. Writes from all threads go through one lock, so lines from different
 * threads do not interleave.
 */
using System;
using System.IO;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging
{
    /// <summary>
    /// The SDK's own logger.
    /// </summary>
    internal interface ILogger
    {
        void LogVerbose(string message);

        void LogError(string message);

        void LogError(string message, Exception exception);
    }

    /// <summary>
    /// Writes lines to "{prefix}{yyyyMMdd}.log" in the log folder. Level Error writes errors only,
    /// Debug writes verbose lines too, None writes nothing.
    /// </summary>
    internal class FileLogger : ILogger
    {
        private readonly LogLevel _logLevel;
        private readonly string _logFolder;
        private readonly string _logFilePrefix;
        private readonly object _lock = new object();

        public FileLogger(LogLevel logLevel, LogTarget logTarget, string logFolder, string logFilePrefix)
        {
            _logLevel = logLevel;
            _logFolder = logFolder;
            _logFilePrefix = logFilePrefix;
        }

        public void LogVerbose(string message)
        {
            // Verbose lines need a level at or above Debug and errors a level at or above Error,
            // so the numeric order of LogLevel decides which levels pass.
            if (_logLevel >= LogLevel.Debug)
                Write("VERBOSE", message);
        }

        public void LogError(string message)
        {
            if (_logLevel >= LogLevel.Error)
                Write("ERROR", message);
        }

        public void LogError(string message, Exception exception)
        {
            // The exception is appended through its ToString, which carries its type, message and
            // stack trace. It passes the same Error threshold as a plain error.
            LogError(message + " " + exception);
        }

        private void Write(string level, string message)
        {
            // The file name uses the local date at the moment of writing, so a new file starts
            // each day: prefix "sdk" gives "sdk" plus the yyyyMMdd date plus ".log".
            var path = Path.Combine(_logFolder, _logFilePrefix + DateTime.Now.ToString("yyyyMMdd") + ".log");
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, message, System.Environment.NewLine);
            lock (_lock)
            {
                // CreateDirectory does nothing when the folder exists, so calling it on every
                // write recreates a folder that has gone missing.
                Directory.CreateDirectory(_logFolder);
                File.AppendAllText(path, line);
            }
        }
    }
}
