/*
 * Creates three loggers on one fresh folder. It checks that each writes to a .log file named by
 * its prefix and drops messages below its level.
 */
using System.IO;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Xunit;

namespace Nl.Lanmero.Cid.Client.Sdk.Tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void Writes_under_the_prefix_and_respects_the_level()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            // Error level drops the verbose message, so the ERR_ file must hold only the error.
            // Debug level keeps verbose output in the DBG_ file.
            new FileLogger(LogLevel.Error, LogTarget.File, folder, "ERR_").LogVerbose("hidden");
            new FileLogger(LogLevel.Error, LogTarget.File, folder, "ERR_").LogError("shown");
            new FileLogger(LogLevel.Debug, LogTarget.File, folder, "DBG_").LogVerbose("detail");

            // Single also shows that the two ERR_ loggers wrote to one file.
            var errorLog = Assert.Single(Directory.GetFiles(folder, "ERR_*.log"));
            var errorText = File.ReadAllText(errorLog);
            Assert.Contains("shown", errorText);
            Assert.DoesNotContain("hidden", errorText);
            Assert.Contains("detail", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "DBG_*.log"))));
            Directory.Delete(folder, true);
        }
    }
}
