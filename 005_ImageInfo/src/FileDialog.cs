using System;
using System.IO;

namespace ImageInfo
{
    /// <summary>
    /// The folder and file choosers of the app, and the user's download folder.
    /// </summary>
    public static class FileDialog
    {
        /// <summary>The user's Downloads folder.</summary>
        public static string ShellDownloadFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>The folder the user chooses; null when cancelled.</summary>
        public static string GetSaveFolder(string description)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = description, ShowNewFolderButton = true })
            {
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>The file the user chooses to save to; null when cancelled.</summary>
        public static string GetSaveFilename(string filter, string initialDirectory, string fileName)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = fileName ?? string.Empty, InitialDirectory = initialDirectory ?? string.Empty };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
