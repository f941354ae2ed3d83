/*
 * Checks that the Logger level decides whether debug and trace lines are written, and that setting
 * retention zips earlier daily logs and deletes archives that are too old.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ECRService.Tests
{
    public class LoggerTests
    {
        private static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ecr-" + Guid.NewGuid().ToString("N"))).FullName;

        [Theory]
        [InlineData("TRACE", true, true)]
        [InlineData("DEBUG", true, false)]
        [InlineData("WARN", false, false)]
        public void DebugAndTraceLinesFollowTheLevel(string level, bool debugWritten, bool traceWritten)
        {
            var dir = NewDir();
            var logger = new Logger(dir, level);
            logger.Debug("debug line");
            logger.Trace("trace line");
            logger.Info("info line");

            var text = File.ReadAllText(ServiceTests.LogPath(dir));
            // The info line is expected at every level tested, WARN included.
            Assert.Equal((debugWritten, traceWritten, true), (text.Contains("[DBG] debug line"), text.Contains("[TRC] trace line"), text.Contains("[INF] info line")));
        }

        [Fact]
        public void RetentionZipsEarlierDaysAndDeletesArchivesPastIt()
        {
            var logs = Path.Combine(NewDir(), "logs");
            // The Logger gets the parent directory, and the daily files are in its "logs" folder.
            var logger = new Logger(Path.GetDirectoryName(logs), "INFO");
            // File names carry the local date as yyyyMMdd.
            string Name(int daysAgo, string extension) => Path.Combine(logs, $"ecrservice-{DateTime.Now.AddDays(-daysAgo):yyyyMMdd}{extension}");
            File.WriteAllText(Name(1, ".log"), "yesterday");
            File.WriteAllText(Name(30, ".zip"), "");
            File.WriteAllText(Name(31, ".zip"), "");

            // With 30 days, the archive from 30 days ago stays and the one from 31 days ago goes,
            // while yesterday's log becomes a zip of the same name holding one entry.
            logger.SetRetentionDays(30);

            Assert.False(File.Exists(Name(1, ".log")));
            using (var archive = ZipFile.OpenRead(Name(1, ".zip")))
                Assert.Equal(Path.GetFileName(Name(1, ".log")), archive.Entries.Single().Name);
            Assert.True(File.Exists(Name(30, ".zip")));
            Assert.False(File.Exists(Name(31, ".zip")));
        }
    }
}
