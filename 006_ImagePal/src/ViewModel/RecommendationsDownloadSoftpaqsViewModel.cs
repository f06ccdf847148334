/*
 * Drives the softpaq download recommendations tab: it builds the recommendation source from the
 * inventory view models, runs the interactive Get Solutions flow, writes the HTML readme report,
 * and can download a list of numbered softpaqs from a file. OnGetSolutions shows a modal dialog,
 * then reads the workflow view model's request list, merges and selects the matching
 * recommendations, downloads them, and passes the results to ProcessDownloadedSolutions.
 * Afterwards it flags each request whose solution has a downloaded path. OnGetCVAs selects on
 * those flags, so it only picks anything after that marking has run. DownloadSPList works on its
 * own from the list file named by AppParam.SPListFile.
 */
using HPIAResources;
using ImageInfo;
using ImageInfo.Interfaces;
using ImagePal.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using static HPIAResources.Strings;
using static ImageInfo.Solutions;

namespace ImagePal.ViewModel
{
    public class RecommendationsDownloadSoftpaqsViewModel : RecommendationsBaseViewModel
    {
        /// <summary>
        /// Tracks one file of a softpaq download: the short name used in log messages, the source
        /// URL and the local target path. IsDownloaded starts false and becomes true only when the
        /// HTTP download reports success. DownloadSPList checks it on the package entry before
        /// extracting.
        /// </summary>
        internal class SPDownloadInfo
        {
            public string   sShortName;         // File short name
            public string   sURL;               // File URL
            public string   sDownloadPath;      // File downloaded path
            public bool     IsDownloaded;       // Indicates if it has been downloaded successfully

            public SPDownloadInfo(string shortName, string url, string downloadPath)
            {
                this.sShortName = shortName;
                this.sURL = url;
                this.sDownloadPath = downloadPath;
                this.IsDownloaded = false;
            }
        }

        /// <summary>
        /// Creates the softpaq recommendations model from the UseFTP and UseAWS settings as they
        /// stand at construction, so later changes to those settings do not affect this instance.
        /// It also records the HTML report writer type for the base view model.
        /// </summary>
        public RecommendationsDownloadSoftpaqsViewModel(IDownloadSolutionService downloadSolutionService) : base(downloadSolutionService)
        {
            Recommendations = new RecommendationsSoftpaqs(Settings.Default.UseFTP, Settings.Default.UseAWS);
            SolutionHtmlReportType = typeof(SolutionsHTMLReportDownloadSoftpaqs);
        }

        /// <summary>
        /// Static choices for the component multi-select, shared by every instance. The two entries
        /// flagged IsExclusive, All and None, lead the list; separators split the rest into
        /// supersede, the three release types, two further entries, and UWP.
        /// </summary>
        private static readonly ComboBoxMultiSelectControl.Item[] _selectComponentItems = new ComboBoxMultiSelectControl.Item[]
        {
            new ComboBoxMultiSelectControl.Item { Text = Strings.SELECT_COMPONENTS_ALL, IsExclusive = true },
            new ComboBoxMultiSelectControl.Item { Text = Strings.SELECT_COMPONENTS_NONE, IsExclusive = true },
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item { Text = Strings.SOFTPAQ_SUPERSEDE },
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item { Text = Strings.CRITICAL },
            new ComboBoxMultiSelectControl.Item { Text = Strings.RECOMMENDED },
            new ComboBoxMultiSelectControl.Item { Text = Strings.RELEASE_TYPE_ROUTINE },
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item { Text = Strings.LIST_HDR_DPB_COMPLIANT },
            new ComboBoxMultiSelectControl.Item { Text = Strings.SELECT_COMPONENTS_UNATTENDED },
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item { Text = Strings.SELECT_COMPONENTS_UWP },
        };

        /// <summary>
        /// Grid whose columns drive the softpaqs table in SaveResults; while it is null, that table
        /// is left out of the saved report.
        /// </summary>
        public DataGrid DgUpdateAllSoftpaqs { get; set; }
        public System.Collections.Generic.IEnumerable<ComboBoxMultiSelectControl.Item> SelectComponentItems => _selectComponentItems;

