/*
 * Shows a dialog where the user picks a download folder, chooses between download-only (optionally
 * extracting) and download-and-install, and, when asked, enters BIOS admin passwords. The
 * constructor fills the controls from static state kept across instances and from the configured
 * or default folder. Every control change re-runs EnableDisableControls, which ends by calling an
 * optional caller callback. When Go runs, the choices become public properties, a password file
 * may be written into the folder, and GoDownload is set before the window closes, so the caller
 * reads the results after ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using ImageInfo;

namespace ImagePal
{
    /// <summary>
    /// Interaction logic for GetSolutionWnd.xaml
    /// </summary>
    internal partial class GetSolutionWnd : Window
    {
        /// <summary>
        /// Static, so the last radio and checkbox choice carries over to the next dialog opened in
        /// the same process; GoGetSolutions updates both.
        /// </summary>
        private static bool _LastRBDownloadOnly = true;
        private static bool _LastCBExtractFiles = true;

        /// <summary>
        /// These are set only by GoGetSolutions and stay at their initial values if the window
        /// closes another way.
        /// </summary>
        public string DownloadFolder { get; private set; }
        public PasswordBIOSAdmin BIOSAdminPassword { get; private set; }
        public Solutions.JobOperation JobOperation { get; private set; }
        public bool GoDownload { get; private set; }
        public bool AllowInstall { get; private set; }
        public PasswordBIOSAdmin.Usage BIOSAdminPasswordUsage { get; private set; }
        public EnableDisableControlsDelegate EnableDisableControlsCallback { get; private set; }

        /// <summary>
        /// Order matters: tbDownloadFolder.Text and the callback must be set before
        /// EnableDisableControls, because it enables btGo from the text and then invokes the
        /// callback.
        /// </summary>
        public GetSolutionWnd(string downloadPath, bool allowInstall, PasswordBIOSAdmin.Usage biosAdminPasswordUsage, EnableDisableControlsDelegate enableDisableControlsCallback)
        {
            InitializeComponent();

            // Default; GoGetSolutions replaces it from the controls.
            this.JobOperation = Solutions.JobOperation.DownloadAndExtract;
            this.AllowInstall = allowInstall;
            this.BIOSAdminPasswordUsage = biosAdminPasswordUsage;
            this.GoDownload = false;
            this.rbDownloadOnly.IsChecked = _LastRBDownloadOnly;
            this.cbExtractFiles.IsChecked = _LastCBExtractFiles;
            // Checks rbInstall explicitly when the remembered choice was install, since clearing
            // rbDownloadOnly alone would leave neither button checked.
            if (!_LastRBDownloadOnly)
            {
                this.rbInstall.IsChecked = true;
            }

            if (!CfgSettings.Default.IsDownloadFolderFromCmdLine)   // If the Download folder was not supplied in the cmd line...
            {                                                       // ... use the user's Downloads folder, if set. Else use the common application data folder.
                // Registry.GetValue returns null if the key is absent and the given empty default
                // if the value is missing; the check below covers both.
                downloadPath = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}", string.Empty);
                if (string.IsNullOrEmpty(downloadPath))
                {
                    downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"IXVEVO\IXVEVO Image Assistant");
                }
                
                // The product name is appended to either fallback folder but not to a folder given
                // on the command line.
                downloadPath = Path.Combine(downloadPath, CfgSettings.Default.CurrentProductName);
            }
            this.tbDownloadFolder.Text = downloadPath;

            this.EnableDisableControlsCallback = enableDisableControlsCallback;

            EnableDisableControls();

            SetupPasswordPrompts();
        }

        /// <summary>
        /// Hides the base method, so the silent path applies only when called through a
        /// GetSolutionWnd reference. In silent mode the remembered choices and the initial folder
        /// are accepted without showing the window, and true is returned.
        /// </summary>
        public new bool? ShowDialog()
        {
            if (Properties.Settings.Default.Silent)
            {
                this.GoGetSolutions(null, null);
                return true;
            }
            else
            {
                return base.ShowDialog();
            }
        }

        private void BrowseDownloadFolder(object sender, RoutedEventArgs e)
        {
            // An empty result, as from a cancelled dialog, leaves the current folder unchanged.
            string saveFolder = ImageInfo.FileDialog.GetSaveFolder(HPIAResources.Strings.SELECT_DOWNLOAD_FOLDER);
            if (!string.IsNullOrEmpty(saveFolder))
            {
                this.tbDownloadFolder.Text = saveFolder;
            }
        }

        /// <summary>
        /// Recomputes control state from scratch each time, so any event can call it.
        /// </summary>
        private void EnableDisableControls()
        {
            // Without install permission, download-only is forced, whatever choice was remembered.
            if (!this.AllowInstall)
            {
                this.rbDownloadOnly.IsChecked = true;
            }
            // Extraction applies only to download-only.
            this.cbExtractFiles.IsEnabled = this.rbDownloadOnly.IsChecked.Value;


            this.gdInstall.Visibility = Visibility.Visible;
            this.imgInstallTip.Visibility = Visibility.Collapsed;
            this.rbInstall.IsEnabled = this.AllowInstall;
            if (!this.rbInstall.IsEnabled)
            {
                this.tbInstallTip.Text = HPIAResources.Strings.INSTALL_SOFTPAQS_TOOLTIP2;
            }
            else
            {
                this.tbInstallTip.Text = HPIAResources.Strings.INSTALL_SOFTPAQS_SSM_TOOLTIP;
                this.imgInstallTip.Visibility = Visibility.Visible;
            }

            // Go stays disabled until the folder has non-whitespace text.
            this.btGo.IsEnabled = (!string.IsNullOrWhiteSpace(this.tbDownloadFolder.Text));

            // Runs last so the caller sees, and may override, the state set above.
            if (this.EnableDisableControlsCallback != null)
            {
                this.EnableDisableControlsCallback(this);
            }
        }

        /// <summary>
        /// Example: download-only checked and extract unchecked gives DownloadOnly; the same with
        /// extract checked gives DownloadAndExtract; install checked ignores the checkbox.
        /// </summary>
        private void GoGetSolutions(object sender, RoutedEventArgs e)
        {
            if (this.rbDownloadOnly.IsChecked.Value)   // Download only
            {
                this.JobOperation = Solutions.JobOperation.DownloadOnly;
                if (this.cbExtractFiles.IsChecked.Value)
                {
                    this.JobOperation = Solutions.JobOperation.DownloadAndExtract;
                }
            }
            else
            {
                this.JobOperation = Solutions.JobOperation.DownloadAndInstall;
            }

            _LastRBDownloadOnly = this.rbDownloadOnly.IsChecked.Value;
            _LastCBExtractFiles = this.cbExtractFiles.IsChecked.Value;

            // Trimmed here so the value saved and used for the password file has no surrounding
            // spaces.
            this.DownloadFolder = this.tbDownloadFolder.Text.Trim();


            // Which password boxes are read for each usage must match which boxes
            // SetupPasswordPrompts shows. Use reads the current box, Set the new box, and Change
            // both.
            if (this.BIOSAdminPasswordUsage != PasswordBIOSAdmin.Usage.None)
            {
                if (this.BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Use)
                {
                    this.BIOSAdminPassword = new PasswordBIOSAdmin(PasswordBIOSAdmin.Usage.Use, this.tbBIOSAdminCurrentPassword.SecurePassword, null);
                }
                else if (this.BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set)
                {
                    this.BIOSAdminPassword = new PasswordBIOSAdmin(PasswordBIOSAdmin.Usage.Set, null, this.tbBIOSAdminNewPassword.SecurePassword);
                }
                else if (this.BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Change)
                {
                    this.BIOSAdminPassword = new PasswordBIOSAdmin(PasswordBIOSAdmin.Usage.Change, this.tbBIOSAdminCurrentPassword.SecurePassword, this.tbBIOSAdminNewPassword.SecurePassword);
                }
                // Created first because the password file is written into this folder;
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(this.DownloadFolder);
                this.BIOSAdminPassword.CreatePasswordFile(this.DownloadFolder, AppParam.IPC, Properties.Settings.Default.BIOSPwdFile);
            }

            // Set before Close so a caller inspecting GoDownload after the dialog ends sees true
            // only for this path.
            this.GoDownload = true;
            this.Close();
        }


        private void SetupPasswordPrompts()
        {
            // Returns early if either password box is null, leaving the password group as defined
            // in markup.
            if ((this.tbBIOSAdminCurrentPassword is null) || (this.tbBIOSAdminNewPassword is null)) return;

            this.gbBIOSAdminPassword.Visibility = this.BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.None ? Visibility.Collapsed : Visibility.Visible;
            // Both grids are hidden first, so each usage below shows only the boxes GoGetSolutions
            // will read.
            this.gdBIOSAdminCurrentPassword.Visibility = Visibility.Collapsed;
            this.gdBIOSAdminNewPassword.Visibility = Visibility.Collapsed;
            if (this.BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Use) // Use the current BIOS password
            {
                this.gdBIOSAdminCurrentPassword.Visibility = Visibility.Visible;
            }
            else if (this.BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set) // Set a first BIOS password
            {
                this.gdBIOSAdminNewPassword.Visibility = Visibility.Visible;
            }
            else if (this.BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Change) // Change the BIOS password
            {
                this.gdBIOSAdminCurrentPassword.Visibility = Visibility.Visible;
                this.gdBIOSAdminNewPassword.Visibility = Visibility.Visible;
            }

            // Re-run so the caller's callback sees the new password layout.
            EnableDisableControls();
        }
        /// <summary>
        /// The remaining handlers only recompute control state, giving the callback a chance to
        /// react to each change, such as password edits.
        /// </summary>
        private void RadioButtonClick(object sender, RoutedEventArgs e)
        {
            this.EnableDisableControls();
        }

        private void DownloadFolderTextChanged(object sender, TextChangedEventArgs e)
        {
            this.EnableDisableControls();
        }

        private void BIOSAdminCurrentPasswordChanged(object sender, EventArgs e)
        {
            this.EnableDisableControls();
        }

        private void BIOSAdminNewPasswordChanged(object sender, EventArgs e)
        {
            this.EnableDisableControls();
        }

        /// <summary>
        /// Receives the dialog itself, so the callback can read or change its controls.
        /// </summary>
        public delegate void EnableDisableControlsDelegate(GetSolutionWnd solWnd);
    }
}
