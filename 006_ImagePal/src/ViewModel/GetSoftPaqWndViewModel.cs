/*
 * Backs a dialog that collects how selected Softpaqs are fetched: the download folder, whether to
 * download only, extract, install or build a driver pack in a chosen format, and any BIOS admin
 * passwords. The caller runs Initialize or InitializeForDriverPack before the window is used, and
 * both pick the starting folder, set the mode flags and call SetupPasswordPrompts. The OK command
 * turns the flags into JobOperation, remembers the folder in a static field shared by every
 * instance in the process, may write a password file, sets GoDownload and closes the window. A
 * handler on the application settings keeps DownloadFolder in step with the saved setting until
 * the window is closed or cancelled.
 */
using GalaSoft.MvvmLight;
using ImageInfo;
using ImagePal.Properties;
using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ImageInfo.Solutions;
using HPIAResources;
using CommonServiceLocator;
using System.Collections.ObjectModel;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// The window binds to the four commands and the flag properties. JobOperation, GoDownload,
    /// AllowInstall and BIOSAdminPassword have private setters, so only the methods here fill them.
    /// </summary>
    public class GetSoftPaqWndViewModel : ViewModelBase
    {
        private ObservableCollection<string> listDrivePackTypes;
        /// <summary>
        /// True when no subfolder name is given or the driver pack path is used; it switches Browse
        /// to the settings window and changes the install tooltip.
        /// </summary>
        private bool isCreateDriverPack;
        private bool isdownloadOnly;
        private bool isDownloadAndExtract;
        private bool isdownloadAndInstall;
        private bool isBuildDriverPackEnabled;
        private bool isDownloadAndCreateDriverPack;
        private int listDriverPackIndex;
        private string driverPackType;
        private bool isBiosPasswordNeeded;
        private bool isBiosAdminCurrentPasswordNeeded;
        private bool isBiosAdminNewPasswordNeeded;
        /// <summary>
        /// Set by Initialize and cleared by InitializeForDriverPack; OnOK uses it to strip the
        /// appended subfolder before remembering the folder.
        /// </summary>
        private string subFolderName;
        private string downloadFolder;

        /// <summary>
        /// These statics are shared by every instance and outlive a single dialog, so choices made
        /// on OK carry over to the next dialog in the same process.
        /// </summary>
        private static bool _LastDownloadOnly = false;
        private static bool _LastDownloadAndExtract = true;
        /// <summary>
        /// Null until the first OK; while null or empty, both Initialize methods fall back to the
        /// DownloadFolder setting.
        /// </summary>
        private static string _LastDownloadFolder = null;

        public ICommand OK { get; private set; }
        public ICommand Cancel { get; private set; }
        public ICommand Closing { get; private set; }
        public ICommand BrowseDownloadFolder { get; private set; }
        
        public bool IsCreateDriverPack
        {
            get { return isCreateDriverPack; }
            set
            {
                isCreateDriverPack = value;
                RaisePropertyChanged("IsCreateDriverPack");
            }
        }

        public String DownloadFolder
        {
            get { return downloadFolder; }
            set
            {
                downloadFolder = value;
                RaisePropertyChanged("DownloadFolder");
            }
        }

        /// <summary>
        /// A plain auto-property that raises no change notification; only the two Initialize
        /// methods set it.
        /// </summary>
        public string DownloadAndInstallTip { get; private set; }

 
        public bool IsDownloadOnly
        {
            get { return isdownloadOnly; }
            set
            {
                isdownloadOnly = value;
                RaisePropertyChanged("IsDownloadOnly");
            }
        }
 
        public bool IsDownloadAndExtract
        {
            get { return isDownloadAndExtract; }
            set
            {
                isDownloadAndExtract = value;
                RaisePropertyChanged("IsDownloadAndExtract");
            }
        }

        public bool IsDownloadAndInstall
        {
            get { return isdownloadAndInstall; }
            set
            {
                isdownloadAndInstall = value;
                RaisePropertyChanged("IsDownloadAndInstall");
            }
        }

        public bool IsBuildDriverPackEnabled
        {
            get { return isBuildDriverPackEnabled; }
            set
            {
                isBuildDriverPackEnabled = value;
                RaisePropertyChanged("IsBuildDriverPackEnabled");
            }

        }

        public bool IsDownloadAndCreateDriverPack
        {
            get { return isDownloadAndCreateDriverPack; }
            set
            {
                isDownloadAndCreateDriverPack = value;
                RaisePropertyChanged("IsDownloadAndCreateDriverPack");
            }
        }
       
        #region DriverPack
        public ObservableCollection<string> ListDriverPackTypes
        {
            // The list is built lazily on first read; the setter replaces it and notifies the
            // view.
            get { return listDrivePackTypes ?? (listDrivePackTypes = InitializeListOfDriverPackFormats()); }
            set
            {
                listDrivePackTypes = value;
                RaisePropertyChanged("ListDriverPackTypes");
            }
        }

        /// <summary>
        /// Index into ListDriverPackTypes; both Initialize methods reset it to 0, the ZIP entry.
        /// </summary>
        public int CBDriverPackTypeIndex
        {
            get { return listDriverPackIndex; }
            set
            {
                listDriverPackIndex = value;
  
                RaisePropertyChanged("ListDriverPackIndex");
            }
        }

        public string DriverPackType
        {
            get { return driverPackType; }
            set
            {
                driverPackType = value;
                RaisePropertyChanged("DriverPackType");
            }
        }
        
        /// <summary>
        /// Plain auto-properties with no change notification; DriverPackInfo is filled by both
        /// Initialize methods.
        /// </summary>
        public string DriverPackName { get; set; }
        public string DriverPackInfo { get; set; }
        
        #endregion
  
        #region BIOS

        public bool IsBiosPasswordNeeded
        {
            get { return isBiosPasswordNeeded; }
            set
            {
                isBiosPasswordNeeded = value;
                RaisePropertyChanged("IsBiosPasswordNeeded");
            }
        }

        public bool IsBiosAdminCurrentPasswordNeeded 
        {
            get { return isBiosAdminCurrentPasswordNeeded; }
            set
            {
                isBiosAdminCurrentPasswordNeeded = value;
                RaisePropertyChanged("IsBiosAdminCurrentPasswordNeeded");
            }
        }
        

        public bool IsBiosAdminNewPasswordNeeded 
        {
            get { return isBiosAdminNewPasswordNeeded; }
            set
            {
                isBiosAdminNewPasswordNeeded = value;
                RaisePropertyChanged("IsBiosAdminNewPasswordNeeded");
            }
        }

        /// <summary>
        /// Built by OnOK from the usage and the two SecureString values; it stays null while the
        /// usage is None.
        /// </summary>
        public PasswordBIOSAdmin BIOSAdminPassword { get; private set; }

        public SecureString BIOSAdminCurrentPassword { get; private set; }

        public SecureString BIOSAdminNewPassword { get; private set; }
        #endregion

        /// <summary>
        /// Meaningful only after OK; if no mode flag is true at that point, it keeps whatever value
        /// it held before.
        /// </summary>
        public JobOperation JobOperation { get; private set; }
        public bool AllowInstall { get; private set; }
        public PasswordBIOSAdmin.Usage BIOSAdminPasswordUsage { get; private set; }

        /// <summary>
        /// Becomes true only in OnOK, so after the window closes it tells an OK apart from Cancel
        /// or the close button.
        /// </summary>
        public bool GoDownload { get; private set; }
        public delegate void EnableDisableControlsDelegate(GetSoftPaqWnd solWnd);
        public EnableDisableControlsDelegate EnableDisableControlsCallback { get; private set; }

        public GetSoftPaqWndViewModel()
        {
            // The OK and Cancel handlers take the window as their parameter, and Closing receives
            // the window's CancelEventArgs.
            OK = new GalaSoft.MvvmLight.Command.RelayCommand<object>(OnOK);
            Cancel = new GalaSoft.MvvmLight.Command.RelayCommand<object>(OnCancel);
            Closing = new GalaSoft.MvvmLight.Command.RelayCommand<CancelEventArgs>(OnClosing);
            BrowseDownloadFolder = new GalaSoft.MvvmLight.Command.RelayCommand(OnBrowseDownloadFolder);

            // Settings.Default is static, so this subscription keeps the instance reachable until
            // one of the close paths removes the handler.
            Properties.Settings.Default.PropertyChanged += OnPropertiesSettingsChanged;
        }

        // Handler to update the textblock with selected folder path
        private void OnPropertiesSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any settings change, not only the folder, replaces DownloadFolder with the saved
            // setting, which drops a subfolder that Initialize appended.
            this.DownloadFolder = Settings.Default.DownloadFolder;
            RaisePropertyChanged("DownloadFolder");
        }

        public string DownloadPreviewText 
        {
            get
            {
                // Resolved through the service locator on every read, so the text reflects the
                // shared settings view model at that moment.
                return ServiceLocator.Current.GetInstance<CfgSettingsDownloadViewModel>().PreviewText; 
            }
        }

        public string UnpackPreviewText 
        {
            get
            {
                return ServiceLocator.Current.GetInstance<CfgSettingsUnpackViewModel>().PreviewText;
            }
        }

        /// <summary>
        /// Sets up the download-and-install path: an empty subfolder name puts the dialog in driver
        /// pack mode; otherwise the name is appended to the folder and the mode comes from
        /// AppParam.Action.
        /// </summary>
        public void Initialize( string downloadSubFolderName, bool allowInstall, 
                                PasswordBIOSAdmin.Usage biosAdminPasswordUsage, int dpbDriverCount)
        {
            // Download & Install
            subFolderName = downloadSubFolderName;
  
            // The folder chosen on the last OK wins over the saved setting, so repeated dialogs
            // start where the user last downloaded.
            if ( String.IsNullOrEmpty( _LastDownloadFolder) )
            {
                DownloadFolder = ImagePal.Properties.Settings.Default.DownloadFolder;
            }
            else { DownloadFolder = _LastDownloadFolder; }

            // No subfolder means driver pack mode, which later routes Browse through the settings
            // window.
            if (String.IsNullOrEmpty(downloadSubFolderName))
            {
                IsCreateDriverPack = true;
                InitializeListOfDriverPackFormats();
                CBDriverPackTypeIndex = 0;
            }
            else
            {
                IsCreateDriverPack = false;
                // For example, a folder of C:\Dl and a subfolder of SP1 give C:\Dl\SP1.
                DownloadFolder = Path.Combine(DownloadFolder, downloadSubFolderName);
            }

            AllowInstall = allowInstall;
            // Both must hold; with 0 DPB-compliant drivers, or outside driver pack mode, the build
            // option stays disabled.
            IsBuildDriverPackEnabled = (IsCreateDriverPack && (dpbDriverCount > 0));

            // All four flags are cleared first, so the switch below leaves exactly one of the
            // three download flags true and the driver pack flag false.
            IsDownloadAndCreateDriverPack = false;
            IsDownloadOnly = false;
            IsDownloadAndExtract = false;
            IsDownloadAndInstall = false;

            // Any action other than DownloadOnly or DownloadAndInstall, including unknown values,
            // selects extract.
            switch (AppParam.Action)
            {
                case JobOperation.DownloadOnly:
                    IsDownloadOnly = true;
                    break;

                case JobOperation.DownloadAndInstall:
                    IsDownloadAndInstall = true;
                    break;

                case JobOperation.DownloadAndExtract:
                default:
                    IsDownloadAndExtract = true;
                    break;
            }

            // Priority order: install allowed gives the SSM tooltip, then non driver pack mode
            // gives no tooltip, and only driver pack mode without install gets the second tooltip.
            if (AllowInstall)
            {
                DownloadAndInstallTip = Strings.INSTALL_SOFTPAQS_SSM_TOOLTIP;
            }
            else if ( IsCreateDriverPack == false)
            {
                DownloadAndInstallTip = "";
            }
            else
            { 
                DownloadAndInstallTip = Strings.INSTALL_SOFTPAQS_TOOLTIP2;
            }

            // Initialize the driver pack info 

            DriverPackInfo = dpbDriverCount == 1 ? string.Format("{0} DPB-compliant Softpaq selected", dpbDriverCount)
                                                 : string.Format("{0} DPB-compliant Softpaqs selected", dpbDriverCount);

            // The caller's usage decides which password boxes appear.
            SetupPasswordPrompts( biosAdminPasswordUsage );
        }

        /// <summary>
        /// Sets up the build-driver-pack path with install disabled, no subfolder, no password
        /// prompts and only the driver pack flag set.
        /// </summary>
        public void InitializeForDriverPack( int dpbDriverCount)
        {
            // Download & Build Driver Pack
            subFolderName = null;
  
            if ( String.IsNullOrEmpty( _LastDownloadFolder) )
            {
                DownloadFolder = ImagePal.Properties.Settings.Default.DownloadFolder;
            }
            else { DownloadFolder = _LastDownloadFolder; }

            IsCreateDriverPack = true;
            InitializeListOfDriverPackFormats();
            CBDriverPackTypeIndex = 0;

            AllowInstall = false;
            // Unlike Initialize, only the driver count gates the build option, because driver pack
            // mode is forced on.
            IsBuildDriverPackEnabled = (dpbDriverCount > 0);

            // The only flag set here, so OnOK maps it to DownloadAndExtract unless the user picks
            // another option.
            IsDownloadAndCreateDriverPack = true;
            IsDownloadOnly = false;
            IsDownloadAndExtract = false;
            IsDownloadAndInstall = false;
            DownloadAndInstallTip = "";

            // Initialize the driver pack info 

            DriverPackInfo = dpbDriverCount == 1 ? string.Format("{0} DPB-compliant Softpaq selected", dpbDriverCount)
                                                 : string.Format("{0} DPB-compliant Softpaqs selected", dpbDriverCount);

            // Driver pack builds never prompt for BIOS passwords.
            SetupPasswordPrompts( PasswordBIOSAdmin.Usage.None );
        }

        /// <summary>
        /// The Usage value decides which password boxes are shown. Use needs only the current
        /// one, Set only the new one, Change both, and None or any other value neither.
        /// </summary>
        private void SetupPasswordPrompts( PasswordBIOSAdmin.Usage biosAdminPasswordUsage )
        {
            BIOSAdminPasswordUsage = biosAdminPasswordUsage;
            // The outer password panel shows for every usage except None, while the branches below
            // pick the individual boxes.
            IsBiosPasswordNeeded = (BIOSAdminPasswordUsage != PasswordBIOSAdmin.Usage.None);

            if (BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Use)
            {
                IsBiosAdminCurrentPasswordNeeded = true;
                IsBiosAdminNewPasswordNeeded = false;
            }
            else if (BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set)
            {
                IsBiosAdminNewPasswordNeeded = true;
                IsBiosAdminCurrentPasswordNeeded = false;
            }
            else if (BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Change)
            {
                IsBiosAdminCurrentPasswordNeeded = true;
                IsBiosAdminNewPasswordNeeded = true;
            }
            else
            {
                IsBiosAdminCurrentPasswordNeeded = false;
                IsBiosAdminNewPasswordNeeded = false;
            }
        }

        /// <summary>
        /// Copies the dialog's choices into result properties, remembers the folder, writes a
        /// password file when one is needed and closes the window passed as the parameter.
        /// </summary>
        private void OnOK(object obj)
        {
            // Flags are tested in a fixed order, and the first true one wins; the driver pack flag
            // maps to the same operation as extract.
            if (IsDownloadOnly)
            {
                JobOperation = JobOperation.DownloadOnly;
            }
            else if (IsDownloadAndExtract)
            {
                JobOperation = JobOperation.DownloadAndExtract;
            }
            else if (IsDownloadAndInstall)
            {
                JobOperation = JobOperation.DownloadAndInstall;
            }
            else if (IsDownloadAndCreateDriverPack)
            {
                JobOperation = JobOperation.DownloadAndExtract;
            }

            _LastDownloadOnly = IsDownloadOnly;
            _LastDownloadAndExtract = IsDownloadAndExtract;

            // The trimmed path, less the subfolder Initialize added, is stored in the static field,
            // so the next dialog opened in this process starts from it. This call throws if
            // DownloadFolder is null.
            DownloadFolder = DownloadFolder.Trim();
            // For example, C:\Dl\SP1 with the subfolder SP1 is stored as C:\Dl, compared
            // case-insensitively; a folder the user browsed to, such as D:\Other, ends in another
            // name and is stored as is.
            _LastDownloadFolder = (!String.IsNullOrEmpty(subFolderName) &&
                                   String.Equals(Path.GetFileName(DownloadFolder), subFolderName, StringComparison.OrdinalIgnoreCase))
                                  ? Path.GetDirectoryName(DownloadFolder) : DownloadFolder;

            // No password object or file is made when the usage is None.
            if (BIOSAdminPasswordUsage != PasswordBIOSAdmin.Usage.None)
            {
                if (BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Use)
                {
                    BIOSAdminPassword = new PasswordBIOSAdmin(PasswordBIOSAdmin.Usage.Use, BIOSAdminCurrentPassword, null);
                }
                else if (BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set)
                {
                    BIOSAdminPassword = new PasswordBIOSAdmin(PasswordBIOSAdmin.Usage.Set, null, BIOSAdminNewPassword);
                }
                else if (BIOSAdminPasswordUsage == PasswordBIOSAdmin.Usage.Change)
                {
                    BIOSAdminPassword = new PasswordBIOSAdmin(PasswordBIOSAdmin.Usage.Change, BIOSAdminCurrentPassword, BIOSAdminNewPassword);
                }
                // Only Use, Set and Change give BIOSAdminPassword a value; any other usage
                // other than None leaves it as it was before this call. The folder is created
                // first so the password file has somewhere to land, and that happens before the
                // dialog closes.
                Directory.CreateDirectory(DownloadFolder);                   // Creating temp download location...
                BIOSAdminPassword.CreatePasswordFile(DownloadFolder, AppParam.IPC, null);
            }

            // Set before the window closes, so it is already true when the close finishes.
            GoDownload = true;

            // Only a Window parameter is closed; removing the handler here stops later settings
            // changes from reaching this instance.
            if (obj is System.Windows.Window)
            {
                ((obj as System.Windows.Window)).Close();
                ImagePal.Properties.Settings.Default.PropertyChanged -= OnPropertiesSettingsChanged;
            }

        }

        /// <summary>
        /// Closes without touching GoDownload, so it stays false and the choices are discarded.
        /// </summary>
        private void OnCancel(object obj)
        {
            if (obj is System.Windows.Window)
            {
                ((obj as System.Windows.Window)).Close();
                ImagePal.Properties.Settings.Default.PropertyChanged -= OnPropertiesSettingsChanged;
            }
        }

        /// <summary>
        /// Handles the window's own close, including the title bar button. Setting Cancel to false
        /// lets the close go ahead, and removing the handler again is harmless because removing an
        /// absent handler does nothing.
        /// </summary>
        private void OnClosing(CancelEventArgs e)
        {
            OnCancel(this);             // Allow OS close button to close the dialog!
            e.Cancel = false;
            ImagePal.Properties.Settings.Default.PropertyChanged -= OnPropertiesSettingsChanged;
        }

        /// <summary>
        /// The folder is picked in one of two ways depending on the mode.
        /// </summary>
        private void OnBrowseDownloadFolder()
        {
            if (IsCreateDriverPack)
            {
                // In driver pack mode the modal settings window is shown instead of a folder
                // picker, and the folder is then read back from the saved setting.
                CfgSettingsMainWindow wnd = new CfgSettingsMainWindow();
                wnd.Owner = Application.Current.MainWindow;
                wnd.ShowDialog();

                DownloadFolder = ImagePal.Properties.Settings.Default.DownloadFolder;
            }
            else
            {
                String selectedFolder = ImageInfo.FileDialog.GetSaveFolder(Strings.SELECT_DOWNLOAD_FOLDER);
                // A null or empty result, as when the picker is cancelled, leaves the current
                // folder unchanged.
                if (!String.IsNullOrEmpty(selectedFolder))
                {
                    DownloadFolder = selectedFolder;
                }
            }
        }

        private ObservableCollection<string> InitializeListOfDriverPackFormats()
        {
            // Returns a new collection on each call in the order ZIP, CAB, ISO, WIM, so index 0
            // selects the ZIP entry.
            return new System.Collections.ObjectModel.ObservableCollection<string>() { Strings.SDM_DRIVER_PACK_ZIP,
                                                                                        Strings.SDM_DRIVER_PACK_CAB,
                                                                                        Strings.SDM_DRIVER_PACK_ISO,
                                                                                        Strings.SDM_DRIVER_PACK_WIM};
       }
    }
}
