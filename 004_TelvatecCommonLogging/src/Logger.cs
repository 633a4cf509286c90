#region Using Directives

using System;
using System.ComponentModel;

using NLog;
using NLog.Common;

#endregion

namespace Telvatec.Common.Logging
{
    /// <exclude/>
    /// <summary>
    ///   Wrapper for NLog-Logger-Object
    /// </summary>
    public class Logger
    {
        #region Private Fields

        /// <summary>
        /// Not serialized with the wrapper, so a deserialized Logger has a null instance, and every
        /// method below checks for null first.
        /// </summary>
        [NonSerialized]
        private readonly NLog.Logger _loggerInstance;

        #endregion

        #region Constructors

        /// <summary>
        ///   Protected konstructor to prevent creating a Logger directly nor 'decorating' it.
        ///   It must be done via Common.Logging.LogManager
        /// </summary>
        /// <param name="loggerInstance"> The NLog logger to wrap. </param>
        protected internal Logger(NLog.Logger loggerInstance)
        {
            // Traces go to NLog's internal log only, never to the wrapped logger, so they work
            // even when that logger is null or disabled.
            InternalLogger.Trace("Logger( {0} )", loggerInstance);

            // May be null. Every member tolerates that by returning early or reporting the level
            // as disabled.
            _loggerInstance = loggerInstance;
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///   Logs an Exception object if logging level provides checking for and the level is enabled.
        /// </summary>
        /// <param name="exception"> The Exception object to be logged </param>
        public void InfoException(Exception exception)
        {
            // The trace runs before the null check, so calls on a detached wrapper still show up
            // in the internal log.
            InternalLogger.Trace("InfoException( {0} )", exception);

            // A wrapper without an NLog logger drops every call silently instead of throwing.
            if (_loggerInstance == null) return;

            // The level is checked before the event is built, so a disabled level costs no
            // allocation.
            if (_loggerInstance.IsInfoEnabled)
            {
                // The message is null, so only the exception reaches the targets. The null format
                // provider leaves formatting to NLog's defaults.
                var logEventInfo = new LogEventInfo(LogLevel.Info, _loggerInstance.Name, null, null, null, exception);
                // Passing typeof(Logger) as the wrapper type lets NLog skip this class's frames
                // when it resolves the call site.
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        ///   Logs a formatted string *with* an Exception object to the logger if logging level am be checked 
        ///   for and the level is enabled for the logger.
        /// </summary>
        /// <param name="message"> The formatted string that should be logged. </param>
        /// <param name="exception"> The Exception object that should be logged. </param>
        public void InfoException(string message, Exception exception)
        {
            // Logs the call before the null check, as in every overload.
            InternalLogger.Trace("InfoException( {0}, {1} )", message, exception);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            // Log it
            if (_loggerInstance.IsInfoEnabled)
            {
                // The message is stored with no arguments, so NLog emits it as written.
                var logEventInfo = new LogEventInfo(LogLevel.Info, _loggerInstance.Name, null, message, null, exception);
                // Logs with this class as the wrapper type, so call-site layouts show the caller
                // rather than this method.
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        ///   Logs an Exception object and a formatted string to the logger if it is enabled.
        /// </summary>
        /// <param name="exception"> The Exception object to be logged </param>
        /// <param name="message"> The string (optionally parameterized) to be logged </param>
        /// <param name="args"> The parameters to be inserted into the log string </param>
        public void InfoException(Exception exception, string message, params object[] args)
        {
            // Trace of the raw arguments. The args array is passed as a single format argument.
            InternalLogger.Trace("InfoException( {0}, {1} {2} )", exception, message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            // Log it
            if (_loggerInstance.IsInfoEnabled)
            {
                // The message is a composite format string filled from args, and the exception
                // travels with the same event.
                var logEventInfo = new LogEventInfo(LogLevel.Info, _loggerInstance.Name, null, message, args, exception);
                // Logs with this class as the wrapper type, so call-site layouts show the caller
                // rather than this method.
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }


        /// <summary>
        ///   Logs an Exception at Warn-Level.
        /// </summary>
        /// <param name="exception"> The Exception object that should be logged. </param>
        public void WarningException(Exception exception)
        {
            // Logs the call before the null check.
            InternalLogger.Trace("WarningException( {0} )", exception);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            // Checks the Warn level first, so a disabled level creates no event.
            if (_loggerInstance.IsWarnEnabled)
            {
                // No message, only the exception at Warn.
                var logEventInfo = new LogEventInfo(LogLevel.Warn, _loggerInstance.Name, null, null, null, exception);
                // Logs with this class as the wrapper type, so call-site layouts show the caller
                // rather than this method.
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        ///   Logs an Exception object and a string to the logger if logging level is warn and level is enabled.
        /// </summary>
        /// <param name="message"> The string that should be logged. </param>
        /// <param name="exception"> The Exception object that should be logged. </param>
        public void WarningException(string message, Exception exception)
        {
            InternalLogger.Trace("WarningException( {0}, {1} )", message, exception);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            // Log it
            if (_loggerInstance.IsWarnEnabled)
            {
                // The message is taken literally, with no format arguments.
                var logEventInfo = new LogEventInfo(LogLevel.Warn, _loggerInstance.Name, null, message, null, exception);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        ///   Logs a message with the <see cref="LogLevel.Warn"/> level.
        /// </summary>
        /// <param name="exception"> The <see cref="Exception"/> to log, including its stack trace. </param>
        /// <param name="message"> The message object to log. </param>
        /// <param name="args"> Arguments to format </param>
        public void WarningException(Exception exception, string message, params object[] args)
        {
            // The argument order differs from the two-argument overload: the exception comes
            // first, then the format and its args.
            InternalLogger.Trace("WarningException( {0}, {1} {2} )", exception, message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsWarnEnabled)
            {
                // Format, arguments and exception all go into one Warn event.
                var logEventInfo = new LogEventInfo(LogLevel.Warn, _loggerInstance.Name, null, message, args, exception);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        /// Logs an <see cref="Exception"/> at the <see cref="LogLevel.Error"/> level.
        /// </summary>
        /// <param name="exception"> The <see cref="Exception"/> to log, including its stack trace. </param>
        public void ErrorException(Exception exception)
        {
            // Logs the call before the null check.
            InternalLogger.Trace("ErrorException( {0} )", exception);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsErrorEnabled)
            {
                // No message, only the exception at Error.
                var logEventInfo = new LogEventInfo(LogLevel.Error, _loggerInstance.Name, null, null, null, exception);
                // Logs with this class as the wrapper type, so call-site layouts show the caller
                // rather than this method.
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        ///   Logs a message and exception at the <see cref="LogLevel.Error"/> level.
        /// </summary>
        /// <param name="message"> The message object to log. </param>
        /// <param name="exception"> The <see cref="Exception"/> to log, including its stack trace. </param>
        public void ErrorException(string message, Exception exception)
        {
            InternalLogger.Trace("ErrorException( {0}, {1} )", message, exception);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            // Log it
            if (_loggerInstance.IsErrorEnabled)
            {
                // The message is taken literally, with no format arguments.
                var logEventInfo = new LogEventInfo(LogLevel.Error, _loggerInstance.Name, null, message, null, exception);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        ///   Logs a message with the <see cref="LogLevel.Error"/> level.
        /// </summary>
        /// <param name="exception"> The <see cref="Exception"/> to log, including its stack trace. </param>
        /// <param name="message"> The message object to log. </param>
        /// <param name="args"> Arguments to format </param>
        public void ErrorException(Exception exception, string message, params object[] args)
        {
            // The exception comes first here, unlike the message-first overload.
            InternalLogger.Trace("ErrorException( {0}, {1} {2} )", exception, message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsErrorEnabled)
            {
                // Format, arguments and exception all go into one Error event.
                var logEventInfo = new LogEventInfo(LogLevel.Error, _loggerInstance.Name, null, message, args, exception);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        /// Checks if the underlying logger is enabled.
        /// </summary>
        public bool IsFatalEnabled
        {
            get
            {
                // A missing logger counts as disabled, so callers can guard expensive work without
                // their own null check.
                if (_loggerInstance != null && _loggerInstance.IsFatalEnabled)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        ///   Logs a <see cref="Exception"/> object.
        /// </summary>
        /// <param name="exception"> The <see cref="Exception"/> to log, including its stack trace. </param>
        public void FatalException(Exception exception)
        {
            InternalLogger.Trace("FatalException( {0} )", exception);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsFatalEnabled)
            {
                // No message, only the exception at Fatal.
                var logEventInfo = new LogEventInfo(LogLevel.Fatal, _loggerInstance.Name, null, null, null, exception);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        /// Logs a <see cref="Exception"/> object and a message.
        /// </summary>
        /// <param name="message">
        /// An object containing the message to log.
        /// </param>
        /// <param name="exception">
        /// A <see cref="Exception"/> to log, including its StackTrace.
        /// </param>
        public void FatalException(string message, Exception exception)
        {
            InternalLogger.Trace("FatalException( {0}, {1} )", message, exception);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsFatalEnabled)
            {
                // The message is taken literally, with no format arguments.
                var logEventInfo = new LogEventInfo(LogLevel.Fatal, _loggerInstance.Name, null, message, null, exception);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        ///   Logs a <see cref="Exception"/> object and a message.
        /// </summary>
        /// <param name="exception">
        ///   A <see cref="Exception"/> to log, including its StackTrace.
        /// </param>
        /// <param name="message">
        ///   An object containing the message to log.
        /// </param>
        /// <param name="args">
        /// An array of objects to be used when formatting the message.
        /// </param>
        public void FatalException(Exception exception, string message, params object[] args)
        {
            InternalLogger.Trace("FatalException( {0}, {1} {2} )", exception, message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsFatalEnabled)
            {
                // Format, arguments and exception all go into one Fatal event.
                var logEventInfo = new LogEventInfo(LogLevel.Fatal, _loggerInstance.Name, null, message, args, exception);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        /// Checks if the logger is enabled.
        /// </summary>
        public bool IsErrorEnabled
        {
            get
            {
                // Returns false rather than throwing when no logger is attached.
                if (_loggerInstance != null && _loggerInstance.IsErrorEnabled)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        ///   Formats the message and logs it at the <see cref="LogLevel.Error"/> level.
        /// </summary>
        /// <param name="message"> A composite format string. </param>
        /// <param name="args"> An object array that contains zero or more objects to format. </param>
        public void Error(string message, params object[] args)
        {
            InternalLogger.Trace("Error( {0}, {1} )", message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsErrorEnabled)
            {
                // No exception is attached. Args fill the composite format string.
                var logEventInfo = new LogEventInfo(LogLevel.Error, _loggerInstance.Name, null, message, args);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        /// Checks if the logger is enabled.
        /// </summary>
        public bool IsDebugEnabled
        {
            get
            {
                // Returns false rather than throwing when no logger is attached.
                if (_loggerInstance != null && _loggerInstance.IsDebugEnabled)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        ///   Formats the message and logs it at the <see cref="LogLevel.Debug"/> level.
        /// </summary>
        /// <param name="message">A <see langword="String"/> containing format items.</param>
        /// <param name="args">Arguments to format.</param>
        public void Debug([Localizable(false)] string message, params object[] args)
        {
            InternalLogger.Trace("Debug( {0}, {1} )", message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsDebugEnabled)
            {
                // Debug events carry only the formatted message, with no exception.
                var logEventInfo = new LogEventInfo(LogLevel.Debug, _loggerInstance.Name, null, message, args);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        /// Checks if the logger is enabled.
        /// </summary>
        public bool IsWarnEnabled
        {
            get
            {
                // Returns false rather than throwing when no logger is attached.
                if (_loggerInstance != null && _loggerInstance.IsWarnEnabled)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        ///   Formats the message and logs it at the <see cref="LogLevel.Warn"/> level.
        /// </summary>
        /// <param name="message"> A composite format string. </param>
        /// <param name="args"> An object array that contains zero or more objects to format. </param>
        public void Warn(string message, params object[] args)
        {
            InternalLogger.Trace("Warn( {0}, {1} )", message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsWarnEnabled)
            {
                // Warn events from this overload carry only the formatted message, with no
                // exception.
                var logEventInfo = new LogEventInfo(LogLevel.Warn, _loggerInstance.Name, null, message, args);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        /// Checks if the logger is enabled.
        /// </summary>
        public bool IsInfoEnabled
        {
            get
            {
                // Returns false rather than throwing when no logger is attached.
                if (_loggerInstance != null && _loggerInstance.IsInfoEnabled)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        ///   Formats the message and logs it at the <see cref="LogLevel.Info"/> level.
        /// </summary>
        /// <param name="message"> A composite format string. </param>
        /// <param name="args"> An object array that contains zero or more objects to format. </param>
        public void Info(string message, params object[] args)
        {
            InternalLogger.Trace("Info( {0}, {1} )", message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsInfoEnabled)
            {
                // Info events from this overload carry only the formatted message, with no
                // exception.
                var logEventInfo = new LogEventInfo(LogLevel.Info, _loggerInstance.Name, null, message, args);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        /// <summary>
        /// Checks if the underlying logger is enabled.
        /// </summary>
        public bool IsTraceEnabled
        {
            get
            {
                // Returns false rather than throwing when no logger is attached.
                if (_loggerInstance != null && _loggerInstance.IsTraceEnabled)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        ///   Formats the message and logs it at the <see cref="LogLevel.Trace"/> level.
        /// </summary>
        /// <param name="message"> A composite format string. </param>
        /// <param name="args"> An object array that contains zero or more objects to format. </param>
        public void Trace([Localizable(false)] string message, params object[] args)
        {
            InternalLogger.Trace("Trace( {0}, {1} )", message, args);

            // A detached wrapper ignores the call.
            if (_loggerInstance == null) return;

            if (_loggerInstance.IsTraceEnabled)
            {
                // Trace events carry only the formatted message, with no exception.
                var logEventInfo = new LogEventInfo(LogLevel.Trace, _loggerInstance.Name, null, message, args);
                _loggerInstance.Log(typeof(Logger), logEventInfo);
            }
        }

        #endregion

    }
}
