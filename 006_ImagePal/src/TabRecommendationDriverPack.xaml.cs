/*
 * Drives a driver-pack tab: a data grid of available updates, a multi-select filter that checks
 * those updates by release type and compliance flags, and a download path that packages the
 * checked updates into a folder with an HTML readme. The tab's view model is its DataContext and
 * holds the update list; the filter handler writes each update's IsSelected, and the check-box
 * handlers then set the filter control back to All, None or a reset state to match. OnGetSolutions
 * shows the download dialog, matches the merged recommendations against the view model's requested
 * Ids, downloads, and hands the results to ProcessDownloadedSolutions, which writes the readme
 * report. Column order and widths are saved to user settings on reorder and unload, and restored
 * on load.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using ImageInfo;
using ImagePal.ViewModel;

namespace ImagePal
{
    public partial class TabRecommendationDriverPack : TabRecommendation, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Re-entrancy guard: while true, SelectComponentsSelectionChanged returns at once, so
        /// selection events raised by programmatic Reset or CheckItem calls, or by the view-model
        /// command it runs, do not re-filter the update list.
        /// </summary>
        bool InSelectComponentsSelectionChanged = false;
        
        /// <summary>
        /// Shared by every instance of this tab; the constructor takes the DataContext from it and
        /// ProcessDownloadedSolutions reads the view model through it, while other methods create
        /// their own locator.
        /// </summary>
        private static ViewModelLocator locator = new ViewModelLocator();

        // Index of select-component multi-select items.
        // NOTE: These must match the values in the SelectComponentItems member!!!
        private static int ComboBoxSelectionAllIndex = 0;
        /// <summary>
        /// With the All index above, passed to CheckItem to tick the first or second entry of
        /// SelectComponentItems, so both must stay equal to those entries' positions in the array.
        /// </summary>
        private static int ComboBoxSelectionNoneIndex = 1;
        
        // The items that appear in the select-components multi-select control.
        private static ComboBoxMultiSelectControl.Item[] SelectComponentItems = new ComboBoxMultiSelectControl.Item[] {
            new ComboBoxMultiSelectControl.Item() {Text = HPIAResources.Strings.SELECT_COMPONENTS_ALL, Image = "Assets\\Recommend.png", IsExclusive = true},
            new ComboBoxMultiSelectControl.Item() {Text = HPIAResources.Strings.SELECT_COMPONENTS_NONE, Image = "Assets\\NoneMedium.png", IsExclusive = true},
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item() {Text = HPIAResources.Strings.CRITICAL, Image = "Assets\\YellowBangMedium.png" },
            new ComboBoxMultiSelectControl.Item() {Text = HPIAResources.Strings.RECOMMENDED, Image = "Assets\\OldMedium.png" },
            new ComboBoxMultiSelectControl.Item() {Text = HPIAResources.Strings.RELEASE_TYPE_ROUTINE, Image = "Assets\\InfoMedium.png" },
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item() {Text = HPIAResources.Strings.LIST_HDR_DPB_COMPLIANT, Image = "Assets\\DPBCompliant.png" },
            new ComboBoxMultiSelectControl.Item() {Text = HPIAResources.Strings.SELECT_COMPONENTS_AUTO_INSTALLABLE, Image = "Assets\\SpSSM.png"},
        };

        /// <summary>
        /// The first two statements set base-class members before InitializeComponent builds the
        /// XAML, so the named controls such as cbSelectComponents exist only after that call.
        /// </summary>
        public TabRecommendationDriverPack()
        {
            // The update source is built from the two transport flags in user settings.
            Recommendations = new ImageInfo.RecommendationsManageUpdates(ImagePal.Properties.Settings.Default.UseFTP, ImagePal.Properties.Settings.Default.UseAWS);

            // Sets the report type the base class uses when it produces the solutions HTML report.
            SolutionHTMLReportType = typeof(ImageInfo.SolutionsHTMLReportOSMigration);

            this.InitializeComponent();

            // Both subscriptions use string tokens, so only messages sent with exactly these
            // tokens reach the handlers; the recipient is this control instance.
            Messenger.Default.Register<NotificationMessage>(this, "DriverPackRbDPUpdateFilterChanged", OnRbDPUpdateFilterChanged);
            Messenger.Default.Register<NotificationMessage>(this, "GetDriverClearSelectComponentMultiSelect", OnClearSelectComponentsMultiSelect);

            // Setup multi-select control.
            cbSelectComponents.Prompt = HPIAResources.Strings.SELECT_COMPONENTS_TO_DOWNLOAD_APPLY;
            // The static item array is shared by every instance of the tab, so item objects, and
            // any state stored on them such as IsSelected, are common to all of them.
            cbSelectComponents.ItemsSource = SelectComponentItems;
            // Reset is called after ItemsSource is assigned so the control starts from a cleared
            // state over the new items.
            cbSelectComponents.Reset();

            // Column layout is restored on Loaded and saved on Unloaded, giving one round trip per
            // load of the tab.
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            // Binding the view model here lets the handlers below cast DataContext to
            // TabMainDriverPackViewModel.
            this.DataContext = locator.TabMainDriverPackViewModel;
        }

        /// <summary>
        /// Clears the filter control on request from the messenger, which may send from a thread
        /// other than the UI thread.
        /// </summary>
        private void OnClearSelectComponentsMultiSelect(NotificationMessage obj)
        {
            // When the caller's dispatcher is not the application's, the reset is queued with
            // BeginInvoke and runs later on the UI thread; otherwise it runs at once, inline.
            if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() => {
                    cbSelectComponents.Reset();
                }));
            }
            else
            {
                cbSelectComponents.Reset(); ;
            }
        }

        /// <summary>
        /// Saving here keeps the user's column layout for the next time the tab loads.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            SaveColumnSettings();
        }

        /// <summary>
        /// Writes one entry per grid column, in column-collection order, holding its display index
        /// and width, then saves the settings store.
        /// </summary>
        private void SaveColumnSettings()
        {
            if (null != DGUpdateAllSoftpaqs)
            {
                ManageUpdateSettings tmpMgrUpd = Properties.Settings.Default.ManageUpdate;

                // The saved list is rebuilt from scratch each time, so its count is the number of
                // columns written, which OnLoaded compares with the grid's column count.
                tmpMgrUpd.ColumnSettings.Clear();

                foreach (var dgCol in DGUpdateAllSoftpaqs.Columns)
                {
                    int colDispIndex = dgCol.DisplayIndex;
                    // A display index of -1 ends the loop, so that column and all after it are
                    // left out of the saved list.
                    if (-1 == colDispIndex)
                        break;

                    // The width is raised to MinWidth when smaller: a column 40 wide with MinWidth
                    // 60 is stored as 60.
                    double width = dgCol.Width.Value > dgCol.MinWidth ? dgCol.Width.Value : dgCol.MinWidth;

                    tmpMgrUpd.ColumnSettings.Add(new DataGridColumnSettings(dgCol.DisplayIndex, width));
                }

                // Assigned back so the settings object records the changed ManageUpdate value
                // before it is saved.
                Properties.Settings.Default.ManageUpdate = tmpMgrUpd;

                try
                {
                    // A failed save is logged and not rethrown, so unloading or reordering
                    // continues with the layout unsaved.
                    ImagePal.CfgSettings.Default.Save();
                }
                catch (Exception ex)
                {
                    ImageInfo.Logger.Default.WriteLine("Exception trying to save settings {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Restores saved column layout, but only when the saved entry count equals the grid's
        /// current column count; any other count keeps the XAML defaults.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (null != DGUpdateAllSoftpaqs && null != DGUpdateAllSoftpaqs.Columns)
            {
                ManageUpdateSettings tmpMgrUpd = Properties.Settings.Default.ManageUpdate;
                if (null != tmpMgrUpd && tmpMgrUpd.ColumnSettings.Count == DGUpdateAllSoftpaqs.Columns.Count)
                {
                    for (int i = 0; i < tmpMgrUpd.ColumnSettings.Count; i++)
                    {
                        // Entries are applied by position, so entry i is taken to belong to column
                        // i, as SaveColumnSettings wrote them.
                        int colDispIndex = tmpMgrUpd.ColumnSettings.ElementAt(i).DisplayIndex;
                        // As when saving, an index of -1 stops the restore, leaving that column
                        // and later ones unchanged.
                        if (-1 == colDispIndex)
                            break;
                        DGUpdateAllSoftpaqs.Columns.ElementAt(i).DisplayIndex = tmpMgrUpd.ColumnSettings.ElementAt(i).DisplayIndex;

                        var userWidth = tmpMgrUpd.ColumnSettings.ElementAt(i).Width;
                        // A saved width at or below MinWidth becomes Auto: with MinWidth 60, a
                        // saved 60 restores as Auto and a saved 120 restores as 120. Because
                        // saving clamps widths up to MinWidth, a column saved at its minimum
                        // always comes back as Auto.
                        DGUpdateAllSoftpaqs.Columns.ElementAt(i).Width = (userWidth <= DGUpdateAllSoftpaqs.Columns.ElementAt(i).MinWidth)
                                                                                ? new DataGridLength(1, DataGridLengthUnitType.Auto)
                                                                                : userWidth;
                    }
                }
            }
        }
        
        /// <summary>
        /// Shows the hosting tab and this content; the cast assumes the control's Parent is a
        /// TabItem and throws otherwise.
        /// </summary>
        public void SetDisplayData()
        {
            ((TabItem)Parent).Visibility = Visibility.Visible;
            ImageInfo.Logger.Default.WriteLine("Setting up SDM Tab information");
            theContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebinds only the grid to the download view model from a new locator and shows the tab;
        /// the filters argument is not read.
        /// </summary>
        public void SetDisplayData(string filters)
        {
            ImageInfo.Logger.Default.WriteLine("Setting up Software grid filter");
            ViewModelLocator locator = new ViewModelLocator();
            
            DGUpdateAllSoftpaqs.DataContext = locator.TabSoftPaqDownloadViewModel;

            ((TabItem)Parent).Visibility = Visibility.Visible;
            theContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The DataContext is set to null first so bindings on the filter grid refresh even when
        /// the same filter object is passed again.
        /// </summary>
        public void SetDisplayData(ImageInfo.CompareFilter compareFilter)
        {
            gridFilter.DataContext = null;
            gridFilter.DataContext = compareFilter;
            ((TabItem)Parent).Visibility = Visibility.Visible;
            theContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The tab is collapsed first and made visible only after the recommendation inputs are
        /// loaded, so with showData false it stays hidden.
        /// </summary>
        public override void SetDisplayData (TextBlock tbName, bool showData=true)
        {
            ((TabItem)Parent).Visibility = Visibility.Collapsed;
            if (showData == true)
            {
                Logger.Default.WriteLine("Setting up Create Driver Pack Tab information");

                // Clears the base-class IsUpdated flag before new inputs are given to
                // Recommendations.
                IsUpdated = false;

                MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;

                // Gathers the inputs from the other tabs of the main window; each of those tabs
                // must exist on the main window, or this line throws.
                Recommendations.SetInfo(mainWindow.CurrentWorkFlow.TabSummary.SystemInfo,
                                             mainWindow.TabSecurity.SecurityCenter,
                                             mainWindow.TabSoftware.SoftwareInstalled,
                                             mainWindow.TabFirmware.Firmware,
                                             mainWindow.TabQFE.QFEInstalled,
                                             mainWindow.TabBIOSSettings.BIOSSettings,
                                             mainWindow.TabDrivers.DevicesInfo);
                
                ((TabItem)Parent).Visibility = Visibility.Visible;
                theContent.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Appends two cards to a results report: the grid's rows in the grid's current column
        /// order, and the advisories table.
        /// </summary>
        public override void SaveResults(ResultsHTML s)
        {
            ViewModelLocator locator = new ViewModelLocator();
            TabMainDriverPackViewModel driverPackVm = locator.TabMainDriverPackViewModel;
            MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            
            s.StartCard(HPIAResources.Strings.TAB_SOFTPAQS, "", true, true);

            List<DataGridColumn> sortedCols;
            DataGridColumn frozenCol;
            // GetReportHeadersArray returns the header row and, through the out parameters, the
            // ordered columns and frozen column that ResultsInHtml then uses, so the headers and
            // cells come from the same column order.
            s.StartTable(driverPackVm.GetReportHeadersArray(DGUpdateAllSoftpaqs, out sortedCols, out frozenCol, true), false);
            s.WriteLine(driverPackVm.ResultsInHtml(sortedCols, frozenCol));
            s.EndTable();
            s.EndCard();

            s.StartCard(HPIAResources.Strings.ADVISORIES, "", true, false);
            // The advisories table header is written even when no advisory tab or data exists,
            // leaving an empty table.
            s.StartTable(new string[] { HPIAResources.Strings.LIST_HDR_TYPE, HPIAResources.Strings.LAST_UPDATED, HPIAResources.Strings.LIST_HDR_TITLE }, false);
            if (null != mainWindow.TabAdvisoryCreateDriverPack)
            {
                TRAdvisory advisories = mainWindow.TabAdvisoryCreateDriverPack.Advisories;
                if (null != advisories && null != advisories.DT)
                {
                    // Each advisory row must hold string values in Type, LastUpdatedFormatted and
                    // Title and a CDSPlusDoc in CDSDoc; the direct casts throw on any other value,
                    // including DBNull.
                    foreach (DataRow row in advisories.DT.Rows)
                    {
                        s.TableRowStart();

                        s.TableCellStart((string)row["Type"], false, true);
                        s.TableCellEnd();

                        s.TableCellStart((string)row["LastUpdatedFormatted"], false, true);
                        s.TableCellEnd();

                        // The title cell is written as a link to the document's web address;
                        // TableCellEnd then closes it like the other cells.
                        string webLink = ((CDSPlusDoc)row["CDSDoc"]).WebLink();
                        s.TableCellLink((string)row["Title"], webLink);

                        s.TableCellEnd();
                        s.TableRowEnd();
                    }
                }
            }
            s.EndTable();
            s.EndCard();
        }

        /// <summary>
        /// Sends the search box text to the view model's filter command when it can run, then
        /// raises CompareFilterChangeEventHandler in either case.
        /// </summary>
        private void HandleSoftpaqFilterChange(object sender, RoutedEventArgs e)
        {
            string strFilterText = searchBox.Text.ToString();

            TabMainDriverPackViewModel mvvm = (TabMainDriverPackViewModel)this.DataContext;
            if (mvvm.SearchUpdateListFilterCommand.CanExecute(strFilterText))
            {
                mvvm.SearchUpdateListFilterCommand.Execute(strFilterText);
            }
            CompareFilterChangeEventHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Raised after every search-filter change with the original routed event arguments.
        /// </summary>
        public event RoutedEventHandler  CompareFilterChangeEventHandler;

        /// <summary>
        /// The tooltip is collapsed first, so its visibility always reflects the current
        /// recommendations and not a previous dialog.
        /// </summary>
        internal override void OnBeforeGetSolutionsDialog(GetSolutionWnd wndGetSolutions ,TargetInformation targetInfo)
        {
            wndGetSolutions.tbBIOSAdminPasswordTooltip.Visibility = Visibility.Collapsed;
            if (Recommendations.IsBIOSAdminPasswordRequired())
            {
                wndGetSolutions.tbBIOSAdminPasswordTooltip.Visibility = Visibility.Visible;
            }
        }
        private void DGUpdateAllSoftpaqs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        internal virtual void GetSolutionDlgEnableDisableControls(GetSoftPaqWnd solWnd)
        {
        }

        /// <summary>
        /// Runs the download workflow: count the requested entries flagged as compliant, show the
        /// modal dialog, merge every recommendation branch, check the ones whose Id was requested,
        /// download into a per-pack folder, write the report, and mark entries that now have a
        /// downloaded path. Any exception is logged and the method returns normally.
        /// </summary>
        internal override void OnGetSolutions(object sender, RoutedEventArgs e)
        {
            ViewModelLocator locator = new ViewModelLocator();
            TabMainDriverPackViewModel vm = locator.TabMainDriverPackViewModel;

            Logger.Default.WriteLine("TabRecommendationDriverPack.OnGetSolutions started.");

            try
            {
                if (CanDownloadSolutions())
                {
                    // The compliance flag is a string, matched case-insensitively against "true";
                    // the count is passed to the dialog.
                    var dpbSoftpaqs = from i in vm.DownloadRequestList where i.DPBCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase) select i;

                    MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow; ;
                    GetDriverWnd getSoftPaqWnd = new GetDriverWnd(dpbSoftpaqs.Count())
                    {
                        Owner = (MainWindow)System.Windows.Application.Current.MainWindow
                    };

                    locator.GetDriverWndViewModel.DriverPackName = vm.SelectedProduct.Name;

                    getSoftPaqWnd.ShowDialog();
                    // The request list is checked after the dialog closes, so an empty list after
                    // the dialog ends the app with NONE_SELECTED before GoDownload is looked at.
                    if (vm.DownloadRequestList.Count < 1)
                    {
                        PopupMsg.ExitApp(ExitCode.NONE_SELECTED);
                    }
                    else if (getSoftPaqWnd.GoDownload)
                    {
                        // Keys are the entries' Id values; two entries with the same Id make
                        // ToDictionary throw, which the outer catch logs, ending the download.
                        Dictionary<string, TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> selectedUpdateIds = locator.TabMainDriverPackViewModel.DownloadRequestList.ToDictionary(r => r.Id);

                        List<ExtendedRecommendations> recommendationsList = vm.RecommendationsList;
                        // The first branch is cloned so merging the other branches into it leaves
                        // the view model's own recommendation objects unchanged.
                        ImageInfo.Recommendations recommendations = (recommendationsList != null && recommendationsList.Count > 0) ? recommendationsList[0].Recommendations.Clone() : null;

                        // Reads the first branch's key for the active system and OS string;
                        // GetOSBitness maps that key to one short OS identifier.
                        vm.ActiveSystemID = recommendationsList[0].TRKey.SystemID;
                        vm.ActiveOSBitness = GetOSBitness(recommendationsList[0].TRKey);

                        // Merge new recommendations into original
                        if (recommendations != null)
                        {
                            // Branches from index 1 onward are merged into the clone of branch 0,
                            // so with three branches, branches 1 and 2 are merged in turn.
                            for (int iBranch = 1; iBranch < recommendationsList.Count; iBranch++)
                            {
                                recommendations.Merge(recommendationsList[iBranch].Recommendations);
                            }

                                foreach (Recommendation rec in recommendations.Items)
                            {
                                // A recommendation is checked only when its lower-cased
                                // SolutionUriText is a request Id, so matching depends on the Ids
                                // being stored in lower case; an empty SolutionUriText is never
                                // checked.
                                rec.IsChecked = (!string.IsNullOrEmpty(rec.SolutionUriText) && selectedUpdateIds.Keys.Contains(rec.SolutionUriText.ToLower()));
                            }


                            // The folder from the dialog wins; when it is empty the default
                            // download folder from settings is used.
                            string downloadFolder = string.IsNullOrEmpty(locator.GetDriverWndViewModel.DownloadFolder) ? Properties.Settings.Default.DownloadFolder : locator.GetDriverWndViewModel.DownloadFolder;
                            // Downloads go into a subfolder named after the driver pack with
                            // "-Drivers" appended, under the chosen folder.
                            downloadFolder = Path.Combine(downloadFolder, $"{locator.GetDriverWndViewModel.DriverPackName}-{"Drivers"}");
                            if (CreateDownloadFolder(downloadFolder))
                            {
                                List<SolutionSoftpaq> successfullyDownloaded = null;
                                List<SolutionSoftpaq> failedToDownload = null;
                                // The two lists start null and are filled by DownloadSolutions
                                // through ref; the last argument is passed as false.
                                if (DownloadSolutions(recommendations, downloadFolder, getSoftPaqWnd.JobOperation, ref successfullyDownloaded, ref failedToDownload, false))
                                {
                                    // Create a system info summary for the HTML file.
                                    StringBuilder sb = new StringBuilder();
                                    // The summary holds the product name, a line break with three
                                    // non-breaking spaces, then the OS name;
                                    // ProcessDownloadedSolutions uses it only to decide whether to
                                    // write the product card.
                                    sb.AppendFormat("{0}", vm.SelectedProduct.Name);
                                    sb.AppendFormat("<br>&nbsp;&nbsp;&nbsp;{0}", vm.SelectedOS.Name);

                                    TextInfo myTI = Thread.CurrentThread.CurrentCulture.TextInfo;
                                    // The report title is title-cased with the current thread's
                                    // culture.
                                    ProcessDownloadedSolutions(HPIAResources.Strings.APP_TITLE, myTI.ToTitleCase(HPIAResources.Strings.GET_DRIVERS), downloadFolder,
                                        successfullyDownloaded, failedToDownload, getSoftPaqWnd.JobOperation, sb.ToString());
                                }

                                // Ensure the 'IsDownloaded' matches what was downloaded
                                foreach (Recommendation rec in recommendations.Items)
                                {
                                    // This loop runs whether or not DownloadSolutions succeeded,
                                    // so entries are flagged from the solutions' actual downloaded
                                    // paths, not from the overall result.
                                    if (rec.IsChecked && selectedUpdateIds.TryGetValue(rec.SolutionUriText.ToLower(), out var tsdvmExtUpdInfo))
                                    {
                                        SolutionSoftpaq sp = Solutions.GetSolution(rec) as SolutionSoftpaq;
                                        if (null != sp && !string.IsNullOrEmpty(sp.DownloadedPath))
                                        {
                                            tsdvmExtUpdInfo.IsDownloaded = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ImageInfo.Logger.Default.HandledException(ex);
            }
            Logger.Default.WriteLine("TabRecommendationsDriverPack.OnGetSolutions completed.");
        }

        /// <summary>
        /// Maps the key's OS version, architecture, release id and branch to a short OS identifier
        /// by fixed tables; the embedded branch only changes the result for version "6.1".
        /// </summary>
        private string GetOSBitness(TRKey trkey)
        {
            bool isEmbedded = !string.IsNullOrEmpty(trkey.OSBranch) && trkey.OSBranch == OSWindows.BRANCH_EMBEDDED;
            switch (trkey.OSVersion)
            {
                // For "10.0", known release ids get a suffix and any other id gets the plain form:
                // 32-bit with "1607" returns "wt32_1607", while 64-bit with "2004" returns "wt64".
                case "10.0":
                    if (trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32))
                    {
                        switch (trkey.ReleaseId)
                        {
                            case "1507":    return "wt32_1507";
                            case "1511":    return "wt32_1511";
                            case "1607":    return "wt32_1607";
                            case "1703":    return "wt32_1703";
                            case "1709":    return "wt32_1709";
                            default:        return "wt32";
                        }
                    }
                    // Any architecture that is not the 32-bit constant falls through to the 64-bit
                    // table.
                    switch (trkey.ReleaseId)
                    {
                        case "1507":    return "wt64_1507";
                        case "1511":    return "wt64_1511";
                        case "1607":    return "wt64_1607";
                        case "1703":    return "wt64_1703";
                        case "1709":    return "wt64_1709";
                        default:        return "wt64";
                    }
                case "6.3":
                    if (trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32))
                        return "w8132";
                    return "w8164";
                // For "6.1", the embedded branch changes the prefix: 32-bit embedded returns
                // "posready732", 32-bit otherwise "w732".
                case "6.1":
                    if (trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32))
                        return isEmbedded ? "posready732" : "w732";
                    return isEmbedded ? "posready764" : "w764";
            }
            // Any unlisted OS version falls back to the same value as a 64-bit "10.0" key with an
            // unlisted release id.
            return "wt64";
        }

        /// <summary>
        /// Recomputes every update's IsSelected from the checked filter items. Items with empty
        /// Text split the list into groups; within a group a checked item that matches the update
        /// selects it, and an update must be selected by every group that has a checked item. The
        /// loop depends on each separator entry having empty Text.
        /// </summary>
        protected void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (InSelectComponentsSelectionChanged)
                return;

            InSelectComponentsSelectionChanged = true;

            ComboBoxMultiSelectControl l_CheckComboBox = (ComboBoxMultiSelectControl)sender;

            ViewModelLocator locator = new ViewModelLocator();

            // A copy of the source collection is iterated, so the loop works on a snapshot even if
            // the view model's collection changes during the command below.
            List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> updList = new List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>(locator.TabMainDriverPackViewModel.UpdatesListCollectionView.SourceCollection as IEnumerable<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>);
            foreach (var upd in updList)
            {   // Each entry in the update list
                Boolean l_Selected = false;
                int curItemCount = 0;  // Count of checked entries in the selection list for the update.

                // Each update starts unselected, so with no filter item checked every update ends
                // up unselected.
                upd.IsSelected = false;
                foreach (ComboBoxMultiSelectControl.Item itm in l_CheckComboBox.ItemsSource)
                {
                    // Each entry in the multi-select control.
                    if (string.IsNullOrEmpty(itm.Text))
                    {
                        // This is either the separator or the "non-component" label.

                        // Process the current update and reset for the next one.
                        if (curItemCount > 0)
                        {   // This update was included within the selection criteria
                            // Closing a group that had checked items: its result is stored, and a
                            // false result ends the scan for this update, since no later group can
                            // select it again.
                            upd.IsSelected = l_Selected;
                            if (l_Selected == false)
                                break; // No need to continue if it's excluded.
                        }
                        // Counters reset so the next group is judged on its own checked items.
                        curItemCount = 0;
                        l_Selected = false;
                        continue;
                    }

                    if (itm.IsSelected)
                    {
                        // This component is checked.
                        curItemCount++;

                        // All selects the update and zeroes the count so the check after the loop
                        // does not overwrite the true value.
                        if (itm.Text == HPIAResources.Strings.SELECT_COMPONENTS_ALL)
                        {
                            upd.IsSelected = true;
                            /// NOTE: ALL and NONE are both exclusive options
                            curItemCount = 0; // indicates selection is valid
                            break;
                        }

                        // None zeroes the count and stops, so the update keeps the false set at
                        // the start of the loop.
                        if (itm.Text == HPIAResources.Strings.SELECT_COMPONENTS_NONE)
                        {
                            /// NOTE: ALL and NONE are both exclusive options
                            curItemCount = 0; // invalidates selection 
                            break;
                        }

                        if (itm.Text == HPIAResources.Strings.CRITICAL)
                        {
                            // Release-type matches are substring tests on the lower-cased value,
                            // so a type "Critical Update" matches the critical item.
                            if (upd.ReleaseType.ToLower().Contains("critical"))
                                l_Selected = true;
                        }
                        else if (itm.Text == HPIAResources.Strings.RECOMMENDED)
                        {
                            if (upd.ReleaseType.ToLower().Contains("recommend"))
                                l_Selected = true;
                        }
                        else if (itm.Text == HPIAResources.Strings.RELEASE_TYPE_ROUTINE)
                        {
                            if (upd.ReleaseType.ToLower().Contains("routine"))
                                l_Selected = true;
                        }
                        else if (itm.Text == HPIAResources.Strings.LIST_HDR_DPB_COMPLIANT)
                        {
                            // The compliance flags are strings tested for the substring "true"
                            // after lower-casing.
                            if (upd.DPBCompliant.ToLower().Contains("true"))
                                l_Selected = true;
                        }
                        else if (itm.Text == HPIAResources.Strings.SELECT_COMPONENTS_AUTO_INSTALLABLE)
                        {
                            if (upd.SSMCompliant.ToLower().Contains("true"))
                                l_Selected = true;
                        }
                    }
                }

                // The last group has no trailing separator, so it is closed here. Example: with
                // Critical and the compliant item checked, an update of type "Critical" with
                // compliance "false" is selected by the first group and then set false here by the
                // second.
                if (curItemCount > 0)
                {   // This update was included within the selection criteria
                    upd.IsSelected = l_Selected;
                }
            }

            // The view model is notified after all flags are written, once per filter change
            // rather than once per update.
            locator.TabMainDriverPackViewModel.ExecuteOnUpdateListItemSelectionChangeCommand();

            InSelectComponentsSelectionChanged = false;
        }

        /// <summary>
        /// Saves the layout on each column reorder, not only on unload.
        /// </summary>
        private void DGUpdateAllSoftpaqs_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            string dispayIndex = $"{e.Column.DisplayIndex}";

            SaveColumnSettings();
        }

        /// <summary>
        /// Writes the readme HTML report for a finished download into the download folder,
        /// optionally runs the install-all script step, and opens the report unless in silent mode.
        /// Errors are logged and not rethrown.
        /// </summary>
        protected override void ProcessDownloadedSolutions(string appTitle, string reportTitle, string downloadFolder, List<SolutionSoftpaq> successfullyDownloaded, List<SolutionSoftpaq> failedToDownload, Solutions.JobOperation jobOperation, string systemInfoSummaryHtml = null, bool useDefaultDownloadFolder = false)
        {
            SolutionSoftpaq[] fullPathSoftpaqs = null;
            try
            {
                TabMainDriverPackViewModel vm = locator.TabMainDriverPackViewModel;

                // The report file is the view model's ArchiveBaseName followed by "Readme.html".
                string l_driverReadmeHtmlFileName = $"{vm.ArchiveBaseName}{"Readme"}{".html"}";

                string html_path = Path.Combine(downloadFolder, l_driverReadmeHtmlFileName);
                // OpenOrCreate followed by SetLength(0) truncates any earlier report of the same
                // name, so no bytes from an older, longer file remain.
                var fs = new FileStream(html_path, FileMode.OpenOrCreate, FileAccess.Write);
                fs.SetLength(0);
                SolutionsHTMLReport html = HtmlReportWriter(fs);

                html.BeginHTML(reportTitle, true, downloadFolder);

                // The summary string only gates the product card; the card's content comes from
                // the view model, not from the summary.
                if (!string.IsNullOrEmpty(systemInfoSummaryHtml))
                {
                    html.StartCard(HPIAResources.Strings.LIST_HDR_PRODUCT, "", false);
                    html.StartTable(new string[] { HPIAResources.Strings.HP_PRODUCT_NAME_LABEL, HPIAResources.Strings.OS_VERSION });
                    html.WriteLine(vm.GetSelectedProductInfoHTML());
                    html.EndTable();
                    html.EndCard();
                }

                try
                {
                    // Driver-pack cards are written only for an extract job: compliant drivers go
                    // into the driver-pack card, other drivers into the non-compliant card.
                    if (jobOperation == Solutions.JobOperation.Extract)
                    {
                        List<SolutionSoftpaq> customDPDriverSols = new List<SolutionSoftpaq>(from s in successfullyDownloaded where s.IsDriver && s.IsDPBCompliant select s);
                        if (null != customDPDriverSols && customDPDriverSols.Count > 0)
                        {
                            CreateDriverPackReport(html, customDPDriverSols, downloadFolder, vm.SelectedProduct.Name);
                        }

                        // Filtered from successfullyDownloaded, so a null list throws here; that
                        // exception and any other in this block is swallowed and the rest of the
                        // report is still written.
                        List<SolutionSoftpaq> nonDPBDriverSols = new List<SolutionSoftpaq>(from s in successfullyDownloaded where s.IsDriver && s.IsDPBCompliant == false select s);
                        if (null != nonDPBDriverSols && nonDPBDriverSols.Count > 0)
                        {
                            CreateNonDriverPackReport(html, nonDPBDriverSols);
                        }
                    }
                }
                catch {};

                html.StartCard(HPIAResources.Strings.DOWNLOADED_SOFTPAQS, "", true);

                html.DownloadedCustomSolutions(successfullyDownloaded);
                // The returned array is kept for the install-all script created after the file is
                // closed.
                fullPathSoftpaqs = html.SuccessfullyDownloadedSolutions(successfullyDownloaded, jobOperation);
                html.FailedDownloadedSolutions(failedToDownload);

                html.EndCard();

                // Return codes are written for every job except a download-only job.
                if (jobOperation != Solutions.JobOperation.Download)
                {
                    html.DownloadedSolutionsReturnCodes(successfullyDownloaded);
                }

                html.StartCard(HPIAResources.Strings.ADVISORIES, "", true, false);
                html.StartTable(new string[] { HPIAResources.Strings.LIST_HDR_TYPE, HPIAResources.Strings.LAST_UPDATED, HPIAResources.Strings.LIST_HDR_TITLE });
                MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
                if (null != mainWindow.TabAdvisoryCreateDriverPack)
                {
                    TRAdvisory advisories = mainWindow.TabAdvisoryCreateDriverPack.Advisories;
                    if (null != advisories && null != advisories.DT)
                    {
                        // Advisory rows need the same column names and value types as in
                        // SaveResults, or the casts throw and the outer catch ends the report
                        // early.
                        foreach (DataRow row in advisories.DT.Rows)
                        {
                            html.TableRowStart();

                            html.TableCellStart(((string)row["Type"]), false, true);
                            html.TableCellEnd();

                            html.TableCellStart((string)row["LastUpdatedFormatted"], false, true);
                            html.TableCellEnd();

                            string webLink = ((CDSPlusDoc)row["CDSDoc"]).WebLink();

                            html.TableCellLink((string)row["Title"], webLink);
                            html.TableCellEnd();
                            html.TableRowEnd();
                        }
                    }
                }

                html.EndTable();
                html.EndCard();
                html.EndHTML();

                // The report writer is disposed before the stream it writes to, so its output is
                // finished before the file is closed and before the file is opened below.
                html.Dispose();
                fs.Dispose();

                html = null;
                fs = null;

                if (ShouldCreateInstallAllScript)
                {
                    // Receives the array from SuccessfullyDownloadedSolutions; runs only when the
                    // base class's ShouldCreateInstallAllScript is true.
                    CreateInstallAllScript(fullPathSoftpaqs, jobOperation, downloadFolder);
                }

                if (Properties.Settings.Default.Silent != true)
                {
                    Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                    // The report path is handed to Process.Start, which opens the file with the
                    // program associated with it, as the log line above says.
                    System.Diagnostics.Process.Start(html_path);
                }
            }
            catch (Exception ex)
            {
                ImageInfo.Logger.Default.HandledException(ex);
            }
        }

        /// <summary>
        /// Writes a card for the compliant drivers: a header row linking the whole download folder
        /// to the product name, a contents separator, then one row per distinct update Id.
        /// </summary>
        private void CreateDriverPackReport(SolutionsHTMLReport rpt, List<SolutionSoftpaq> customDPDriverSols, string downloadFolder, string productName)
        {
            rpt.StartCard(HPIAResources.Strings.CATEGORY_DPBDRIVERS, "", true);

            if (customDPDriverSols.Count > 0)
            {
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_REPORT_NOTES_P1);
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_REPORT_NOTES_P3);

                rpt.StartTable(new string[] { HPIAResources.Strings.SOLUTION, HPIAResources.Strings.LIST_HDR_VERSION, HPIAResources.Strings.SUPPORTED_PLATFORMS, HPIAResources.Strings.LIST_HDR_COMMENTS });
                rpt.TableRowStart();
                rpt.TableCellLink(HPIAResources.Strings.CATEGORY_DPBDRIVERS, downloadFolder);
                rpt.TableCell(string.Empty);
                rpt.TableCell(productName);
                rpt.TableCell(string.Empty);
                rpt.TableRowEnd();

                rpt.TableRowSeparator(HPIAResources.Strings.CONTENTS);

                HashSet<string> idsDownloaded = new HashSet<string>();
                foreach (SolutionSoftpaq sol in customDPDriverSols)
                {
                    // Several solutions can share an Id; only the first one with a given Id gets a
                    // row.
                    if (idsDownloaded.Contains(sol.Info.Id))
                        continue;
                    idsDownloaded.Add(sol.Info.Id);

                    rpt.TableRowStart();

                    // The recommendation's reference version is preferred; the update's own
                    // version is used when that is empty.
                    string softpaqVersion = sol.TheRecommendation.ReferenceVersion;
                    if (string.IsNullOrEmpty(softpaqVersion))
                        softpaqVersion = sol.Info.Version;

                    string softpaqDownloadFolderLocation = rpt.SolutionNameLink(sol, Solutions.JobOperation.Extract);
                    // With no folder link, the name is written as plain text; otherwise the cell
                    // starts empty and holds a link to the extracted folder.
                    if (null == softpaqDownloadFolderLocation)
                        rpt.TableCellStart(sol.Info.Name);
                    else
                    {
                        rpt.TableCellStart(string.Empty);
                        rpt.WriteLink(sol.Info.Name, softpaqDownloadFolderLocation);
                    }
                    rpt.WriteNewLine();
                    // The upper-cased Id is written as a link to the local release notes, under
                    // the name in the same cell.
                    rpt.WriteLink(sol.Info.Id.ToUpper(), rpt.LocalReleaseNotesLink(sol));
                    rpt.TableCellEnd();
                    rpt.TableCell(softpaqVersion);
                    rpt.TableCell(string.Empty);
                    rpt.TableCell(rpt.Comments(sol, Solutions.JobOperation.Extract), false, false);
                    rpt.TableRowEnd();
                }

                rpt.EndTable();
            }

            rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_END_REPORT_NOTES);

            rpt.EndCard();
        }

        /// <summary>
        /// Writes a card for drivers that are not compliant, listing them as extracted downloads,
        /// followed by the same closing note as the driver-pack card.
        /// </summary>
        private void CreateNonDriverPackReport(SolutionsHTMLReport rpt, List<SolutionSoftpaq> nonDPBDriverSols)
        {
            rpt.StartCard(HPIAResources.Strings.CATEGORY_NONDPBDRIVERS, "", true);

            if (nonDPBDriverSols.Count != 0)
            {
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_NONDPBDRIVERS_REPORT_NOTES);

                rpt.SuccessfullyDownloadedSolutions(nonDPBDriverSols, Solutions.JobOperation.Extract);
            }
            rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_END_REPORT_NOTES);
            rpt.EndCard();
        }

        /// <summary>
        /// Sets the filter control to match the view model without re-running the filter: a null
        /// AreAllSoftpaqsSelected, meaning a mix, resets it; true ticks All; false ticks None.
        /// </summary>
        private void SetMultiSelectDropDown(TabMainDriverPackViewModel vm)
        {
            // The guard makes SelectComponentsSelectionChanged return early while Reset or
            // CheckItem changes the control here.
            InSelectComponentsSelectionChanged = true;

            if (false == vm.AreAllSoftpaqsSelected.HasValue)
            {
                cbSelectComponents.Reset();
            }
            else
            {
                cbSelectComponents.CheckItem((vm.AreAllSoftpaqsSelected.Value) ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
            }

            InSelectComponentsSelectionChanged = false;
        }
        
        /// <summary>
        /// After the view model handles a single row check, the filter control is updated to show
        /// All, None or a mixed state.
        /// </summary>
        private void OnCheckUpdateListItem(object sender, RoutedEventArgs e)
        {
            TabMainDriverPackViewModel vm = (TabMainDriverPackViewModel)this.DataContext;
            if (vm.UpdateListItemSelectionChangeCommand.CanExecute(null))
            {
                vm.UpdateListItemSelectionChangeCommand.Execute(null);
            }

            SetMultiSelectDropDown(vm);
        }

        private void OnCheckAllUpdateListItems(object sender, RoutedEventArgs e)
        {
            TabMainDriverPackViewModel vm = (TabMainDriverPackViewModel)this.DataContext;
            // The header check box's IsChecked may be null for the indeterminate state, and that
            // value is passed on as it is.
            if(vm.OnSelectAllToggleCommand.CanExecute((sender as CheckBox).IsChecked))
            {
                vm.OnSelectAllToggleCommand.Execute((sender as CheckBox).IsChecked);
            }

            SetMultiSelectDropDown(vm);
        }

        /// <summary>
        /// Sets the filter control from the current selection: all selected ticks All, none ticks
        /// None, and a mix resets the control while keeping each update's selection.
        /// </summary>
        private void OnRbDPUpdateFilterChanged(GalaSoft.MvvmLight.Messaging.NotificationMessage obj)
        {
            // A source collection that is not of the expected item type gives null here, and the
            // method falls through to the reset below.
            List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> updList = (((TabMainDriverPackViewModel)this.DataContext).UpdatesListCollectionView.SourceCollection as IEnumerable<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>)?.ToList<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>();
            var selectedLen = (null == updList)
                                ? null
                                : from i in updList.AsEnumerable() where i.IsSelected == true select i;

            if (null != selectedLen && null != updList)
                if (selectedLen.Count() == updList.Count || selectedLen.Count() == 0)
                {
                    // With an empty list both tests hold, since 0 equals the count, and the first
                    // wins, so an empty list ticks All.
                    cbSelectComponents.CheckItem((selectedLen.Count() == updList.Count) ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
                    return;
                }

            cbSelectComponents.ResetComboButKeepUpdateSelection();
        }
    }
}
