/*
 * Builds the Analyze Image summary tab and its HTML report from the per-section view models
 * reached through ViewModelLocator: system info, security, software, QFEs, BIOS settings, drivers
 * and firmware. SetDisplayData copies each section's summary object into bindable properties. It
 * also folds the sections' OverallResult values into one quality verdict and takes a separate
 * security verdict. SaveResults writes those verdicts and each section's ResultsInHtml into cards
 * of a ResultsHTML document, so it reports the verdicts from the last SetDisplayData(true) call.
 * In both the tab and the report, the SkipBIOSSettings setting and the reference's FromHP flag
 * decide whether the BIOS configuration and QFE sections appear.
 */
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using HPIAResources;
using ImageInfo;
using ImagePal.Properties;

namespace ImagePal.ViewModel
{
    public class SummaryAnalyzeImageViewModel : SummaryBaseViewModel
    {
        #region Constructor

        public SummaryAnalyzeImageViewModel()
        {
            // The BIOS settings block starts Visible and is hidden here when SkipBIOSSettings is
            // on; the report's BIOS configuration subsection checks the same setting.
            if (Settings.Default.SkipBIOSSettings)
                BiosSettingsVisibility = Visibility.Collapsed;

            // All three commands call SelectItem on the BIOS settings view model with a null item
            // and a true flag in a different position: the second argument for mismatched, the
            // third for added and the fourth for missing. The trailing false is the RelayCommand
            // keepTargetAlive argument.
            ClickBiosSettingsMismatchedCommand = new RelayCommand(() => ViewModelLocator.AnalyzeImageBiosSettings.SelectItem(null, true), false);
            ClickBiosSettingsAddedCommand = new RelayCommand(() => ViewModelLocator.AnalyzeImageBiosSettings.SelectItem(null, false, true), false);
            ClickBiosSettingsMissingCommand = new RelayCommand(() => ViewModelLocator.AnalyzeImageBiosSettings.SelectItem(null, false, false, true), false);
        }

        #endregion

        #region Properties
        //Summary data;

        private TRSystemInfo.SummaryDisplay _systemInfoSummaryDisplay;
        /// <summary>
        /// Each property here stores its value through the MvvmLight Set, which raises
        /// PropertyChanged only when the new value differs, so the bound tab refreshes after
        /// SetDisplayData assigns it.
        /// </summary>
        public TRSystemInfo.SummaryDisplay SystemInfoSummaryDisplay
        {
            get { return _systemInfoSummaryDisplay; }
            set
            {
                Set(() => SystemInfoSummaryDisplay, ref _systemInfoSummaryDisplay, value);
            }
        }

        private TRSecurityCenter.SummaryDisplay _securityCenter;
        public TRSecurityCenter.SummaryDisplay SecurityCenter
        {
            get { return _securityCenter; }
            set
            {
                Set(() => SecurityCenter, ref _securityCenter, value);
            }
        }

        private TRSoftwareInstalled.SummaryDisplay _installedSoftware;
        public TRSoftwareInstalled.SummaryDisplay InstalledSoftware
        {
            get { return _installedSoftware; }
            set
            {
                Set(() => InstalledSoftware, ref _installedSoftware, value);
            }
        }

        private TRQFEs.SummaryDisplay _installedQfes;
        public TRQFEs.SummaryDisplay InstalledQfes
        {
            get { return _installedQfes; }
            set
            {
                Set(() => InstalledQfes, ref _installedQfes, value);
            }
        }


        private TRBIOSSettings.SummaryDisplay _biosSettings;
        public TRBIOSSettings.SummaryDisplay BiosSettings
        {
            get { return _biosSettings; }
            set
            {
                Set(() => BiosSettings, ref _biosSettings, value);
            }
        }
        
        private TRDevices.SummaryDisplay _devicesInfo;
        public TRDevices.SummaryDisplay DevicesInfo
        {
            get { return _devicesInfo; }
            set
            {
                Set(() => DevicesInfo, ref _devicesInfo, value);
            }
        }

        private TRFirmware.SummaryDisplay _firmwareInfo;
        public TRFirmware.SummaryDisplay FirmwareInfo
        {
            get { return _firmwareInfo; }
            set
            {
                Set(() => FirmwareInfo, ref _firmwareInfo, value);
            }
        }

