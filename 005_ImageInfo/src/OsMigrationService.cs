/*
 * Carries the source platform and the chosen target OS, partition, WinPE, TPM and deployment tool
 * for an OS migration, and turns them into an ordered list of migration steps and an HTML summary.
 * The constructor stores every value and publishes itself through the static Instance, so Instance
 * returns the most recently built service. GetSteps builds the step view models and returns a
 * collection view sorted by each step's Number. SortSteps can later renumber the steps, and
 * NextStepNumber hands out increasing numbers from one counter.
 */
using HPIAResources;
using ImageInfo.Interfaces;
using ImageInfo.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace ImageInfo
{
    public class OsMigrationService : IOsMigrationService
    {
        private const string PropNameNumber = "Number";
        /// <summary>
        /// Shared by every NextStepNumber read on this instance; it starts at 0, so the first read
        /// yields 1.
        /// </summary>
        private int _nextStepNumber = 0;
        public TargetInformation FromTargetInfo { get; set; }
        public TROSMigration.OSPartitionInfo ToOSPartitionInfo { get; set; }
        public TROSMigration.WinReleaseInfo ToOSReleaseInfo { get; set; }
        public TROSMigration.WinPEOSInfo ToWinPEOSInfo { get; set; }
        public TROSMigration.TPMVersionInfo ToTpmVersionInfo { get; set; }
        public TROSMigration.DeploymentToolInfo DeploymentTool { get; set; }
        public string CurrentCfgOSDisplay { get; }
        public string CurrentCfgPartitionDisplay { get; }
        public string CurrentCfgTPMVerDisplay { get; }
        public static IOsMigrationService Instance { get; private set; }

        public OsMigrationService(TargetInformation fromTargetInfo, string currentCfgOSDisplay, string currentCfgPartitionDisplay, string currentcfgTPMVerDisplay, TROSMigration.OSPartitionInfo toOSPartitionInfo, TROSMigration.WinReleaseInfo toOSReleaseInfo, TROSMigration.WinPEOSInfo toWinPEOSInfo, TROSMigration.TPMVersionInfo toTpmVersionInfo, TROSMigration.DeploymentToolInfo deploymentTool)
        {
            FromTargetInfo = fromTargetInfo;
            ToOSPartitionInfo = toOSPartitionInfo;
            ToOSReleaseInfo = toOSReleaseInfo;
            ToWinPEOSInfo = toWinPEOSInfo;
            ToTpmVersionInfo = toTpmVersionInfo;
            DeploymentTool = deploymentTool;
            CurrentCfgOSDisplay = currentCfgOSDisplay;
            CurrentCfgPartitionDisplay = currentCfgPartitionDisplay;
            CurrentCfgTPMVerDisplay = currentcfgTPMVerDisplay;
            // Overwrites any earlier instance, so from here on Instance returns this object.
            Instance = this;
        }

        public ICollectionView GetSteps()
        {
            var ret = new ObservableCollection<OsMigrationStepViewModel>();
            var steps = new OsMigrationStepViewModel[]
            {
                new OsMigrationStepBackupUserStateViewModel(),
                new OsMigrationStepCreateWinPeImagesViewModel(),
                new OsMigrationStepBiosPasswordViewModel(),
                new OsMigrationStepPrepareTpmViewModel(),
                new OsMigrationStepUpdateBiosViewModel(),
                new OsMigrationStepUpdateBiosSettingsViewModel(),
                new OsMigrationStepPartitionDiskViewModel(),
                new OsMigrationStepApplyOsViewModel(),
                new OsMigrationStepUpdateTpmViewModel(),
                new OsMigrationStepInjectDriversViewModel(),
                new OsMigrationStepInjectSoftwareViewModel(),
                new OsMigrationStepUpdateFirmwareViewModel(),
                new OsMigrationStepRestoreUserDataViewModel()
            };
            foreach (var step in steps)
            {
                ret.Add(step);
            }

            // The default view wraps the new collection; display order then follows Number, not
            // the order of the array above.
            var view = CollectionViewSource.GetDefaultView(ret);
            SortSteps(view);
            return view;
        }

        /// <summary>
        /// Each read changes state: reading it three times gives 1, 2, 3.
        /// </summary>
        public int NextStepNumber => ++_nextStepNumber;

        public void SortSteps(ICollectionView steps, bool renumber = false)
        {
            steps.SortDescriptions.Add(new SortDescription(PropNameNumber, ListSortDirection.Ascending));
            // With renumber, steps are visited in the view's sorted order and given 1, 2, 3 and so
            // on, closing gaps; e.g. numbers 2, 5, 9 become 1, 2, 3.
            if (renumber)
            {
                int i = 0;
                foreach (OsMigrationStepViewModel step in steps)
                {
                    step.Number = ++i;
                }
            }
        }

        /// <summary>
        /// An item with no Name applies to every disk; otherwise the condition is tested against
        /// "GPT" or "MBR", taken from the target partition layout.
        /// </summary>
        public bool IsApplicable(KnowledgeBase.CondItemToPartitionType condItem)
        {
            return (
                string.IsNullOrEmpty(condItem.Name)
                    ? (bool?) true
                    : condItem.IsTrue(
                        ToOSPartitionInfo.IsGPT ? "GPT" : "MBR",
                        condItem.Name, true)
            ).Value;
        }

        /// <summary>
        /// Writes three property tables: the platform's product name and system ID, then the
        /// current OS, partition and TPM version, then the desired OS and partition, WinPE OS and
        /// TPM version.
        /// </summary>
        public void AddSummaryToHTML(ReportHTML report)
        {
            report.AddCardSubSectionLabel(Strings.PLATFORM_DETAILS);
            report.StartPropertiesTable();
            report.AddPropertiesTableRow(Strings.PRODUCT_NAME, FromTargetInfo.ProductName, "");
            report.AddPropertiesTableRow(Strings.SYSTEM_ID, FromTargetInfo.SystemID, "");
            report.EndPropertiesTable();

            report.AddCardSubSectionLabel(Strings.CURRENT_CONFIGURATION);
            report.StartPropertiesTable();
            report.AddPropertiesTableRow(Strings.CHOOSE_OS_AND_PARTITION, CurrentCfgOSDisplay + ' ' + CurrentCfgPartitionDisplay, "");
            // A platform with no TPM record shows Strings.UNKNOWN instead of a version.
            report.AddPropertiesTableRow(Strings.CHOOSE_TPM_VERSION, FromTargetInfo.SystemInfo.TPM == null ? Strings.UNKNOWN : FromTargetInfo.SystemInfo.TPM.Version, "");
            report.EndPropertiesTable();

            report.AddCardSubSectionLabel(Strings.DESIRED_CONFIGURATION);            
            report.StartPropertiesTable();            
            // The release ID is added to the partition description only when a target release was
            // chosen.
            report.AddPropertiesTableRow(Strings.CHOOSE_OS_AND_PARTITION, ToOSReleaseInfo != null ? ToOSPartitionInfo.DescriptionWithRelease(ToOSReleaseInfo.ReleaseId) : ToOSPartitionInfo.Description, "");
            report.AddPropertiesTableRow(Strings.CHOOSE_WINPE_OS, ToWinPEOSInfo.Description, "");
            report.AddPropertiesTableRow(Strings.CHOOSE_TPM_VERSION, ToTpmVersionInfo.Version, "");
            report.EndPropertiesTable();
        }
    }
}
