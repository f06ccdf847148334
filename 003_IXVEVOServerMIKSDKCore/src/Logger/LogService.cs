/*
 * Defines the SDK's logging interface and its single process-wide implementation, which formats
 * each message and passes it to System.Diagnostics.Trace under the category "IXVEVO MIK". Callers
 * reach it through GetInstance, because the constructor is private.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace IXVEVO.Server.MIK.Logger
{
    /// <summary>
    /// The log the SDK writes to. Messages with arguments are composite format strings.
    /// </summary>
    public interface ILogger
    {
        void Info(string message, params object[] args);
        void Error(string message, params object[] args);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// The process-wide logger; it writes each entry to the trace listeners with its time and level.
    /// </summary>
    public class LogService : ILogger
    {
        /// <summary>
        /// The instance is created once, when the class is first used.
        /// </summary>
        private static readonly LogService instance = new LogService();

        private LogService() { }

        public static LogService GetInstance()
        {
            return instance;
        }

        public void Info(string message, params object[] args)
        {
            Write("INFO", Format(message, args));
        }

        public void Error(string message, params object[] args)
        {
            Write("ERROR", Format(message, args));
        }

        public void Error(string message, Exception exception)
        {
            // The exception's ToString carries its type, message and stack trace.
            Write("ERROR", String.Format("{0}: {1}", message, exception));
        }

        private static string Format(string message, object[] args)
        {
            // Without arguments the text is not formatted, so braces in it need no escaping.
            if (args == null || args.Length == 0)
                return message;
            try
            {
                // The invariant culture formats numbers the same way on any machine, so 1.5 stays
                // "1.5".
                return String.Format(CultureInfo.InvariantCulture, message, args);
            }
            catch (FormatException)
            {
                // A bad format, such as "{2}" with one argument, throws, and the arguments are
                // then appended separated by spaces so that none are lost.
                return message + " " + String.Join(" ", args);
            }
        }

        private static void Write(string level, string message)
        {
            // The timestamp uses local time, to the millisecond.
            Trace.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message), "IXVEVO MIK");
        }
    }
}
