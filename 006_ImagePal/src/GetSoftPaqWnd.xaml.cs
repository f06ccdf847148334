using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace ImagePal
{
    /// <summary>
    /// wrapper class for dialog
    /// </summary>
    public partial class GetSoftPaqWnd : Window
    {
        // remember the download option between instances
        static private bool _LastRBDownloadOnly = true;
        /// <summary>
        /// Static, so it lasts for the process and is shared by all instances. It is not written to
        /// settings.
        /// </summary>
        static private string _LastDownloadFolder = null;

        public string DownloadFolder { get; private set; }

        public ImageInfo.PasswordBIOSAdmin BIOSAdminPassword { get; private set; }

        public ImageInfo.Solutions.JobOperation JobOperation { get; private set; }

        public bool GoDownload { get; private set; }

        public bool AllowInstall { get; private set; }

        public ImageInfo.PasswordBIOSAdmin.Usage BIOSAdminPasswordUsage { get; private set; }


        public delegate void EnableDisableControlsDelegate(GetSoftPaqWnd solWnd);
        public EnableDisableControlsDelegate EnableDisableControlsCallback { get; private set; }

        public GetSoftPaqWnd(string downloadSubFolderName, bool allowInstall, 
            ImageInfo.PasswordBIOSAdmin.Usage biosAdminPasswordUsage, EnableDisableControlsDelegate enableDisableControlsCallback, int dpbDriverCount )
        {
            AllowInstall = allowInstall;
            this.InitializeComponent();
            EnableDisableControlsCallback = enableDisableControlsCallback;

            ViewModel.ViewModelLocator vml = new ViewModel.ViewModelLocator();
            this.DataContext = vml.GetSoftPaqWndViewModel;
            
            vml.GetSoftPaqWndViewModel.Initialize(downloadSubFolderName, allowInstall, biosAdminPasswordUsage, dpbDriverCount);
         
            // Stays false unless Go completes, so callers can tell Go apart from a plain close.
            GoDownload = false;

            // cleanup on close
            this.Closed += GetSoftPaqWnd_Closed;
        }

        private void GetSoftPaqWnd_Closed(object sender, EventArgs e)
        {
            // remove context 
            this.DataContext = null;
        }

        ~GetSoftPaqWnd() { }

        /// <summary>
        /// This constructor seeds DownloadFolder from settings. Unlike the other constructor it
        /// does not hook Closed, so the DataContext is kept after the window closes.
        /// </summary>
        public GetSoftPaqWnd(int dpbDriverCount)
        {
            this.InitializeComponent();

            ViewModel.ViewModelLocator vml = new ViewModel.ViewModelLocator();
            this.DataContext = vml.GetSoftPaqWndViewModel;
            DownloadFolder = ImagePal.Properties.Settings.Default.DownloadFolder;
            vml.GetSoftPaqWndViewModel.InitializeForDriverPack(dpbDriverCount); 
            GoDownload = false;
        }

        /// <summary>
        /// This hides Window.ShowDialog rather than overriding it, so only calls typed as
        /// GetSoftPaqWnd reach the silent path. In silent mode AppParam.Action overwrites the
        /// operation taken from the radio buttons, so that assignment must come after
        /// GoGetSolutions.
        /// </summary>
        public Nullable<bool> ShowDialog()
        {
            if (ImagePal.Properties.Settings.Default.Silent)
            {
                GoGetSolutions(null, null);
                this.JobOperation = AppParam.Action;
                return true;
            }
            else
            {
                return base.ShowDialog();
            }
        }

        // Let user browse to new download folder
        private void BrowseDownloadFolder(object sender, RoutedEventArgs e)
        {
            // A null or empty result leaves the current text unchanged.
            string folder = ImageInfo.FileDialog.GetSaveFolder(HPIAResources.Strings.SELECT_DOWNLOAD_FOLDER);
            if (!String.IsNullOrEmpty(folder))
            {
                tbDownloadFolder.Text = folder;
            }
        }  // BrowseDownloadFolder

        // Update GoDownload button to enable/disable depending on data selection
        // Re-evaluate SoftPaqInstallBehavior radio button selections
        // Only enable Install and Extract operations if install is allowed
        private void EnableDisableControls()
        {
            // don't permit SoftPaq extraction and installation unless install is allowed
            // SoftPaqs will then always be set to download only
            if (!AllowInstall)
            {
                // Checking download only unchecks the other buttons in the Operation group, so Go
                // then yields Download.
                rbDownloadOnly.IsChecked = true;
            }

            // Re-evaluate download Go button
            btGo.IsEnabled = !String.IsNullOrWhiteSpace(tbDownloadFolder.Text);

            // The callback runs last so it can override the button state set above.
            if (EnableDisableControlsCallback != null)
            {
                // additional control dispositions
                EnableDisableControlsCallback(this);
            }
        } // EnableDisableControls

        // Re-calculate enabling controls when a RadioButton changes state
        private void RadioButtonClick(object sender, RoutedEventArgs e)
        {
            // re-evaluate control state
            EnableDisableControls();
        } // RadioButtonClick

        // Convert Child control selections and input into back-end information and close dialog
        private void GoGetSolutions(object sender, RoutedEventArgs e)
        {
            // Order matters: download only wins, and while tbCreateDriverPack is visible any other
            // choice, Install included, becomes Extract. IsChecked is bool?, so the cast throws if
            // it is ever null.
            if ((bool)(rbDownloadOnly.IsChecked))
            {
                JobOperation = ImageInfo.Solutions.JobOperation.DownloadOnly;
            }
            else if (rbExtract.IsChecked == true || tbCreateDriverPack.Visibility == Visibility.Visible)
            {
                JobOperation = ImageInfo.Solutions.JobOperation.DownloadAndExtract;
            }
            else
            {
                JobOperation = ImageInfo.Solutions.JobOperation.DownloadAndInstall;
            }

            // Remember download option for this session
            _LastRBDownloadOnly = (bool)rbDownloadOnly.IsChecked;

            // Saved untrimmed, unlike DownloadFolder below.
            _LastDownloadFolder = tbDownloadFolder.Text;

            DownloadFolder = tbDownloadFolder.Text.Trim();
            // With usage None no password object is built and no password file is written.
            if (BIOSAdminPasswordUsage != ImageInfo.PasswordBIOSAdmin.Usage.None)
            {
                if (BIOSAdminPasswordUsage == ImageInfo.PasswordBIOSAdmin.Usage.Use)
                {
                    // Each usage passes only the passwords whose prompts SetupPasswordPrompts
                    // shows: the current one to clear, the new one to set, and both to update.
                    BIOSAdminPassword = new ImageInfo.PasswordBIOSAdmin(BIOSAdminPasswordUsage, tbBIOSAdminCurrentPassword.SecurePassword, null);
                }
                else if (BIOSAdminPasswordUsage == ImageInfo.PasswordBIOSAdmin.Usage.Set)
                {
                    BIOSAdminPassword = new ImageInfo.PasswordBIOSAdmin(BIOSAdminPasswordUsage, null, tbBIOSAdminNewPassword.SecurePassword);
                }
                else if (BIOSAdminPasswordUsage == ImageInfo.PasswordBIOSAdmin.Usage.Change)
                {
                    BIOSAdminPassword = new ImageInfo.PasswordBIOSAdmin(BIOSAdminPasswordUsage, tbBIOSAdminCurrentPassword.SecurePassword, tbBIOSAdminNewPassword.SecurePassword);
                }

                // create folders if not previously created
                Directory.CreateDirectory(DownloadFolder);
                BIOSAdminPassword.CreatePasswordFile(DownloadFolder, AppParam.IPC, null);
            }

            GoDownload = true;
            this.Close();
        }

        // Setup Password prompts
        private void SetupPasswordPrompts()
        {
            // The named elements are null until InitializeComponent has run.
            if (tbBIOSAdminCurrentPassword == null || tbBIOSAdminNewPassword == null)
                return;

            gbBIOSAdminPassword.Visibility = BIOSAdminPasswordUsage == ImageInfo.PasswordBIOSAdmin.Usage.None ? Visibility.Collapsed : Visibility.Visible;

            // Reset both prompts first so a prompt shown for an earlier usage does not stay
            // visible.
            gdBIOSAdminCurrentPassword.Visibility = Visibility.Collapsed;
            gdBIOSAdminNewPassword.Visibility = Visibility.Collapsed;

            if (BIOSAdminPasswordUsage == ImageInfo.PasswordBIOSAdmin.Usage.Use)
            {
                gdBIOSAdminCurrentPassword.Visibility = Visibility.Visible;
            }
            else if (BIOSAdminPasswordUsage == ImageInfo.PasswordBIOSAdmin.Usage.Set)
            {
                gdBIOSAdminNewPassword.Visibility = Visibility.Visible;
            }
            else if (BIOSAdminPasswordUsage == ImageInfo.PasswordBIOSAdmin.Usage.Change)
            {
                gdBIOSAdminCurrentPassword.Visibility = Visibility.Visible;
                gdBIOSAdminNewPassword.Visibility = Visibility.Visible;
            }

            EnableDisableControls();
        } // SetupPasswordPrompts

        // respond to text changed in the download folder, re-evaluate download button state
        private void DownloadFolderTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            EnableDisableControls();
        }

        // respond to UI password change for the current BIOS Administrator password, re-evaluate download button state
        private void BIOSAdminCurrentPasswordChanged(object sender, System.EventArgs e)
        {
            EnableDisableControls();
        }

        // respond to change for the new BIOS Administrator password, re-evaluate download button state
        private void BIOSAdminNewPasswordChanged(object sender, System.EventArgs e)
        {
            EnableDisableControls();
        }
    }
}
