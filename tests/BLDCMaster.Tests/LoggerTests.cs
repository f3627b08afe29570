/*
 * Runs the logger in a fresh temporary working folder and checks the hour-named log file it
 * writes. One test checks that a level mask drops disabled levels, and the other that a second
 * LogManager in the same hour appends rather than starting over. xUnit builds a new instance for
 * each test, so each test gets its own root, made current in the constructor and removed in
 * Dispose.
 */
using System;
using System.IO;
using BkLogger;
using Xunit;

namespace BLDCMaster.Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly string previous = Environment.CurrentDirectory;
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public LoggerTests()
        {
            // ILog joins its paths with backslashes, which on Linux are part of a file name, so
            // the log may land beside the working folder: both stay inside root.
            Directory.CreateDirectory(Path.Combine(root, "run"));
            Environment.CurrentDirectory = Path.Combine(root, "run");
        }

        public void Dispose()
        {
            // This is restored first so that the process no longer works inside root when root is
            // deleted.
            Environment.CurrentDirectory = previous;
            Directory.Delete(root, true);
        }

        private static string HourFile()
        {
            return Environment.CurrentDirectory + "\\Logs" + "\\" + DateTime.Now.ToString("yyyyMMdd-HH") + ".log";
        }

        [Fact]
        public void LevelMaskKeepsOnlyEnabledLevelsInTheHourFile()
        {
            new LogManager();
            ILog logger = LogManager.GetLogger();
            // The test expects mask 10, that is 2 plus 8, to keep only Info and Error.
            logger.SetLogLevel(10);

            logger.Debug("debug line");
            logger.Info("info line");
            logger.Warn("warn line");
            logger.Error("error line");

            string[] lines = File.ReadAllLines(HourFile());
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" [Info] info line", lines[0]);
            Assert.EndsWith(" [Error] error line", lines[1]);
        }

        [Fact]
        public void LaterRunInTheSameHourAppendsToTheFile()
        {
            new LogManager();
            LogManager.GetLogger().Info("first run");
            new LogManager();
            LogManager.GetLogger().Info("second run");

            string[] lines = File.ReadAllLines(HourFile());
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("first run", lines[0]);
            Assert.EndsWith("second run", lines[1]);
        }
    }
}
