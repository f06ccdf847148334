using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ImageInfo
{
    /// <summary>
    /// The BIOS administrator password a solution needs, and what for: Use the current one, Set a
    /// first one, or Change the current one to a new one. Each password given is kept in its own
    /// file (CurrentPwdFileName, NewPwdFileName), encrypted for the current user, in a folder of
    /// its own that CopyTo and MoveTo put beside the scripts that use them. Dispose deletes that folder
    /// unless the files were moved out of it.
    /// </summary>
    public class PasswordBIOSAdmin : Password
    {
        public enum Usage
        {
            None,
            Use,
            Set,
            Change
        }

        public const string CURRENT_PWD_FILENAME = "currentbiossetuppwd.bin";
        public const string NEW_PWD_FILENAME = "newbiossetuppwd.bin";

        private string _folder;
        private bool _ownsFolder = true;

        public Usage For { get; }

        /// <summary>The file name of the current password; null when none was given.</summary>
        public string CurrentPwdFileName { get; }

        /// <summary>The file name of the new password; null when none was given.</summary>
        public string NewPwdFileName { get; }

        public PasswordBIOSAdmin(Usage usage, SecureString currentPassword, SecureString newPassword)
            : base(currentPassword, newPassword)
        {
            For = usage;
            _folder = Path.Combine(Path.GetTempPath(), "biospwd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            if (CurrentPassword != null)
            {
                CurrentPwdFileName = CURRENT_PWD_FILENAME;
                Write(CurrentPassword, CurrentPwdFileName);
            }
            if (NewPassword != null)
            {
                NewPwdFileName = NEW_PWD_FILENAME;
                Write(NewPassword, NewPwdFileName);
            }
        }

        private void Write(SecureString password, string fileName)
        {
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(password);
            byte[] plain = new byte[password.Length * 2];
            try
            {
                Marshal.Copy(text, plain, 0, plain.Length);
                File.WriteAllBytes(Path.Combine(_folder, fileName), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }

        /// <summary>
        /// Copies the password files into folder.
        /// </summary>
        public void CopyTo(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { CurrentPwdFileName, NewPwdFileName })
            {
                if (name != null) File.Copy(Path.Combine(_folder, name), Path.Combine(folder, name), true);
            }
        }

        /// <summary>
        /// Puts the password files into folder, where the install scripts read them: pwdFile, a
        /// file the command line names (/BIOSPwdFile:), stands for the current password; else the
        /// files of this password move there. The channel of the program that started the app
        /// (ipc) takes no part.
        /// </summary>
        public void CreatePasswordFile(string folder, InterProc ipc, string pwdFile)
        {
            if (!string.IsNullOrEmpty(pwdFile) && File.Exists(pwdFile))
            {
                Directory.CreateDirectory(folder);
                File.Copy(pwdFile, Path.Combine(folder, CURRENT_PWD_FILENAME), true);
            }
            else
            {
                MoveTo(folder);
            }
        }

        /// <summary>
        /// Moves the password files into folder, where they stay.
        /// </summary>
        public void MoveTo(string folder)
        {
            CopyTo(folder);
            if (_ownsFolder) DeleteFiles();
            _folder = folder;
            _ownsFolder = false;
        }

        private void DeleteFiles()
        {
            foreach (string name in new[] { CurrentPwdFileName, NewPwdFileName })
            {
                if (name != null && File.Exists(Path.Combine(_folder, name))) File.Delete(Path.Combine(_folder, name));
            }
            if (Directory.Exists(_folder) && Directory.GetFileSystemEntries(_folder).Length == 0) Directory.Delete(_folder);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _ownsFolder)
            {
                try { DeleteFiles(); } catch (IOException) { }
            }
            base.Dispose(disposing);
        }
    }
}
