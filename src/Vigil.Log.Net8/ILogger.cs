/*
 * Logging surface handed out by LogService. For each level from Debug to Fatal it takes either a
 * plain message or a composite format with arguments, and Warn, Error and Fatal can also attach an
 * exception to the event. The Is...Enabled flags tell whether a level would be written, so callers
 * can skip building costly messages.
 */
using System;

namespace Vigil.Log
{
    /// <summary>
    /// A logger of the Vigil logging, handed out by <see cref="LogService"/>.
    /// </summary>
    public interface ILogger
    {
        #region Debug
        void Debug(object message);

        void DebugFormat(string format, params object[] args);
        #endregion Debug

        #region Info
        void Info(object message);

        void InfoFormat(string format, params object[] args);
        #endregion Info

        #region Warn
        void Warn(object message);

        void Warn(object message, Exception exception);

        void WarnFormat(string format, params object[] args);
        #endregion Warn

        #region Error
        void Error(object message);

        void Error(object message, Exception exception);

        void ErrorFormat(string format, params object[] args);
        #endregion Error

        #region Fatal
        void Fatal(object message);

        void Fatal(object message, Exception exception);

        void FatalFormat(string format, params object[] args);
        #endregion Fatal

        #region Enabled
        bool IsDebugEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        bool IsErrorEnabled { get; }

        bool IsFatalEnabled { get; }
        #endregion Enabled
    }
}