        /// <summary>
        /// Prepare solutions report to save
        /// </summary>
        public override void SaveResults(ResultsHTML s)
        {
            // Nothing is written when the recommendations have no HTML results, so the caller's
            // report then gets neither card.
            if (!string.IsNullOrEmpty(Recommendations.ResultsInHtml))
            {
                // The workflow view model supplies the selected-products rows here, and also the
                // column headers and row markup for the softpaqs table below.
                ViewModelLocator vml = new ViewModelLocator();
                WfDownloadSoftpaqsViewModel wfDownloadSoftpaqsViewModel = vml.WfDownloadSoftpaqsViewModel;

                s.StartCard(SDM_SELECTED_PRODUCTS, "", false, true, null);
                s.StartTable(new string[] { HP_PRODUCT_NAME_LABEL, OS_VERSION }, false);
                s.WriteLine(wfDownloadSoftpaqsViewModel.GetSelectedProductsHTML());
                s.EndTable();
                s.EndCard();

                if (DgUpdateAllSoftpaqs != null)
                {
                    s.StartCard(TAB_SOFTPAQS, "", true, true, null);
                    // GetReportHeadersArray must run before ResultsInHtml because it outputs the
                    // column list and the password-required column that the row markup is built
                    // from.
                    s.StartTable(wfDownloadSoftpaqsViewModel.GetReportHeadersArray(DgUpdateAllSoftpaqs, out List<DataGridColumn> gridColumns, out DataGridColumn colHpPasswordReq, true), false);
                    s.WriteLine(wfDownloadSoftpaqsViewModel.ResultsInHtml(gridColumns, colHpPasswordReq));
                    s.EndTable();
                    s.EndCard();
                }

            }
        }
        /// <summary>
        /// Writes a timestamped Readme HTML report into the download folder, then optionally
        /// creates the install-all script and opens the report. The report covers the selected
        /// products, the successful and failed downloads, return codes and advisories. Any
        /// exception, including file access errors, is logged and shown in a popup rather than
        /// thrown to the caller.
        /// </summary>
        protected override void ProcessDownloadedSolutions(string appTitle, string reportTitle, string downloadFolder, List<SolutionSoftpaq> successfullyDownloaded, List<SolutionSoftpaq> failedToDownload, JobOperation jobOperation, string systemInfoSummaryHtml = null, bool useDefaultDownloadFolder = false)
        {
            // Filled by SuccessfullyDownloadedSolutions while the report is written and reused for
            // the install-all script, so the script step has to follow the successful-downloads
            // card.
            SolutionSoftpaq[] litems = null;
            try
            {
                ViewModelLocator vml = new ViewModelLocator();
                WfDownloadSoftpaqsViewModel wfDownloadSoftpaqsViewModel = vml.WfDownloadSoftpaqsViewModel;

                // The name follows the pattern Readme (yyyyMMdd HHmmss).html in local time. Two
                // reports written within the same second therefore share one file, and the later
                // one replaces the earlier.
                string reportName = string.Format("{0} ({1}){2}", "Readme", DateTime.Now.ToString("yyyyMMdd HHmmss"), ".html");
                string filename = System.IO.Path.Combine(downloadFolder, reportName);

                using (FileStream fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // OpenOrCreate keeps an existing file's bytes, so truncating to zero stops
                    // leftover content from a longer earlier report trailing after the new one.
                    fs.SetLength(0);

                    using (SolutionsHTMLReport s = HtmlReportWriter(fs))
                    {
                        s.BeginHTML(reportTitle, true, downloadFolder);

                        // Only whether a summary was passed matters here; the card's rows come
                        // from GetSelectedProductsHTML on the workflow view model.
                        if (!string.IsNullOrEmpty(systemInfoSummaryHtml))
                        {
                            s.StartCard(SDM_SELECTED_PRODUCTS, "", false, true, null);
                            s.StartTable(new string[] { HP_PRODUCT_NAME_LABEL, OS_VERSION }, false);
                            s.WriteLine(wfDownloadSoftpaqsViewModel.GetSelectedProductsHTML());
                            s.EndTable();
                            s.EndCard();
                        }

                        s.StartCard(SUCCESSFULLY_DOWNLOADED, "", true, true, null);
                        s.DownloadedCustomSolutions(successfullyDownloaded);
                        litems = s.SuccessfullyDownloadedSolutions(successfullyDownloaded, jobOperation);
                        s.EndCard();

                        s.FailedDownloadedSolutions(failedToDownload);
                        // Return codes are reported for every operation except List.
                        if (jobOperation != JobOperation.List)
                        {
                            s.DownloadedSolutionsReturnCodes(successfullyDownloaded);
                        }

                        s.StartCard(ADVISORIES, "", true, false, null);
                        s.StartTable(new string[] { LIST_HDR_TYPE, LAST_UPDATED, LIST_HDR_TITLE }, false);
                        TRAdvisory trDoc = vml.DownloadSoftPaqsAdvisories.Advisories;
                        // Without an advisories table the card still appears, with headers and no
                        // rows.
                        if ((trDoc != null) && (trDoc.DT != null))
                        {
                            foreach (DataRow row in trDoc.DT.Rows)
                            {
                                s.TableRowStart();
                                s.TableCellStart((string)row["Type"]);
                                s.TableCellEnd();
                                s.TableCellStart((string)row["LastUpdatedFormatted"]);
                                s.TableCellEnd();

                                // The CDSDoc column must hold a CDSPlusDoc; any other value makes
                                // the cast throw, which ends the report in the catch below.
                                string url = ((CDSPlusDoc)(row["CDSDoc"])).WebLink();
                                s.TableCellLink((string)row["Title"], url);
                                s.TableCellEnd();
                                s.TableRowEnd();
                            }
                        }
                        s.EndTable();
                        s.EndCard();
                        s.EndHTML();

                        // Create Solution Helper Scripts if enabled
                        if (DownloadSolutionSrv.CreateInstallAllScript)
                        {
                            DownloadSolutionSrv.DoCreateInstallAllScript(litems, jobOperation, downloadFolder);
                        }

                        // In silent mode the report is written but not opened.
                        if (!Settings.Default.Silent)
                        {
                            Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                            Process.Start(filename);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.HandledException(e, true);
                PopupMsg.Show(e.Message, APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error, ExitCode.Unexpected);
            }
        }

        /// <summary>
        /// Call backs when Get Solution button is clicked
        /// </summary>
        public override void OnGetSolutions()
        {
            Logger.Default.WriteLine("TabRecommendationSofpaqs.OnGetSolutions started.");

            try
            {
                // The work runs only when a repository is in use or the download service reports
                // it can download; otherwise the method just logs its start and end.
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    MainWindow owner = (MainWindow)Application.Current.MainWindow;

                    // The dialog is modal, so everything after ShowDialog reads the choices made
                    // in it: GoDownload, JobOperation and the BIOS admin password.
                    GetSolutionDownloadSoftpaqsWnd wnd = new GetSolutionDownloadSoftpaqsWnd(Settings.Default.DownloadFolder);
                    wnd.Owner = (MainWindow)Application.Current.MainWindow;
                    wnd.ViewModel.Initialize(AppParam.Action, Recommendations.IsBIOSAdminPasswordRequired());
                    wnd.ShowDialog();

                    ViewModelLocator vml = new ViewModelLocator();
                    WfDownloadSoftpaqsViewModel wfDownloadSoftpaqsViewModel = vml.WfDownloadSoftpaqsViewModel;

                    // An empty request list exits the application with NoUpdatesFound. A non-empty
                    // list still downloads nothing unless the dialog set GoDownload.
                    if (wfDownloadSoftpaqsViewModel.DownloadRequestList.Count < 1)
                    {
                        PopupMsg.ExitApp(ExitCode.NoUpdatesFound);
                    }
                    else if (wnd.ViewModel.GoDownload)
                    {
                        // Keys are the request Ids. ToDictionary throws on a duplicate Id, which
                        // the final catch only logs, so no download happens in that case.
                        Dictionary<string, ExtendedUpdateInfo> downloadRequestItems = wfDownloadSoftpaqsViewModel.DownloadRequestList.ToDictionary(r => r.Id);
                        List<ExtendedRecommendations> recommendationsList = wfDownloadSoftpaqsViewModel.RecommendationsList;

                        // Merging starts from a Clone of the first entry, and every later set is
                        // folded into that clone. A null or empty list skips all downloading.
                        Recommendations recommendations = (recommendationsList != null && recommendationsList.Count > 0) ?
                                                           recommendationsList[0].Recommendations.Clone() :
                                                           null;

                        if (recommendations != null)
                        {
                            for (int i = 1; i < recommendationsList.Count; i++)
                            {
                                recommendations.Merge(recommendationsList[i].Recommendations);
                            }

                            // Select downloadable Solution recommendations
                            foreach (var r in recommendations.Items)
                            {
                                // A recommendation is selected only when it has a solution URI
                                // whose lowercase form is a request Id. For example, a URI ending
                                // in ABC.EXE matches an Id ending in abc.exe, but not one ending
                                // in ABC.EXE.
                                r.IsSelected = !string.IsNullOrEmpty(r.SolutionUriText) && downloadRequestItems.Keys.Contains(r.SolutionUriText.ToLower());
                            }

                            // An empty DownloadFolder setting falls back to the workflow default.
                            // If the folder cannot be created, nothing is downloaded or marked.
                            string downloadFolder = string.IsNullOrEmpty(Settings.Default.DownloadFolder) ? WfDownloadSoftpaqsViewModel.DefaultDownloadFolder :  Settings.Default.DownloadFolder;
                            if (DownloadSolutionSrv.CreateFolder(downloadFolder))
                            {
                                List<SolutionSoftpaq> dItems = null;
                                List<SolutionSoftpaq> fItems = null;
                                if (DownloadSolutionSrv.DownloadSolutions(recommendations, downloadFolder, wnd.ViewModel.JobOperation, ref dItems /*success*/, ref fItems /*failed*/, false, wnd.ViewModel.BIOSAdminPassword))
                                {
                                    StringBuilder strbuilder = new StringBuilder();
                                    // Builds the summary passed to ProcessDownloadedSolutions:
                                    // each product name, then each of its OS names indented on its
                                    // own line, with every product ending in <br>.
                                    foreach (ProductInfo pi in wfDownloadSoftpaqsViewModel.SelectedOnlyUserSavedProductList)
                                    {
                                        strbuilder.AppendFormat("{0}", pi.Name);
                                        if (pi.OSList != null)
                                        {
                                            foreach (OSInfo os in pi.OSList)
                                            {
                                                strbuilder.AppendFormat("<br>&nbsp;&nbsp;&nbsp;{0}", os.Name);
                                            }
                                        }
                                        strbuilder.Append("<br>");
                                    }

                                    //remove last <br>
                                    if (strbuilder.Length >= 4)
                                        strbuilder.Remove(strbuilder.Length - 4, 4);

                                    ProcessDownloadedSolutions(APP_TITLE,
                                                               DOWNLOAD_SOFTPAQS,
                                                               downloadFolder,
                                                               dItems,
                                                               fItems,
                                                               wnd.ViewModel.JobOperation,
                                                               strbuilder.ToString()
                                                               );
                                }
                                // This marking runs whether or not DownloadSolutions returned
                                // true. Each selected recommendation whose solution now has a
                                // downloaded path sets IsDownloaded on its request, the flag
                                // OnGetCVAs later selects on.
                                foreach (Recommendation r in recommendations.Items)
                                {
                                    if (r.IsSelected)
                                    {
                                        ExtendedUpdateInfo downloadRequestItem;
                                        bool itemFound = downloadRequestItems.TryGetValue(r.SolutionUriText.ToLower(), out downloadRequestItem);
                                        if (itemFound)
                                        {
                                            SolutionSoftpaq solutionSoftpaq = Solutions.GetSolution(r);
                                            if (solutionSoftpaq != null && !string.IsNullOrEmpty(solutionSoftpaq.DownloadedPath))
                                            {
                                                downloadRequestItem.IsDownloaded = true;
                                            }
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

            Logger.Default.WriteLine("TabRecommendationSofpaqs.OnGetSolutions completed.");
        }

        /// <summary>
        /// Shows the tab and its content and reports true to the callback, without rebuilding the
        /// recommendation source as SetDisplayData does.
        /// </summary>
        public void SetDisplayDataOnSelectedOrReset()
        {
            UiVisibility = Visibility.Visible;
            Logger.Default.WriteLine("Setting up SDM Tab information");
            ContentVisibility = Visibility.Visible;
            SetDisplayDataFunc?.Invoke(true);
        }

        /// <summary>
        /// Starts from a hidden, empty state, so a false showData only hides the tab. True marks it
        /// as having data, rebuilds RecommendationsSource from the seven inventory view models and
        /// selects the tab. The callback receives the same flag either way.
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            UiVisibility = Visibility.Collapsed;
            ContentVisibility = Visibility.Collapsed;
            HasData = false;

            if (showData)
            {
                Logger.Default.WriteLine("Setting up Manage Update All Updates Tab information");
                IsUpdated = false;
                HasData = true;

                RecommendationsSource = Recommendations.SetInfo(ViewModelLocator.SummaryDownloadSoftPaqs.SystemInfo,
                                                                ViewModelLocator.DownloadSoftPaqsSecurity.SecurityCenter,
                                                                ViewModelLocator.DownloadSoftPaqsSoftware.SoftwareInstalled,
                                                                ViewModelLocator.DownloadSoftPaqsFirmware.Firmware,
                                                                ViewModelLocator.DownloadSoftPaqsQfes.Qfes,
                                                                ViewModelLocator.DownloadSoftPaqsBiosSettings.BiosSettings,
                                                                ViewModelLocator.DownloadSoftPaqsDrivers.DevicesInfo);
                IsSelected = true;
            }
            SetDisplayDataFunc?.Invoke(showData);
        }

        /// <summary>
        /// Download a list of softpaqs, extract if needed
        /// </summary>
        public void DownloadSPList(string sDownloadFolder, string sUnpackFolder)
        {
            // One HTTP job serves every file, and its connection settings are applied once before
            // the list file is read. Failures are logged and recorded in Environment.ExitCode
            // without stopping the loop, so the exit code reflects the last failure. An error
            // opening the list file itself is not caught here.
            GetHttpFilesJob httpFilesJob = new GetHttpFilesJob(null, null);

            Settings defSettings = Settings.Default;
            httpFilesJob.SetConnectionInfo(defSettings);

            // Open file and read line by line
            using (FileStream stream = new FileStream(AppParam.SPListFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The reader honours a byte order mark if present and otherwise reads UTF-8; each
                // line is expected to hold one softpaq number.
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lines that fail to parse, such as abc, and numbers outside 10000 to
                        // 999999, such as 9999, are both logged as invalid and set
                        // InvalidSoftPaqNumber; 12345 passes.
                        if(int.TryParse(line, out int spNum))
                        {
                            if (spNum >= 10000 && spNum <= 999999)
                            {
                                // The raw line text derives the package, CVA and HTML names and
                                // URLs; the last argument to Uri is the negated UseFTP setting.
                                string sp_ShortName = Softpaq.Filenames(line, out string cva_ShortName, out string html_ShortName);
                                string sp_Url = Softpaq.Uri(line, out string cva_URL, out string html_URL, !Settings.Default.UseFTP);
                                string sp_DownloadPath = System.IO.Path.Combine(sDownloadFolder, sp_ShortName);
                                // The CVA and HTML files sit beside the package under the same
                                // base name, each with its own extension.
                                string cva_DownloadPath = System.IO.Path.ChangeExtension(sp_DownloadPath, ".cva");
                                string html_DownloadPath = System.IO.Path.ChangeExtension(sp_DownloadPath, ".html");
                                SPDownloadInfo[] downloadInfo = new SPDownloadInfo[]
                                {
                                    new SPDownloadInfo(sp_ShortName, sp_Url, sp_DownloadPath),
                                    new SPDownloadInfo(cva_ShortName, cva_URL, cva_DownloadPath),
                                    new SPDownloadInfo(html_ShortName, html_URL, html_DownloadPath),
                                };

                                // Download Softpaq, CVA and HTML files
                                foreach (SPDownloadInfo info in downloadInfo)
                                {
                                    try
                                    {
                                        // FileMode.Create replaces any existing file at the target
                                        // path before the download starts.
                                        using (FileStream fs = new FileStream(info.sDownloadPath, FileMode.Create))
                                        {
                                            if (httpFilesJob.Download(info.sURL, fs))
                                            {
                                                info.IsDownloaded = true;
                                            }
                                            else
                                            {
                                                Logger.Default.Error($"Failed to download softpaq file '{info.sShortName}'.", false);
                                                Environment.ExitCode = (int)ExitCode.SaveHtmlError;
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Default.Error($"Exception downloading softpaq file '{info.sShortName}' - {e.Message}.", false);
                                        Environment.ExitCode = (int)ExitCode.SaveHtmlError;
                                    }
                                }

                                // Extract the Softpaq 
                                if (AppParam.Action == JobOperation.DownloadAndExtract && downloadInfo[0].IsDownloaded)
                                {
                                    string sp_ExtractShortName = "sp" + line;
                                    string sp_ExtractPath = System.IO.Path.Combine(sUnpackFolder, sp_ExtractShortName);
                                    Softpaq softpaq = new Softpaq(downloadInfo[0].sDownloadPath);
                                    if (!softpaq.Extract(sp_ExtractPath))
                                    {
                                        Logger.Default.Error($"Failed to extract softpaq '{sp_ExtractShortName}' to '{sp_ExtractPath}'", false);
                                        Environment.ExitCode = (int)ExitCode.ExtractError;
                                    }
                                }
                            }
                            else
                            {
                                Logger.Default.Error($"Invalid softpaq number in SPList file: '{line}'.", false);
                                Environment.ExitCode = (int)ExitCode.InvalidSoftPaqNumber;
                            }
                        }
                        else
                        {
                            Logger.Default.Error($"Invalid softpaq number in SPList file: '{line}'.", false);
                            Environment.ExitCode = (int)ExitCode.InvalidSoftPaqNumber;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Downloads the solutions whose requests are flagged IsDownloaded, using the same merge
        /// and selection steps as OnGetSolutions; the inline note names these as the CVA files.
        /// </summary>
        public void OnGetCVAs()
        {
            try
            {
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    ViewModelLocator vml = new ViewModelLocator();
                    WfDownloadSoftpaqsViewModel wfDownloadSoftpaqsViewModel = vml.WfDownloadSoftpaqsViewModel;

                    // Keys come from GetFilteredUpdatesList rather than DownloadRequestList; a
                    // duplicate Id throws and is only logged.
                    Dictionary<string, ExtendedUpdateInfo> downloadRequestItems = wfDownloadSoftpaqsViewModel.GetFilteredUpdatesList().ToDictionary(r => r.Id);
                    List<ExtendedRecommendations> recommendationsList = wfDownloadSoftpaqsViewModel.RecommendationsList;

                    Recommendations recommendations = (recommendationsList != null && recommendationsList.Count > 0) ?
                                                       recommendationsList[0].Recommendations.Clone() :
                                                       null;

                    if (recommendations != null)
                    {
                        for (int i = 1; i < recommendationsList.Count; i++)
                        {
                            recommendations.Merge(recommendationsList[i].Recommendations);
                        }

                        // Select downloadable Solution recommendations
                        foreach (var r in recommendations.Items)
                        {
                            // Every item is cleared first, so the only recommendations left
                            // selected are those whose request is flagged IsDownloaded and which
                            // resolve to a SolutionSoftpaq.
                            r.IsSelected = false;
                            if (!string.IsNullOrEmpty(r.SolutionUriText) && (downloadRequestItems.TryGetValue(r.SolutionUriText.ToLower(), out ExtendedUpdateInfo downloaded)) && downloaded.IsDownloaded)
                            {
                                SolutionSoftpaq sp = Solutions.GetSolution(r);
                                if (sp != null)
                                {
                                    r.IsSelected = true;
                                }
                            }
                        }

                        // Get downlaod folder and donwload CVA files
                        string downloadFolder = string.IsNullOrEmpty(Settings.Default.DownloadFolder) ? WfDownloadSoftpaqsViewModel.DefaultDownloadFolder : Settings.Default.DownloadFolder;
                        List<SolutionSoftpaq> dItems = null;
                        List<SolutionSoftpaq> fItems = null;
                        // Unlike OnGetSolutions, the folder is not created here, and the call
                        // always uses DownloadOnly with no BIOS password.
                        DownloadSolutionSrv.DownloadSolutions(recommendations, downloadFolder, JobOperation.DownloadOnly, ref dItems /*success*/, ref fItems /*failed*/, true, null);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors go only to the logger here, with no PopupMsg call.
                Logger.Default.HandledException(e, true);
            }
        }

    }
}
