/*
 * Checks LogService and the loggers it hands out against the log4net repository configured from
 * testhost.dll.logconfig, by reading what reached that repository's appenders. All tests share
 * this one static repository. The constructor empties its single memory appender, so each test
 * sees only its own events. Tests that rewrite the configuration file or move the rolling file
 * change state the other tests also see, so the configuration test restores the file and waits
 * until the old level is back before it returns.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Vigil.Log.Tests
{
    /// <summary>
    /// Tests of <see cref="LogService"/> and its loggers, configured from testhost.dll.logconfig.
    /// </summary>
    public class LogServiceTests
    {
        #region Fields
        /// <summary>
        /// The config file sits beside the test assembly, and the tests both read and rewrite it
        /// there.
        /// </summary>
        private static readonly string configFile = Path.Combine(AppContext.BaseDirectory, "testhost.dll.logconfig");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets this field afresh, while
        /// the named logger itself lives in the shared repository.
        /// </summary>
        private readonly ILogger logger = LogService.GetLogger("Vigil.Log.Tests");

        #endregion Fields

        #region Constructors
        /// <summary>
        /// Starts each test with no events in the memory appender.
        /// </summary>
        public LogServiceTests()
        {
            // Without this, events from earlier tests in the same process would break the Single
            // and Equal checks below.
            Memory().Clear();
        }

        #endregion Constructors

        #region Configuration
        [Fact]
        public void LevelsComeFromTheLogConfigFile()
        {
            // Debug is off because the file sets the level to INFO, so the Debug call below must
            // add no event.
            Assert.False(logger.IsDebugEnabled);
            Assert.True(logger.IsInfoEnabled);

            logger.Debug("not written");
            logger.Info("written");

            Assert.Equal("written", Assert.Single(Memory().GetEvents()).RenderedMessage);
        }

        [Fact]
        public void ChangesOfTheLogConfigFileAreApplied()
        {
            string original = File.ReadAllText(configFile);
            try
            {
                // Replacing the quoted "INFO" switches the level to DEBUG, and the test passes
                // only if the running logger picks up the file change before WaitFor gives up.
                File.WriteAllText(configFile, original.Replace("\"INFO\"", "\"DEBUG\""));
                Assert.True(WaitFor(() => logger.IsDebugEnabled));
            }
            finally
            {
                // Restoring in finally and waiting for Debug to turn off keeps a failed assert
                // from leaving DEBUG on for the other tests.
                File.WriteAllText(configFile, original);
                Assert.True(WaitFor(() => !logger.IsDebugEnabled));
            }
        }

        #endregion Configuration

        #region Loggers
        [Fact]
        public void LoggersAreNamedAsAsked()
        {
            // Called without an argument, GetLogger names the logger after the calling class, as
            // the first expected name shows.
            LogService.GetLogger().Info("by caller");
            LogService.GetLogger(typeof(LogService)).Info("by type");
            LogService.GetLogger("Agent.Checks").Info("by name");

            // The names are compared in the order the events were written.
            Assert.Equal(
                new[] { typeof(LogServiceTests).FullName, typeof(LogService).FullName, "Agent.Checks" },
                Memory().GetEvents().Select(loggingEvent => loggingEvent.LoggerName));
        }

        #endregion Loggers

        #region Writing
        [Fact]
        public void EventsCarryLevelMessageExceptionAndTheCallersLocation()
        {
            Exception exception = new InvalidOperationException("failed");

            logger.Error("check failed", exception);
            logger.WarnFormat("{0} of {1}", 1, 3);
            logger.Fatal("stopped");

            LoggingEvent[] events = Memory().GetEvents();
            Assert.Equal(new[] { Level.Error, Level.Warn, Level.Fatal }, events.Select(loggingEvent => loggingEvent.Level));
            Assert.Equal(new[] { "check failed", "1 of 3", "stopped" }, events.Select(loggingEvent => loggingEvent.RenderedMessage));
            Assert.Same(exception, events[0].ExceptionObject);
            // The location must name this test and not a method inside LogService, so the wrapper
            // has to report its caller's frame.
            Assert.All(events, loggingEvent => Assert.Equal(typeof(LogServiceTests).FullName, loggingEvent.LocationInformation.ClassName));
            Assert.All(events, loggingEvent => Assert.Equal(nameof(EventsCarryLevelMessageExceptionAndTheCallersLocation), loggingEvent.LocationInformation.MethodName));
        }

        [Fact]
        public void FormatsThatNameAMissingArgumentWriteNothing()
        {
            // With one argument, index 1 is out of range, and the test expects neither an event
            // nor an exception from the call.
            logger.InfoFormat("{1}", "only one");
            logger.WarnFormat("{1}", "only one");

            Assert.Empty(Memory().GetEvents());
        }

        #endregion Writing

        #region Rolling file
        [Fact]
        public void RollingFileIsMovedIntoTheGivenFolder()
        {
            // A new GUID folder on each run keeps the check from passing on a file left behind by
            // an earlier run.
            string folder = Path.Combine(AppContext.BaseDirectory, "moved", Guid.NewGuid().ToString("N"));

            LogService.ChangeRollingFileAppenderPath(folder);
            logger.Info("after the move");

            string file = RollingFile().File;
            Assert.True(Directory.Exists(folder));
            Assert.Equal(folder, Path.GetDirectoryName(file));
            // The file must be named "vigil.log." followed by exactly eight digits.
            Assert.Matches(@"^vigil\.log\.\d{8}$", Path.GetFileName(file));
            // The appender may still hold the file open for writing, so the reader allows write
            // sharing.
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("after the move", reader.ReadToEnd());
            }
        }

        [Fact]
        public void RollingFileStaysWhenTheFolderCannotBeMade()
        {
            string before = RollingFile().File;

            // The config path is a file, so no "logs" folder can be made below it, and the
            // appender must keep its old file.
            LogService.ChangeRollingFileAppenderPath(Path.Combine(configFile, "logs"));

            Assert.Equal(before, RollingFile().File);
        }

        #endregion Rolling file

        #region Helpers
        private static MemoryAppender Memory()
        {
            // Single throws unless exactly one memory appender is configured, so a config that
            // adds or drops one fails every test.
            return LogManager.GetRepository().GetAppenders().OfType<MemoryAppender>().Single();
        }

        private static RollingFileAppender RollingFile()
        {
            return LogManager.GetRepository().GetAppenders().OfType<RollingFileAppender>().Single();
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for at most 10 seconds, and the final call decides, so a state
            // reached right at the timeout still counts.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(100);
            }

            return condition();
        }

        #endregion Helpers
    }
}
