/*
 * GetLoggerFactory builds a factory whose only provider is a FileLoggerProvider. Each category
 * gets its own FileLogger, which formats an entry into text and hands it to the shared provider's
 * Write. Write appends that text to the file under one lock. File.AppendAllText opens and closes
 * the file for every entry, so no handle stays open between entries and the provider's Dispose has
 * nothing to release.
 */
using System;
using System.IO;
using System.Text;

using Microsoft.Extensions.Logging;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Bootstrapping;

/// <summary>
/// The application log: every category, from Trace up, appended as one line per entry to a single
/// file (Application.log in the AppData folder).
/// </summary>
internal static class Logging
{
    public static ILoggerFactory GetLoggerFactory(string logFilePath)
    {
        return LoggerFactory.Create(builder => builder
            .SetMinimumLevel(LogLevel.Trace)
            .AddProvider(new FileLoggerProvider(logFilePath)));
    }

    private sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _logFilePath;
        private readonly object _lock = new object();

        public FileLoggerProvider(string logFilePath)
        {
            _logFilePath = logFilePath;
            // The log folder is created up front so the first append does not fail on a missing
            // directory; CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
        }

        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        internal void Write(string line)
        {
            // Loggers of all categories share the file, and entries arrive from several threads.
            lock (_lock)
            {
                File.AppendAllText(_logFilePath, line, Encoding.UTF8);
            }
        }

        public void Dispose()
        {
        }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _categoryName;

        public FileLogger(FileLoggerProvider provider, string categoryName)
        {
            _provider = provider;
            _categoryName = categoryName;
        }

        /// <summary>
        /// Scopes are not supported; a using block around BeginScope gets null and so has nothing
        /// to dispose.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Every level except None is written; with the factory's Trace minimum, no real level is
        /// filtered out before reaching this logger.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The line starts with the local time to the millisecond, then the level in brackets,
            // the category and the formatted message, as in "<time> [Warning] Category: message".
            var line = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append(" [").Append(logLevel).Append("] ")
                .Append(_categoryName).Append(": ")
                .Append(formatter(state, exception));
            if (exception != null)
            {
                // The exception's ToString text, with type, message and stack trace, goes on the
                // lines below the message, so one entry can span several lines.
                line.AppendLine().Append(exception);
            }

            // The closing newline ends the entry, so the next append starts on a fresh line.
            _provider.Write(line.AppendLine().ToString());
        }
    }
}
