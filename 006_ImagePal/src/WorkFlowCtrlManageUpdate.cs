/*
 * Runs the update-management step of the main window: it runs a target-versus-reference analysis
 * for each product the user picked and passes the results to the SoftPaq download view model. It
 * listens for two messenger messages. An analysis message stores its requests in
 * selectedReferenceFiles and then calls AnalysisBegin, Analyze and AnalysisEnd in that order.
 * Analyze reads that field, so it depends on the message arriving first. After each product's
 * analysis, the tab tables are copied into an ExtendedRecommendations snapshot so the next product
 * can reuse the tabs. A product-list-change notification hides the result tabs and clears
 * advisories on the UI dispatcher.
 */
using GalaSoft.MvvmLight.Messaging;
using HPIAResources;
using ImageInfo;
using ImageInfo.BackgroundJob;
using ImagePal.Common;
using ImagePal.ViewModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ImagePal
{
    /// <summary>
    /// Workflow controller for the manageability step, which checks the products in the user's
    /// saved list for updates.
    /// </summary>
    public class WorkFlowCtrlManageUpdate : WorkFlowCtrl
    {
        /// <summary>
        /// Requests from the most recent analysis message; it stays null until the first
        /// OnDoAnalysis call, and Analyze iterates it without checking.
        /// </summary>
        List<ReferenceFileRequest> selectedReferenceFiles = null;
       
        /// <summary>
        /// Handlers are registered on the default Messenger with this instance as recipient; the
        /// NotificationMessage handler only receives messages sent with the token
        /// "UserSavedProductListHasChanged".
        /// </summary>
        public WorkFlowCtrlManageUpdate(MainWindow mainWnd, TabBase tabItem, ComboBox cbProductList, Button btnGetUpdate)
            : base(WorkFlow.Manageability, mainWnd, tabItem, null, btnGetUpdate)
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<ManageUpdatesDoAnalysisMessage>(this, OnDoAnalysis);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<NotificationMessage>(this, "UserSavedProductListHasChanged", OnUserSavedProductListHasChanged);

            // Each step button gets the shared step format filled with its step number (1 to 3)
            // and its caption.
            mainWnd.btnManageUpdatesStep1.Content = string.Format(Strings.STEP_FMT, 1, Strings.CREATE_MY_PRODUCTS_LIST);
            mainWnd.btnManageUpdatesStep2.Content = string.Format(Strings.STEP_FMT, 2, Strings.SELECT_FROM_MY_PRODUCTS_LIST);
            mainWnd.btnManageUpdatesStep3.Content = string.Format(Strings.STEP_FMT, 3, Strings.CHECK_FOR_UPDATES);

            ExpanderCtrl = mainWnd.expanderManageUpdates;
            // The expander starts collapsed.
            ExpanderCtrl.Visibility = Visibility.Collapsed;

            GridSelections = mainWnd.gdSelectionsUpdates;
            GridSelectionsSummary = mainWnd.gdSelectionsManageUpdateSummary;
        }

        public void Loaded(MainWindow mainWnd)
        {
            // The three step buttons are passed to the base helper as one group.
            AdjustStepButtonsWidth(new Button[] { mainWnd.btnManageUpdatesStep1, mainWnd.btnManageUpdatesStep2, mainWnd.btnManageUpdatesStep3 });
        }

        public override void SetTabs(TabSummary tabSummary, TabRecommendation tabRecommendations, TabAdvisory tabAdvisory)
        {
            base.SetTabs(tabSummary, tabRecommendations, tabAdvisory);
            // The summary tab starts collapsed; it is shown again only when the step is selected.
            SetTabsVisibility(Visibility.Collapsed, TabSummary.Parent as TabItem);

            ViewModelLocator l = new ViewModelLocator();
            // The advisory tab is handed to the SoftPaq download view model obtained through a new
            // locator.
            l.TabSoftPaqDownloadViewModel.TabAdvisory = tabAdvisory;
        }

        public override void OnSelected(TabControl tcWrkFlowTabs, bool show = true)
        {
            ViewModelLocator vml = new ViewModelLocator();
            // Results are shown only when all three hold: the saved product list has selected
            // items, show is true, and an analysis has completed; otherwise the summary tab is
            // shown, or the base hides the step when show is false.
            if (vml.TabSoftPaqDownloadViewModel.UserSavedProductListHasSelectedItems && show && this.AnalysisCompleted)
            {
                // Everything is collapsed first, then only the recommendations and advisory tabs
                // are made visible.
                SetTabsVisibility(Visibility.Collapsed);
                SetTabsVisibility(Visibility.Visible, TabRecommendations.Parent as TabItem, this.TabAdvisory.Parent as TabItem);

                TabSDM sdoTabRecommendations = TabRecommendations as TabSDM;
                if (sdoTabRecommendations != null)
                    sdoTabRecommendations.SetDisplayData();

                // The tab the user last had open is reselected if it is still visible; otherwise
                // selection falls back to recommendations.
                if (LastSelectedTab != null && LastSelectedTab.IsVisible)
                    LastSelectedTab.IsSelected = true;
                else
                    (TabRecommendations.Parent as TabItem).IsSelected = true;
            }
            else
            {
                SetTabsVisibility(Visibility.Collapsed);
                if (show)
                {
                    SetTabsVisibility(Visibility.Visible, TabSummary.Parent as TabItem);
                    (TabSummary.Parent as TabItem).IsSelected = true;
                }
                else
                {
                    base.OnSelected(tcWrkFlowTabs, false);
                }
            }
        }

        /// <summary>
        /// Left empty, so errors fetching configuration from IXVEVO raise no dialog or handling in
        /// this step.
        /// </summary>
        protected override void HandleGetConfigFromHPError(Exception e, ErrorEnum errorCode, string errMsgTitle)
        {
        }


        public override void SetTabsDisplaydata(bool showData = true)
        {
            // Recommendations and summary are always refreshed. Required items are checked and
            // advisories refreshed only when data is shown, and the base runs last.
            TabRecommendations.SetDisplayData(MainWnd.tbManageUpdates, showData);
            TabSummary.SetDisplayData(showData);
            if (showData)
            {
                TabRecommendations.Recommendations.CheckRecommendedItems(bRequired: true);
                TabAdvisory.SetDisplayData();
            }
            
            base.SetTabsDisplaydata(showData);
        }

        protected override void OnGetDataView(TRBase TR, DataView dvTarget, DataView dvReference)
        {
            // A null reference view is left untouched; the target view is never changed here.
            if (dvReference !=  null)
            {
                if (!(TR is TRSystemInfo))
                {
                    // For every data type except system info, the reference view gets the filter
                    // expression "False", which no row satisfies, so only target data is shown.
                    dvReference.RowFilter = false.ToString();
                }
            }
        }

        internal override void TargetReferenceKey(TRKey targetRefKey)
        {
            // Do not set the Target-Reference Keys
        }

        #region Handle messages from the viewmodel
        void OnDoAnalysis(ManageUpdatesDoAnalysisMessage obj)
        {
            // The requests are stored before Analyze runs, because Analyze reads them from the
            // field.
            selectedReferenceFiles = obj.Requests;
            AnalysisBegin();
            Analyze();
            AnalysisEnd();
        }

        // Perform Analysis: Target-Reference
        internal override void Analyze()
        {
            // This stays empty if no configuration source has the Reference id, and it is then
            // logged as ''.
            string referenceConfigName = String.Empty;

            // Get the reference configuration name
            ConfigurationSource eConfigurationSource = ConfigurationSource.Reference;
            foreach (var item in TRBase.ConfigurationSources)
            {
                if (item.Id == ConfigurationSource.Reference)
                {
                    referenceConfigName = item.Name;
                    break;
                }
            }

            ViewModelLocator vml = new ViewModelLocator();

            base.Analyze();
            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, referenceConfigName);

            // The list is replaced on each run, so earlier results are dropped. An empty list also
            // lets the row-skip count in GetExtendedRecommendationsFromExistingTabs start at zero
            // for the first product.
            vml.TabSoftPaqDownloadViewModel.RecommendationsList = new List<ExtendedRecommendations>();
            using (new WaitCursor())
            {
                // for the first set, we don't want to merge data tables.  we should after the first set we
                // want to merge the analysis so multiple data types will be displayed with a single call to
                // analysis

                bool b = this.MainWnd.TabAdvisoryUpdates.Advisories.MergeDT;
                bool firstTime = true;
                // Requests missing either the target or the reference XML are skipped and do not
                // count as the first set.
                foreach (var item in this.selectedReferenceFiles)
                {
                    if (item.XmlTarget != null && item.XmlReference != null)
                    {
                        // Example: with three valid requests, the first is analyzed with the saved
                        // merge setting, and the second and third with MergeDT true, so their
                        // advisory rows are appended.
                        if (firstTime)
                        {
                            firstTime = false;
                        }
                        else
                        {
                            this.TabAdvisory.Advisories.MergeDT = true;
                        }

                        // The analysis fills the shared tabs, so the snapshot must be taken before
                        // the next request overwrites or merges them.
                        DoAnalysis(ConfigurationSource.Target, eConfigurationSource, item.XmlTarget, item.XmlReference, item.XmlReferenceCDS, referenceConfigName, WorkFlow.Manageability);

                        // Put the results of the analysis into a data structure that can be added to the list of swcs to download.
                        ExtendedRecommendations recomendations = GetExtendedRecommendationsFromExistingTabs(item);
                        // Adding to the list here, before the next request, is what lets the next
                        // snapshot count and skip the rows of earlier products.
                        vml.TabSoftPaqDownloadViewModel.RecommendationsList.Add(recomendations);
                        vml.TabSoftPaqDownloadViewModel.AddRecommendationsToUpdatesList(recomendations);
                    }
                }
                // The saved merge setting is restored, then the advisory tab is refreshed once,
                // showing the rows of all products together.
                this.TabAdvisory.Advisories.MergeDT = b;
                this.TabAdvisory.SetDisplayData();
                // Subscribes on every analysis run. Any earlier subscription is removed first, so
                // the handler fires once per completed download.
                Solutions.Downloaded -= vml.TabSoftPaqDownloadViewModel.Solutions_Downloaded;
                Solutions.Downloaded += vml.TabSoftPaqDownloadViewModel.Solutions_Downloaded;
            }
            // After the loop the summary tab is hidden and deselected. Recommendations is selected
            // and OnCollapsed is called only when that tab exists.
            SetTabsVisibility(System.Windows.Visibility.Collapsed, TabSummary.Parent as System.Windows.Controls.TabItem);
            (TabSummary.Parent as System.Windows.Controls.TabItem).IsSelected = false;
            if (TabRecommendations != null)
            {
                (TabRecommendations.Parent as System.Windows.Controls.TabItem).IsSelected = true;
                OnCollapsed();
            }
        }

        internal override string DefaultReportName()
        {
            // The name is the download caption followed by a dot, the eight-digit date, a dot, and
            // hours, minutes and seconds.
            return Strings.DOWNLOAD_SOFTPAQS + DateTime.Now.ToString(".yyyyMMdd.hhmmss");
        }

        /// <summary>
        /// Gets all of the existing tabs, clones them, and then copies the rows from the existing table to the cloned data.
        /// Essentially it creates a new collection of data so that the existing tabs can be discarded and new data can be viewed
        /// in the tabs.
        /// </summary>
        /// <param name="item">Defines the target system descriptionl name and recommendations that are used to build the ExtendedRecommendations object.</param>
        /// <returns>ExtendedRecommendations - model of a target system and corresponding recommendations.</returns>
        private ExtendedRecommendations GetExtendedRecommendationsFromExistingTabs(ReferenceFileRequest item)
        {
            ExtendedRecommendations er = new ExtendedRecommendations();
            er.Recommendations = TabRecommendations.Recommendations.Clone();
            er.ProductName = item.ProductName;
            er.SystemID = item.SystemId;
            // Concat the OSes
            er.OSName = string.Empty;
            foreach (var item1 in item.SupportedOSList)
            {
                er.OSName += string.Format(" [{0}] ", item1.Name);
            }
            er.TRKey = item.ReferenceKey;

            // Each snapshot object is created even when its source table is null; its DT then
            // keeps the new object's default.
            er.TRAdvisory = new TRAdvisory();
            if (MainWnd.TabAdvisoryUpdates.Advisories != null && MainWnd.TabAdvisoryUpdates.Advisories.DT != null)
            {
                // Clone copies only the schema. ImportRow then copies each row, keeping row state,
                // so the snapshot is independent of the tab table. From the second product on the
                // tab's table is merged, so the earlier products' rows come first and are skipped.
                int earlierProductsRows = new ViewModelLocator().TabSoftPaqDownloadViewModel.RecommendationsList.Sum(r => r.TRAdvisory.DT?.Rows.Count ?? 0);
                er.TRAdvisory.DT = MainWnd.TabAdvisoryUpdates.Advisories.DT.Clone();
                // Example: the first product added 3 advisory rows, and the merged table now holds
                // 8, so 3 are skipped and 5 imported.
                foreach (DataRow row in MainWnd.TabAdvisoryUpdates.Advisories.DT.Rows.Cast<DataRow>().Skip(earlierProductsRows))
                {
                    er.TRAdvisory.DT.ImportRow(row);
                }
            }

            er.TRSystemInfo = new TRSystemInfo();
            // The remaining tables are copied whole, using the same schema clone and row import,
            // without skipping any rows.
            if (MainWnd.TabSummaryUpdates.SystemInfo != null && MainWnd.TabSummaryUpdates.SystemInfo.DT != null)
            {
                er.TRSystemInfo.DT = MainWnd.TabSummaryUpdates.SystemInfo.DT.Clone();
                foreach (DataRow row in MainWnd.TabSummaryUpdates.SystemInfo.DT.Rows)
                {
                    er.TRSystemInfo.DT.ImportRow(row);
                }
            }

            er.TRSecurityCenter = new TRSecurityCenter();
            if (MainWnd.TabSecurity.SecurityCenter != null && MainWnd.TabSecurity.SecurityCenter.DT != null)
            {
                er.TRSecurityCenter.DT = MainWnd.TabSecurity.SecurityCenter.DT.Clone();
                foreach (DataRow row in MainWnd.TabSecurity.SecurityCenter.DT.Rows)
                {
                    er.TRSecurityCenter.DT.ImportRow(row);
                }
            }

            er.TRSoftwareInstalled = new TRSoftwareInstalled();
            if (MainWnd.TabSoftware.SoftwareInstalled != null && MainWnd.TabSoftware.SoftwareInstalled.DT != null)
            {
                er.TRSoftwareInstalled.DT = MainWnd.TabSoftware.SoftwareInstalled.DT.Clone();
                foreach (DataRow row in MainWnd.TabSoftware.SoftwareInstalled.DT.Rows)
                {
                    er.TRSoftwareInstalled.DT.ImportRow(row);
                }
            }

            er.TRQFEs = new TRQFEs();
            if (MainWnd.TabQFE.QFEInstalled != null && MainWnd.TabQFE.QFEInstalled.DT != null)
            {
                er.TRQFEs.DT = MainWnd.TabQFE.QFEInstalled.DT.Clone();
                foreach (DataRow row in MainWnd.TabQFE.QFEInstalled.DT.Rows)
                {
                    er.TRQFEs.DT.ImportRow(row);
                }
            }

            er.TRBIOSSettings = new TRBIOSSettings();
            if (MainWnd.TabBIOSSettings.BIOSSettings != null && MainWnd.TabBIOSSettings.BIOSSettings.DT != null)
            {
                er.TRBIOSSettings.DT = MainWnd.TabBIOSSettings.BIOSSettings.DT.Clone();
                foreach (DataRow row in MainWnd.TabBIOSSettings.BIOSSettings.DT.Rows)
                {
                    er.TRBIOSSettings.DT.ImportRow(row);
                }
            }

            er.TRDevices = new TRDevices();
            if (MainWnd.TabDrivers.DevicesInfo != null && MainWnd.TabDrivers.DevicesInfo.DT != null)
            {
                er.TRDevices.DT = MainWnd.TabDrivers.DevicesInfo.DT.Clone();
                foreach (DataRow row in MainWnd.TabDrivers.DevicesInfo.DT.Rows)
                {
                    er.TRDevices.DT.ImportRow(row);
                }
            }

            er.TRFirmware = new TRFirmware();
            if (MainWnd.TabFirmware.Firmware != null && MainWnd.TabFirmware.Firmware.DT != null)
            {
                er.TRFirmware.DT = MainWnd.TabFirmware.Firmware.DT.Clone();
                foreach (DataRow row in MainWnd.TabFirmware.Firmware.DT.Rows)
                {
                    er.TRFirmware.DT.ImportRow(row);
                }
            }

            return er;
        }


        protected override StreamReader GetConfigFromHP(StreamReader otherXML, out TRKey imageRefKey, out StreamReader cdsRef)
        {
            // The reference key is read from the supplied XML, then the overload that fetches by
            // key supplies the configuration and the CDS reader.
            TRKey.Get(otherXML, out imageRefKey, WorkFlow.Manageability);
            return GetConfigFromHP(imageRefKey, out cdsRef);
        }

        private void ResetTabs()
        {
            // If the recommendations tab is selected, selection first moves to a visible summary
            // tab, so the tab control is not left on a tab that is about to collapse.
            if ((TabRecommendations.Parent as System.Windows.Controls.TabItem).IsSelected)
            {
                SetTabsVisibility(Visibility.Visible, TabSummary.Parent as TabItem);
                (TabSummary.Parent as TabItem).IsSelected = true;
            }

            TabSDM sdoTabRecommendations = TabRecommendations as TabSDM;
            if (sdoTabRecommendations != null)
                sdoTabRecommendations.SetDisplayData();

            // Tabs are collapsed after the refresh; the advisory table is then cleared and
            // redisplayed so advisories from the earlier list disappear.
            SetTabsVisibility(Visibility.Collapsed);

            TabAdvisory.Advisories.DT = null;
            TabAdvisory.SetDisplayData();
        }

        private void OnUserSavedProductListHasChanged(NotificationMessage obj)
        {
            // On a thread other than the application's UI thread, CurrentDispatcher is a different
            // dispatcher, so the reset is queued asynchronously onto the UI dispatcher. On the UI
            // thread it runs immediately.
            if (!System.Windows.Threading.Dispatcher.CurrentDispatcher.Equals(System.Windows.Application.Current.Dispatcher))
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ResetTabs();
                }));
            }
            else
            {
                ResetTabs();
            }
        }

        #endregion Handle messages from the viewmodel
    }
}
