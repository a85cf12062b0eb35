using log4net;
using log4net.Config;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using log4net.Appender;

namespace Vigil.Log
{
    /// <summary>
    /// Entry point for the Vigil logging
    /// </summary>
    public static class LogService
    {
        static LogService()
        {
            const string logConfigExtension = ".logconfig";

            // The log config sits beside the exe config with its last extension swapped. For
            // example, "MyApp.exe.config" becomes "MyApp.exe.logconfig". It is watched so that
            // edits reload while running.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.ChangeExtension(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath, logConfigExtension)));
        }


        // the logservice is used in static constructors which results in factories being called when the framework is not ready yet.
        // for this reason we wont be storing the factory or the created logger instances but we will always use the factory

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetLogger()
        {
            // NoInlining keeps this frame on the stack, which the provider's two-frame skip
            // depends on.
            return new Log4netLogProvider();
        }

        public static ILogger GetLogger(Type loggerType)
        {
            return new Log4netLogProvider(loggerType);
        }

        public static ILogger GetLogger(string name)
        {
            return new Log4netLogProvider(name);
        }

        /// <summary>
        /// Changes the RollingFileAppenderPath at the time we start the agent.
        /// </summary>
        /// <param name="logFilesPath">The log files path.</param>
        public static void ChangeRollingFileAppenderPath(string logFilesPath)
        {
            try
            {
                // First() throws when no RollingFileAppender exists. The outer catch then leaves
                // logging as configured.
                RollingFileAppender fileAppender = LogManager.GetRepository().GetAppenders().First(appender => appender is RollingFileAppender) as RollingFileAppender;
                if (fileAppender == null)
                {
                    return; // did not find the appender, so we have nothing to do.
                }

                try
                {
                    // Any failure from here on leaves the appender on its old path.
                    if (!Directory.Exists(logFilesPath))
                    {
                        Directory.CreateDirectory(logFilesPath);
                    }

                    // strip off the timestamp from the existing file name
                    string logFileName = Path.GetFileName(fileAppender.File);
                    string rollingFilePattern = fileAppender.DatePattern;

                    if (!string.IsNullOrEmpty(rollingFilePattern))
                    {
                        // Quotes only mark literal text in the date pattern, so they are dropped
                        // before measuring. For example, "'.'yyyyMMdd" becomes ".yyyyMMdd", which
                        // is 9 characters.
                        rollingFilePattern = rollingFilePattern.Trim().Replace("'", "");
                    }

                    // The name is cut only when it is longer than the pattern, so a short name is
                    // kept whole.
                    if (!string.IsNullOrEmpty(rollingFilePattern) && (logFileName.Length > rollingFilePattern.Length))
                    {
                        logFileName = logFileName.Substring(0, logFileName.Length - rollingFilePattern.Length);
                    }

                    fileAppender.File = Path.Combine(logFilesPath, logFileName);
                    // Setting File alone does nothing until ActivateOptions reopens the appender
                    // at the new path.
                    fileAppender.ActivateOptions();
                }
                catch (Exception)
                {
                    // nothing to do; stay with the default configuration if the file can't be created
                }
            }
            catch (Exception)
            {
                // fail to find the RollingFileAppender in the config file.  we can still ship the agent out with the default file location if it's not found.
            }
        }
    }
}
