using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace ImageInfo
{
    /// <summary>
    /// The app's log: a TextWriter that puts a time stamp and the current indent in front of each
    /// line. Until InitializeDefault runs, Default writes nowhere. Lines may come from any thread.
    /// </summary>
    public class Logger : TextWriter
    {
        private const string INDENT = "    ";

        private readonly TextWriter _writer;
        private int _indent;

        public static Logger Default { get; private set; } = new Logger(TextWriter.Null);

        public Logger(TextWriter writer)
        {
            _writer = writer;
        }

        /// <summary>
        /// Opens the log file "appName.log" (the entry assembly's name when appName is null) in
        /// logFolder, or in the temp folder when none is given, and makes it the Default log.
        /// </summary>
        public static void InitializeDefault(string appName, out string logFilePath, bool append = false, string logFolder = null)
        {
            string name = appName ?? (Assembly.GetEntryAssembly()?.GetName().Name ?? "ImageInfo");
            string folder = string.IsNullOrEmpty(logFolder) ? Path.GetTempPath() : logFolder;
            Directory.CreateDirectory(folder);
            logFilePath = Path.Combine(folder, name + ".log");

            Logger old = Default;
            Default = new Logger(new StreamWriter(logFilePath, append, Encoding.UTF8) { AutoFlush = true });
            old.Dispose();
        }

        public override Encoding Encoding => _writer.Encoding;

        public override void Write(char value)
        {
            lock (_writer) _writer.Write(value);
        }

        public override void WriteLine(string value)
        {
            lock (_writer)
            {
                _writer.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff "));
                for (int i = 0; i < _indent; i++) _writer.Write(INDENT);
                _writer.WriteLine(value);
            }
        }

        /// <summary>
        /// Indents the following lines one step more (true) or one step less (false).
        /// </summary>
        public void Indent(bool increase)
        {
            lock (_writer)
            {
                _indent = increase ? _indent + 1 : Math.Max(0, _indent - 1);
            }
        }

        /// <summary>
        /// Logs an error; markAsError puts "ERROR:" in front of the message.
        /// </summary>
        public void Error(string message, bool markAsError = true)
        {
            WriteLine(markAsError ? "ERROR: " + message : message);
        }

        /// <summary>
        /// Logs an exception that was caught and dealt with; verbose adds its type and stack.
        /// </summary>
        public void HandledException(Exception ex, bool verbose = false)
        {
            WriteLine("Handled exception: " + ex.Message);
            if (verbose)
            {
                WriteLine(ex.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _writer.Dispose();
            base.Dispose(disposing);
        }
    }
}
