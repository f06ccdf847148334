using System;
using System.Windows;

namespace ImageInfo
{
    /// <summary>
    /// The app's message box. In silent mode nothing is shown: the message goes to the log and,
    /// when the caller names an exit code, the app ends with it.
    /// </summary>
    public static class PopupMsg
    {
        private static Application _app;
        private static bool _silent;

        public static void Set(Application app, bool silent)
        {
            _app = app;
            _silent = silent;
        }

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.None, ExitCode? exitCode = null)
        {
            Logger.Default.WriteLine("{0}: {1}", caption, message);
            if (!_silent)
            {
                return MessageBox.Show(message, caption, button, image);
            }

            if (exitCode.HasValue)
            {
                ExitApp(exitCode.Value);
            }
            return MessageBoxResult.None;
        }

        /// <summary>
        /// Ends the app with the exit code: through the WPF application when Set gave one,
        /// otherwise at once.
        /// </summary>
        public static void ExitApp(ExitCode exitCode)
        {
            Logger.Default.WriteLine("Exiting with exit code: {0}", exitCode);
            Environment.ExitCode = (int)exitCode;
            if (_app != null)
            {
                _app.Dispatcher.Invoke(() => _app.Shutdown((int)exitCode));
            }
            else
            {
                Environment.Exit((int)exitCode);
            }
        }
    }
}
