/*
 * Drives the get-drivers dialog. Initialize restores the last download folder and driver pack
 * type, then enables pack creation only when the DPB holds drivers. It also builds a count label.
 * OnOk stores the folder and type index in static fields, so the next dialog in the same process
 * starts from them. The offered pack types depend on whether the process is elevated.
 */
using GalaSoft.MvvmLight.Command;
using HPIAResources;
using System.Collections.ObjectModel;



namespace ImagePal.ViewModel
{
    /// <summary>
    /// This class contains the logic and properties for the GetSolutionGetDriverWindow dialog.
    /// </summary>
    public class GetSolutionGetDriversViewModel : GetSolutionBaseViewModel
    {
        /// <summary>
        /// Static fields carry the last accepted folder and pack type index between dialog
        /// instances; they are empty or 0 until OnOk runs.
        /// </summary>
        private static string _lastDownloadFolder;
        private static int _lastDriverPackIndex = 0;
        private ObservableCollection<string> _listDrivePackTypes;
        private int _listDriverPackIndex;
        private string _driverPackType;

        #region Public Properties
        public string DriverPackName { get; set; }
        public string DriverPackInfo { get; set; }
        #endregion
        #region Public Methods

        /// <summary>
        /// Initialize this VM.
        /// </summary>
        /// <param name="dpbDriverCount">A count of the drivers in the DPB</param>
        public void Initialize(int dpbDriverCount)
        {
            Initialize(false, ImageInfo.PasswordBIOSAdmin.Usage.None);

            if (!string.IsNullOrEmpty(_lastDownloadFolder))
            {
                this.DownloadFolder = _lastDownloadFolder;
            }
            else
            {
                // Falls back to the saved application setting when no folder was accepted earlier
                // in this run.
                this.DownloadFolder = ImagePal.Properties.Settings.Default.DownloadFolder;
            }
            // With 0 drivers the create option is disabled and unchecked, so the dialog switches
            // to download-only.
            this.IsCreateDriverPackEnabled = this.IsCreateDriverPack = dpbDriverCount > 0;
            this.IsDownloadOnly = !this.IsCreateDriverPack;
            this.DriverPackTypeIndex = _lastDriverPackIndex;
            // Example: 1 driver uses DPB_DRIVER_COUNT_LBL1, while 0 or 5 drivers use
            // DPB_DRIVER_COUNT_LBL2.
            this.DriverPackInfo = dpbDriverCount == 1
                                      ? string.Format(Strings.DPB_DRIVER_COUNT_LBL1, dpbDriverCount)
                                      : string.Format(Strings.DPB_DRIVER_COUNT_LBL2, dpbDriverCount);
        }

        protected override void OnOk()
        {
            _lastDownloadFolder = this.DownloadFolder;
            _lastDriverPackIndex = this.DriverPackTypeIndex;
            base.OnOk();
        }

        public ObservableCollection<string> ListDriverPackTypes
        {
            get
            {
                // Built once per instance. Indexes are ZIP 0, CAB 1 and ISO 2; an elevated process
                // also gets WIM at index 3.
                return _listDrivePackTypes ??
                       (_listDrivePackTypes = !ImageInfo.UACHelper.IsProcessElevated
                                                  ? new ObservableCollection<string>
                                                  {
                                                      Strings.SDM_DRIVER_PACK_ZIP,
                                                      Strings.SDM_DRIVER_PACK_CAB,
                                                      Strings.SDM_DRIVER_PACK_ISO
                                                  }
                                                  : new ObservableCollection<string>
                                                  {
                                                      Strings.SDM_DRIVER_PACK_ZIP,
                                                      Strings.SDM_DRIVER_PACK_CAB,
                                                      Strings.SDM_DRIVER_PACK_ISO,
                                                      Strings.SDM_DRIVER_PACK_WIM
                                                  });
            }
        }

        public int DriverPackTypeIndex
        {
            get { return this._listDriverPackIndex; }
            set
            {
                // Set raises a property change only when the index actually differs.
                this.Set(() => this.DriverPackTypeIndex, ref this._listDriverPackIndex, value);
            }
        }

        public string DriverPackType
        {
            get { return this._driverPackType; }
            set { this.Set(() => this.DriverPackType, ref this._driverPackType, value); }
        }

        #endregion
    }
}
