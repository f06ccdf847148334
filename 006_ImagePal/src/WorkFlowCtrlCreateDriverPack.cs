/*
 * Runs the Create Driver Pack workflow. An analysis request arrives as a messenger message, and
 * the workflow analyzes each selected reference file in turn. After each analysis it copies the
 * filled tabs into an ExtendedRecommendations and passes that to the shared driver pack view
 * model. It also decides which result tabs are visible when the workflow is selected or when a
 * clear notification arrives. Analyze reads the request list stored by OnDoAnalysis, so the
 * message handler must run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImagePal.Common;
using ImagePal.ViewModel;

namespace ImagePal
{
    public class WorkFlowCtrlCreateDriverPack : WorkFlowCtrl
    {
        /// <summary>
        /// Stays null until a DriverPackDoAnalysisMessage arrives; OnDoAnalysis stores it before
        /// calling Analyze, which iterates it.
        /// </summary>
        private List<ReferenceFileRequest> selectedReferenceFiles;
        private MainWindow mainWindow;
        /// <summary>
        /// Static, so every instance of this workflow shares it; SetTabs, OnSelected and
        /// ConditionalReset reach TabMainDriverPackViewModel through it.
        /// </summary>
        private static ViewModelLocator locator = new ViewModelLocator();

        public WorkFlowCtrlCreateDriverPack(MainWindow mainWnd, TabBase tabItem, Button btnAnalyze)
            : base(WorkFlow.CreateDriverPack, mainWnd, tabItem, null, btnAnalyze)
        {
            this.mainWindow = mainWnd;

            // Analysis is started by this message rather than by a direct call; the handler runs
            // on this instance.
            Messenger.Default.Register<DriverPackDoAnalysisMessage>(this, OnDoAnalysis);

            Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage>(this, this.OnReceivedNotification);
            // The driver pack expander starts hidden.
            this.ExpanderCtrl = mainWnd.expanderCreateDriverPack;
            this.ExpanderCtrl.Visibility = System.Windows.Visibility.Collapsed;

        }
        private void OnReceivedNotification(GalaSoft.MvvmLight.Messaging.NotificationMessage obj)
        {
            string notifyMsg = obj.Notification;
            switch (notifyMsg)
            {
                // Clearing hides every tab. If this workflow is current and some tab was selected
                // earlier, only Summary is shown and selected. Advisory data is reset and redrawn
                // in either case.
                case "ClearCreateDriverPackAdvisories":
                    {
                        SetTabsVisibility(System.Windows.Visibility.Collapsed);
                        if (LastSelectedTab != null && this.mainWindow.CurrentWorkFlow == this)
                        {
                            SetTabsVisibility(System.Windows.Visibility.Visible, new System.Windows.Controls.TabItem[] { this.TabSummary.Parent as TabItem });
                            (this.TabSummary.Parent as TabItem).IsSelected = true;
                        }
                        if (this.TabAdvisory != null && this.TabAdvisory.Advisories != null)
                        {
                            this.TabAdvisory.Advisories.Reset();
                            this.TabAdvisory.SetDisplayData();
                        }
                    }
                    break;
            }
        }
        public void Loaded(MainWindow mainWnd)
        {
        }
        public override void SetTabs(TabSummary tabSummary, TabRecommendation tabRecommendations, TabAdvisory tabAdvisory)
        {
            base.SetTabs(tabSummary, tabRecommendations, tabAdvisory);
            // Hands the same advisory tab to the view model, so both work on one advisory display.
            locator.TabMainDriverPackViewModel.TabAdvisory = tabAdvisory;
        }
        public override void OnSelected(TabControl tcWrkFlowTabs, bool show = true)
        {
            // Two paths: after a finished analysis, results tabs are restored; otherwise the
            // workflow goes back to its Summary-only state.
            if ((show == true) && (this.AnalysisCompleted == true))
            {
                // Reset all tabs visbility
                SetTabsVisibility(System.Windows.Visibility.Collapsed);

                /////////////////////////////////////////////////////////////////
                // Switch to display 'Recommentations & Updates' and 'Advisory' 
                SetTabsVisibility(System.Windows.Visibility.Visible, new System.Windows.Controls.TabItem[] { this.TabRecommendations.Parent as TabItem, this.TabAdvisory.Parent as TabItem });

                // Select last selected tab per 'Recommentations & Updates' or 'Advisory' 
                if ((LastSelectedTab != null) && (LastSelectedTab.IsVisible == true))
                {
                    // LastSelectedTab wins only when it is still visible; otherwise
                    // Recommendations is chosen unless one of the two result tabs is already
                    // selected.
                    LastSelectedTab.IsSelected = true;
                }
                else if ((this.TabRecommendations.Parent as TabItem).IsSelected == false && (this.TabAdvisory.Parent as TabItem).IsSelected == false)
                {
                    (this.TabRecommendations.Parent as TabItem).IsSelected = true;
                }

                // attempt to select the desired OS. If unsuccessful or certain Settings are set, 
                // reset the Create DriverPack workflow
                if (!locator.TabMainDriverPackViewModel.TryToSelectOS(locator.TabMainDriverPackViewModel.SelectedOSIndex, locator.TabMainDriverPackViewModel.SelectedOS) ||
                    locator.TabMainDriverPackViewModel.ResetOnTabSwitch)
                {
                    // When TryToSelectOS fails but ResetOnTabSwitch is false, this call does
                    // nothing, so the results stay as they were.
                    ConditionalReset(locator.TabMainDriverPackViewModel.ResetOnTabSwitch);
                }
            }
            else
            {
                // Reached when hidden (show false) or when no analysis has completed yet.
                SetTabsVisibility(System.Windows.Visibility.Collapsed);
                ConditionalReset(locator.TabMainDriverPackViewModel.ResetOnTabSwitch);

                // Passing false here keeps the base from showing its own tabs; Summary alone is
                // shown just below.
                base.OnSelected(tcWrkFlowTabs, false);

                if (show == true)
                {
                    SetTabsVisibility(System.Windows.Visibility.Visible, new System.Windows.Controls.TabItem[] { this.TabSummary.Parent as TabItem });
                    (this.TabSummary.Parent as TabItem).IsSelected = true;
                }
            }
        }

        /// <summary>
        /// A false condition leaves the view model and advisories untouched.
        /// </summary>
        private void ConditionalReset(bool condition)
        {
            if (condition == true)
            {
                // Initialize runs before the advisory reset, so the view model and the advisory
                // tab are both cleared together.
                locator.TabMainDriverPackViewModel.Initialize();
                if (this.TabAdvisory != null && this.TabAdvisory.Advisories != null)
                {
                    this.TabAdvisory.Advisories.Reset();
                    this.TabAdvisory.SetDisplayData();
                }
            }
        }

        /// <summary>
        /// Runs synchronously: the requests are stored, then AnalysisBegin, Analyze and AnalysisEnd
        /// run in that order on the handler's thread.
        /// </summary>
        private void OnDoAnalysis(DriverPackDoAnalysisMessage msg)
        {
            this.selectedReferenceFiles = msg.Requests;
            AnalysisBegin();
            Analyze();
            AnalysisEnd();
        }
        internal override void Analyze()
        {
            // Remains empty if no CustomPath source exists, and is then logged and passed on as
            // empty.
            string cfgReferenceFileName = string.Empty;
            // Never changed below, so every DoAnalysis call gets CustomPath as its second source.
            ConfigurationSource configSource = ConfigurationSource.CustomPath;
            // This local locator hides the static field inside Analyze; all view model calls in
            // this method go through it.
            ViewModelLocator locator = new ViewModelLocator();

            // Take the first reference config for CDS
            foreach (ConfiguationSourceInfo item in TRBase.ConfigurationSources)
            {
                if (item.Id == ConfigurationSource.CustomPath)
                {
                    cfgReferenceFileName = item.Name;
                    break;
                }
            }

            // Initialize Recommendations and Reports tabs
            base.Analyze();

            // Log some stuff
            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, cfgReferenceFileName);

            // A new list for each analysis, so results from an earlier run are dropped.
            locator.TabMainDriverPackViewModel.RecommendationsList = new List<ExtendedRecommendations>();

            using (new WaitCursor())
            {
                foreach (var item in this.selectedReferenceFiles)
                {
                    // A request missing its target or reference XML is skipped and adds no entry
                    // to the list.
                    if (item.XmlTarget != null && item.XmlReference != null)
                    {
                        // DoAnalysis refills the shared tabs for this request; the next line
                        // copies them before the next request overwrites them, so these two calls
                        // must stay in this order.
                        DoAnalysis(ConfigurationSource.HPConnectedCustomPath, configSource, item.XmlTarget, item.XmlReference, item.XmlReferenceCDS, cfgReferenceFileName, ImageInfo.WorkFlow.CreateDriverPackAnalysis);
                        ExtendedRecommendations extRecommendation = GetExtendedRecommendationsFromExistingTabs(item);
                        locator.TabMainDriverPackViewModel.RecommendationsList.Add(extRecommendation);
                        locator.TabMainDriverPackViewModel.AddRecommendationsToUpdatesList(extRecommendation);
                    }
                }
                // Any earlier subscription is removed first, so repeated analyses attach the
                // handler only once.
                Solutions.Downloaded -= locator.TabMainDriverPackViewModel.Solutions_Downloaded;
                // Subscribed after the loop, once per analysis.
                Solutions.Downloaded += locator.TabMainDriverPackViewModel.Solutions_Downloaded;
            }

            // Selecting Recommendations before collapsing Summary keeps a visible tab selected.
            if (TabRecommendations != null)
            {
                ((System.Windows.Controls.TabItem)TabRecommendations.Parent).IsSelected = true;
            }

            SetTabsVisibility(System.Windows.Visibility.Collapsed, new System.Windows.Controls.TabItem[] { this.TabSummary.Parent as TabItem });
        }

        internal override string DefaultReportName()
        {
            // The name is GET_DRIVERS followed by a dot, the date as year, month and day, another
            // dot, and the time as hhmmss; hh is the 12-hour clock.
            return Strings.GET_DRIVERS + System.DateTime.Now.ToString(".yyyyMMdd.hhmmss");
        }

        private ExtendedRecommendations GetExtendedRecommendationsFromExistingTabs(ReferenceFileRequest item)
        {
            ExtendedRecommendations extRecommendations = new ExtendedRecommendations();
            // Cloned so that later analyses, which reuse the same tab, do not change this
            // snapshot.
            extRecommendations.Recommendations = TabRecommendations.Recommendations.Clone();
            extRecommendations.ProductName = item.ProductName;
            extRecommendations.SystemID = item.SystemId;
            // Starts empty and gains one bracketed name per OS; OS names A and B give " [A]  [B]
            // ", with two spaces between entries.
            extRecommendations.OSName = string.Empty;
            foreach (OSInfo osInfoItem in item.SupportedOSList)
            {
                extRecommendations.OSName += string.Format(" [{0}] ", osInfoItem.Name);
            }
            extRecommendations.TRKey = item.ReferenceKey;

            extRecommendations.TRAdvisory = new TRAdvisory();
            // Each table is copied the same way: DataTable.Clone copies only the schema, and
            // ImportRow then copies every row. The snapshot therefore stays separate from the
            // tab's table. When the source table is absent, the new object keeps its DT unset.
            if (MainWnd.TabAdvisoryUpdates.Advisories != null && MainWnd.TabAdvisoryUpdates.Advisories.DT != null)
            {
                extRecommendations.TRAdvisory.DT = MainWnd.TabAdvisoryUpdates.Advisories.DT.Clone();
                foreach (DataRow row in MainWnd.TabAdvisoryUpdates.Advisories.DT.Rows)
                {
                    extRecommendations.TRAdvisory.DT.ImportRow(row);
                }
            }

            extRecommendations.TRSystemInfo = new TRSystemInfo();
            // The null check and the copy below both read TabSummaryDriverPack.
            if (MainWnd.TabSummaryDriverPack.SystemInfo != null && MainWnd.TabSummaryDriverPack.SystemInfo.DT != null)
            {
                // The schema and rows come from the Summary tab of the driver pack view.
                extRecommendations.TRSystemInfo.DT = this.MainWnd.TabSummaryDriverPack.SystemInfo.DT.Clone();
                foreach (DataRow row in this.MainWnd.TabSummaryDriverPack.SystemInfo.DT.Rows)
                {
                    extRecommendations.TRSystemInfo.DT.ImportRow(row);
                }
            }
            // Security center, installed software, QFEs, BIOS settings, devices and firmware
            // follow the same pattern below, each from its own tab.
            extRecommendations.TRSecurityCenter = new TRSecurityCenter();
            if (MainWnd.TabSecurity.SecurityCenter != null && MainWnd.TabSecurity.SecurityCenter.DT != null)
            {
                extRecommendations.TRSecurityCenter.DT = MainWnd.TabSecurity.SecurityCenter.DT.Clone();
                foreach (DataRow row in MainWnd.TabSecurity.SecurityCenter.DT.Rows)
                {
                    extRecommendations.TRSecurityCenter.DT.ImportRow(row);
                }
            }
            extRecommendations.TRSoftwareInstalled = new TRSoftwareInstalled();
            if (MainWnd.TabSoftware.SoftwareInstalled != null && MainWnd.TabSoftware.SoftwareInstalled.DT != null)
            {
                extRecommendations.TRSoftwareInstalled.DT = MainWnd.TabSoftware.SoftwareInstalled.DT.Clone();
                foreach (DataRow row in MainWnd.TabSoftware.SoftwareInstalled.DT.Rows)
                {
                    extRecommendations.TRSoftwareInstalled.DT.ImportRow(row);
                }
            }
            extRecommendations.TRQFEs = new TRQFEs();
            if (MainWnd.TabQFE.QFEInstalled != null && MainWnd.TabQFE.QFEInstalled.DT != null)
            {
                extRecommendations.TRQFEs.DT = MainWnd.TabQFE.QFEInstalled.DT.Clone();
                foreach (DataRow row in MainWnd.TabQFE.QFEInstalled.DT.Rows)
                {
                    extRecommendations.TRQFEs.DT.ImportRow(row);
                }
            }
            extRecommendations.TRBIOSSettings = new TRBIOSSettings();
            if (MainWnd.TabBIOSSettings.BIOSSettings != null && MainWnd.TabBIOSSettings.BIOSSettings.DT != null)
            {
                extRecommendations.TRBIOSSettings.DT = MainWnd.TabBIOSSettings.BIOSSettings.DT.Clone();
                foreach (DataRow row in MainWnd.TabBIOSSettings.BIOSSettings.DT.Rows)
                {
                    extRecommendations.TRBIOSSettings.DT.ImportRow(row);
                }
            }
            extRecommendations.TRDevices = new TRDevices();
            if (MainWnd.TabDrivers.DevicesInfo != null && MainWnd.TabDrivers.DevicesInfo.DT != null)
            {
                extRecommendations.TRDevices.DT = MainWnd.TabDrivers.DevicesInfo.DT.Clone();
                foreach (DataRow row in MainWnd.TabDrivers.DevicesInfo.DT.Rows)
                {
                    extRecommendations.TRDevices.DT.ImportRow(row);
                }
            }
            extRecommendations.TRFirmware = new TRFirmware();
            if (MainWnd.TabFirmware.Firmware != null && MainWnd.TabFirmware.Firmware.DT != null)
            {
                extRecommendations.TRFirmware.DT = MainWnd.TabFirmware.Firmware.DT.Clone();
                foreach (DataRow row in MainWnd.TabFirmware.Firmware.DT.Rows)
                {
                    extRecommendations.TRFirmware.DT.ImportRow(row);
                }
            }
            return extRecommendations;
        }

        public override void SetTabsDisplaydata(bool showData = true)
        {
            // Recommendations are drawn into the driver pack tab control instead of the default
            // one.
            TabRecommendations.SetDisplayData(MainWnd.tbDriverPack, showData);

            this.TabSummary.SetDisplayData(showData);
            if (showData)
            {
                // After display, all recommended items are checked and advisories are redrawn;
                // neither happens when showData is false.
                this.TabRecommendations.Recommendations.CheckRecommendedItems(true);
                this.TabAdvisory.SetDisplayData();
            }
            // The base runs last, after the driver pack tabs are set.
            base.SetTabsDisplaydata(showData);
        }
        protected override void OnGetDataView(TRBase TR, DataView dvTarget, DataView dvReference)
        {
            // MergeDT is false only for index 0 and true for every other index; dvTarget and
            // dvReference are not used here.
            TR.MergeDT = MultiRefsCurrentIdx != 0;
        }
   }
}
