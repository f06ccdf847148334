/*
 * Drives an OS migration screen as a WPF view model. It reads the configuration of the selected
 * target (this computer or a file) into a TRKey, then builds cascading dropdown lists for OS
 * partition, Windows release, WinPE OS, TPM version and deployment tool. The partition list is
 * built first because the release, WinPE and TPM builders read OsPartitionSelectedItem, so the
 * constructor and the change handlers call the Set…Selections methods in that order. When
 * SupportedPlatforms.Items holds a platform whose SystemID matches the target, its OS entries
 * narrow the offered partitions and releases; otherwise the hard-coded TROSMigration selections
 * are used. Each list and selection is a notifying property, so bound controls refresh as the
 * lists are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using HPIAResources;
using ImageInfo;

namespace ImagePal.ViewModel
{
    public class WfMigrateOsViewModel : WfBaseViewModel
    {
        #region properties

        /// <summary>
        /// Compared with the target's TPMManufacturerId in IsTpm20Supported; a match together with
        /// a low firmware major version withholds the TPM 2.0 choice.
        /// </summary>
        private static readonly uint InfineonMfgId = 1229346816u;
        private List<TROSMigration.OSPartitionInfo> _osPartitions;
        private TROSMigration.OSPartitionInfo _osPartitionSelectedItem;
        private List<TROSMigration.WinReleaseInfo> _winReleases;
        private TROSMigration.WinReleaseInfo _winReleaseSelectedItem;
        private int _winReleaseSelectedIndex;
        /// <summary>
        /// Starts as Hidden, but the constructor's call to SetWinReleasesSelections sets it to
        /// Collapsed, and only a non-empty release list makes it Visible.
        /// </summary>
        private Visibility _winReleaseVisibility = Visibility.Hidden;
        private List<TROSMigration.WinPEOSInfo> _winpeOses;
        private TROSMigration.WinPEOSInfo _winpeOsSelectedItem;
        private List<TROSMigration.TPMVersionInfo> _tpmVersions;
        private TROSMigration.TPMVersionInfo _tpmVersionSelectedItem;
        private List<TROSMigration.DeploymentToolInfo> _deploymentTools;
        private TROSMigration.DeploymentToolInfo _deploymentToolSelectedItem;
        private int _deploymentToolSelectedIndex;
        private string _currentCfgOs;
        private string _currentCfgPartition;
        private string _currentCfgTpmVersion;
        private string _summaryDesiredConfiguration;
        private string _summaryCurrentConfiguration;

        #endregion

        #region Commands

        public ICommand OsPartitionChangedCommand { get; }
        public ICommand WinReleaseChangedCommand { get; }

        #endregion

        #region Constructor and Destructor

        public WfMigrateOsViewModel() : base()
        {
            // Order matters: partitions come first because the next three builders read
            // OsPartitionSelectedItem; with it still null, WinPE and TPM lists would be set to
            // null and the release list would come out empty.
            SetOsPartitionSelections();
            SetWinReleasesSelections();
            SetWinpeOsSelections();
            SetTpmSelections();
            SetDeploymentToolSelections();

            // These commands rebuild the dependent lists when the view reports a new partition or
            // release choice.
            OsPartitionChangedCommand = new RelayCommand(OnOsPartitionChanged);
            WinReleaseChangedCommand = new RelayCommand(OnWinReleaseChanged);
        }

        #endregion

        public void SetOsPartitionSelections()
        {
            // Outside the OS migration workflow this returns before touching CanAnalyze, the
            // display text or the partition list.
            if (!(WorkflowControl is WorkFlowCtrlOSMigration))
            {
                return;
            }

            CanAnalyze = false;

            // Resets the current-configuration text to Unknown first, so it stays Unknown if no
            // target key can be built below.
            SetCurrentConfigDisplay();

            // ImageRefKey builds a new key on each access and may read a file, so it is read once
            // into a local.
            TRKey imageRefKey = ImageRefKey;
            if (imageRefKey == null)
            {
                OsPartitions = null;
                return;
            }

            List<TROSMigration.OSPartitionInfo> selections = new List<TROSMigration.OSPartitionInfo>();

            selections.AddRange(ApplicableOSPartitions(imageRefKey));

            // If there's no platform list then we just use local settings.
            if ((selections.Count > 0) || (SupportedPlatforms.Items == null))
            {
                // Analysis is allowed when some partition applies, or when no platform list is
                // loaded at all; with a loaded list and no matching partition it stays false.
                CanAnalyze = true;
            }

            if (selections.Count > 0)
            {
                // The first entry is the default; for an embedded target the loop below replaces
                // it with the first embedded entry, if there is one.
                OsPartitionSelectedItem = selections[0];

                //if target is embedded, choose appropriate selection
                if (!string.IsNullOrEmpty(imageRefKey.OSBranch) && (imageRefKey.OSBranch == OSWindows.BRANCH_EMBEDDED))
                {
                    foreach (TROSMigration.OSPartitionInfo ospi in selections)
                    {
                        if (ospi.IsEmbedded)
                        {
                            OsPartitionSelectedItem = ospi;
                            break;
                        }
                    }
                }
            }

            OsPartitions = selections;

            // Called again with the key so the display shows its OS, partition and TPM text.
            SetCurrentConfigDisplay(imageRefKey);
        }

        public void SetWinReleasesSelections()
        {
            // The release row stays collapsed unless the rebuilt list is non-empty, which needs a
            // Win10 partition to be selected.
            WinReleaseVisibility = Visibility.Collapsed;

            if (!(WorkflowControl is WorkFlowCtrlOSMigration))
            {
                return;
            }

            TRKey imageRefKey = ImageRefKey;
            if (imageRefKey == null)
            {
                WinReleases = null;
                return;
            }

            // The previous index is kept if it still fits the new list; for example, index 4 with
            // 3 releases falls back to 0, while index 1 with 3 releases stays 1.
            int selectedIndex = WinReleaseSelectedIndex;

            WinReleases = new List<TROSMigration.WinReleaseInfo>(ApplicableOSReleases(imageRefKey));

            if (WinReleases.Count > 0)
            {
                WinReleaseSelectedIndex = ((selectedIndex < 0) || (selectedIndex >= WinReleases.Count)) ? 0 : selectedIndex;
                WinReleaseVisibility = Visibility.Visible;
            }

            SetCurrentConfigDisplay(imageRefKey);
        }

        public void SetWinpeOsSelections()
        {
            // A Win10 partition limits WinPE choices to Win10 entries; any other partition offers
            // every entry in WinPEOSSelections. The first entry becomes the selection.
            if (OsPartitionSelectedItem == null)
            {
                WinpeOses = null;
                return;
            }

            List<TROSMigration.WinPEOSInfo> selections = new List<TROSMigration.WinPEOSInfo>();

            if ((OsPartitionSelectedItem != null) && OsPartitionSelectedItem.IsWin10)
            {
                foreach (TROSMigration.WinPEOSInfo pei in TROSMigration.WinPEOSSelections)
                {
                    if (pei.Id == TROSMigration.WinPEOS.Win10)
                    {
                        selections.Add(pei);
                    }
                }
            }
            else
            {
                selections.AddRange(TROSMigration.WinPEOSSelections);
            }

            WinpeOses = selections;

            if (selections.Count > 0)
            {
                WinpeOsSelectedItem = selections[0];
            }
        }

        public void SetTpmSelections()
        {
            // TPM 1.2 is always offered once a partition is selected; TPM 2.0 is added only when
            // IsTpm20Supported holds and the partition is BIOS or UEFI.
            if (OsPartitionSelectedItem == null)
            {
                TpmVersions = null;
                return;
            }

            List<TROSMigration.TPMVersionInfo> versions = new List<TROSMigration.TPMVersionInfo>();
            TROSMigration.OSPartition osPartition = OsPartitionSelectedItem.Id;

            //add TPM 1.2 selection
            foreach (TROSMigration.TPMVersionInfo tvi in TROSMigration.TPMVersionSelections)
            {
                if (tvi.Id == TROSMigration.TPMVersion.TPM_1_2)
                {
                    versions.Add(tvi);
                }
            }

            //add TPM 2.0 selection if applicable: Win10 and TPM can be upgraded
            //note that any "correct" TPM 2.0 vendor-specific FW on a customer system will cause TPM 2.0 driver installation to succeed,
            //whether or not it matches the SPT. So we don't need to consult the SPT for that--apply the radio button choice explicitly.
            if (IsTpm20Supported())
            {
                if ((osPartition == TROSMigration.OSPartition.BIOS) || (osPartition == TROSMigration.OSPartition.UEFI))
                {
                    foreach (TROSMigration.TPMVersionInfo tvi in TROSMigration.TPMVersionSelections)
                    {
                        if (tvi.Id == TROSMigration.TPMVersion.TPM_2_0)
                        {
                            versions.Add(tvi);
                        }
                    }
                }
            }

            TpmVersions = versions;

            if (versions.Count > 0)
            {
                // The last entry is selected, so TPM 2.0 becomes the default whenever it was
                // added, and TPM 1.2 otherwise.
                TpmVersionSelectedItem = versions[versions.Count - 1];
            }
        }

        public void SetDeploymentToolSelections()
        {
            // Offers every deployment tool with the first one selected; nothing here depends on
            // the target or the partition.
            List<TROSMigration.DeploymentToolInfo> selections = new List<TROSMigration.DeploymentToolInfo>();

            selections.AddRange(TROSMigration.DeploymentToolSelections);

            DeploymentTools = selections;
            DeploymentToolSelectedIndex = 0;
        }

        //set config info display area.
        public void SetCurrentConfigDisplay(TRKey imageRefKey = null)
        {
            // Each field starts as Unknown. With a key, the OS text is its description plus a
            // space and the architecture when that is present, e.g. "Windows 10" and "64-bit" give
            // "Windows 10 64-bit". Partition and TPM fall back to Unknown when empty, but the OS
            // description is used as given.
            string osInfo = Strings.UNKNOWN;
            string partitionInfo = Strings.UNKNOWN;
            string tpmInfo = Strings.UNKNOWN;

            if (imageRefKey != null)
            {
                osInfo = imageRefKey.OSDescriptionDisplay;
                if (!string.IsNullOrEmpty(imageRefKey.OSArchitectureDisplay))
                {
                    osInfo += " ";
                    osInfo += imageRefKey.OSArchitectureDisplay;
                }

                if (!string.IsNullOrEmpty(imageRefKey.PartitionDisplay))
                {
                    partitionInfo = imageRefKey.PartitionDisplay;
                }

                if (!string.IsNullOrEmpty(imageRefKey.TPMVersionDisplay))
                {
                    tpmInfo = imageRefKey.TPMVersionDisplay;
                }
            }

            CurrentCfgOs = osInfo;
            CurrentCfgPartition = partitionInfo;
            CurrentCfgTpmVersion = tpmInfo;
        }

        #region Filtering methods

        private List<TROSMigration.OSPartitionInfo> ApplicableOSPartitions(TRKey trkey)
        {
            // Offers partitions for the other OS family than the target's: a target whose
            // OSVersion starts with "10.0" gets Win7 partitions, and any other target gets Win10
            // ones, each of which must also pass IsSupported.
            bool targetIsWin10 = trkey.OSVersion.StartsWith("10.0");
            bool targetSupportsEmbedded = !string.IsNullOrEmpty(trkey.OSBranch) && (trkey.OSBranch == OSWindows.BRANCH_EMBEDDED);

            List<TROSMigration.OSPartitionInfo> selections = new List<TROSMigration.OSPartitionInfo>();

            // If there's no platform list then we just use hard-coded selections.
            SupportedPlatforms.Platform platform = null;
            SupportedPlatforms.OS[] supportedForOsVersion = null;
            if (SupportedPlatforms.Items != null)
            {
                // Platforms are matched by SystemID, ignoring case; the first match wins.
                platform = Array.Find(SupportedPlatforms.Items, delegate (SupportedPlatforms.Platform p)
                {
                    return (0 == String.Compare(p.SystemID, trkey.SystemID, StringComparison.OrdinalIgnoreCase));
                });
            }

            if (platform != null)
            {
                // Keeps the platform's OS entries whose version starts with the other family's
                // prefix: "6.1" for a 10.0 target, "10.0" otherwise. Without a matching platform
                // this stays null, which IsSupported treats as having no list.
                supportedForOsVersion = Array.FindAll(platform.OSes, delegate (SupportedPlatforms.OS os)
                {
                    return (0 == os.OSVersion.IndexOf(targetIsWin10 ? "6.1" : "10.0", 0, StringComparison.OrdinalIgnoreCase));
                });
            }

            foreach (TROSMigration.OSPartitionInfo ospi in TROSMigration.OSPartitionSelections)
            {
                if (((targetIsWin10 && ospi.IsWin7) || (!targetIsWin10 && ospi.IsWin10)) &&
                    IsSupported(ospi, supportedForOsVersion, targetSupportsEmbedded))
                {
                    selections.Add(ospi);
                }
            }

            return selections;
        }

        private List<TROSMigration.WinReleaseInfo> ApplicableOSReleases(TRKey trkey)
        {
            // Releases are gathered only for a selected Win10 partition; otherwise the empty list
            // is sorted and returned.
            List<TROSMigration.WinReleaseInfo> selections = new List<TROSMigration.WinReleaseInfo>();
            List<OSWin10.ReleaseId> applicableIds = new List<OSWin10.ReleaseId>();

            if ((OsPartitionSelectedItem != null) && OsPartitionSelectedItem.IsWin10)
            {
                bool defaultToAll;

                if (SupportedPlatforms.Items != null)
                {
                    SupportedPlatforms.Platform platform = Array.Find(SupportedPlatforms.Items, delegate (SupportedPlatforms.Platform p)
                    {
                        return (0 == String.Compare(p.SystemID, trkey.SystemID, StringComparison.OrdinalIgnoreCase));
                    });

                    // Find all the OS entries we know about
                    if (platform != null)
                    {
                        // Matching OS entries must have a version starting with "10.0" and share
                        // the partition's bitness (ignoring case) and its branch: embedded for
                        // embedded partitions, the empty string for others.
                        string chosenArchitecture = OsPartitionSelectedItem.Is64bit ? OSWindows.ARCHITECTURE_64 : OSWindows.ARCHITECTURE_32;
                        string thisBranch = OsPartitionSelectedItem.IsEmbedded ? OSWindows.BRANCH_EMBEDDED : String.Empty;

                        SupportedPlatforms.OS[] idsFound = Array.FindAll(platform.OSes, delegate (SupportedPlatforms.OS os)
                        {
                            return (0 == os.OSVersion.IndexOf("10.0", 0, StringComparison.OrdinalIgnoreCase)) &&
                                (0 == String.Compare(os.OSArchitecture, chosenArchitecture, StringComparison.OrdinalIgnoreCase));
                        });

                        foreach (SupportedPlatforms.OS foundId in idsFound)
                        {
                            string itemBranch = OSWindows.BranchFromDescription(foundId.OSDescription);
                            if (itemBranch == thisBranch)
                            {
                                OSWin10.ReleaseId id = OSWin10.ToReleaseId(foundId.OSReleaseId);
                                // Release ids that convert to Unknown are dropped, so they cannot
                                // narrow the list.
                                if (id != OSWin10.ReleaseId.Unknown)
                                {
                                    applicableIds.Add(id);
                                }
                            }
                        }
                    }
                }

                // Only default to showing them all if we don't have an applicable list from the platforms file
                defaultToAll = (applicableIds.Count < 1);

                // With no usable ids (no platform list, no matching platform, or no matching
                // entries), every WindowsReleases entry is offered; otherwise only the entries
                // IsMatched accepts.
                foreach (TROSMigration.WinReleaseInfo wri in TROSMigration.WindowsReleases)
                {
                    if (defaultToAll || (wri.IsMatched(applicableIds)))
                    {
                        selections.Add(wri);
                    }
                }
            }

            // While we're at it, the spec says sort latest release first.
            selections.Sort(delegate (TROSMigration.WinReleaseInfo os1, TROSMigration.WinReleaseInfo os2)
            {
                // Negating CompareTo sorts descending by the numeric ReleaseId, so ids 3 and 5
                // come out as 5, 3.
                return -1 * ((int)os1.ReleaseId).CompareTo((int)os2.ReleaseId);
            });

            return selections;
        }

        /// <summary>
        /// With a list, the partition needs at least one entry of its bitness, and an embedded
        /// partition also needs an embedded target or an embedded entry among those. Without a
        /// list, only partitions whose description branch is embedded are refused, and only for
        /// non-embedded targets.
        /// </summary>
        private bool IsSupported(TROSMigration.OSPartitionInfo ospi, SupportedPlatforms.OS[] supportedOSes, bool targetSupportsEmbedded)
        {
            // If there's no platform list then we just use hard-coded settings,
            // but ONLY if there's no embedded image available.
            if (supportedOSes != null)
            {
                // Architecture is compared here with ==, so it must match exactly, including case.
                supportedOSes = ospi.Is64bit ? Array.FindAll(supportedOSes, delegate (SupportedPlatforms.OS os)
                {
                    return (os.OSArchitecture == OSWindows.ARCHITECTURE_64);
                }) : Array.FindAll(supportedOSes, delegate (SupportedPlatforms.OS os)
                {
                    return (os.OSArchitecture == OSWindows.ARCHITECTURE_32);
                });

                if (!targetSupportsEmbedded)
                {
                    targetSupportsEmbedded = (null != Array.Find(supportedOSes, delegate (SupportedPlatforms.OS os)
                    {
                        return (OSWindows.BranchFromDescription(os.OSDescription) == OSWindows.BRANCH_EMBEDDED);
                    }));
                }

                return ((supportedOSes != null) &&
                    (supportedOSes.Length > 0) &&
                    (targetSupportsEmbedded || (ospi.IsEmbedded == false)));
            }
            else
            {
                return (targetSupportsEmbedded || (OSWindows.BranchFromDescription(ospi.Description) != OSWindows.BRANCH_EMBEDDED));
            }
        }

        private bool IsTpm20Supported()
        {
            //by default we support TPM 2.0 upgrade
            bool bTpm20Supported = true;
            TRKey tref = ImageRefKey;
            ushort firmwareVersion;

            if (tref != null)
            {
                // Infineon has known issues upgrading from 2.0 FW.
                if ((tref.TPMManufacturerId == InfineonMfgId) &&
                    ushort.TryParse(tref.TPMManufacturerVersion.Split('.')[0], out firmwareVersion) && (firmwareVersion < 6))
                {
                    bTpm20Supported = false;
                }
            }

            return bTpm20Supported;
        }

        #endregion

        #region Event handlers for change notifications from control

        private void OnOsPartitionChanged()
        {
            // The OS partition selection dropped down, which
            // should have changed the set of choices offered
            // for other dropdown.
            SetWinReleasesSelections();
            // The release list is rebuilt before WinPE and TPM; all three read the newly chosen
            // OsPartitionSelectedItem.
            SetWinpeOsSelections();
            SetTpmSelections();
        }

        private void OnWinReleaseChanged()
        {
            // Neither rebuild reads the release choice, but each one resets its own selection to
            // the default: the first WinPE entry and the last TPM entry.
            SetWinpeOsSelections();
            SetTpmSelections();
        }

        #endregion


        #region Getter and Setter

        /// <summary>
        /// Each setter passes its own property name to Set, keeping the backing field and change
        /// notification in step for bound controls.
        /// </summary>
        public string CurrentCfgOs { get => _currentCfgOs; set => Set(() => CurrentCfgOs, ref _currentCfgOs, value); }
        public string CurrentCfgPartition { get => _currentCfgPartition; set => Set(() => CurrentCfgPartition, ref _currentCfgPartition, value); }
        public string CurrentCfgTpmVersion { get => _currentCfgTpmVersion; set => Set(() => CurrentCfgTpmVersion, ref _currentCfgTpmVersion, value); }
        public string SummaryDesiredConfiguration { get => _summaryDesiredConfiguration; set => Set(() => SummaryDesiredConfiguration, ref _summaryDesiredConfiguration, value); }
        public string SummaryCurrentConfiguration { get => _summaryCurrentConfiguration; set => Set(() => SummaryCurrentConfiguration, ref _summaryCurrentConfiguration, value); }
        public List<TROSMigration.OSPartitionInfo> OsPartitions
        {
            get => _osPartitions;
            set => Set(() => OsPartitions, ref _osPartitions, value);
        }
        public TROSMigration.OSPartitionInfo OsPartitionSelectedItem
        {
            get => _osPartitionSelectedItem;
            set => Set(() => OsPartitionSelectedItem, ref _osPartitionSelectedItem, value);
        }
        public List<TROSMigration.WinReleaseInfo> WinReleases
        {
            get => _winReleases;
            set => Set(() => WinReleases, ref _winReleases, value);
        }
        public TROSMigration.WinReleaseInfo WinReleaseSelectedItem
        {
            get => _winReleaseSelectedItem;
            set => Set(() => WinReleaseSelectedItem, ref _winReleaseSelectedItem, value);
        }
        public int WinReleaseSelectedIndex
        {
            get => _winReleaseSelectedIndex;
            set => Set(() => WinReleaseSelectedIndex, ref _winReleaseSelectedIndex, value);
        }
        public Visibility WinReleaseVisibility
        {
            get => _winReleaseVisibility;
            set => Set(() => WinReleaseVisibility, ref _winReleaseVisibility, value);
        }
        public List<TROSMigration.WinPEOSInfo> WinpeOses
        {
            get => _winpeOses;
            set => Set(() => WinpeOses, ref _winpeOses, value);
        }
        public TROSMigration.WinPEOSInfo WinpeOsSelectedItem
        {
            get => _winpeOsSelectedItem;
            set => Set(() => WinpeOsSelectedItem, ref _winpeOsSelectedItem, value);
        }
        public List<TROSMigration.TPMVersionInfo> TpmVersions
        {
            get => _tpmVersions;
            set => Set(() => TpmVersions, ref _tpmVersions, value);
        }
        public TROSMigration.TPMVersionInfo TpmVersionSelectedItem
        {
            get => _tpmVersionSelectedItem;
            set => Set(() => TpmVersionSelectedItem, ref _tpmVersionSelectedItem, value);
        }
        public List<TROSMigration.DeploymentToolInfo> DeploymentTools
        {
            get => _deploymentTools;
            set => Set(() => DeploymentTools, ref _deploymentTools, value);
        }
        public int DeploymentToolSelectedIndex
        {
            get => _deploymentToolSelectedIndex;
            set => Set(() => DeploymentToolSelectedIndex, ref _deploymentToolSelectedIndex, value);
        }
        public TROSMigration.DeploymentToolInfo DeploymentToolSelectedItem
        {
            get => _deploymentToolSelectedItem;
            set => Set(() => DeploymentToolSelectedItem, ref _deploymentToolSelectedItem, value);
        }

        #endregion
        // Gets a TRKey made from the UI participants on the current
        // migration screen.  This allows for real-time changes in the
        // summary display to the user.
        public TRKey ImageRefKey
        {
            get
            {
                TRKey trkey = null;

                // A key comes only from a selected target. Text equal to the this-computer string
                // (ignoring case) uses TRKey.ThisComputer, and an existing file path is parsed
                // through TRKey.Get with WorkFlow.Undefined. Anything else, or no selection,
                // yields null. Each access builds a fresh key and may reopen the file.
                if (TargetSelectedIndex >= 0)
                {
                    string target = TargetText;

                    // 'this computer' is blocking on Get, so use its dedicated method.
                    if (0 == string.Compare(target, Strings.CONFIGURATION_SOURCE_THIS_COMPUTER, StringComparison.OrdinalIgnoreCase))
                    {
                        trkey = TRKey.ThisComputer;
                    }
                    else if (File.Exists(target))
                    {
                        // Get the basic info we need to make the right image
                        using (StreamReader fs = new StreamReader(target))
                        {
                            TRKey.Get(fs, out trkey, WorkFlow.Undefined);
                        }
                    }
                }

                return trkey;
            }
        }

    }
}