        /// <summary>
        /// Holds the worst-case quality verdict across drivers, software, QFEs, BIOS settings,
        /// system info and firmware, recomputed from Pass on each SetDisplayData(true).
        /// </summary>
        private CompareResultOverallType _overallQuality;
        public CompareResultOverallType OverallQuality
        {
            get { return _overallQuality; }
            set
            {
                Set(() => OverallQuality, ref _overallQuality, value);
            }
        }

        /// <summary>
        /// Copied from the security center alone; it is not folded into OverallQuality.
        /// </summary>
        private CompareResultOverallType _overallSecurity;
        public CompareResultOverallType OverallSecurity
        {
            get { return _overallSecurity; }
            set
            {
                Set(() => OverallSecurity, ref _overallSecurity, value);
            }
        }

        /// <summary>
        /// Stays Collapsed until SetDisplayData shows data for a reference not marked FromHP.
        /// </summary>
        private Visibility _qfeVisibility = Visibility.Collapsed;
        public Visibility QfeVisibility
        {
            get
            {
                return _qfeVisibility;
            }
            set
            {
                Set(() => QfeVisibility, ref _qfeVisibility, value);
            }
        }

        /// <summary>
        /// Starts Collapsed; this class only ever sets it to Visible, inside the showData branch of
        /// SetDisplayData.
        /// </summary>
        private Visibility _securityWindowsVisibility = Visibility.Collapsed;
        public Visibility SecurityWindowsVisibility
        {
            get
            {
                return _securityWindowsVisibility;
            }
            set
            {
                Set(() => SecurityWindowsVisibility, ref _securityWindowsVisibility, value);
            }
        }

        private Visibility _biosSettingsVisibility = Visibility.Visible;
        public Visibility BiosSettingsVisibility
        {
            get
            {
                return _biosSettingsVisibility;
            }
            set
            {
                Set(() => BiosSettingsVisibility, ref _biosSettingsVisibility, value);
            }
        }


        public ICommand ClickBiosSettingsMismatchedCommand { get; }

        public ICommand ClickBiosSettingsAddedCommand { get; }

        public ICommand ClickBiosSettingsMissingCommand { get; }
        #endregion

        #region setDisplayData 

        /// <summary>
        /// Show or hide data
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            // With showData false, the summaries and verdicts keep their previous values and only
            // the visibility flags below change.
            if (showData)
            {
                Logger.Default.WriteLine("Setting up Summary Tab information");
                // The system info summary is also given the BIOS settings object from the BIOS
                // settings view model.
                SystemInfoSummaryDisplay = SystemInfo.GetSummary(WorkFlow.AnalyzeImage, ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings);
                SecurityCenter = ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.GetSummary(WorkFlow.AnalyzeImage);
                InstalledSoftware = ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled.GetSummary(WorkFlow.AnalyzeImage) ;//SoftwareInstalled
                InstalledQfes = ViewModelLocator.AnalyzeImageQfes.Qfes.GetSummary(WorkFlow.AnalyzeImage);//TRQFEs
                BiosSettings = ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings.GetSummary(WorkFlow.AnalyzeImage);
                DevicesInfo = ViewModelLocator.AnalyzeImageDrivers.DevicesInfo.GetSummary(WorkFlow.AnalyzeImage);
                FirmwareInfo = ViewModelLocator.AnalyzeImageFirmware.Firmware.GetSummary(WorkFlow.AnalyzeImage);


                // Starts at Pass and takes any section's OverallResult that compares greater, so
                // the largest enum value wins. Example: if drivers are above Pass and firmware is
                // above drivers, firmware's result remains. If every section equals Pass, the
                // verdict stays Pass.
                OverallQuality = CompareResultOverallType.Pass;

                if (ViewModelLocator.AnalyzeImageDrivers.DevicesInfo.OverallResult > OverallQuality)
                    OverallQuality = ViewModelLocator.AnalyzeImageDrivers.DevicesInfo.OverallResult;

                if (ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled.OverallResult > OverallQuality)
                    OverallQuality = ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled.OverallResult;

                // QFE results count only when the reference is not FromHP, the same condition that
                // shows the QFE block and writes the QFE report subsection.
                if (TRService.Default.ReferenceGeneralInfo.FromHP == false && ViewModelLocator.AnalyzeImageQfes.Qfes.OverallResult > OverallQuality)
                    OverallQuality = ViewModelLocator.AnalyzeImageQfes.Qfes.OverallResult;

                if (ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings.OverallResult > OverallQuality)
                    OverallQuality = ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings.OverallResult;

                if (SystemInfo.OverallResult > OverallQuality)
                    OverallQuality = SystemInfo.OverallResult;

                if (ViewModelLocator.AnalyzeImageFirmware.Firmware.OverallResult > OverallQuality)
                    OverallQuality = ViewModelLocator.AnalyzeImageFirmware.Firmware.OverallResult;


                // Assigned directly rather than compared, so the other sections' results never
                // affect it.
                this.OverallSecurity = ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.OverallResult;

                this.SecurityWindowsVisibility = System.Windows.Visibility.Visible;
            }

