using System;

namespace Vigil.Log.Example
{
    /// <summary>
    /// A using program that does the agent's part: it moves the log file and writes through a logger.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument the rolling file stays where it is; the move comes before any
            // logging so every line below lands in the new folder.
            if (args.Length > 0)
            {
                LogService.ChangeRollingFileAppenderPath(args[0]);
            }

            ILogger logger = LogService.GetLogger();
            logger.Debug("Not written: the configured level is INFO.");
            logger.Info("Agent started.");
            logger.WarnFormat("{0} of {1} checks failed.", 1, 3);
            logger.Error("Check failed.", new InvalidOperationException("Service not reachable."));
        }
    }
}
