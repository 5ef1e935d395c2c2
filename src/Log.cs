/*
 * Funnels every level-specific call into Write, which snapshots the OnLog handler, formats the
 * arguments only if some were passed, and raises the event with a null sender. LogEventArgs
 * captures the time when it is built and renders a one-line record in ToString. Type maps the
 * levels used here onto TraceEventType for trace-style listeners. When nothing is subscribed,
 * Write returns before formatting, so the arguments cost nothing.
 */
using System;
using System.Diagnostics;

namespace Awesome
{
    /// <summary>
    /// The program's log: every call raises OnLog, and the listeners decide where the line goes.
    /// Arguments are formatted into the message only when there are any.
    /// </summary>
    public static class Log
    {
        public static event EventHandler<LogEventArgs> OnLog;

        public static void Debug(string format, params object[] args)
        {
            Write(LogLevel.Debug, format, null, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, format, null, args);
        }

        public static void Warn(string message, params object[] args)
        {
            Write(LogLevel.Warn, message, null, args);
        }

        /// <summary>
        /// For a call such as Warn("text", ex), C# picks this overload over the params-only one
        /// because Exception is more specific than object. The exception is therefore not consumed
        /// as a format argument.
        /// </summary>
        public static void Warn(string message, Exception exception, params object[] args)
        {
            Write(LogLevel.Warn, message, exception, args);
        }

        public static void Error(string message, params object[] args)
        {
            Write(LogLevel.Error, message, null, args);
        }

        public static void Error(string message, Exception exception, params object[] args)
        {
            Write(LogLevel.Error, message, exception, args);
        }

        private static void Write(LogLevel level, string message, Exception exception, object[] args)
        {
            // The local copy keeps a listener that unsubscribes between the null check and the
            // call from causing a null invocation.
            var handler = OnLog;
            if (handler == null)
                return;

            // A message with braces but no arguments passes through untouched. With arguments, a
            // format string that doesn't match them throws FormatException from the log call
            // itself.
            if (args != null && args.Length > 0)
                message = string.Format(message, args);

            handler(null, new LogEventArgs(level, message, exception));
        }
    }

    public class LogEventArgs : EventArgs
    {
        /// <summary>
        /// The timestamp is local time, taken when Write builds the args, before any listener runs.
        /// </summary>
        private readonly DateTime _time = DateTime.Now;
        private readonly LogLevel _level;
        private readonly string _message;
        private readonly Exception _exception;

        public LogEventArgs(LogLevel level, string message, Exception exception)
        {
            _level = level;
            _message = message;
            _exception = exception;
        }

        /// <summary>
        /// Debug and Info both count as Information, so that listeners keeping only warnings and
        /// errors skip them.
        /// </summary>
        public TraceEventType Type
        {
            get
            {
                if (_level == LogLevel.Error) return TraceEventType.Error;
                if (_level == LogLevel.Warn) return TraceEventType.Warning;
                return TraceEventType.Information;
            }
        }

        public override string ToString()
        {
            // The level name is upper-cased and left-aligned in five characters, so INFO and WARN
            // line up with DEBUG and ERROR.
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} {2}", _time, _level.ToString().ToUpperInvariant(), _message);
            if (_exception == null)
                return line;
            // Only the exception's short type name and message are appended. Line breaks in the
            // message become spaces to keep the record on one line, and stack trace and inner
            // exceptions are left out.
            return string.Format("{0} ({1}: {2})", line, _exception.GetType().Name, _exception.Message.Replace(Environment.NewLine, " "));
        }
    }
}
