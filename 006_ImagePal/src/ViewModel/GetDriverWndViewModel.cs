/*
 * Backs a dialog where the user picks between only downloading drivers and also building a driver
 * pack, a download folder and a pack format. InitializeForDriverPack fills the view from the
 * static _Last fields, which all instances share and which keep the previous choices for later
 * dialogs. It falls back to the configured download folder. OnOK records the choice in
 * JobOperation and GoDownload, then closes the window passed as the command parameter. The
 * constructor subscribes to the shared settings object, and OnOK, OnCancel and OnClosing each
 * unsubscribe from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Input;
using CommonServiceLocator;
using ImageInfo;
using ImagePal.Properties;
using static ImageInfo.Solutions;

namespace ImagePal.ViewModel
{
    public class GetDriverWndViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        // driver pack type (ZIP/CAB)
        private ObservableCollection<string> listDrivePackTypes = null;
        // if the driver pack option checkbox is checked
        private bool isCreateDriverPack = false;
        private string downloadFolder = null;
        private bool isdownloadOnly = false;
        private bool isBuildDriverPackEnabled;
        private bool isDownloadAndCreateDriverPack = false;
        // Initial value for Listview box to show index and hightligh when loading
        private int listDriverPackIndex = 0;
        private string driverPackType;

        /// <summary>
        /// Static, so the values outlive this instance and carry choices from one dialog to the
        /// next for as long as the process runs.
        /// </summary>
        static private bool _LastDownloadOnly = false;
        static private bool _LastDownloadCreateDriverPack = true;
        static private string _LastDownloadFolder = null;
        static private int _LastDriverPackIndex = 0;

        public ICommand OK { get; private set; }
        public ICommand Cancel { get; private set; }
        public ICommand Closing { get; private set; }
        public ICommand BrowseDownloadFolder { get; private set; }

        public bool IsCreateDriverPack
        {
            get 
            {
                return isCreateDriverPack;
            }
            set
            {
                isCreateDriverPack = value;
                RaisePropertyChanged("IsCreateDriverPack");
            }

        }
        /// <summary>
        /// The setter also writes _LastDownloadFolder. Any change is therefore remembered for the
        /// next dialog, whether it comes from typing, browsing or a settings change, even if the
        /// dialog is then cancelled.
        /// </summary>
        public String DownloadFolder 
        {
            get 
            {
                return downloadFolder;
            }
            set
            {
                downloadFolder = value;
                _LastDownloadFolder = downloadFolder;
                RaisePropertyChanged("DownloadFolder");
            }
        }

        public String DownloadAndInstallTip { get; private set; }

        public bool IsDownloadOnly
        {
            get 
            {
                return isdownloadOnly;
            }
            set
            { 
                isdownloadOnly = value;   
                _LastDownloadOnly = value;
                RaisePropertyChanged("IsDownloadOnly");
            }
        }

        public bool IsBuildDriverPackEnabled
        {
            get
            {
                return isBuildDriverPackEnabled;
            }
            set
            {
                isBuildDriverPackEnabled = value;
                RaisePropertyChanged("IsBuildDriverPackEnabled");
            }
        }
        public bool IsDownloadAndCreateDriverPack 
        {
            get
            {
                return isDownloadAndCreateDriverPack;
            }
            set
            {
                isDownloadAndCreateDriverPack = value;  
                _LastDownloadCreateDriverPack = value;
                RaisePropertyChanged("IsDownloadAndCreateDriverPack");
            }
        }

        /// <summary>
        /// Built lazily on the first get, so binding works before InitializeForDriverPack runs.
        /// </summary>
        public ObservableCollection<String> ListDriverPackTypes 
        { 
            get
            {
                if (listDrivePackTypes == null)
                    listDrivePackTypes = InitializeListOfDriverPackFormats();
                return listDrivePackTypes;
            }
            set
            {
                listDrivePackTypes = value;
                RaisePropertyChanged("ListDriverPackTypes");
            }
        }

        /// <summary>
        /// Index into ListDriverPackTypes, whose order is fixed by
        /// InitializeListOfDriverPackFormats. No range check is done here, so an index stored from
        /// an earlier list must still fit the current one.
        /// </summary>
        public int CBDriverPackTypeIndex
        {
            get
            {
                return listDriverPackIndex;
            }
            set
            {
                listDriverPackIndex = value;
                _LastDriverPackIndex = value;
                RaisePropertyChanged("CBDriverPackTypeIndex");
            }
        }
        public String DriverPackType 
        {
            get
            {
                return driverPackType;
            }
            set
            {
                driverPackType = value;
                RaisePropertyChanged("DriverPackType");
            }
        }

        public String DriverPackName { get; set; }
        
        public String DriverPackInfo { get; set; }

        /// <summary>
        /// Set only in OnOK; if neither mode flag is true there, it keeps its previous value.
        /// </summary>
        public JobOperation JobOperation { get; private set; }

        public Boolean AllowInstall { get; private set; }
        public Boolean GoDownload { get; private set; }

        public delegate void EnableDisableControlsDelegate(GetSoftPaqWnd solWnd);
        public EnableDisableControlsDelegate EnableDisableControlsCallback { get; private set; }

        /// <summary>
        /// The handler is attached to the application-wide settings object, so it must be detached
        /// when the window goes away or the instance stays reachable from the settings.
        /// </summary>
        public GetDriverWndViewModel()
        {
            OK = new GalaSoft.MvvmLight.Command.RelayCommand<Object>(OnOK);
            Cancel = new GalaSoft.MvvmLight.Command.RelayCommand<Object>(OnCancel);
            Closing = new GalaSoft.MvvmLight.Command.RelayCommand<CancelEventArgs>(OnClosing);
            BrowseDownloadFolder = new GalaSoft.MvvmLight.Command.RelayCommand(OnBrowseDownloadFolder);

            Properties.Settings.Default.PropertyChanged += OnPropertiesSettingsChanged;
        }

        /// <summary>
        /// Runs on a change to any setting, not only DownloadFolder, and each time replaces the
        /// folder currently shown with the configured one.
        /// </summary>
        void OnPropertiesSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            DownloadFolder = Properties.Settings.Default.DownloadFolder;
            RaisePropertyChanged("DownloadFolder");
        }

        /// <summary>
        /// Read from the settings view models through the service locator on each get; no change
        /// notification is raised for it from this class.
        /// </summary>
        public String DownloadPreviewText
        {
            get
            {
                return ServiceLocator.Current.GetInstance<CfgSettingsDownloadViewModel>().PreviewText;
            }
        }

        public String UnpackPreviewText
        {
            get
            {
                return ServiceLocator.Current.GetInstance<CfgSettingsUnpackViewModel>().PreviewText;
            }
        }

        /// <summary>
        /// The last non-empty folder wins over the configured one. For example, with dpbDriverCount
        /// 3 building is enabled, create-pack is chosen and download-only is cleared; with 0
        /// building is disabled and download-only is selected.
        /// </summary>
        public void InitializeForDriverPack(int dpbDriverCount)
        {
            if (!String.IsNullOrEmpty(_LastDownloadFolder))
            {
                DownloadFolder = _LastDownloadFolder;
            }
            else
            {
                DownloadFolder = Properties.Settings.Default.DownloadFolder;
            }
            
            IsCreateDriverPack = true;
            InitializeListOfDriverPackFormats();
            CBDriverPackTypeIndex = _LastDriverPackIndex;
            AllowInstall = false;
            
            IsBuildDriverPackEnabled = dpbDriverCount > 0;
            // Order matters: IsDownloadOnly is derived from IsDownloadAndCreateDriverPack, which
            // is derived from IsBuildDriverPackEnabled, so the two modes start as opposites.
            IsDownloadAndCreateDriverPack = IsBuildDriverPackEnabled;
            IsDownloadOnly = !IsDownloadAndCreateDriverPack;
            
            DownloadAndInstallTip = "";
            // Only a count of exactly 1 uses the first label; 0 and every other count use the
            // second.
            DriverPackInfo = dpbDriverCount == 1 ? string.Format(HPIAResources.Strings.DPB_DRIVER_COUNT_LBL1, dpbDriverCount) : string.Format(HPIAResources.Strings.DPB_DRIVER_COUNT_LBL2, dpbDriverCount);
           
        }
        /// <summary>
        /// DownloadFolder must be non-null here, since Trim on null throws before GoDownload is
        /// set.
        /// </summary>
        private void OnOK(Object obj)
        {
            if (IsDownloadOnly)
            {
                JobOperation = JobOperation.DownloadOnly;
            }
            else if (IsDownloadAndCreateDriverPack)
            {
                JobOperation = JobOperation.CreateDriverPack;
            }

            _LastDownloadOnly = IsDownloadOnly;
            _LastDownloadCreateDriverPack = IsDownloadAndCreateDriverPack;
            DownloadFolder = DownloadFolder.Trim();
            _LastDownloadFolder = DownloadFolder;
            // Set only here and never reset by OnCancel or OnClosing, so it stays true once OK has
            // run.
            GoDownload = true;
            
            // The window is closed and the handler detached only when the parameter is a Window.
            // Otherwise the choice is recorded but the window stays open.
            if (obj is Window)
            {
                (obj as Window).Close();
                Properties.Settings.Default.PropertyChanged -= OnPropertiesSettingsChanged;
            }
        }


        
        private void OnCancel(Object obj)
        {
            if (obj is Window)
            {
                (obj as Window).Close();
                Properties.Settings.Default.PropertyChanged -= OnPropertiesSettingsChanged;
            }
        }

        /// <summary>
        /// Passes the view model, not a Window, so the OnCancel call closes nothing. The next lines
        /// allow the close to go ahead and detach the settings handler, which also covers closing
        /// by the title bar.
        /// </summary>
        private void OnClosing(CancelEventArgs e)
        {
            OnCancel(this);
            e.Cancel = false;
            Properties.Settings.Default.PropertyChanged -= OnPropertiesSettingsChanged;
        }

        /// <summary>
        /// A null or empty result from the folder dialog leaves the current folder unchanged.
        /// </summary>
        private void OnBrowseDownloadFolder()
        {
            string result = FileDialog.GetSaveFolder(HPIAResources.Strings.SELECT_DOWNLOAD_FOLDER);
            if (!String.IsNullOrEmpty(result))
            {
                DownloadFolder = result;
            }
        }
        // List the supported driver pack formats
        private ObservableCollection<String> InitializeListOfDriverPackFormats()
        {
            // Order is ZIP, CAB, ISO, WIM, so CBDriverPackTypeIndex 0 selects ZIP and 3 selects
            // WIM.
            return new ObservableCollection<String>() { HPIAResources.Strings.SDM_DRIVER_PACK_ZIP, HPIAResources.Strings.SDM_DRIVER_PACK_CAB, HPIAResources.Strings.SDM_DRIVER_PACK_ISO, HPIAResources.Strings.SDM_DRIVER_PACK_WIM };
        }

    }
}
