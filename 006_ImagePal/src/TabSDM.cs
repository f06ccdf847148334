namespace ImagePal
{
    using ImageInfo;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using HPIAResources;
    using System.Text;
    using Microsoft.Win32;
    using ViewModel;
    using GalaSoft.MvvmLight.Messaging;
    using System.Runtime.InteropServices;
    public class TabSDM : ImagePal.TabRecommendation, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        
        static int ComboBoxSelectionAllIndex = 0;
        static int ComboBoxSelectionNoneIndex = 1;
        static ComboBoxMultiSelectControl.Item[] SelectComponentItems = new ComboBoxMultiSelectControl.Item[]
                                                                                    {
                                                   new ComboBoxMultiSelectControl.Item(){Text = Strings.SELECT_COMPONENTS_ALL, Image ="Assets\\Recommend.png", IsExclusive = true },
                                                   new ComboBoxMultiSelectControl.Item(){Text = Strings.SELECT_COMPONENTS_NONE, Image = "Assets\\NoneMedium.png", IsExclusive = true },
                                                   ComboBoxMultiSelectControl.Separator,
                                                   new ComboBoxMultiSelectControl.Item(){Text=Strings.SOFTPAQ_SUPERSEDE,  Image ="Assets\\bluePlus.png"},
                                                   ComboBoxMultiSelectControl.Separator,
                                                   new ComboBoxMultiSelectControl.Item(){Text=Strings.CRITICAL,  Image ="Assets\\YellowBangMedium.png"},
                                                   new ComboBoxMultiSelectControl.Item(){Text=Strings.RECOMMENDED,  Image ="Assets\\OldMedium.png"},
                                                   new ComboBoxMultiSelectControl.Item(){Text=Strings.RELEASE_TYPE_ROUTINE,  Image ="Assets\\InfoMedium.png"},
                                                   ComboBoxMultiSelectControl.Separator,
                                                   new ComboBoxMultiSelectControl.Item(){Text=Strings.DPB_COMPLIANT_TOOLTIP,  Image ="Assets\\DPBCompliant.png"},
                                                   new ComboBoxMultiSelectControl.Item(){Text=Strings.SELECT_COMPONENTS_AUTO_INSTALLABLE,  Image ="Assets\\SpSSM.png"}                                                                                                      
                                                                                    };
        private bool isFirstLoad = true;
        private bool InSelectComponentsSelectionChanged = false;
        private System.Windows.Controls.Border theContent;
        private System.Windows.Controls.Grid gridFilter;
        private System.Windows.Controls.RadioButton rbAll;
        private SearchTextBox searchBox;
        public ComboBoxMultiSelectControl cbSelectComponents;
        private System.Windows.Controls.Image buttonGetSolutionDownArrow;
        private System.Windows.Controls.Image buttonGetSolutionDownArrowDisabled;
        private System.Windows.Controls.TextBlock buttonGetSolutionText;
        private System.Windows.Controls.Image buttonGetCVADownArrow;
        private System.Windows.Controls.Image buttonGetCVADownArrowDisabled;
        internal System.Windows.FrameworkElement dummyElementForDatagridDataContext;
        internal System.Windows.Controls.DataGrid DGUpdateAllSoftpaqs;
        private bool _contentLoaded;

        public TabSDM() : base()
        {
            this.Recommendations = new ImageInfo.RecommendationsManageUpdates(ImagePal.Properties.Settings.Default.UseFTP, ImagePal.Properties.Settings.Default.UseAWS);
            this.SolutionHTMLReportType = typeof(ImageInfo.SolutionsHTMLReportOSMigration);
            this.InitializeComponent();
            this.Loaded += new System.Windows.RoutedEventHandler(this.OnLoaded);
            this.Unloaded += new RoutedEventHandler(OnUnloaded);
            Messenger.Default.Register<NotificationMessage>(this, "SdmRbUpdateFilterChanged", OnRbUpdateFilterChanged);
            Messenger.Default.Register<NotificationMessage>(this, "SdmClearSelectionComponentMultiSelect", OnClearSelectComponentsMultiSelect);
            //Populate dropdown
            cbSelectComponents.Prompt = Strings.SELECT_COMPONENTS_TO_DOWNLOAD_APPLY;
            cbSelectComponents.ItemsSource = SelectComponentItems;
            cbSelectComponents.Reset();
        }

        private void OnClearSelectComponentsMultiSelect(NotificationMessage obj)
        {            
            if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    cbSelectComponents.Reset();
                }));
            }
            else
            {
                cbSelectComponents.Reset();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            SaveColumnSettings();
        }

        private void SaveColumnSettings()
        {
            if (DGUpdateAllSoftpaqs != null)
            {
                ManageUpdateSettings managedUdateSettings = Properties.Settings.Default.ManageUpdate;
                managedUdateSettings.ColumnSettings.Clear();
                
                foreach (DataGridColumn col in DGUpdateAllSoftpaqs.Columns)
                {
                    if(col.DisplayIndex == -1) //Default size.
                    {
                        break;
                    }

                    //If Width is less than smallest size, serialize as the smallest.
                    double widthToSave = (double)(col.Width.Value > col.MinWidth ? col.Width.Value : col.MinWidth);
                    managedUdateSettings.ColumnSettings.Add(new DataGridColumnSettings(col.DisplayIndex, widthToSave));
                }

                ImagePal.Properties.Settings.Default.ManageUpdate = managedUdateSettings;

                try
                {
                    CfgSettings.Default.Save();
                }
                catch (Exception e)
                {
                    Logger.Default.WriteLine("Exception trying to save settings {0}", e.Message);
                }
            }
        }

        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            if(DGUpdateAllSoftpaqs != null && DGUpdateAllSoftpaqs.Columns != null)
            {
                ManageUpdateSettings managedUdateSettings = Properties.Settings.Default.ManageUpdate;
                //Restore column display indices. Tries to redifine DisplayIndex on columns per the column config saved in user config.
                if(managedUdateSettings != null && managedUdateSettings.ColumnSettings.Count == DGUpdateAllSoftpaqs.Columns.Count)
                {
                    for (int i = 0; i < managedUdateSettings.ColumnSettings.Count; i++)
                    {
                        if(managedUdateSettings.ColumnSettings.ElementAt(i).DisplayIndex == -1)
                        {
                            break;
                        }

                        DGUpdateAllSoftpaqs.Columns.ElementAt(i).DisplayIndex = managedUdateSettings.ColumnSettings.ElementAt(i).DisplayIndex;
                        double widthToWrite = managedUdateSettings.ColumnSettings.ElementAt(i).Width;
                       
                        DGUpdateAllSoftpaqs.Columns.ElementAt(i).Width = widthToWrite <= DGUpdateAllSoftpaqs.Columns.ElementAt(i).MinWidth ? 
                                            new DataGridLength(1, DataGridLengthUnitType.Auto) : widthToWrite;
                    }
                }
            }

            if(isFirstLoad)
            {
                PreSelectCheckboxesBasedOnCommandLine();
                SelectComponentsSelectionChanged(cbSelectComponents, null);
                isFirstLoad = false;
            }
        }
        
        public void PreSelectCheckboxesBasedOnCommandLine()
        {
            foreach (ComboBoxMultiSelectControl.Item selectComponentItem in cbSelectComponents.ItemsSource)
            {
                if(selectComponentItem.Text == Strings.SELECT_COMPONENTS_ALL)
                {
                    //Check ALL if we have no command line switches.
                    if ( AppParam.InstallTypes != null && AppParam.InstallTypes.Count() > 0 ||
                         AppParam.Selections != null && AppParam.Selections.Count() > 0 ||
                         (AppParam.SoftpaqDownloadMode == AppParam.DownloadSoftpaqMode.SelectUpdate || !Properties.Settings.Default.Silent))
                    {
                        continue;
                    }
                    //Check ALL.
                    selectComponentItem.IsSelected = true;
                    break;
                }
                else if (selectComponentItem.Text == Strings.SOFTPAQ_SUPERSEDE)
                {
                    if(AppParam.SoftpaqDownloadMode == AppParam.DownloadSoftpaqMode.SelectUpdate)
                    {
                        selectComponentItem.IsSelected = true;
                    }
                    continue;
                }
                else if (selectComponentItem.Text == Strings.CRITICAL)
                {
                    if (AppParam.Selections.Contains(ImageInfo.RecommendationsAnalysis.SelectComponentsOption.Critical))
                    {
                        selectComponentItem.IsSelected = true;
                    }
                    continue;
                }
                else if (selectComponentItem.Text == Strings.RECOMMENDED)
                {
                    if (AppParam.Selections.Contains(ImageInfo.RecommendationsAnalysis.SelectComponentsOption.Recommended))
                    {
                        selectComponentItem.IsSelected = true;
                    }
                    continue;
                }
                else if (selectComponentItem.Text == Strings.RELEASE_TYPE_ROUTINE)
                {
                    if (AppParam.Selections.Contains(ImageInfo.RecommendationsAnalysis.SelectComponentsOption.Routine))
                    {
                        selectComponentItem.IsSelected = true;
                    }
                    continue;
                }
                else if (selectComponentItem.Text == Strings.SELECT_COMPONENTS_AUTO_INSTALLABLE)
                {
                    if (AppParam.InstallTypes.Contains(AppParam.InstallType.AutoInstallable))
                    {
                        selectComponentItem.IsSelected = true;
                    }
                    continue;
                }
                else if (selectComponentItem.Text == Strings.DPB_COMPLIANT_TOOLTIP)
                {
                    if (AppParam.InstallTypes.Contains(AppParam.InstallType.InfInstallable))
                    {
                        selectComponentItem.IsSelected = true;
                    }
                    continue;
                }
            }
        }
        public void SetDisplayData()
        {
            ((TabItem)this.Parent).Visibility = Visibility.Visible;

            Logger.Default.WriteLine("Setting up SDM Tab information");

            theContent.Visibility = System.Windows.Visibility.Visible;
        }

        public override void SetDisplayData(TextBlock tbName, bool showData = true)
        {
            ((TabItem)this.Parent).Visibility = Visibility.Collapsed;

            if (showData)
            {
                Logger.Default.WriteLine("Setting up Manage Update All Updates Tab information");
                IsUpdated = false;

                MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
                this.Recommendations.SetInfo(mw.CurrentWorkFlow.TabSummary.SystemInfo, mw.TabSecurity.SecurityCenter, mw.TabSoftware.SoftwareInstalled, mw.TabFirmware.Firmware, mw.TabQFE.QFEInstalled, mw.TabBIOSSettings.BIOSSettings, mw.TabDrivers.DevicesInfo);

                ((TabItem)this.Parent).Visibility = Visibility.Visible;
                theContent.Visibility = System.Windows.Visibility.Visible;
                cbSelectComponents.Reset();
            }
        }
        public override void SaveResults(ImageInfo.ResultsHTML s)
        {
            if (!string.IsNullOrEmpty(this.Recommendations.ResultsInHtml))
            {
                ViewModelLocator vml = new ViewModelLocator();
                TabSoftpaqDownloadViewModel vm = vml.TabSoftPaqDownloadViewModel;

                s.StartCard(HPIAResources.Strings.SDM_SELECTED_PRODUCTS, "", withheader: false, swCollapsible: true, appTitle: null);
                s.StartTable(new string[] { HPIAResources.Strings.HP_PRODUCT_NAME_LABEL, HPIAResources.Strings.OS_VERSION });
                s.WriteLine(vm.GetSelectedProductsHTML());
                s.EndTable();
                s.EndCard();
                s.StartCard(HPIAResources.Strings.TAB_SOFTPAQS, "", withheader: true, swCollapsible: true, appTitle: null);

                System.Collections.Generic.List<DataGridColumn> displayableColumns;
                DataGridColumn sortColumn;
                s.StartTable(vm.GetReportHeadersArray(DGUpdateAllSoftpaqs, out displayableColumns, out sortColumn,addResult: true,IsCvaUpdate: false), false);
                s.WriteLine(vm.ResultsInHtml(displayableColumns, sortColumn));
                s.EndTable();
                s.EndCard();

                s.StartCard(HPIAResources.Strings.ADVISORIES, "", withheader: true, swCollapsible: false, appTitle: null);
                s.StartTable(new string[] { Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE });
                MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
                if (mw.TabAdvisoryCreateDriverPack != null)
                {
                    TRAdvisory advisories = mw.TabAdvisoryUpdates.Advisories;
                    if (advisories != null && advisories.DT != null)
                    {
                        foreach (System.Data.DataRow row in advisories.DT.Rows)
                        {
                            s.TableRowStart();
                            s.TableCellStart((string)row["Type"]);
                            s.TableCellEnd();
                            s.TableCellStart((string)row["LastUpdatedFormatted"]);
                            s.TableCellEnd();
                            string webLink = ((CDSPlusDoc)row["CDSDoc"]).WebLink();
                            s.TableCellLink((string)row["Title"], webLink, null);
                            s.TableCellEnd();
                            s.TableRowEnd();
                        }
                    }
                }
                s.EndTable();
                s.EndCard();
            }
        }
        
        protected override void ProcessDownloadedSolutions(string appTitle, string reportTitle, string downloadFolder, List<SolutionSoftpaq> successfullyDownloaded, List<SolutionSoftpaq> failedToDownload, Solutions.JobOperation jobOperation, string systemInfoSummaryHtml = null, bool useDefaultDownloadFolder = false)
        {
            SolutionSoftpaq[] softpaqs = null;
            try
            {
                ViewModelLocator vml = new ViewModelLocator();
                TabSoftpaqDownloadViewModel vm = vml.TabSoftPaqDownloadViewModel;

                string resultFileName = string.Format("{0} ({1}){2}", "Readme", DateTime.Now.ToString("yyyyMMdd HHmmss"), ".html");
                string resultFilePath = Path.Combine(downloadFolder, resultFileName);

                FileStream fs = new FileStream(resultFilePath, FileMode.OpenOrCreate, FileAccess.Write);
                fs.SetLength(0);

                SolutionsHTMLReport html = this.HtmlReportWriter(fs);

                html.BeginHTML(reportTitle, true/*not used, always open to results*/, downloadFolder);

                if (!String.IsNullOrEmpty(systemInfoSummaryHtml))
                {
                    html.StartCard(HPIAResources.Strings.SDM_SELECTED_PRODUCTS, "", withheader: false, swCollapsible: true, appTitle: null);
                    html.StartTable(new string[] { HPIAResources.Strings.HP_PRODUCT_NAME_LABEL, HPIAResources.Strings.OS_VERSION });
                    html.WriteLine(vm.GetSelectedProductsHTML());
                    html.EndTable();
                    html.EndCard();
                }



                html.StartCard(HPIAResources.Strings.SUCCESSFULLY_DOWNLOADED, "", withheader: true, swCollapsible: true, appTitle: null);
                html.DownloadedCustomSolutions(successfullyDownloaded);
                softpaqs = html.SuccessfullyDownloadedSolutions(successfullyDownloaded, jobOperation);
                html.FailedDownloadedSolutions(failedToDownload);
                html.EndCard();

                if (jobOperation != Solutions.JobOperation.AnalyzeWithMetadata) // To hide extract and silent install, installed and not installed for metadata
                {
                    html.DownloadedSolutionsReturnCodes(successfullyDownloaded);
                }

                html.StartCard(HPIAResources.Strings.ADVISORIES, "", withheader: true, swCollapsible: false, appTitle: null);
                html.StartTable(new string[] { Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE });
                MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
                if (mw.TabAdvisoryCreateDriverPack != null)
                {
                    TRAdvisory advisories = mw.TabAdvisoryCreateDriverPack.Advisories;
                    if (advisories != null && advisories.DT != null)
                    {
                        foreach (System.Data.DataRow row in advisories.DT.Rows)
                        {
                            html.TableRowStart();
                            html.TableCellStart((string)row["Type"]);
                            html.TableCellEnd();
                            html.TableCellStart((string)row["LastUpdatedFormatted"]);
                            html.TableCellEnd();
                            string webLink = ((CDSPlusDoc)row["CDSDoc"]).WebLink();
                            html.TableCellLink((string)row["Title"], webLink, null);
                            html.TableCellEnd();
                            html.TableRowEnd();
                        }
                    }
                }
                html.EndTable();
                html.EndCard();

                html.EndHTML();

                html.Dispose();
                fs.Dispose();
                html = null;
                fs = null;


                if (ShouldCreateInstallAllScript)
                {
                    CreateInstallAllScript(softpaqs, jobOperation, downloadFolder);
                }

                if (!ImagePal.Properties.Settings.Default.Silent)
                {
                    Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                    Process.Start(resultFilePath);
                }
                // The downloaded file will be opened in the default browser.
            }
            catch (Exception e)
            {
                Logger.Default.HandledException(e, true);
            }
        }
        private void HandleFilterChange(object sender, RoutedEventArgs e)
        {
            string updateFilterText = searchBox.Text.ToString();
            TabSoftpaqDownloadViewModel vm = (TabSoftpaqDownloadViewModel)this.DataContext;
            if (vm.SearchUpdateFilterCommand.CanExecute(updateFilterText))
            {
                vm.SearchUpdateFilterCommand.Execute(updateFilterText);
            }
        }
        private void CSVExport(object sender, RoutedEventArgs e)
        {
            _ = new[] {
            new[] { "Name", "Version", "Vendor", "InstalledDateTarget" },
            new[] { Strings.LIST_HDR_NAME, Strings.LIST_HDR_VERSION, Strings.LIST_HDR_COMPANY, Strings.LIST_HDR_INSTALLED }};
        }

        internal override void OnBeforeGetSolutionsDialog(GetSolutionWnd wndGetSolutions, ImageInfo.TargetInformation targetInfo)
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

        internal override void OnGetSolutions(object sender, RoutedEventArgs e)
        {
            OnGetSolutions();
        }

        public void OnGetSolutions()
        {
            Logger.Default.WriteLine("TabSDM.OnGetSolutions started.");

            try
            {
                if (CanDownloadSolutions())
                {
                    MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;

                    GetSoftPaqWnd solDlg = new GetSoftPaqWnd(Properties.Settings.Default.DownloadFolder, 
                                                             (mw.CurrentWorkFlow.TargetIsThisComputer && UACHelper.IsProcessElevated) && !TRBase.WorkFlow.Equals(ImageInfo.WorkFlow.Remote),
                                                             BiosAdminPasswordUsage,
                                                             new GetSoftPaqWnd.EnableDisableControlsDelegate(GetSolutionDlgEnableDisableControls));
                    solDlg.Owner = (Window)(MainWindow)System.Windows.Application.Current.MainWindow;
                    solDlg.ShowDialog();

                    ViewModelLocator vml = new ViewModelLocator();
                    TabSoftpaqDownloadViewModel vm = vml.TabSoftPaqDownloadViewModel;

                    if (vm.DownloadRequestList.Count < 1)
                    {
                        PopupMsg.ExitApp(ExitCode.WarningUserCanceled);
                    }
                    else if (solDlg.GoDownload)
                    {
                        Dictionary<string, TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> downloadRequestDict = vm.DownloadRequestList.ToDictionary(r => r.Id);
                        List<ExtendedRecommendations> recommendationList = vm.RecommendationsList;
                        Recommendations mergedRecommendations = recommendationList != null && (recommendationList.Count > 0) ? recommendationList.ElementAt(0).Recommendations.Clone() : null;
                        if(mergedRecommendations != null)
                        {
                            for (int i = 1; i < recommendationList.Count; i++)
                            {
                                mergedRecommendations.Merge(recommendationList.ElementAt(i).Recommendations);
                            }   

                            foreach (ImageInfo.Recommendation r in mergedRecommendations.Items)
                            {
                                r.IsChecked = !string.IsNullOrEmpty(r.SolutionUriText) && downloadRequestDict.Keys.Contains(r.SolutionUriText.ToLower());
                            }

                            string downloadFolder = string.IsNullOrEmpty(Properties.Settings.Default.DownloadFolder) ? TabSoftpaqDownloadViewModel.DefaultDownloadFolder : Properties.Settings.Default.DownloadFolder;
                            if (CreateDownloadFolder(downloadFolder))
                            {
                                List<SolutionSoftpaq> successfullyDownloaded = null;
                                List<SolutionSoftpaq> failedToDownload = null;
                                if (DownloadSolutions(mergedRecommendations, downloadFolder, solDlg.JobOperation, ref successfullyDownloaded, ref failedToDownload, false, solDlg.BIOSAdminPassword))
                                {
                                    StringBuilder sb = new StringBuilder();
                                    foreach (ProductInfo p in vm.SelectedOnlyUserSavedProductList)
                                    {
                                        sb.AppendFormat("{0}", p.Name);
                                        if (p.OSList != null)
                                        {
                                            foreach (OSInfo o in p.OSList)
                                            {
                                                sb.AppendFormat("<br>&nbsp;&nbsp;&nbsp;{0}", o.Name);
                                            }
                                        }
                                        sb.Append("<br>");
                                    }
                                    if (sb.Length >= 4)
                                        sb.Remove(sb.Length - 4, 4);

                                    ProcessDownloadedSolutions(Strings.APP_TITLE, Strings.DOWNLOAD_SOFTPAQS, downloadFolder, successfullyDownloaded, failedToDownload, solDlg.JobOperation, sb.ToString());
                                }

                                foreach (ImageInfo.Recommendation r in mergedRecommendations.Items)
                                {
                                    TabSoftpaqDownloadViewModel.ExtendedUpdateInfo sp;
                                    if (r.IsChecked && (downloadRequestDict.TryGetValue(r.SolutionUriText.ToLower(), out sp)))
                                    {
                                        SolutionSoftpaq softpaq = ImageInfo.Solutions.GetSolution(r);
                                        if (softpaq != null && !string.IsNullOrEmpty(softpaq.DownloadedPath))
                                        {
                                            sp.IsDownloaded = true;
                                        }
                                    }
                                }
                            }

                        }

                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.HandledException(e, true);
            }

            Logger.Default.WriteLine("TabSDM.OnGetSolutions completed.");
        }

        public void DownloadSPList(string sDownloadFolder, string sUnpackFolder)
        {
            GetHttpFilesJob getFile = new GetHttpFilesJob(null, null);
            getFile.SetConnectionInfo(Properties.Settings.Default);

            string sCvaName = null, sHtmlName = null, sCvaURL = null, sHtmlURL = null;
            using (FileStream spListFS = new FileStream(AppParam.SPListFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                StreamReader spListSR = new StreamReader(spListFS, Encoding.UTF8, true);
                for (string strLine = spListSR.ReadLine(); strLine != null; strLine = spListSR.ReadLine())
                {
                    int iSPNumber;
                    if (int.TryParse(strLine, out iSPNumber) && (10000 <= iSPNumber && iSPNumber <= 999999))
                    {
                        string sPath = Softpaq.Filenames(strLine, ref sCvaName, ref sHtmlName);
                        string sPrimaryURL = Softpaq.Uri(strLine, ref sCvaURL, ref sHtmlURL, !Properties.Settings.Default.UseFTP);

                        string sDownloadPath = System.IO.Path.Combine(sDownloadFolder, sPath);
                        string sMetadataPath = Path.ChangeExtension(sDownloadPath, ".cva");
                        string sHtmlPath = Path.ChangeExtension(sDownloadPath, ".html");

                        SPDownloadInfo[] spInfoArray = {
                                    new SPDownloadInfo(sPath, sPrimaryURL, sDownloadPath),
                                    new SPDownloadInfo(sCvaName, sCvaURL, sMetadataPath),
                                    new SPDownloadInfo(sHtmlName, sHtmlURL, sHtmlPath) };

                        foreach (SPDownloadInfo spInfo in spInfoArray)
                        {
                            try
                            {
                                using (FileStream sw = new FileStream(spInfo.sDownloadPath, FileMode.Create))
                                {
                                    if (!getFile.Download(spInfo.sURL, sw, 100, null))
                                    {
                                        Logger.Default.Error(string.Format("Failed to download softpaq file '{0}'.", spInfo.sShortName), false);
                                        Environment.ExitCode = (int)ExitCode.SaveHtmlError;
                                    }
                                    else
                                    {
                                        spInfo.IsDownloaded = true;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Default.Error(string.Format("Exception downloading softpaq file '{0}' - {1}.", spInfo.sShortName, e.Message), false);
                                Environment.ExitCode = (int)ExitCode.SaveHtmlError;
                            }
                        }

                        if (AppParam.Action == Solutions.JobOperation.UnpackAndAnalyze)
                        {
                            if (spInfoArray[0].IsDownloaded)
                            {
                                string sFolderName = "sp" + strLine;
                                string sSpFilePath = Path.Combine(sUnpackFolder, sFolderName);
                                if (!new Softpaq(spInfoArray[0].sDownloadPath).Extract(sSpFilePath))
                                {
                                    Logger.Default.Error(String.Format("Failed to extract softpaq '{0}' to '{1}'", sFolderName, sSpFilePath), false);
                                    Environment.ExitCode = (int)ExitCode.ExtractError;
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Default.Error(string.Format("Invalid softpaq number in SPList file: '{0}'.", strLine), false);
                        Environment.ExitCode = (int)ExitCode.InvalidSoftPaqNumber;
                    }
                }
            }
        }

        public void OnGetCVAs(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CanDownloadSolutions())
                {
                    ViewModelLocator vml = new ViewModelLocator();
                    TabSoftpaqDownloadViewModel vm = vml.TabSoftPaqDownloadViewModel;
                    Dictionary<string, TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> downloadRequestDict = vm.GetFilteredUpdatesList(false).ToDictionary(r => r.Id);
                    List<ExtendedRecommendations> recommendationList = vm.RecommendationsList;
                    Recommendations mergedRecommendations = recommendationList != null && (recommendationList.Count > 0) ? recommendationList.ElementAt(0).Recommendations.Clone() : null;
                    if (mergedRecommendations != null)
                    {
                        for (int i = 1; i < recommendationList.Count; i++)
                        {
                            mergedRecommendations.Merge(recommendationList.ElementAt(i).Recommendations);
                        }

                        foreach (ImageInfo.Recommendation r in mergedRecommendations.Items)
                        {
                            r.IsChecked = false;

                            if (!string.IsNullOrEmpty(r.SolutionUriText) && downloadRequestDict.TryGetValue(r.SolutionUriText.ToLower(), out TabSoftpaqDownloadViewModel.ExtendedUpdateInfo sp) && sp.IsDownloaded)
                            {
                                if (ImageInfo.Solutions.GetSolution(r) != null)
                                {
                                    r.IsChecked = true;
                                }
                            }
                        }

                        string downloadFolder = string.IsNullOrEmpty(Properties.Settings.Default.DownloadFolder) ? TabSoftpaqDownloadViewModel.DefaultDownloadFolder : Properties.Settings.Default.DownloadFolder;
                        
                        List<SolutionSoftpaq> successfullyDownloaded = null;
                        List<SolutionSoftpaq> failedToDownload = null;
                        
                        DownloadSolutions(mergedRecommendations, downloadFolder, Solutions.JobOperation.DownloadAndAnalyze, ref successfullyDownloaded, ref failedToDownload, true, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex, true);
            }
        }


        public void SelectComponentsSelectionChanged(object sender, RoutedEventArgs e)
        {
            if(InSelectComponentsSelectionChanged)
            {
                return;
            }

            InSelectComponentsSelectionChanged = true;

            var senderCombobox = sender as ComboBoxMultiSelectControl;

            ViewModelLocator vml = new ViewModelLocator();
            TabSoftpaqDownloadViewModel vm = vml.TabSoftPaqDownloadViewModel;

            foreach (TabSoftpaqDownloadViewModel.ExtendedUpdateInfo model in new List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>(vm.UpdatesListCollectionView.SourceCollection as IEnumerable<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>))
            {
                bool newTotal = false;
                int countSinceLastSeparator = 0;

                model.IsSelected = false;
                foreach (ComboBoxMultiSelectControl.Item item in senderCombobox.ItemsSource)
                {
                    if (string.IsNullOrEmpty(item.Text))
                    {
                        if (countSinceLastSeparator > 0)
                        {
                            model.IsSelected = newTotal;
                            if (!newTotal)
                            {
                                //And condition - if(or chain) becomes false, stop evaluating chain.
                                break;
                            }
                        }
                        //Or condition - refresh for space in between each vertical option.
                        //Reset on each item separator.
                        countSinceLastSeparator = 0;
                        newTotal = false;
                    }
                    else if (item.IsSelected)
                    {
                        countSinceLastSeparator++;
                        if (item.Text == Strings.SELECT_COMPONENTS_ALL)
                        {
                            model.IsSelected = true;
                            countSinceLastSeparator = 0;
                            break;
                        }
                        else if (item.Text == Strings.SELECT_COMPONENTS_NONE)
                        {
                            countSinceLastSeparator = 0;
                            break;//Cancel everything, anything to the left is overridden.
                        }
                        else if (item.Text == Strings.SOFTPAQ_SUPERSEDE)
                        {
                            if (!model.IsDownloaded)
                            {
                                newTotal = vm.IsSupersede(model);
                            }
                        }
                        else if (item.Text == Strings.CRITICAL)
                        {
                            if (model.ReleaseType.ToLower().Contains("critical"))
                            {
                                newTotal = true;
                            }
                        }
                        else if (item.Text == Strings.RECOMMENDED)
                        {
                            if (model.ReleaseType.ToLower().Contains("recommend"))
                            {
                                newTotal = true;
                            }
                        }
                        else if (item.Text == Strings.RELEASE_TYPE_ROUTINE)
                        {
                            if (model.ReleaseType.ToLower().Contains("routine"))
                            {
                                newTotal = true;
                            }
                        }
                        else if (item.Text == Strings.DPB_COMPLIANT_TOOLTIP)
                        {
                            if (model.DPBCompliant.ToLower().Contains("true"))
                            {
                                newTotal = true;
                            }
                        }
                        else if (item.Text == Strings.SELECT_COMPONENTS_AUTO_INSTALLABLE)
                        {
                            if (model.SSMCompliant.ToLower().Contains("true"))
                            {
                                newTotal = true;
                            }
                        }
                    }
                }
                //And condition - model selected is separate to any vertical options.
                if (countSinceLastSeparator > 0)
                {
                    model.IsSelected = newTotal;
                }
            }


            vml.TabSoftPaqDownloadViewModel.ExecuteOnUpdateListItemSelectionChangeCommand();
            InSelectComponentsSelectionChanged = false;
        }

        private void DGUpdateAllSoftpaqs_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            string display = string.Format("{0}", e.Column.DisplayIndex);
            SaveColumnSettings(); //Save when user reorders columns (so they stay that way)
        }

        void SetMultiSelectDropDown(TabSoftpaqDownloadViewModel vm)
        {
            InSelectComponentsSelectionChanged = true;

            if (vm.AreAllSoftpaqsSelected != null)
            {
                cbSelectComponents.CheckItem(((bool)vm.AreAllSoftpaqsSelected) ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
            }
            else
            {
                cbSelectComponents.Reset();
            }

            InSelectComponentsSelectionChanged = false;
        }

        private void OnCheckUpdateListItem(object sender, RoutedEventArgs e)
        {
            TabSoftpaqDownloadViewModel vm = (TabSoftpaqDownloadViewModel)this.DataContext;
            if (vm.UpdateListItemSelectionChangeCommand.CanExecute(null))
            {
                vm.UpdateListItemSelectionChangeCommand.Execute(null);
            }

            SetMultiSelectDropDown(vm);
        }

        private void OnCheckAllUpdateListItems(object sender, RoutedEventArgs e)
        {
            TabSoftpaqDownloadViewModel vm = (TabSoftpaqDownloadViewModel)this.DataContext;
            if (vm.OnSelectAllToggleCommand.CanExecute(((CheckBox)sender).IsChecked))
            {
                vm.OnSelectAllToggleCommand.Execute(((CheckBox)sender).IsChecked);
            }
            SetMultiSelectDropDown(vm);
        }

        private void OnRbUpdateFilterChanged(NotificationMessage obj)
        {
            List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> all = new List<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>(((TabSoftpaqDownloadViewModel)this.DataContext).UpdatesListCollectionView.SourceCollection as IEnumerable<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo>);
            IEnumerable<TabSoftpaqDownloadViewModel.ExtendedUpdateInfo> selected = all == null ? null : all.Where(i => i.IsSelected);
            if (selected != null && (all != null)
                && (selected.Count() == all.Count) || (selected.Count() == 0))
            {
                cbSelectComponents.CheckItem((selected.Count() == all.Count) ? ComboBoxSelectionAllIndex : ComboBoxSelectionNoneIndex, true);
            }
            else
            {
                cbSelectComponents.ResetComboButKeepUpdateSelection();
            }
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ImagePal;component/tabsdm.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.theContent = ((System.Windows.Controls.Border)(target));
                    return;
                case 2:
                    this.gridFilter = ((System.Windows.Controls.Grid)(target));
                    return;
                case 3:
                    this.rbAll = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 4:
                    this.searchBox = ((SearchTextBox)(target));
                    return;
                case 5:
                    this.cbSelectComponents = ((ComboBoxMultiSelectControl)(target));
                    return;
                case 6:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnGetSolutions);
                    return;
                case 7:
                    this.buttonGetSolutionDownArrow = ((System.Windows.Controls.Image)(target));
                    return;
                case 8:
                    this.buttonGetSolutionDownArrowDisabled = ((System.Windows.Controls.Image)(target));
                    return;
                case 9:
                    this.buttonGetSolutionText = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 10:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnGetCVAs);
                    return;
                case 11:
                    this.buttonGetCVADownArrow = ((System.Windows.Controls.Image)(target));
                    return;
                case 12:
                    this.buttonGetCVADownArrowDisabled = ((System.Windows.Controls.Image)(target));
                    return;
                case 13:
                    this.dummyElementForDatagridDataContext = ((System.Windows.FrameworkElement)(target));
                    return;
                case 14:
                    this.DGUpdateAllSoftpaqs = ((System.Windows.Controls.DataGrid)(target));
                    
                    this.DGUpdateAllSoftpaqs.ColumnReordered += new System.EventHandler<System.Windows.Controls.DataGridColumnEventArgs>(this.DGUpdateAllSoftpaqs_ColumnReordered);
                    
                    this.DGUpdateAllSoftpaqs.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.DGUpdateAllSoftpaqs_SelectionChanged);
                    return;
                default:
                    this._contentLoaded = true;
                    return;
            }
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 15:
                    ((System.Windows.Controls.Expander)(target)).Collapsed += new System.Windows.RoutedEventHandler(this.Expander_CategoryCollapsed);
                    ((System.Windows.Controls.Expander)(target)).Expanded += new System.Windows.RoutedEventHandler(this.Expander_CategoryExpanded);
                    break;
                case 16:
                    ((System.Windows.Controls.CheckBox)(target)).Click += new System.Windows.RoutedEventHandler(this.OnCheckAllUpdateListItems);
                    break;
                case 17:
                    ((System.Windows.Controls.CheckBox)(target)).Click += new System.Windows.RoutedEventHandler(this.OnCheckUpdateListItem);
                    break;
                case 18:
                    ((System.Windows.Controls.TreeView)(target)).RequestBringIntoView += new System.Windows.RequestBringIntoViewEventHandler(this.DependencyTreeViewRequestBringIntoView);
                    break;
                case 19:
                    ((System.Windows.Documents.Hyperlink)(target)).RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(this.RequestNavigate);
                    break;
                case 20:
                    ((System.Windows.Controls.TreeView)(target)).RequestBringIntoView += new System.Windows.RequestBringIntoViewEventHandler(this.DependencyTreeViewRequestBringIntoView);
                    break;
                case 21:
                    ((System.Windows.Controls.Image)(target)).MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.AdvisoryItemClicked);
                    break;
                case 22:
                    ((System.Windows.Documents.Hyperlink)(target)).RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(this.RequestNavigate);
                    break;
                case 23:
                    ((System.Windows.Documents.Hyperlink)(target)).RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(this.RequestNavigate);
                    break;
                case 24:
                    ((System.Windows.Documents.Hyperlink)(target)).RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(this.RequestNavigate);
                    break;
            }
        }

        internal class SPDownloadInfo
        {
            public string sShortName;
            public string sURL;
            public string sDownloadPath;
            public bool IsDownloaded;

            public SPDownloadInfo(string shortName, string url, string downloadPath)
            {
                sShortName = shortName;
                sURL = url;
                sDownloadPath = downloadPath;
                IsDownloaded = false;
            }
        }

    }
}
