/*
 * View-model for a dialog where the user picks a job operation, a download folder and any BIOS
 * admin passwords before a download starts. Initialize sets the option flags and password prompts,
 * and each option setter updates JobOperation as it changes. Password-change commands store the
 * SecureString from a PasswordTextBox, and the folder setter re-evaluates OkCommandCanExecute on
 * every assignment. OnOk trims the folder, builds the PasswordBIOSAdmin object, sets GoDownload
 * and sends a close message through the MvvmLight Messenger. The migrate-OS subclass forces
 * download-and-extract and also requires every needed password before OK is enabled.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Security;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;

namespace ImagePal.ViewModel
{
    public class GetSolutionBaseViewModel : ViewModelBase
    {
        /// <summary>
        /// Sent as the Messenger token in OnOk, so only recipients registered with this same object
        /// receive the close notification.
        /// </summary>
        public static readonly object CloseWindowNotificationToken = new object();

        private string _downloadFolder;
        private string _installTip;
        private bool _isDownloadOnly;
        private bool _isDownloadAndExtract;
        private bool _isDownloadAndInstall;
        private bool _isUpdateCva;
        private bool _isCreateDriverPack;
        private bool _isBiosPasswordNeeded;
        private bool _isBiosAdminCurrentPasswordNeeded;
        private bool _isBiosAdminNewPasswordNeeded;
        private bool _okCommandCanExecute = true;
        private bool _isDownloadOnlyEnabled = true;
        private bool _isDownloadAndExtractEnabled = true;
        private bool _isDownloadAndInstallEnabled = true;
        private bool _isCreateDriverPackEnabled = true;

        /// <summary>
        /// Holds the operation of whichever option flag was last set to true. Clearing a flag
        /// leaves it unchanged, except in the DownloadAndExtract fallback in IsDownloadAndExtract.
        /// </summary>
        public ImageInfo.Solutions.JobOperation JobOperation { get; private set; }

        public bool AllowInstall { get; private set; }

        /// <summary>
        /// Becomes true only in OnOk and is reset to false by the first Initialize overload.
        /// </summary>
        public bool GoDownload { get; private set; }

        public ImageInfo.PasswordBIOSAdmin.Usage BIOSAdminPasswordUsage { get; private set; }

        public ImageInfo.PasswordBIOSAdmin BIOSAdminPassword { get; private set; }

        public SecureString BiosAdminCurrentPassword { get; private set; }

        public SecureString BiosAdminNewPassword { get; private set; }

        public ICommand OkCommand { get; }

        public ICommand BrowseDownloadFolderCommand { get; }

        public ICommand DownloadFolderChangedCommand { get; }

        public ICommand BiosAdminCurrentPasswordChangedCommand { get; }

        public ICommand BiosAdminNewPasswordChangedCommand { get; }

        public GetSolutionBaseViewModel()
        {
            // The false argument is MvvmLight's keepTargetAlive flag. None of these commands is
            // given a can-execute predicate.
            OkCommand = new RelayCommand(OnOk, false);
            BrowseDownloadFolderCommand = new RelayCommand(OnBrowseDownloadFolder, false);
            DownloadFolderChangedCommand = new RelayCommand<string>(OnDownloadFolderChanged, false);
            InstallTip = Strings.INSTALL_SOFTPAQS_SSM_TOOLTIP;
            BiosAdminCurrentPasswordChangedCommand = new RelayCommand<PasswordTextBox>(OnBiosAdminCurrentPasswordChanged, false);
            BiosAdminNewPasswordChangedCommand = new RelayCommand<PasswordTextBox>(OnBiosAdminNewPasswordChanged, false);
        }

        /// <summary>
        /// Clears any previously captured passwords and reconfigures the prompts for a new run.
        /// Assigning IsDownloadAndInstallEnabled here also switches InstallTip through that
        /// property's setter. The existing BIOSAdminPassword object is not disposed here; that
        /// happens in SetupBiosAdminPasswords.
        /// </summary>
        public virtual void Initialize(bool allowInstall, ImageInfo.PasswordBIOSAdmin.Usage biosAdminPasswordUsage)
        {
            AllowInstall = allowInstall;
            IsDownloadAndInstallEnabled = allowInstall;
            BiosAdminCurrentPassword = null;
            BiosAdminNewPassword = null;
            SetupPasswordPrompts(biosAdminPasswordUsage);
            GoDownload = false;
        }

        /// <summary>
        /// Sets IsBiosPasswordNeeded directly without touching BIOSAdminPasswordUsage or the
        /// current/new prompt flags. The order of assignments matters. For DownloadAndExtract,
        /// IsDownloadOnly is set first, so the later IsDownloadAndExtract = true leaves
        /// JobOperation at DownloadAndExtract. Flags not named in a case keep their values, and
        /// operations with no case change nothing here.
        /// </summary>
        public virtual void Initialize(ImageInfo.Solutions.JobOperation jobOperation, bool biosAdminPasswordRequired)
        {
            IsBiosPasswordNeeded = biosAdminPasswordRequired;
            switch (jobOperation)
            {
                case ImageInfo.Solutions.JobOperation.DownloadOnly:
                    IsDownloadOnly = true;
                    IsDownloadAndExtract = false;
                    break;
                case ImageInfo.Solutions.JobOperation.DownloadAndExtract:
                    IsDownloadOnly = true;
                    IsDownloadAndExtract = true;
                    break;
                case ImageInfo.Solutions.JobOperation.DownloadAndInstall:
                    IsDownloadAndExtract = false;
                    IsDownloadAndInstall = true;
                    break;
                case ImageInfo.Solutions.JobOperation.UpdateCVA:
                    IsUpdateCva = true;
                    break;
            }
        }

        protected void SetupPasswordPrompts(ImageInfo.PasswordBIOSAdmin.Usage biosAdminPasswordUsage)
        {
            BIOSAdminPasswordUsage = biosAdminPasswordUsage;
            // Any usage other than None shows the password area; the switch then picks which of
            // the two fields appear.
            IsBiosPasswordNeeded = BIOSAdminPasswordUsage != ImageInfo.PasswordBIOSAdmin.Usage.None;
            switch (BIOSAdminPasswordUsage)
            {
                case ImageInfo.PasswordBIOSAdmin.Usage.Use:
                    IsBiosAdminCurrentPasswordNeeded = true;
                    IsBiosAdminNewPasswordNeeded = false;
                    break;
                case ImageInfo.PasswordBIOSAdmin.Usage.Set:
                    IsBiosAdminNewPasswordNeeded = true;
                    IsBiosAdminCurrentPasswordNeeded = false;
                    break;
                case ImageInfo.PasswordBIOSAdmin.Usage.Change:
                    IsBiosAdminCurrentPasswordNeeded = true;
                    IsBiosAdminNewPasswordNeeded = true;
                    break;
                default:
                    IsBiosAdminCurrentPasswordNeeded = false;
                    IsBiosAdminNewPasswordNeeded = false;
                    break;
            }
        }

        protected string DownloadFolderDefault()
        {
            // Produces the shell download folder with a subfolder named after the configured
            // current product name.
            return Path.Combine(ImageInfo.FileDialog.ShellDownloadFolder, CfgSettings.Default.CurrentProductName);
        }

        /// <summary>
        /// Returns early for Usage.None, which leaves any existing BIOSAdminPassword in place. For
        /// other usages it disposes the previous object before building a new one. Each usage
        /// receives only the passwords it needs, and the unused one is passed as null.
        /// </summary>
        public void SetupBiosAdminPasswords(SecureString currentPwd, SecureString newPwd, bool createPwdFiles = false)
        {
            if (BIOSAdminPasswordUsage == ImageInfo.PasswordBIOSAdmin.Usage.None)
            {
                return;
            }

            BIOSAdminPassword?.Dispose();
            BIOSAdminPassword = null;

            switch (BIOSAdminPasswordUsage)
            {
                case ImageInfo.PasswordBIOSAdmin.Usage.Use:
                    BIOSAdminPassword = new ImageInfo.PasswordBIOSAdmin(ImageInfo.PasswordBIOSAdmin.Usage.Use, currentPwd, null);
                    break;
                case ImageInfo.PasswordBIOSAdmin.Usage.Set:
                    BIOSAdminPassword = new ImageInfo.PasswordBIOSAdmin(ImageInfo.PasswordBIOSAdmin.Usage.Set, null, newPwd);
                    break;
                case ImageInfo.PasswordBIOSAdmin.Usage.Change:
                    BIOSAdminPassword = new ImageInfo.PasswordBIOSAdmin(ImageInfo.PasswordBIOSAdmin.Usage.Change, currentPwd, newPwd);
                    break;
            }

            if (createPwdFiles)
            {
                // CreateDirectory does nothing if the folder already exists. DownloadFolder must
                // be non-null here or the call throws.
                Directory.CreateDirectory(DownloadFolder);
                BIOSAdminPassword?.CreatePasswordFile(DownloadFolder, AppParam.IPC, null);
            }
        }

        /// <summary>
        /// DownloadFolder must already be non-null, because Trim is called on it. Writing the
        /// trimmed value back goes through the setter, so the OK state is recomputed. Password
        /// files are not written at this point. GoDownload is set before the close message is sent,
        /// so handlers already see true.
        /// </summary>
        protected virtual void OnOk()
        {
            DownloadFolder = DownloadFolder.Trim();
            SetupBiosAdminPasswords(BiosAdminCurrentPassword, BiosAdminNewPassword, false);
            GoDownload = true;
            Messenger.Default.Send(this, CloseWindowNotificationToken);
        }

        protected virtual void OnBrowseDownloadFolder()
        {
            string folder = ImageInfo.FileDialog.GetSaveFolder(Strings.SELECT_DOWNLOAD_FOLDER);
            // A cancelled or empty selection leaves the current folder unchanged.
            if (!string.IsNullOrEmpty(folder))
            {
                DownloadFolder = folder;
            }
        }

        protected virtual void OnDownloadFolderChanged(string newString)
        {
            // Whitespace-only text such as "   " counts as no folder and disables OK.
            OkCommandCanExecute = !string.IsNullOrWhiteSpace(newString);
        }

        /// <summary>
        /// The base class reacts only to the install option. Checking it disables
        /// download-and-extract, and unchecking it re-enables that option. Calls for the other
        /// operations do nothing here.
        /// </summary>
        protected virtual void OnDownloadExtractInstallChanged(ImageInfo.Solutions.JobOperation jobOperation)
        {
            if (jobOperation == ImageInfo.Solutions.JobOperation.DownloadAndInstall)
            {
                IsDownloadAndExtractEnabled = !IsDownloadAndInstall;
            }
        }

        protected virtual void OnBiosAdminCurrentPasswordChanged(PasswordTextBox ptb)
        {
            // Stores whatever SecurePassword returns. It is read later by OnOk and by the
            // subclass's OK check.
            BiosAdminCurrentPassword = ptb.SecurePassword;
        }

        protected virtual void OnBiosAdminNewPasswordChanged(PasswordTextBox ptb)
        {
            BiosAdminNewPassword = ptb.SecurePassword;
        }

        public string DownloadFolder
        {
            get { return _downloadFolder; }
            set
            {
                // OnDownloadFolderChanged runs even when Set finds the value unchanged, so every
                // assignment re-checks OK.
                Set(() => DownloadFolder, ref _downloadFolder, value);
                OnDownloadFolderChanged(_downloadFolder);
            }
        }

        public string InstallTip
        {
            get { return _installTip; }
            private set { Set(() => InstallTip, ref _installTip, value); }
        }

        public bool OkCommandCanExecute
        {
            get { return _okCommandCanExecute; }
            protected set { Set(() => OkCommandCanExecute, ref _okCommandCanExecute, value); }
        }

        public bool IsDownloadOnly
        {
            get { return _isDownloadOnly; }
            set
            {
                Set(() => IsDownloadOnly, ref _isDownloadOnly, value);
                if (_isDownloadOnly)
                {
                    JobOperation = ImageInfo.Solutions.JobOperation.DownloadOnly;
                }
                OnDownloadExtractInstallChanged(ImageInfo.Solutions.JobOperation.DownloadOnly);
            }
        }

        /// <summary>
        /// When this is cleared, JobOperation falls back to DownloadOnly only if it was
        /// DownloadAndExtract and download-only is still checked. For example, with IsDownloadOnly
        /// true, unchecking extract turns DownloadAndExtract into DownloadOnly. With IsDownloadOnly
        /// false, the operation stays DownloadAndExtract.
        /// </summary>
        public bool IsDownloadAndExtract
        {
            get { return _isDownloadAndExtract; }
            set
            {
                Set(() => IsDownloadAndExtract, ref _isDownloadAndExtract, value);
                if (_isDownloadAndExtract)
                {
                    JobOperation = ImageInfo.Solutions.JobOperation.DownloadAndExtract;
                }
                else if (JobOperation == ImageInfo.Solutions.JobOperation.DownloadAndExtract && IsDownloadOnly)
                {
                    JobOperation = ImageInfo.Solutions.JobOperation.DownloadOnly;
                }
                OnDownloadExtractInstallChanged(ImageInfo.Solutions.JobOperation.DownloadAndExtract);
            }
        }

        public bool IsDownloadAndInstall
        {
            get { return _isDownloadAndInstall; }
            set
            {
                Set(() => IsDownloadAndInstall, ref _isDownloadAndInstall, value);
                if (_isDownloadAndInstall)
                {
                    JobOperation = ImageInfo.Solutions.JobOperation.DownloadAndInstall;
                }
                OnDownloadExtractInstallChanged(ImageInfo.Solutions.JobOperation.DownloadAndInstall);
            }
        }

        public bool IsUpdateCva
        {
            get { return _isUpdateCva; }
            set
            {
                Set(() => IsUpdateCva, ref _isUpdateCva, value);
                if (_isUpdateCva)
                {
                    JobOperation = ImageInfo.Solutions.JobOperation.UpdateCVA;
                }
            }
        }

        /// <summary>
        /// Creating a driver pack is recorded as the DownloadAndExtract operation, and no other
        /// operation value is involved.
        /// </summary>
        public bool IsCreateDriverPack
        {
            get { return _isCreateDriverPack; }
            set
            {
                Set(() => IsCreateDriverPack, ref _isCreateDriverPack, value);
                if (_isCreateDriverPack)
                {
                    JobOperation = ImageInfo.Solutions.JobOperation.DownloadAndExtract;
                }
            }
        }

        public bool IsDownloadOnlyEnabled
        {
            get { return _isDownloadOnlyEnabled; }
            protected set { Set(() => IsDownloadOnlyEnabled, ref _isDownloadOnlyEnabled, value); }
        }

        public bool IsDownloadAndExtractEnabled
        {
            get { return _isDownloadAndExtractEnabled; }
            protected set { Set(() => IsDownloadAndExtractEnabled, ref _isDownloadAndExtractEnabled, value); }
        }

        public bool IsDownloadAndInstallEnabled
        {
            get { return _isDownloadAndInstallEnabled; }
            protected set
            {
                Set(() => IsDownloadAndInstallEnabled, ref _isDownloadAndInstallEnabled, value);
                // Recomputed on every assignment, including when the value does not change. This
                // keeps the tooltip matched to whether the install option is available.
                InstallTip = _isDownloadAndInstallEnabled ? Strings.INSTALL_SOFTPAQS_SSM_TOOLTIP : Strings.INSTALL_SOFTPAQS_TOOLTIP2;
            }
        }

        public bool IsCreateDriverPackEnabled
        {
            get { return _isCreateDriverPackEnabled; }
            protected set { Set(() => IsCreateDriverPackEnabled, ref _isCreateDriverPackEnabled, value); }
        }

        public bool IsBiosPasswordNeeded
        {
            get { return _isBiosPasswordNeeded; }
            private set { Set(() => IsBiosPasswordNeeded, ref _isBiosPasswordNeeded, value); }
        }

        public bool IsBiosAdminCurrentPasswordNeeded
        {
            get { return _isBiosAdminCurrentPasswordNeeded; }
            private set { Set(() => IsBiosAdminCurrentPasswordNeeded, ref _isBiosAdminCurrentPasswordNeeded, value); }
        }

        public bool IsBiosAdminNewPasswordNeeded
        {
            get { return _isBiosAdminNewPasswordNeeded; }
            private set { Set(() => IsBiosAdminNewPasswordNeeded, ref _isBiosAdminNewPasswordNeeded, value); }
        }
    }

    /// <summary>
    /// Variant for OS migration: install is never allowed, download and extract are always
    /// selected, and OK also depends on the required passwords being entered.
    /// </summary>
    public class GetSolutionMigrateOsViewModel : GetSolutionBaseViewModel
    {
        /// <summary>
        /// base.Initialize runs first so the password fields are cleared and the prompt flags are
        /// set before SetOkCanExecute reads them. A supplied path is kept only when the folder came
        /// from the command line; otherwise the default folder replaces it. The DownloadFolder
        /// assignment already re-checks OK through the override, and the last call repeats the
        /// check using the stored folder.
        /// </summary>
        public void Initialize(ImageInfo.PasswordBIOSAdmin.Usage biosAdminPasswordUsage, string downloadPath)
        {
            base.Initialize(false, biosAdminPasswordUsage);
            IsDownloadOnly = true;
            IsDownloadAndExtract = true;
            if (!CfgSettings.Default.IsDownloadFolderFromCmdLine)
            {
                downloadPath = DownloadFolderDefault();
            }
            DownloadFolder = downloadPath;
            SetOkCanExecute(null);
        }

        /// <summary>
        /// Replaces the base folder-only rule, so a folder change also takes the password
        /// requirements into account.
        /// </summary>
        protected override void OnDownloadFolderChanged(string newString)
        {
            SetOkCanExecute(newString);
        }

        protected override void OnBiosAdminCurrentPasswordChanged(PasswordTextBox ptb)
        {
            // The password is stored first so that the check that follows sees the new value.
            base.OnBiosAdminCurrentPasswordChanged(ptb);
            SetOkCanExecute(null);
        }

        protected override void OnBiosAdminNewPasswordChanged(PasswordTextBox ptb)
        {
            base.OnBiosAdminNewPasswordChanged(ptb);
            SetOkCanExecute(null);
        }

        /// <summary>
        /// A null argument falls back to the stored DownloadFolder, but an empty string is used as
        /// given and counts as no folder. Example: with usage Change, folder "C:\x", a 3-character
        /// current password and no new password, hasNewPassword is false and OK is disabled. With
        /// usage None, both prompt flags are false and only the folder decides.
        /// </summary>
        private void SetOkCanExecute(string newDownloadFolder = null)
        {
            bool hasFolder = !string.IsNullOrWhiteSpace(newDownloadFolder ?? DownloadFolder);
            bool hasCurrentPassword = !IsBiosAdminCurrentPasswordNeeded
                || (BiosAdminCurrentPassword != null && BiosAdminCurrentPassword.Length > 0);
            bool hasNewPassword = !IsBiosAdminNewPasswordNeeded
                || (BiosAdminNewPassword != null && BiosAdminNewPassword.Length > 0);
            OkCommandCanExecute = hasFolder && hasCurrentPassword && hasNewPassword;
        }
    }
}
