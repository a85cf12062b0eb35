/*
 * Maps the ILogger level methods onto a log4net core logger chosen at construction: by an explicit
 * type or name, or, for the parameterless constructor, by the class of the code that asked for it.
 * Each level method checks its IsXxxEnabled property before building the message and calling
 * WriteInternal. WriteInternal walks the stack once and stores the last frame belonging to this
 * class hierarchy in a static field that all instances share. It passes that type to log4net with
 * every event, so reported caller locations point past the wrapper.
 */
using log4net;
using log4net.Core;
using log4net.Appender;
using log4net.Config;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Vigil.Log
{
    /// <summary>
    /// An <see cref="ILogger"/> implementation that uses log4net series as underlying engine.
    /// </summary>
    internal class Log4netLogProvider : ILogger
    {
        #region Fields
        /// <summary>
        /// Null until the first write and never recomputed afterwards, so a subclass instance
        /// created later reuses the type found by whichever instance wrote first.
        /// </summary>
        private static Type callerStackBoundaryType;

        protected log4net.Core.ILogger _logEngine;

        #endregion Fields

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Log4netLogProvider"/> class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Log4netLogProvider()
        {
            // Skipping two frames drops this constructor and its direct caller, such as
            // LogService.GetLogger(), so frame 0 is the method that called GetLogger. NoInlining
            // on both methods keeps those frames in the trace.
            StackFrame stackFrame = new StackTrace(2, true).GetFrame(0);

            // The logger is named after the declaring type of that method, which is the calling
            // class.
            _logEngine = LogManager.GetLogger(stackFrame.GetMethod().DeclaringType).Logger;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Log4netLogProvider"/> class.
        /// </summary>
        public Log4netLogProvider(Type loggerType)
        {
            _logEngine = LogManager.GetLogger(loggerType).Logger;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Log4netLogProvider"/> class.
        /// </summary>
        public Log4netLogProvider(string name)
        {
            _logEngine = LogManager.GetLogger(name).Logger;
        }

        #endregion Constructors

        #region ILogger implementation

        #region Debug
        public void Debug(object message)
        {
            // Checking the level first avoids the stack walk in WriteInternal when Debug is off;
            // in the format variants it also avoids the string.Format cost.
            if (IsDebugEnabled)
            {
                WriteInternal(Level.Debug, message, null);
            }
        }

        public void DebugFormat(string format, params object[] args)
        {
            if (IsDebugEnabled)
            {
                WriteInternal(Level.Debug, string.Format(format, args), null);
            }
        }
        #endregion Debug

        #region Info
        public void Info(object message)
        {
            if (IsInfoEnabled)
            {
                WriteInternal(Level.Info, message, null);
            }
        }

        public void InfoFormat(string format, params object[] args)
        {
            if (IsInfoEnabled)
            {
                // A format string that does not match its arguments, such as "{1}" with one
                // argument, throws FormatException. Here it is caught and its message is written
                // to the console instead of reaching the caller; DebugFormat, ErrorFormat and
                // FatalFormat have no such catch.
                try
                {
                    WriteInternal(Level.Info, string.Format(format, args), null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("InfoFormat Exception: {0}", ex.Message);
                }

            }
        }
        #endregion Info

        #region Warn
        public void Warn(object message)
        {
            if (IsWarnEnabled)
            {
                WriteInternal(Level.Warn, message, null);
            }
        }

        public void Warn(object message, Exception exception)
        {
            if (IsWarnEnabled)
            {
                WriteInternal(Level.Warn, message, exception);
            }
        }

        public void WarnFormat(string format, params object[] args)
        {
            if (IsWarnEnabled)
            {
                try
                {
                    WriteInternal(Level.Warn, string.Format(format, args), null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("InfoFormat Exception: {0}", ex.Message);
                }
            }
        }
        #endregion Warn

        #region Error
        public void Error(object message)
        {
            if (IsErrorEnabled)
            {
                WriteInternal(Level.Error, message, null);
            }
        }

        public void Error(object message, Exception exception)
        {
            if (IsErrorEnabled)
            {
                WriteInternal(Level.Error, message, exception);
            }
        }

        public void ErrorFormat(string format, params object[] args)
        {
            if (IsErrorEnabled)
            {
                WriteInternal(Level.Error, string.Format(format, args), null);
            }
        }
        #endregion Error

        #region Fatal
        public void Fatal(object message)
        {
            if (IsFatalEnabled)
            {
                WriteInternal(Level.Fatal, message, null);
            }
        }

        public void Fatal(object message, Exception exception)
        {
            if (IsFatalEnabled)
            {
                WriteInternal(Level.Fatal, message, exception);
            }
        }

        public void FatalFormat(string format, params object[] args)
        {
            if (IsFatalEnabled)
            {
                WriteInternal(Level.Fatal, string.Format(format, args), null);
            }
        }
        #endregion Fatal

        #region Enabled
        /// <summary>
        /// Each property asks the core logger on every call instead of caching the result, so the
        /// answer follows the logger's current configuration.
        /// </summary>
        public bool IsDebugEnabled
        {
            get { return _logEngine.IsEnabledFor(Level.Debug); }
        }

        public bool IsInfoEnabled
        {
            get { return _logEngine.IsEnabledFor(Level.Info); }
        }

        public bool IsWarnEnabled
        {
            get { return _logEngine.IsEnabledFor(Level.Warn); }
        }

        public bool IsErrorEnabled
        {
            get { return _logEngine.IsEnabledFor(Level.Error); }
        }

        public bool IsFatalEnabled
        {
            get { return _logEngine.IsEnabledFor(Level.Fatal); }
        }
        #endregion Enabled
        #endregion ILogger implementation

        #region Internal methods
        #region Write internal
        protected virtual void WriteInternal(Level logLevel, object message, Exception exception)
        {
            // The walk runs only while the static boundary is unset; testing outside the lock lets
            // every later write skip locking.
            if (callerStackBoundaryType == null)
            {
                lock (GetType())
                {
                    var st = new StackTrace();
                    var t = GetType();

                    // This is the fallback when every frame belongs to this hierarchy.
                    callerStackBoundaryType = typeof(ILogger);
                    // The scan starts at the caller of WriteInternal and stops at the first frame
                    // whose declaring type is neither this class nor one of its bases. The frame
                    // just before it becomes the boundary. For example, frames WriteInternal,
                    // Info, App.Run stop at i = 2, so frame 1's type, Log4netLogProvider, is
                    // stored.
                    for (int i = 1; i < st.FrameCount; i++)
                    {
                        if (!IsInTypeHierarchy(t, st.GetFrame(i).GetMethod().DeclaringType))
                        {
                            callerStackBoundaryType = st.GetFrame(i - 1).GetMethod().DeclaringType;
                            break;
                        }
                    }
                }
            }

            // log4net uses the boundary type to find the caller frame for location information.
            _logEngine.Log(callerStackBoundaryType, logLevel, message, exception);
        }
        #endregion Write internal

        /// <summary>
        /// Walks BaseType up to, but not including, object, so interfaces are never checked, and a
        /// null currentType returns false.
        /// </summary>
        protected bool IsInTypeHierarchy(Type currentType, Type checkType)
        {
            while (currentType != null && currentType != typeof(object))
            {
                if (currentType == checkType)
                {
                    return true;
                }

                currentType = currentType.BaseType;
            }

            return false;
        }
        #endregion Internal methods
    }
}
