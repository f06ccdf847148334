/*
 * Builds the recommendations view for an image analysis. It turns the analysis results into a
 * per-SoftPaq status table, an optional CSV report, an HTML report card and a download flow.
 * SoftpaqReport merges all recommendations into one status per solution id, and HandleAutoReport
 * writes that map to a CSV file. HandleSilentOperations either writes that report or narrows the
 * selection from the command-line parameters. It then runs the same download path that
 * OnGetSolutions offers the user, or builds the HTML results for a list action. SetDisplayData and
 * SaveResults both read Recommendations, which the constructor creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ImageInfo;
using ImageInfo.Interfaces;
using ImagePal.Properties;

namespace ImagePal.ViewModel
{
    public class RecommendationsAnalyzeImageViewModel : RecommendationsBaseViewModel
    {
        #region Properties

        /// <summary>
        /// Gets the value that corresponds to a checked MultiSelect Combobox item out of MultiSelectComponentItems.
        /// </summary>
        public IEnumerable<ComboBoxMultiSelectControl.Item> SelectComponentItems
        {
            get
            {
                // Returns the static item array, so every instance shares the same Item objects
                // and any state they carry.
                return MultiSelectComponentItems;
            }
        }


        // Define the items displayed in the component-selection combobox.
        private static readonly ComboBoxMultiSelectControl.Item[] MultiSelectComponentItems = {
            new ComboBoxMultiSelectControl.Item {Text = HPIAResources.Strings.SELECT_COMPONENTS_ALL, IsExclusive = true},
            new ComboBoxMultiSelectControl.Item {Text = HPIAResources.Strings.SELECT_COMPONENTS_NONE, IsExclusive = true },
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item {Text = HPIAResources.Strings.CRITICAL},
            new ComboBoxMultiSelectControl.Item {Text = HPIAResources.Strings.UPDATE_RECOMMENDED},
            new ComboBoxMultiSelectControl.Item {Text = HPIAResources.Strings.INSTALL_RECOMMENDED},
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item {Text = HPIAResources.Strings.LIST_HDR_DPB_COMPLIANT},
            new ComboBoxMultiSelectControl.Item {Text = HPIAResources.Strings.SELECT_COMPONENTS_UNATTENDED},
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item {Text = HPIAResources.Strings.SELECT_COMPONENTS_UWP}
        };
        #endregion

        #region CTOR
        /// <summary>
        /// Recommendations and the report type are set before any handler runs. SoftpaqReport,
        /// OnGetSolutions and SaveResults read Recommendations without checking it for null.
        /// </summary>
        public RecommendationsAnalyzeImageViewModel(IDownloadSolutionService downloadSolutionService)
            :base(downloadSolutionService)
        {
            Recommendations = new RecommendationsAnalysis(Settings.Default.UseFTP, Settings.Default.UseAWS, true);
            SolutionHtmlReportType = typeof(SolutionsHTMLReportAnalysis);
        }
        #endregion

        /// <summary>
        /// Returns a Dictionary containing all Softpaq types from the report regardless of installation status.
        /// If the version is an update, all SoftPaqs are set to "NewerVersionAvailable"
        /// If a solution does not install, all SoftPaqs are set to "NotInstalled"
        /// Else, the SoftPaq is set to "UpToDate or Installed"
        /// </summary>
        internal Dictionary<string, Softpaq.Status> SoftpaqReport()
        {
            // Keyed by solution Info.Id. Several recommendations can resolve to the same id, so
            // their statuses are merged.
            Dictionary<string, Softpaq.Status> softpaqStatus = new Dictionary<string, Softpaq.Status>();
            foreach (Recommendation r in Recommendations.Items)
            {
                // A recommendation with no SoftPaq name adds nothing to the map.
                if (string.IsNullOrEmpty(r.SoftpaqName))
                {
                    continue;
                }

                SolutionSoftpaq solutionDatabaseRecorder = Solutions.GetSolution(r);
                // A recommendation whose solution, or its Info, can't be found is skipped, so each
                // key in the map came from a solution that had Info.
                if (solutionDatabaseRecorder == null || solutionDatabaseRecorder.Info == null)
                {
                    continue;
                }

                // The status starts as NotInstalled. An update-type recommendation gives
                // NewerVersionAvailable. An Unknown type with a non-empty target version gives
                // Installed.
                Softpaq.Status docStatus = Softpaq.Status.NotInstalled;
                if (r.RecommendationType.IsUpdate())
                {
                    docStatus = Softpaq.Status.NewerVersionAvailable;
                }
                else if (r.RecommendationType == RecommendationType.Unknown && !string.IsNullOrEmpty(r.TargetVersion))
                {
                    docStatus = Softpaq.Status.Installed;
                }

                // Merge rule: NewerVersionAvailable always wins, Installed replaces only
                // NotInstalled, and NotInstalled never replaces an earlier status. Example for one
                // id: Installed, then NotInstalled keeps Installed, then NewerVersionAvailable
                // overwrites it.
                if (softpaqStatus.ContainsKey(solutionDatabaseRecorder.Info.Id))
                {
                    Softpaq.Status docPreviousStatus = softpaqStatus[solutionDatabaseRecorder.Info.Id];
                    if (docStatus == Softpaq.Status.Installed)
                    {
                        if (docPreviousStatus == Softpaq.Status.NewerVersionAvailable)
                        {
                            docStatus = docPreviousStatus;
                        }
                    }
                    else if (docStatus == Softpaq.Status.NotInstalled)
                    {
                        docStatus = docPreviousStatus;
                    }
                }
                // The indexer adds a new id or replaces the merged status of an existing one.
                softpaqStatus[solutionDatabaseRecorder.Info.Id] = docStatus;

            }

           return softpaqStatus;
        }


        /// <summary>
        /// This method will generate a SoftpaqReport file based on the AnalyzeImage Scan function
        /// </summary>
        private void HandleAutoReport()
        {
            // When there are no items, no CSV file is written at all.
            if (Recommendations?.Items != null)
            {
                Dictionary<string, Softpaq.Status> softpaqStatus = SoftpaqReport();

                string folder;
                // If no report folder can be obtained, the file goes to the program-data folder
                // instead.
                if (!CfgSettings.Default.GetReportFolder(out folder, false))
                {
                    folder = CfgSettings.Default.ProgramDataFolder(true);
                }

                // The file name is fixed, so each auto-report run writes to the same path in the
                // chosen folder.
                string fileName = System.IO.Path.Combine(folder, "SoftpaqReport.csv");
                using (ReportCSV swReport = new ReportCSV(fileName))
                {
                    // Header of eight columns, in the same order as the values of each row below.
                    swReport.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7}", HPIAResources.Strings.LIST_HDR_INSTALLATION_STATUS, HPIAResources.Strings.LIST_HDR_NAME, HPIAResources.Strings.LIST_HDR_VERSION, HPIAResources.Strings.LIST_HDR_PRIORITY, HPIAResources.Strings.CATEGORY, HPIAResources.Strings.LIST_HDR_SIZE_KB, HPIAResources.Strings.LIST_HDR_RELEASE_DATE, HPIAResources.Strings.LIST_HDR_SOFTPAQ);
                    // Sorting by the enum value groups the rows by status in the enum's declared
                    // order.
                    foreach (KeyValuePair<string, Softpaq.Status> kvp in softpaqStatus.OrderBy(k => k.Value))
                    {
                        // The row details come from a lookup by id, not from the recommendation
                        // that produced the status.
                        SolutionSoftpaq solutionDatabaseRecorder = Solutions.GetSolution(kvp.Key, false);

                        // Installed falls to the last branch and is written as the up-to-date
                        // text. Text fields pass through Sanitize, size is converted to KB, and
                        // the id is lower-cased.
                        swReport.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7}",
                            kvp.Value == Softpaq.Status.NewerVersionAvailable ? HPIAResources.Strings.NEWER_VERSION_AVAILABLE : kvp.Value == Softpaq.Status.NotInstalled ? HPIAResources.Strings.NOT_INSTALLED : HPIAResources.Strings.STATUS_UPTODATE,
                            ReportCSV.Sanitize(solutionDatabaseRecorder.Info.Name),
                            ReportCSV.Sanitize(solutionDatabaseRecorder.Info.Version),
                            ReportCSV.Sanitize(solutionDatabaseRecorder.Info.ReleaseType),
                            ReportCSV.Sanitize(solutionDatabaseRecorder.Info.Category),
                            ReportCSV.SizeInKb(solutionDatabaseRecorder.Info.Size),
                            solutionDatabaseRecorder.Info.DateReleased,
                            solutionDatabaseRecorder.Info.Id.ToLower());
                    }
                }
            }
        }

        #region Events
        /// <summary>
        /// Handle the download solution event.  This event will call the Download Service UI if there are pending solutions available for download, prompt the user with an HTML checklist, and then download the solutions.
        /// </summary>
        public override void OnGetSolutions()
        {
            // Any exception in the flow is logged and not rethrown, so a failed download ends
            // quietly, leaving whatever the earlier steps had done.
            try
            {
                // Preemptively set the UserPwdStatus value
                var downloadSolutionService = DownloadSolutionSrv;
                // Usage is None only when both flags are exactly true. A null flag counts as false
                // and gives Use.
                downloadSolutionService.BiosAdminPasswordUsage = (ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.IsBeamEnabled == true)
                    && (ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.IsSecurePlatformManagementProvisioned == true)
                    ? PasswordBIOSAdmin.Usage.None
                    : PasswordBIOSAdmin.Usage.Use;

                // The dialog is shown when repository use is set or the download service reports
                // that it can download. Otherwise nothing happens.
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    // If there is no main window, the target counts as not local with an empty
                    // name, and the download step further down is skipped because it also requires
                    // the window.
                    MainWindow mw = (MainWindow)Application.Current.MainWindow;
                    bool isLocalComputer = false;
                    string computerName = string.Empty;
                    if (mw != null)
                    {
                        CfgSettings.Default.CurrentProductName = mw.CurrentWorkFlow.TargetInfo.ProductName;
                        isLocalComputer = mw.CurrentWorkFlow.TargetIsThisComputer;
                        computerName = mw.CurrentWorkFlow.TargetInfo.ComputerName;
                    }
                    // The elevation flag is true only when the target is this computer and the
                    // process is elevated.
                    GetSolutionAnalyzeImageWnd dlgUI = new GetSolutionAnalyzeImageWnd(Settings.Default.DownloadFolder, isLocalComputer && UACHelper.IsProcessElevated, DownloadSolutionSrv.BiosAdminPasswordUsage) { Owner = Application.Current.MainWindow };

                    // A BIOS admin password is asked for only when the Beam flag isn't exactly
                    // true and the recommendations require one.
                    dlgUI.ViewModel.Initialize(AppParam.Action, (ViewModelLocator.AnalyzeImageSecurity.SecurityCenter.IsBeamEnabled != true)
                                                                    && Recommendations.IsBIOSAdminPasswordRequired()
                        );

                    // Modal call: the results read below come from the dialog's view model after
                    // it closes.
                    dlgUI.ShowDialog();

                    // Check for the possibility that the OS does not have any critical updates available, or none were selected for review.
                    if (Recommendations.TotalItemsChecked < 1)
                    {
                        // With nothing checked, the app exits with a warning whatever the dialog
                        // returned.
                        PopupMsg.ExitApp(ExitCode.Warning_NoneSelected);
                    }
                    else if (dlgUI.ViewModel.GoDownload && DownloadSolutionSrv.CreateFolder(dlgUI.ViewModel.DownloadFolder))
                    {
                        // A password file is written only when the password is used and is not
                        // null, into the same folder the download uses.
                        if (dlgUI.ViewModel.BIOSAdminPasswordUsage != PasswordBIOSAdmin.Usage.None)
                        {
                            dlgUI.ViewModel.BIOSAdminPassword?.CreatePasswordFile(dlgUI.ViewModel.DownloadFolder, AppParam.IPC, Settings.Default.BIOSPwdFile);
                        }

                        // Both lists are filled through the ref parameters of DownloadSolutions.
                        List<SolutionSoftpaq> downloaded = null;
                        List<SolutionSoftpaq> failedToDownload = null;

                        // Downloaded results are processed only when a main window exists and
                        // DownloadSolutions returns true. The summary's HTML results from that
                        // window are passed on into processing.
                        if (mw != null && DownloadSolutionSrv.DownloadSolutions(Recommendations, dlgUI.ViewModel.DownloadFolder, dlgUI.ViewModel.JobOperation, ref downloaded, ref failedToDownload, false, dlgUI.ViewModel.BIOSAdminPassword))
                        {
                            // Puts the target computer's name into the localized title format.
                            // With no main window this step isn't reached.
                            string deviceComputerName = string.Format(HPIAResources.Strings.SOLUTIONS_FOR_FMT, computerName);
                            ProcessDownloadedSolutions(HPIAResources.Strings.APP_TITLE, deviceComputerName, dlgUI.ViewModel.DownloadFolder, downloaded, failedToDownload, dlgUI.ViewModel.JobOperation, mw.CurrentWorkFlow.SummaryViewModel.SystemInfo.ResultsInHtml, true);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Logged verbosely. The caller sees no failure.
                Logger.Default.HandledException(exc, verbose: true);
            }
        }
        #endregion


        /// <summary>
        /// If the user wants to select a Softpaq automatically based on flags,
        /// in this case severities, we enable this here and start the event.
        /// </summary>
        internal override bool HandleSilentOperations(object sender)
        {
            // The auto-report branch only writes the CSV. It skips the base silent handling, the
            // selection changes, downloading and building the HTML results.
            if (AppParam.Action == ImageInfo.Solutions.JobOperation.List && Settings.Default.Action == AppParam.STR_ACTION_AUTOREPORT)
            {
                HandleAutoReport();
            }
            else
            {
                // The base handling runs first, and the calls below then adjust the selection it
                // left behind.
                base.HandleSilentOperations(sender);

                // When the Critical option is given, critical items are checked, limited to the
                // requested categories.
                if (AppParam.Selections.Contains(RecommendationsAnalysis.SelectComponentsOption.Critical))
                {
                    ((RecommendationsAnalysis)Recommendations).CheckCritical(true, AppParam.Categories);
                }

                // Each requested install type removes items that don't support it. With both types
                // given, both filters apply in turn.
                if (AppParam.InstallTypes.Contains(AppParam.InstallType.AutoInstallable))
                {
                    ((RecommendationsAnalysis)Recommendations).UnselectNonSSM();
                }
                if (AppParam.InstallTypes.Contains(AppParam.InstallType.InfInstallable))
                {
                    ((RecommendationsAnalysis)Recommendations).UnselectNonInf();
                }


                // UWP selection changes only when the parameter was given. Null leaves the current
                // state.
                if (AppParam.Uwp.HasValue)
                {
                    Recommendations.CheckUwp(AppParam.Uwp.Value);
                }


                // A non-list action downloads through the same path as the interactive button. A
                // list action only builds the HTML results.
                if (AppParam.Action != Solutions.JobOperation.List)
                {
                    OnGetSolutions();
                }
                else
                {
                    Recommendations.BuildHtmlResults(true);
                }
            }
            // Returns true on every path, the auto-report one included.
            return true;
        }

        /// <summary>
        /// Save the general results, which are mostly Recommendations.
        /// </summary>
        public override void SaveResults(ResultsHTML s)
        {
            // The HTML has to be built before the card is written, because s.WriteLine reads
            // ResultsInHtml. Without this step the table body would be stale or empty.
            Recommendations.BuildHtmlResults(Settings.Default.Silent);
            
            //Start Recommendations Card.
            s.StartCard(HPIAResources.Strings.RECOMMENDATIONS, "Recommendations", false);

            //Start Recommendations Table.
            s.StartTable(new string[] 
            {
                HPIAResources.Strings.LIST_HDR_COMPONENTS, 
                HPIAResources.Strings.LIST_HDR_COMMENTS, 
                HPIAResources.Strings.LIST_HDR_TARGET_CONFIG2, 
                HPIAResources.Strings.LIST_HDR_REFERENCE_CONFIG2, 
                HPIAResources.Strings.LIST_HDR_SOFTPAQ, 
                "&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp", //Arbitrary column name to extend width of column, otherwise, minimum width.
                HPIAResources.Strings.LIST_HDR_RELEASE_TYPE,
                HPIAResources.Strings.LIST_HDR_INSTALL_TYPE_SUPPORTED, 
                HPIAResources.Strings.LIST_HDR_INSTALL_NOTES
            }, false);

            //Write Recommendations Core.
            s.WriteLine(Recommendations.ResultsInHtml);

            //End Recommendations Table.
            s.EndTable();
            
            //End Recommendations Card.
            s.EndCard();
        }

        /// <summary>
        /// displays the returned recommendations data
        /// </summary>
        /// <param name="showData">determines visibility of data display</param>
        public override void SetDisplayData(bool showData = true)
        {
            // Collapsed first, so the view stays hidden when showData is false or the reference
            // flag checked below is false.
            UiVisibility = Visibility.Collapsed;
            if (showData)
            {
                // display flags should be set in this method
                // to allow for varying display type per location
                if (TRService.Default.ReferenceGeneralInfo.FromHP)
                {
                    Logger.Default.WriteLine("Setting up Recommendations Tab information");
                    IsUpdated = false;
                    UiVisibility = Visibility.Visible;
                    //Binding to page
                    RecommendationsSource = Recommendations.SetInfo(ViewModelLocator.SummaryAnalyzeImage.SystemInfo,
                        ViewModelLocator.AnalyzeImageSecurity.SecurityCenter, 
                        ViewModelLocator.AnalyzeImageSoftware.SoftwareInstalled,
                        ViewModelLocator.AnalyzeImageFirmware.Firmware, 
                        ViewModelLocator.AnalyzeImageQfes.Qfes, 
                        ViewModelLocator.AnalyzeImageBiosSettings.BiosSettings,
                        ViewModelLocator.AnalyzeImageDrivers.DevicesInfo);

                    // An empty source shows the no-data label in place of the table.
                    NoDataLabelVisibility = RecommendationsSource.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
                    // The callback, if set, is told that data is now shown, before the content is
                    // made visible.
                    SetDisplayDataFunc?.Invoke(true);
                    ContentVisibility = Visibility.Visible;
                }
            }
        }
    }
}
