using ImageInfo;
using ImagePal.ViewModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using Settings = ImagePal.Properties.Settings;

namespace ImagePal
{
    /// <summary>
    /// Logic for the Migrations view.
    /// </summary>
    public class WorkFlowCtrlOSMigration : WorkFlowCtrl
    {
        #region Constructor

        /// <summary>
        /// Initializes the instance of the WorkFlowCtrlOSMigration object.
        /// </summary>
        /// <param name="mainWnd">The Main Window of the application.</param>
        public WorkFlowCtrlOSMigration(MainWindow mainWnd)
            : base(WorkFlow.OSMigration, mainWnd)
        {
            // The workflow view model links back to this control so it can call into it.
            base.WorkflowViewModel = Locator.WfMigrateOsViewModel;
            base.WorkflowViewModel.WorkflowControl = this;

            base.DriversViewModel = Locator.OSMigrateDrivers;
            base.AdvisoriesViewModel = Locator.OSMigrateAdvisories;
            base.SecurityViewModel = Locator.OSMigrationSecurity;
            base.FirmwareViewModel = Locator.OSMigrationFirmware;
            base.BiosSettingsViewModel = Locator.OSMigrationBiosSettings;
            base.QfeViewModel = Locator.OSMigrationQfes;
            base.SoftwareViewModel = Locator.OSMigrateSoftware;

            RecommendationsViewModel = Locator.RecommendationsMigrateOs;
            SummaryViewModel = Locator.SummaryMigrateOs;

            // Every result tab is listed here so the base class can show, hide and fill them
            // together.
            _resultTabsViewModels.Add(AdvisoriesViewModel);
            _resultTabsViewModels.Add(BiosSettingsViewModel);
            _resultTabsViewModels.Add(DriversViewModel);
            _resultTabsViewModels.Add(FirmwareViewModel);
            _resultTabsViewModels.Add(QfeViewModel);
            _resultTabsViewModels.Add(RecommendationsViewModel);
            _resultTabsViewModels.Add(SecurityViewModel);
            _resultTabsViewModels.Add(SoftwareViewModel);
            _resultTabsViewModels.Add(SummaryViewModel);
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Updates the data grid's table view to display specific columns that should not be disabled based on WorkFlow.
        /// </summary>
        /// <param name="TR">The Target Reference component that is being updated.</param>
        /// <param name="dvTarget">The Target DataView of the Data Grid.</param>
        /// <param name="dvReference">The Reference DataView of the Data Grid.</param>
        protected override void OnGetDataView(ImageInfo.TRBase TR, DataView dvTarget, DataView dvReference)
        {
            //Check our main devices tab
            if (TR is TRDevices)
            {
                ((TRDevices)(TR)).CmpIgnoreBusEnumerator = true;
            }
        }

        /// <summary>
        /// Handles the event of failing to obtain the config data of the specified product family,
        /// software product viewer or target product at the expected URL.
        /// </summary>
        protected override void HandleGetConfigFromHPError(Exception e, BackgroundJob.ErrorEnum errorCode, string errMsgTitle)
        {
            // Only a missing reference fetched from the web gets the migration-specific message;
            // local references and other errors go to the base handler.
            if (!Settings.Default.UseLocalRef && errorCode == BackgroundJob.ErrorEnum.NotFound1)
            {
                WfMigrateOsViewModel WorkflowCtrl = (WfMigrateOsViewModel)WorkflowViewModel;

                // The message defaults to the partition description and adds the release only when
                // a Windows release has been picked.
                string osMigrationToWhat = WorkflowCtrl.OsPartitionSelectedItem.Description;
                if (WorkflowCtrl.WinReleaseSelectedItem != null)
                {
                    osMigrationToWhat = WorkflowCtrl.OsPartitionSelectedItem.DescriptionWithRelease(WorkflowCtrl.WinReleaseSelectedItem.ReleaseId);
                }

                PopupMsg.Show(string.Format(HPIAResources.Strings.ERR_CANT_FIND_OSMIGRATION_TO_FMT, osMigrationToWhat),
                               errMsgTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk, ExitCode.CONFIG_NOT_FOUND);

                // Refreshes the partition, release and TPM choices so the user can pick another
                // target after the reference was not found.
                OnTargetConfigurationChanged();
            }
            else
            {
                base.HandleGetConfigFromHPError(e, errorCode, errMsgTitle);
            }
        }

        /// <summary>
        /// Gets the appropriate config data depending on the distinguished source.
        /// </summary>
        /// <param name="otherXML">The config date passed from the user as an argument.</param>
        /// <param name="imageRefKey">Out parameter of the image reference key of the target.</param>
        /// <param name="cdsRef">Out parameter of Comparision Device Source of the reference.</param>
        /// <returns>The Config Data Source Reference.</returns>
        protected override StreamReader GetConfigFromHP(StreamReader otherXML, out TRKey imageRefKey, out StreamReader cdsRef)
        {
            // Reads the target's key from the supplied config, then replaces its OS fields so the
            // download fetches the reference for the OS being migrated to.
            TRKey.Get(otherXML, out imageRefKey, WorkFlow.OSMigration);

            // Must run before the fetch below, which uses the rewritten key to locate the
            // reference.
            SetReferenceKey(ref imageRefKey);
            return GetConfigFromHP(imageRefKey, out cdsRef);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Sets the TRKey Reference key in this work order.
        /// </summary>
        /// <param name="migrationImageRefKey">The reference key to set.</param>
        private void SetReferenceKey(ref TRKey migrationImageRefKey)
        {
            // The view model must be the migration view model set in the constructor, or this cast
            // throws.
            WfMigrateOsViewModel WorkflowCtrl = (WfMigrateOsViewModel)WorkflowViewModel;
            TROSMigration.OSPartitionInfo migrateTo = WorkflowCtrl.OsPartitionSelectedItem;

            string newOsVersion;
            string newOsbuild;
            // Architecture and embedded branch follow the partition picked in the view, not the
            // machine being inspected.
            string toOs = migrateTo.Is32Bit ? OSWindows.ARCHITECTURE_32 : OSWindows.ARCHITECTURE_64;
            string toBranch = migrateTo.IsEmbedded ? OSWindows.BRANCH_EMBEDDED : string.Empty;
            string toSp = string.Empty;

            string toOsRelease = string.Empty;
            // from a Windows 10 OS the reference is Windows 7
            if (migrationImageRefKey.OSVersion.StartsWith("10.0"))
            {
                // A Windows 10 machine is migrated to Windows 7 SP1 Professional; any other
                // starting OS is migrated to Windows 10 Pro.
                newOsVersion = "6.1.7601";
                newOsbuild = "Microsoft Windows 7 Professional";
                toSp = "Service Pack 1";
            }
            else
            {
                string s;
                // With no release selected, 1803 is used as the release to convert into a version
                // string and build.
                toOsRelease = OSWin10.ToVersionRelease(WorkflowCtrl.WinReleaseSelectedItem?.ReleaseId ?? OSWin10.ReleaseId._1803, out s, false);

                // When the release gives no build number, the version falls back to the RS1 build,
                // giving "10.0." followed by that build.
                newOsVersion = "10.0." + (String.IsNullOrEmpty(s) ? OSWin10.RS1_BUILD.ToString() : s);
                newOsbuild = "Microsoft Windows 10 Pro";
            }

            // Keeps the system ID and family from the target and swaps in the new OS version,
            // architecture, build name, service pack, release and branch.
            migrationImageRefKey = new TRKey(migrationImageRefKey.SystemID, migrationImageRefKey.SystemFamily,
                                             newOsVersion, toOs, newOsbuild, toSp, toOsRelease, toBranch);
        }

        /// <summary>
        /// Analyzes the target device against the HP reference device inspecting all possible components for compliance.
        /// </summary>
        public override void Analyze()
        {
            //See what text we have in the IE drop-down list.
            string refConfigText = string.Empty;
            // If no source has the HP id, the reference text logged below stays empty.
            foreach (TRConfiguration.Info s in TRConfiguration.Sources)
            {
                if (s.Id == TRConfiguration.Source.HP)
                {
                    //This is the text in the drop-down with a URL
                    refConfigText = s.Name;
                    break;
                }
            }

            //Base
            base.Analyze();

            //Write out our list headers
            Logger.Default.WriteLine("{0}: '{1}'", HPIAResources.Strings.LIST_HDR_TARGET_CONFIG2, WorkflowViewModel.TargetText);
            Logger.Default.WriteLine("{0}: '{1}'", HPIAResources.Strings.LIST_HDR_REFERENCE_CONFIG2, refConfigText);

            StreamReader tdsTarget;
            StreamReader tdsMigration;
            StreamReader cdsRef;
            TRConfiguration.Source refConfig;
            TRConfiguration.Source migrateConfig;

            // load preliminary target and reference TRs
            if (!LoadTargetBaseConfigs(out tdsTarget, out tdsMigration, out cdsRef, out refConfig, out migrateConfig, refConfigText, false))
                return;

            // The comparison runs in the Standard workflow even though this control is the
            // migration workflow.
            DoAnalysis(refConfig, migrateConfig, tdsTarget, tdsMigration, cdsRef, refConfigText, WorkFlow.Standard);

            // The operation examine both secure platform provisioning and beam, therefore if we are both logic should hold up.
            bool beamEnabled = SecurityViewModel.SecurityCenter.IsSecurePlatformManagementProvisioned == true && SecurityViewModel.SecurityCenter.IsBeamEnabled == true;
            // Both flags must be exactly true; a null value counts as not enabled.
            if (beamEnabled)
            {
                // With secure platform management and beam both on, the summary and
                // recommendations tabs are hidden and the user is sent to advisories with a
                // warning.
                RecommendationsViewModel.UiVisibility = Visibility.Collapsed;
                RecommendationsViewModel.ContentVisibility = Visibility.Collapsed;
                SummaryViewModel.UiVisibility = Visibility.Collapsed;
                SummaryViewModel.ContentVisibility = Visibility.Collapsed;

                AdvisoriesViewModel.IsSelected = true;
                MessageBox.Show(HPIAResources.Strings.BEAM_MIGRATE_OS_WARNING,HPIAResources.Strings.APP_TITLE);
            }
            else
            {
                SummaryViewModel.IsSelected = true;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Called when the View Content has been fully rendered.
        /// </summary>
        public override void ContentRendered()
        {
            OnTargetConfigurationChanged();
        }

        /// <summary>
        /// Updates the target partition display, the windows release software if visible, and the TPM verson if visible.
        /// </summary>
        public override void OnTargetConfigurationChanged()
        {
            WfMigrateOsViewModel viewModel = (WfMigrateOsViewModel)WorkflowViewModel;

            viewModel.SetOsPartitionSelections();
            viewModel.SetWinReleasesSelections();
            viewModel.SetTpmSelections();
        }

        /// <summary>
        /// Called when the application download of the latest version has completed.
        /// </summary>
        public override void AppUpdateDownloadCompleted()
        {
            base.AppUpdateDownloadCompleted();

            //If we can get the winpe versions from the web, then those latest things take priority over what we already have.
            if (TROSMigration.GetWinPEVersionsFromWeb())
            {
                ((WfMigrateOsViewModel)WorkflowViewModel).SetWinpeOsSelections();
            }
        }

        /// <summary>
        /// Handles the event of selecting the instance as the primary control in the visual tree.
        /// </summary>
        /// <param name="show">False when this instance is being switch away from, true when it becomes the primary control in the UI.</param>
        public override void OnSelected(bool show = true)
        {
            // After an analysis only summary, recommendations and advisories stay visible; before
            // one the base decides which tabs show.
            if (show && AnalysisCompleted)
            {
                // All tabs are hidden first so that only the three listed are visible afterwards.
                SetTabsVisibility(Visibility.Collapsed);
                SetTabsVisibility(Visibility.Visible, SummaryViewModel, RecommendationsViewModel, AdvisoriesViewModel);
                AdvisoriesViewModel.UiVisibility = Visibility.Visible;
            }
            else
            {
                base.OnSelected(show);
            }
        }

        /// <summary>
        /// Resets or Sets the tab data for all or selected tabs.
        /// </summary>
        public override void SetTabsDisplaydata(bool showData = true)
        {
            SummaryMigrateOsViewModel summ = Locator.SummaryMigrateOs;
            WfMigrateOsViewModel WorkflowCtrl = (WfMigrateOsViewModel)WorkflowViewModel;

            //Populate the summary steps for remediation.
            if (showData)
                summ.AddSteps(WorkflowCtrl.DeploymentToolSelectedItem,
                              TargetInfo,
                              WorkflowCtrl.CurrentCfgOs,
                              WorkflowCtrl.CurrentCfgPartition,
                              WorkflowCtrl.CurrentCfgTpmVersion,
                              WorkflowCtrl.OsPartitionSelectedItem, WorkflowCtrl.WinReleaseSelectedItem, WorkflowCtrl.WinpeOsSelectedItem,
                              WorkflowCtrl.TpmVersionSelectedItem);

            RecommendationsViewModel.SetDisplayData(showData);
            SummaryViewModel.SetDisplayData(showData);
            // Runs after the summary steps are added so that steps can be removed using the
            // recommendations just populated.
            summ.RemoveSteps(showData, ((RecommendationsOSMigration)RecommendationsViewModel.Recommendations));
            if (showData)
            {
                RecommendationsViewModel.Recommendations.CheckRecommendedItems(true);
                RecommendationsMigrateOsViewModel rm = RecommendationsViewModel as RecommendationsMigrateOsViewModel;
                if (rm != null)
                {
                    // Minus one leaves no component selected in the recommendations list.
                    rm.SelectComponentsIndex = -1;
                }

                AdvisoriesViewModel.SetDisplayData();
            }

            base.SetTabsDisplaydata(showData);
        }

        /// <summary>
        /// Performs downloads that are not part of the component comparison that are needed to complete the upgrade.
        /// </summary>
        public override void AdditionalDownloads()
        {
            //Populate the summary steps for remediation.
            SummaryMigrateOsViewModel summ = Locator.SummaryMigrateOs;

            List<string> links;
            // Links come from the summary steps built in SetTabsDisplaydata, so that must run
            // first.
            summ.GetAdditionalDownloads(out links);
            if (links.Count > 0)
            {
                // Any exception from the download window is swallowed, so failed downloads leave
                // the steps unchanged without a message.
                try
                {
                    using (GetHttpFilesProgressWnd pw = new GetHttpFilesProgressWnd(HPIAResources.Strings.TAB_MIGRATE_OS, links.ToArray()))
                    {
                        pw.Owner = MainWnd;
                        pw.ShowDialog();
                        // Results are handed to the summary only when the dialog was not
                        // cancelled; a cancelled run records nothing.
                        if (pw.Cancelled == false)
                        {
                            foreach (KeyValuePair<string, DownloadJobHttp.Info> info in pw.Downloads)
                            {
                                summ.OnAdditionalDownloadCompleted(info);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
        #endregion
    }
}