            // Computed outside the branch so that hiding data also collapses the QFE block.
            this.QfeVisibility = (showData && !TRService.Default.ReferenceGeneralInfo.FromHP) ? Visibility.Visible : Visibility.Collapsed;

            // Content follows showData, while the tab itself stays visible and selected in both
            // cases.
            base.ContentVisibility = showData ? Visibility.Visible : Visibility.Collapsed;
            base.UiVisibility = Visibility.Visible;

            this.IsSelected = true;
        }

        #endregion

        #region Reports Save
        /// <summary>
        /// Used to save the results, implemented on each viewmodel
        /// </summary>
        /// <param name="s"></param>
        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            // The cast throws InvalidCastException if the main window is another type. A null main
            // window gives an empty computer name for the report header.
            MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            string TargetComputerName = (mainWindow != null ? mainWindow.CurrentWorkFlow.TargetInfo.ComputerName : string.Empty);
            s.BeginHTML(TargetComputerName);
            s.StartCard(Strings.SYSTEM_INFORMATION);

            s.ConfigurationSources(Strings.LIST_HDR_TARGET_CONFIG2, targetConfig, Strings.LIST_HDR_REFERENCE_CONFIG2, baseConfig);
            // Writes the verdicts left by the last SetDisplayData(true); before any such call they
            // hold the enum's default value.
            s.OverallResults(OverallQuality, OverallSecurity);
            s.EndCard();

            // Each card and properties table is closed with its matching End call before the next
            // one starts, and each section's HTML is written between them.
            s.StartCard(Strings.PLATFORM_DETAILS);
            s.StartPropertiesTable();
            s.WriteLine(SystemInfo.ResultsInHtml);
            s.EndPropertiesTable();
            s.EndCard();

            s.StartCard(Strings.DRIVERS_AND_SOFTWARE);

            s.AddCardSubSectionLabel(Strings.DRIVERS);
            s.StartPropertiesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageDrivers.DevicesInfo.ResultsInHtml);
            s.EndPropertiesTable();

            s.AddCardSubSectionLabel(Strings.SOFTWARE);
            s.StartPropertiesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled.ResultsInHtml);
            s.EndPropertiesTable();

            // Uses the same FromHP condition as QfeVisibility and the quality fold.
            if (TRService.Default.ReferenceGeneralInfo.FromHP == false)
            {
                s.AddCardSubSectionLabel(Strings.QFES);
                s.StartPropertiesTable();
                s.WriteLine(ViewModelLocator.AnalyzeImageQfes.Qfes.ResultsInHtml);
                s.EndPropertiesTable();
            }
            s.EndCard();

            // Both subsections come from the same security center object: ResultsInHtml for
            // Windows and ResultsInHtml2 for BIOS.
            s.StartCard(Strings.SECURITY_SETTINGS);
            s.AddCardSubSectionLabel(Strings.WINDOWS);
            s.StartPropertiesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.ResultsInHtml);
            s.EndPropertiesTable();

            s.AddCardSubSectionLabel(Strings.BIOS);
            s.StartPropertiesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.ResultsInHtml2);
            s.EndPropertiesTable();
            s.EndCard();

            s.StartCard(Strings.BIOS_AND_FIRMWARE);
            // Mirrors the constructor: with SkipBIOSSettings on, the BIOS configuration subsection
            // is left out, but firmware is still written, so the card always has content.
            if (!Settings.Default.SkipBIOSSettings)
            {
                s.AddCardSubSectionLabel(Strings.BIOS_CONFIGURATION);
                s.StartPropertiesTable();
                s.WriteLine(ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings.ResultsInHtml);
                s.EndPropertiesTable();
            }
            s.AddCardSubSectionLabel(Strings.FIRMWARE);
            s.StartPropertiesTable();
            s.WriteLine(ViewModelLocator.AnalyzeImageFirmware.Firmware.ResultsInHtml);
            s.EndPropertiesTable();
            s.EndCard();
        }
        #endregion
    }
}
