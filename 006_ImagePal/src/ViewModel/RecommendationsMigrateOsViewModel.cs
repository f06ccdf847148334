/*
 * Builds the OS migration recommendations tab and the report written after its solutions are
 * downloaded. SetDisplayData fills the tab from data held by the other migration view models.
 * OnGetSolutions shows a modal options dialog, then downloads the checked solutions and hands the
 * results to ProcessDownloadedSolutions. That method groups the downloads by category and writes
 * one HTML report file: system information, the grouped downloads, failures, return codes and
 * advisories. The report file can be opened in the default viewer unless silent mode is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using HPIAResources;
using ImageInfo;
using ImageInfo.Interfaces;
using ImagePal.Properties;

namespace ImagePal.ViewModel
{
    public class RecommendationsMigrateOsViewModel : RecommendationsBaseViewModel
    {
        /// <summary>
        /// Bindable selection index; it goes through Set so that views bound to it are notified
        /// when it changes.
        /// </summary>
        public int SelectComponentsIndex
        {
            get { return _selectComponentsIndex; }
            set
            {
                Set(() => SelectComponentsIndex, ref _selectComponentsIndex, value);
            }
        }
        /// <summary>
        /// Starts at -1 rather than 0, so no entry counts as chosen until a value is assigned.
        /// </summary>
        int _selectComponentsIndex = -1;

        public RecommendationsMigrateOsViewModel(IDownloadSolutionService downloadSolutionService) : base(downloadSolutionService)
        {
            // FTP and AWS flags are read from settings once, at construction, so later changes to
            // those settings do not reach this Recommendations instance.
            Recommendations = new RecommendationsOSMigration(Settings.Default.UseFTP, Settings.Default.UseAWS);
            SolutionHtmlReportType = typeof(SolutionsHTMLReportOSMigration);
        }
        
        public override void SaveResults(ResultsHTML s)
        {
            // When the recommendations produced no HTML, nothing at all is written, not even an
            // empty card.
            if (!string.IsNullOrEmpty(Recommendations.ResultsInHtml))
            {
                s.StartCard(Strings.RECOMMENDATIONS);
                // Six column headers; the fifth is a run of non-breaking spaces, giving that
                // column width without a label.
                s.StartTable(new string[] { Strings.SOLUTION, Strings.LIST_HDR_RELEASE_TYPE, Strings.LIST_HDR_SOLUTION_DETAILS, Strings.PACKAGES, "&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp&nbsp", Strings.LIST_HDR_COMMENTS });
                // The prebuilt HTML goes out as is between StartTable and EndTable, so it must
                // already contain the table rows.
                s.WriteLine(Recommendations.ResultsInHtml);
                s.EndTable();
                s.EndCard();
            }
        }

        protected override void ProcessDownloadedSolutions(string appTitle, string reportTitle, string downloadFolder, 
                                                           List<SolutionSoftpaq> successfullyDownloaded, List<SolutionSoftpaq> failedToDownload,
                                                Solutions.JobOperation jobOperation, string systemInfoSummaryHtml = null,
                                                bool useDefaultDownloadFolder = true)
        {
            try
            {
                string fileName, title;
                // ResultFilePath supplies both the report path and, through the out parameter, the
                // title passed to BeginHTML.
                fileName = CfgSettings.Default.ResultFilePath(downloadFolder, out title, true, useDefaultDownloadFolder);
                using (FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // OpenOrCreate keeps any existing file, so truncating to zero stops leftover
                    // bytes from a longer earlier report trailing the new one.
                    fs.SetLength(0);
                    using (SolutionsHTMLReport s = HtmlReportWriter(fs))
                    {
                        s.BeginHTML(Strings.MIGRATION_REPORT_TITLE, true, title);
                        // Write Current System Info
                        s.StartCard(Strings.SYSTEM_INFORMATION);
                        OsMigrationService.Instance.AddSummaryToHTML(s);
                        s.EndCard();

                        // Write Downloaded file recommendation categories
                        Dictionary<RecommendationCategory, List<SolutionSoftpaq>> Downloaded = new Dictionary<RecommendationCategory, List<SolutionSoftpaq>>();
                        // Every RecommendationCategory value gets an empty list first, so the
                        // summary receives all categories even when some have no downloads.
                        foreach (RecommendationCategory category in Enum.GetValues(typeof(RecommendationCategory)))
                        {
                            Downloaded[category] = new List<SolutionSoftpaq>();
                        }

                        foreach (SolutionSoftpaq ss in successfullyDownloaded)
                        {
                            // A download without a recommendation is logged and left out of the
                            // category grouping. It still appears in the return-code section,
                            // because the full successfullyDownloaded list is passed there.
                            if (null == ss.TheRecommendation)
                            {
                                Logger.Default.Error("Downloaded softpaq had no Recommendation");
                                continue;
                            }
                            var ls = Downloaded[ss.TheRecommendation.CategoryInt];
                            if (null == ls)
                            {
                                Logger.Default.Error("Downloaded softpaq recommendation category does not exist in list");
                                continue;
                            }
                            ls.Add(ss);
                        }
                        // The grouped downloads go to the migration summary view model, which
                        // writes its own section of this report.
                        ViewModelLocator.SummaryMigrateOs.CreateDownloadReport(s, Downloaded);

                        s.FailedDownloadedSolutions(failedToDownload);

                        s.DownloadedSolutionsReturnCodes(successfullyDownloaded);

                        // ADVISORIES
                        s.StartCard(Strings.ADVISORIES, null, true, false);
                        s.StartTable(new string[] { Strings.LIST_HDR_TYPE, Strings.LAST_UPDATED, Strings.LIST_HDR_TITLE});
                        var locator = new ViewModelLocator();
                        var advisories = locator.OSMigrateAdvisories.Advisories;
                        if (null != advisories && null != advisories.DT && Visibility.Visible == locator.OSMigrateAdvisories.UiVisibility)
                        {
                            foreach (System.Data.DataRow dr in advisories.DT.Rows)
                            {
                                s.TableRowStart();

                                // The casts expect the columns Type, LastUpdatedFormatted, Title
                                // and CDSDoc with these types. A missing column or a different
                                // type throws, and the catch below handles it.
                                s.TableCellStart((string)dr["Type"]);
                                s.TableCellEnd();

                                s.TableCellStart((string)dr["LastUpdatedFormatted"]);
                                s.TableCellEnd();

                                var doc = (CDSPlusDoc)dr["CDSDoc"];
                                var webLink = doc.WebLink();
                                s.TableCellLink((string)dr["Title"], webLink);
                                s.TableCellEnd();

                                s.TableRowEnd();
                            }
                        }
                        s.EndTable();
                        s.EndCard();
                        s.EndHTML();

                        // Start HTML viewer unless silent mode
                        if (!Settings.Default.Silent)
                        {
                            Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                            // Starting the report path opens it with whatever program is
                            // registered for the file type.
                            Process.Start(fileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while writing the report is logged and shown to the user as an error
                // popup with the WinHighErrMask exit code.
                Logger.Default.HandledException(ex);
                PopupMsg.Show(ex.Message, Strings.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, ExitCode.WinHighErrMask);
            }
        }

        /// <summary>
        /// Supplies the OS-migration flavour of the report writer used by
        /// ProcessDownloadedSolutions above.
        /// </summary>
        protected override SolutionsHTMLReport HtmlReportWriter(FileStream fs)
        {
            return new SolutionsHTMLReportOSMigration(fs);
        }

        public override void OnGetSolutions()
        {
            // The BIOS admin password usage chosen in the OS migration password step is copied
            // into the download service before anything else, so both the dialog and the download
            // see it.
            DownloadSolutionSrv.BiosAdminPasswordUsage = ImageInfo.ViewModel.OsMigrationStepBiosPasswordViewModel.BiosAdminPasswordUsage;
            try
            {
                // Repository mode skips the CanDownload check; when neither holds, the method does
                // nothing.
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                    String comp = String.Empty;

                    // Without a main window, the product name is left unchanged and comp stays
                    // empty, so the report title below has a blank computer name.
                    if (mainWindow != null)
                    {
                        CfgSettings.Default.CurrentProductName = mainWindow.CurrentWorkFlow.TargetInfo.ProductName;
                        comp = mainWindow.CurrentWorkFlow.TargetInfo.ComputerName;
                    }

                    GetSolutionMigrateOsWnd gs = new GetSolutionMigrateOsWnd(Settings.Default.DownloadFolder, DownloadSolutionSrv.BiosAdminPasswordUsage) { Owner = (MainWindow)Application.Current.MainWindow };
                    gs.ViewModel.Initialize(AppParam.Action, Recommendations.IsBIOSAdminPasswordRequired());
                    gs.ShowDialog();

                    // This check runs before GoDownload is looked at. With zero checked items the
                    // app exits with an error code even if the user asked to download.
                    if (Recommendations.TotalItemsChecked < 1)
                    {
                        PopupMsg.ExitApp(ExitCode.ExitErrMask & ExitCode.NoRecommendds);
                    }
                    else if (gs.ViewModel.GoDownload && DownloadSolutionSrv.CreateFolder(gs.ViewModel.DownloadFolder))
                    {
                        // A password file is written only when a usage other than None was picked.
                        // The null-conditional call skips it when no password object exists.
                        if (PasswordBIOSAdmin.Usage.None != gs.ViewModel.BIOSAdminPasswordUsage)
                        {
                            gs.ViewModel.BIOSAdminPassword?.CreatePasswordFile(gs.ViewModel.DownloadFolder,
                                                                              AppParam.IPC,
                                                                              ImagePal.Properties.Settings.Default.BIOSPwdFile);
                        }

                        List<SolutionSoftpaq> downloaded = null;
                        List<SolutionSoftpaq> failedToDownload = null;
                        var result = DownloadSolutionSrv.DownloadSolutions(Recommendations, gs.ViewModel.DownloadFolder,
                                                                           gs.ViewModel.JobOperation, ref downloaded,
                                                                           ref failedToDownload, false, gs.ViewModel.BIOSAdminPassword);

                        // A failed download run returns without writing any report.
                        if (!result)
                        {
                            return;
                        }

                       
                        string title = string.Format(Strings.SOLUTIONS_FOR_FMT, comp);

                        var locator = new ViewModelLocator();
                        // Only the system information HTML is passed as the summary. The other
                        // arguments supply the folder, the two result lists and the chosen job
                        // operation.
                        ProcessDownloadedSolutions(Strings.APP_TITLE, title, gs.ViewModel.DownloadFolder, downloaded, failedToDownload, gs.ViewModel.JobOperation, locator.SummaryMigrateOs.SystemInfo.ResultsInHtml);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here are only logged, with no popup, unlike failures while writing the
                // report.
                Logger.Default.HandledException(ex);
            }
        }
       
        public override void SetDisplayData(bool showData = true)
        {
            // The tab is collapsed first. When showData is false it stays collapsed and nothing
            // else runs.
            UiVisibility = Visibility.Collapsed;
            if (showData)
            {
                Logger.Default.WriteLine("Setting up OS Migration Recommendations Tab information");
                IsUpdated = false;

                UiVisibility = Visibility.Visible;
                // The result is used without a null check, so this path requires
                // Application.Current.MainWindow to be a MainWindow with a current workflow.
                MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                // Recommendations are computed from the data gathered by the system, security,
                // software, firmware, QFE, BIOS settings and driver view models. These must be
                // filled before this call.
                RecommendationsSource = Recommendations.SetInfo(ViewModelLocator.SummaryMigrateOs.SystemInfo,
                                                                ViewModelLocator.OSMigrationSecurity.SecurityCenter,
                                                                ViewModelLocator.OSMigrateSoftware.SoftwareInstalled,
                                                                ViewModelLocator.OSMigrationFirmware.Firmware,
                                                                ViewModelLocator.OSMigrationQfes.Qfes,
                                                                ViewModelLocator.OSMigrationBiosSettings.BiosSettings,
                                                                ViewModelLocator.OSMigrateDrivers.DevicesInfo);
                // This line depends on the SetInfo result above, so the two must stay in this
                // order.
                NoDataLabelVisibility = RecommendationsSource.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
                mainWindow.CurrentWorkFlow.AdditionalDownloads();
                // Optional hook: it runs only when a callback has been assigned, and it receives
                // showData, which is always true here.
                SetDisplayDataFunc?.Invoke(showData);
                ContentVisibility = Visibility.Visible;
                IsSelected = false;
            }
        }

        public IEnumerable<SelectComponentItem> SelectComponentItems => _selectComponentItems;

        /// <summary>
        /// A static array, so every instance and subclass shares these four entries in this fixed
        /// order.
        /// </summary>
        protected static SelectComponentItem[] _selectComponentItems =
        {
            new SelectComponentItem { Label = Strings.SELECT_COMPONENTS_ALL },
            new SelectComponentItem { Label = Strings.SELECT_COMPONENTS_RECOMMENDED_DRIVERPACK },
            new SelectComponentItem { Label = Strings.SELECT_COMPONENTS_RECOMMENDED_CUSTOM_DRIVERPACK },
            new SelectComponentItem { Label = Strings.SELECT_COMPONENTS_NONE }
        };
    }
}
