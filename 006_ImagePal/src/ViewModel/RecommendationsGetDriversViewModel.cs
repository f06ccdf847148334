/*
 * Runs the Create Driver Pack tab: it feeds collected system data into a recommendations object,
 * downloads the solutions the user picked and writes an HTML report of the results. OnGetSolutions
 * shows a dialog and merges the recommendations from every listed system. It marks the items that
 * match the download requests, downloads them into a per-product folder and passes the outcome to
 * ProcessDownloadedSolutions. That method writes the readme report, with separate cards for
 * compliant and non-compliant drivers on driver-pack jobs, then may build an install-all script
 * and open the report. SaveResults renders the softpaq grid into a results page, and the
 * SetDisplayData overloads toggle visibility and invoke optional callbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using ImageInfo;
using ImageInfo.Interfaces;
using ImagePal.Properties;

using HPIAResources;

namespace ImagePal.ViewModel
{
    /// <summary>
    /// Tab view model for driver recommendations; the shared download service and report plumbing
    /// come from the base class.
    /// </summary>
    public class RecommendationsGetDriversViewModel : RecommendationsBaseViewModel
    {
        /// <summary>
        /// Builds the recommendations object from the FTP and AWS settings and sets the report type
        /// used for download reports.
        /// </summary>
        public RecommendationsGetDriversViewModel(IDownloadSolutionService downloadSolutionService) : 
            base(downloadSolutionService)
        {
            Recommendations 
                = new RecommendationsGetDrivers(Settings.Default.UseFTP, Settings.Default.UseAWS);
            SolutionHtmlReportType = typeof(SolutionsHTMLReportDownloadSoftpaqs);

            // Subscribes only to notifications sent with this exact token, so other
            // NotificationMessage traffic leaves HasData alone.
            Messenger.Default.Register<NotificationMessage>(
                this, "GetDriverClearSelectComponentMultiSelect", OnClearSelectComponentsMultiSelect);
        }

        /// <summary>
        /// Clearing the multi-select component choice drops the tab back to a no-data state.
        /// </summary>
        private void OnClearSelectComponentsMultiSelect(NotificationMessage obj)
        {
            HasData = false;
        }

        /// <summary>
        /// Grid whose columns and rows SaveResults exports; while it is null, SaveResults writes
        /// nothing.
        /// </summary>
        public DataGrid DgUpdateAllSoftpaqs { get; set; }

        /// <summary>
        /// Appends one card with a single table to the given results page, with headers and rows
        /// taken from the grid through the Get Drivers workflow view model.
        /// </summary>
        public override void SaveResults(ResultsHTML s)
        {
            var vml = new ViewModelLocator();
            var vm = vml.WfGetDriversViewModel;

            if (DgUpdateAllSoftpaqs != null)
            {
                s.StartCard(HPIAResources.Strings.TAB_SOFTPAQS, "", true, true);

                // GetReportHeadersArray returns the header texts and also outputs the column list
                // and the date column, which ResultsInHtml needs to render rows in matching order.
                s.StartTable(vm.GetReportHeadersArray(this.DgUpdateAllSoftpaqs, out List<DataGridColumn> columnsList,
                    out DataGridColumn datesColumn, true, false), false);
                s.WriteLine(vm.ResultsInHtml(columnsList, datesColumn));
                s.EndTable();

                s.EndCard();
            }
        }

        /// <summary>
        /// Writes the readme HTML report into the download folder for a finished download job.
        /// Order matters: the report sections are closed with EndHTML before the script step and
        /// the browser launch. Any exception is logged and shown to the user in a popup instead of
        /// being rethrown.
        /// </summary>
        protected override void ProcessDownloadedSolutions(
            string appTitle, string reportTitle, string downloadFolder, 
            List<SolutionSoftpaq> successfullyDownloaded,
            List<SolutionSoftpaq> failedToDownload, 
            Solutions.JobOperation jobOperation, 
            string systemInfoSummaryHtml = null,
            bool useDefaultDownloadFolder = false)
        {
            // Holds the array returned by SuccessfullyDownloadedSolutions, which the install-all
            // script step uses later.
            SolutionSoftpaq[] sol = null;
            try
            {

                var vm = ViewModelLocator.WfGetDriversViewModel;

                //Create html results
                var htmlReadme = $"{vm.ArchiveBaseName}{"Readme"}{".html"}";
                string htmlFullPath = Path.Combine(downloadFolder, htmlReadme);
                // OpenOrCreate keeps an existing file, so it must be truncated next; otherwise a
                // shorter new report would leave old bytes at its end.
                using (FileStream fs = new FileStream(htmlFullPath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    //Erase existing content
                    fs.SetLength(0);

                    using (SolutionsHTMLReport report = HtmlReportWriter(fs))
                    {
                        report.BeginHTML(reportTitle, true, downloadFolder);

                        // The product card is written only when the caller passes a summary. Its
                        // rows come from GetSelectedProductInfoHTML, not from the summary text.
                        if (!string.IsNullOrEmpty(systemInfoSummaryHtml))
                        {
                            report.StartCard(HPIAResources.Strings.LIST_HDR_PRODUCT, "", false, true);
                            report.StartTable(new string[2]{
                                HPIAResources.Strings.HP_PRODUCT_NAME_LABEL, 
                                HPIAResources.Strings.OS_VERSION}, false);
                            report.WriteLine(vm.GetSelectedProductInfoHTML());
                            report.EndTable();
                            report.EndCard();
                        }

                        // For driver-pack jobs, drivers are split by their compliance flag into
                        // two cards. Any exception here is swallowed so the downloaded, failed and
                        // advisory sections are still written.
                        try
                        {
                            if (jobOperation == Solutions.JobOperation.CreateDriverPack)
                            {
                                // Only entries that are drivers and compliant go into the driver
                                // pack card; non-drivers are left to the general sections below.
                                var customDPDriverSols = new List<SolutionSoftpaq>(successfullyDownloaded
                                    .Where(s => s.IsDriver && s.IsDPBCompliant));
                                if (customDPDriverSols != null && customDPDriverSols.Count > 0)
                                {
                                    CreateDriverPackReport(report, customDPDriverSols, downloadFolder, vm.SelectedProduct.Name);
                                }

                                var nonDPBDriverSols = new List<SolutionSoftpaq>(successfullyDownloaded
                                .Where(s => s.IsDriver && !s.IsDPBCompliant));
                                if (nonDPBDriverSols != null && nonDPBDriverSols.Count > 0)
                                {
                                    CreateNonDriverPackReport(report, nonDPBDriverSols);
                                }
                            }
                        }
                        catch
                        { }

                        // SuccessfullyDownloadedSolutions both writes the rows and returns the
                        // solutions, which are kept for the install-all script.
                        report.StartCard(HPIAResources.Strings.DOWNLOADED_SOFTPAQS, "", true, true);
                        report.DownloadedCustomSolutions(successfullyDownloaded);
                        sol = report.SuccessfullyDownloadedSolutions(successfullyDownloaded, jobOperation);
                        report.EndCard();
                        report.FailedDownloadedSolutions(failedToDownload);

                        // Return codes are listed for every job except a plain list job.
                        if (jobOperation != Solutions.JobOperation.List)
                        {
                            report.DownloadedSolutionsReturnCodes(successfullyDownloaded);
                        }

                        // The advisories card and its table headers are always written, so the
                        // table is empty when no advisory data is loaded.
                        report.StartCard(HPIAResources.Strings.ADVISORIES, "", true, false);
                        report.StartTable(new string[] {
                            HPIAResources.Strings.LIST_HDR_TYPE, 
                            HPIAResources.Strings.LAST_UPDATED, 
                            HPIAResources.Strings.LIST_HDR_TITLE }, false);

                        var advisories = ViewModelLocator.GetDriversAdvisories.Advisories;
                        if (advisories != null && advisories.DT != null)
                        {
                            // Each row must have Type, LastUpdatedFormatted, Title and CDSDoc
                            // columns; the casts throw if a value has another type, and the outer
                            // catch then reports it.
                            foreach (DataRow row in advisories.DT.Rows)
                            {
                                report.TableRowStart();
                                report.TableCellStart((string)row["Type"], false);
                                report.TableCellEnd();
                                report.TableCellStart((string)row["LastUpdatedFormatted"], false);
                                report.TableCellEnd();
                                string link = ((CDSPlusDoc)row["CDSDoc"]).WebLink();
                                report.TableCellLink((string)row["Title"], link);
                                report.TableCellEnd();
                                report.TableRowEnd();
                            }
                        }
                        report.EndTable();
                        report.EndCard();

                        report.EndHTML();

                        // The script is built from the solutions the report returned, after the
                        // HTML has been finished.
                        if (DownloadSolutionSrv.CreateInstallAllScript)
                        {
                            DownloadSolutionSrv.DoCreateInstallAllScript(sol, jobOperation, downloadFolder);
                        }

                        //Launch in default browser
                        if (!Settings.Default.Silent)
                        {
                            Logger.Default.WriteLine("Launching Get Solutions results using default HTML viewer");
                            // Opens the report path with the shell's default handler, skipped in
                            // silent mode.
                            System.Diagnostics.Process.Start(htmlFullPath);
                        }
                    }
                }               
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                PopupMsg.Show(ex.Message, HPIAResources.Strings.APP_TITLE);
            }
        }
        
        /// <summary>
        /// Handles the Get Solutions action. It needs a repository setting or a download check to
        /// pass, then shows the options dialog and either exits, when there are no requests, or
        /// downloads. Exceptions are logged only, and the completion line is logged either way.
        /// </summary>
        public override void OnGetSolutions()
        {
            var vml = new ViewModelLocator();
            var vm = vml.WfGetDriversViewModel;

            Logger.Default.WriteLine("TabRecommendationGetDrivers.OnGetSolutions started.");
            try
            {
                if (Settings.Default.UseRepository || DownloadSolutionSrv.CanDownload())
                {
                    // Counts requests whose DPBCompliant text is "true" in any letter case; the
                    // dialog receives this count.
                    int countDPB = vm.DownloadRequestList.Where(i => i.DPBCompliant.Equals("true", StringComparison.CurrentCultureIgnoreCase)).Count();
                    MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
                    var wnd = new GetSolutionGetDriversWnd(countDPB) { Owner = (MainWindow)System.Windows.Application.Current.MainWindow };
                    // Seeds the dialog's driver pack name with the selected product name; the name
                    // may be changed in the dialog and is read back below to name the folder.
                    vml.GetSolutionGetDrivers.DriverPackName = vm.SelectedProduct.Name;
                    wnd.ShowDialog();

                    // An empty request list ends the application with the nothing-to-download exit
                    // code, whatever the dialog returned.
                    if (vm.DownloadRequestList.Count < 1)
                    {
                        PopupMsg.ExitApp(ImageInfo.ExitCode.CMDLINE_NOTHING_TO_DOWNLOAD);
                    }
                    else if (wnd.ViewModel.GoDownload)
                    {
                        // Keys are request Ids; ToDictionary throws on a duplicate Id, which ends
                        // in the outer catch.
                        Dictionary<string, ExtendedUpdateInfo> dicRequest 
                            = vm.DownloadRequestList.ToDictionary(r => r.Id);
                        List<ExtendedRecommendations> listOfRecommendations = vm.RecommendationsList;

                        // Starts from a clone of the first system's recommendations, and the
                        // others are merged into it below.
                        var mergedRecommendations
                            = (listOfRecommendations != null && listOfRecommendations.Count > 0) 
                                  ? listOfRecommendations[0].Recommendations.Clone() : null;
                        // The active system and OS token always come from the first system in the
                        // list.
                        vm.ActiveSystemID = listOfRecommendations[0].TRKey.SystemID;
                        vm.ActiveOSBitness = GetOSBitness((listOfRecommendations[0].TRKey));
                        if (mergedRecommendations != null)
                        {
                            //If more than one system merge recommendations
                            for (int i = 1; i < listOfRecommendations.Count; i++)
                            {
                                mergedRecommendations.Merge(listOfRecommendations[i].Recommendations);
                            }

                            //Set the selected solution in the master recommendations
                            foreach (var item in mergedRecommendations.Items)
                            {
                                item.IsSelected = !string.IsNullOrEmpty(item.SolutionUriText)
                                    && dicRequest.Keys.Contains(item.SolutionUriText.ToLower());
                            }

                            // Uses the dialog's download folder when given, or the configured
                            // default. For example, folder "Downloads" and pack name "PackA" give
                            // "Downloads\PackA-Drivers" after the next line.
                            var folder = string.IsNullOrEmpty(vml.GetSolutionGetDrivers.DownloadFolder) 
                                            ? Settings.Default.DownloadFolder : vml.GetSolutionGetDrivers.DownloadFolder;

                            folder = Path.Combine(folder, $"{vml.GetSolutionGetDrivers.DriverPackName}-{"Drivers"}");

                            if (DownloadSolutionSrv.CreateFolder(folder))
                            {
                                List<SolutionSoftpaq> successfullyDownloaded = null;
                                List<SolutionSoftpaq> failedToDownload = null;
                                // The settings object stays in scope only for the download and
                                // report; it is disposed before download flags are updated.
                                using (new CfgSettings.GetDrivers())
                                {
                                    if (DownloadSolutionSrv.DownloadSolutions(mergedRecommendations, folder,
                                        wnd.ViewModel.JobOperation, ref successfullyDownloaded, ref failedToDownload))
                                    {
                                        StringBuilder sbDetails = new StringBuilder();
                                        sbDetails.AppendFormat("{0}", vm.SelectedProduct.Name);
                                        sbDetails.AppendFormat("<br>&nbsp;&nbsp;&nbsp;{0}", vm.SelectedOS.Name);
                                        System.Globalization.TextInfo textInfo = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo;

                                        // Only a download call that returns true produces the
                                        // report; the title is the create-driver-pack text in the
                                        // current culture's title case.
                                        ProcessDownloadedSolutions(
                                            HPIAResources.Strings.APP_TITLE, 
                                            textInfo.ToTitleCase(HPIAResources.Strings.CREATE_DRIVER_PACK), 
                                            folder, successfullyDownloaded, failedToDownload, 
                                            wnd.ViewModel.JobOperation, sbDetails.ToString(), false);
                                    }
                                }

                                //Update downloaded status for each downloaded sp in mergedRecommendations
                                foreach (var rec in mergedRecommendations.Items)
                                {
                                    if (rec.IsSelected && dicRequest.TryGetValue(rec.SolutionUriText.ToLower(), out var v))
                                    {
                                        var sp = Solutions.GetSolution(rec);
                                        // A request is flagged downloaded only when its solution
                                        // has a non-empty downloaded path.
                                        if (sp != null && !string.IsNullOrEmpty(sp.DownloadedPath))
                                        {
                                            v.IsDownloaded = true;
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
                Logger.Default.HandledException(ex);
            }

            Logger.Default.WriteLine("TabRecommendationsGetDrivers.OnGetSolutions completed.");
        }
        
        /// <summary>
        /// Writes the compliant-driver card. Its first row links to the download folder as a whole
        /// with the product name as platform, then a contents separator and one row per distinct
        /// softpaq. The end notes paragraph is written even when the list is empty.
        /// </summary>
        private void CreateDriverPackReport(SolutionsHTMLReport rpt, List<SolutionSoftpaq> customDPDriverSols,
            string downloadFolder, string productName)
        {
            rpt.StartCard(HPIAResources.Strings.CATEGORY_DPBDRIVERS, "", true, true);

            if (customDPDriverSols.Count > 0)
            {
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_REPORT_NOTES_P1);
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_REPORT_NOTES_P3);
                rpt.StartTable(new string[] {
                    HPIAResources.Strings.SOLUTION,
                    HPIAResources.Strings.LIST_HDR_VERSION,
                    HPIAResources.Strings.SUPPORTED_PLATFORMS,
                    HPIAResources.Strings.LIST_HDR_COMMENTS }, false);
                rpt.TableRowStart();
                rpt.TableCellLink(HPIAResources.Strings.CATEGORY_DPBDRIVERS, downloadFolder);
                rpt.TableCell("");
                rpt.TableCell(productName);
                rpt.TableCell("");
                rpt.TableRowEnd();
                rpt.TableRowSeparator(HPIAResources.Strings.CONTENTS);

                // Tracks Ids already written so a softpaq appearing more than once in the list
                // gets only one row.
                var softPaqIds = new HashSet<string>();

                foreach (var softPaq in customDPDriverSols)
                {
                    if (!softPaqIds.Contains(softPaq.Info.Id))
                    {
                        softPaqIds.Add(softPaq.Info.Id);
                        rpt.TableRowStart();
                        // Prefers the recommendation's reference version and falls back to the
                        // package's own version when that is empty.
                        var version = softPaq.TheRecommendation.ReferenceVersion;
                        if (string.IsNullOrEmpty(version))
                        {
                            version = softPaq.Info.Version;
                        }

                        // If the report yields a link for the name, the cell is opened empty and
                        // the name is written as a link; otherwise the name is plain cell text.
                        var solutionNameLink = rpt.SolutionNameLink(softPaq, Solutions.JobOperation.CreateDriverPack);
                        if (solutionNameLink != null)
                        {
                            rpt.TableCellStart("");
                            rpt.WriteLink(softPaq.Info.Name, solutionNameLink);
                        }
                        else
                        {
                            rpt.TableCellStart(softPaq.Info.Name);
                        }

                        rpt.WriteNewLine();
                        // Under the name, the upper-cased Id links to the local release notes.
                        rpt.WriteLink(softPaq.Info.Id.ToUpper(), rpt.LocalReleaseNotesLink(softPaq));
                        rpt.TableCellEnd();


                        rpt.TableCell(version);
                        rpt.TableCell("");
                        rpt.TableCell(rpt.Comments(softPaq,
                               Solutions.JobOperation.CreateDriverPack), false, false);
                        rpt.TableRowEnd();
                    }
                }
                rpt.EndTable();
            }

            rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_END_REPORT_NOTES);
            rpt.EndCard();
        }

        /// <summary>
        /// Writes the non-compliant driver card, listing them through the same downloaded-solutions
        /// renderer and closing with the shared end notes.
        /// </summary>
        private void CreateNonDriverPackReport(SolutionsHTMLReport rpt, List<SolutionSoftpaq> nonDPBDriverSols)
        {
            rpt.StartCard(HPIAResources.Strings.CATEGORY_NONDPBDRIVERS, "", true, true);

            if (nonDPBDriverSols.Count > 0)
            {
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_NONDPBDRIVERS_REPORT_NOTES);

                rpt.SuccessfullyDownloadedSolutions(nonDPBDriverSols, Solutions.JobOperation.CreateDriverPack);
            }
            rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_END_REPORT_NOTES);

            rpt.EndCard();
        }

        /// <summary>
        /// Resets visibility and HasData first, so passing false leaves the tab hidden and empty.
        /// Passing true loads the collected data into the recommendations and selects the tab. The
        /// optional callback receives the flag in both cases.
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            UiVisibility = Visibility.Collapsed;
            ContentVisibility = Visibility.Collapsed;
            HasData = false;

            if (showData)
            {
                Logger.Default.WriteLine("Setting up Create Driver Pack Tab information");

                // The argument order must match SetInfo's parameters: system info, security,
                // software, firmware, QFEs, BIOS settings and devices.
                IsUpdated = false;

                //Set data for 
                // System Info
                // Security
                // SW
                // FW
                // QFEs
                // BIOS Settings
                // Drivers
                Recommendations.SetInfo(
                    ViewModelLocator.SummaryGetDrivers.SystemInfo,
                    ViewModelLocator.GetDriversSecurity.SecurityCenter,
                    ViewModelLocator.GetDriversSoftware.SoftwareInstalled,
                    ViewModelLocator.GetDriversFirmware.Firmware,
                    ViewModelLocator.GetDriversQfes.Qfes,
                    ViewModelLocator.GetDriversBiosSettings.BiosSettings,
                    ViewModelLocator.GetDriversDrivers.DevicesInfo);

                UiVisibility = Visibility.Visible;
                ContentVisibility = Visibility.Visible;

                //Show the content page
                IsSelected = true;
                HasData = true;
            }

            SetDisplayDataFunc?.Invoke(showData);
        }
        /// <summary>
        /// Makes the tab visible and invokes the optional callback with true; the filters text
        /// itself is not read here.
        /// </summary>
        public override void SetDisplayData(string filters)
        {
            Logger.Default.WriteLine("Setting up Software grid filter");
            var vml = new ViewModelLocator();

            UiVisibility = Visibility.Visible;
            ContentVisibility = Visibility.Visible;

            SetDisplayDataFunc?.Invoke(true);
        }

        /// <summary>
        /// Makes the tab visible and passes the compare filter on to its optional callback.
        /// </summary>
        public void SetDisplayData(CompareFilter compareFilter)
        {
            UiVisibility = Visibility.Visible;
            ContentVisibility = Visibility.Visible;
            SetDisplayDataCompareFilterFunc?.Invoke(compareFilter);
        }

        /// <summary>
        /// Shared by all instances: All and None are exclusive choices, and separators split
        /// release-type options from the compliance and unattended options.
        /// </summary>
        private static readonly ComboBoxMultiSelectControl.Item[] _selectComponentItems = new ComboBoxMultiSelectControl.Item[] {
            new ComboBoxMultiSelectControl.Item { Text = HPIAResources.Strings.SELECT_COMPONENTS_ALL, IsExclusive = true },
            new ComboBoxMultiSelectControl.Item { Text = HPIAResources.Strings.SELECT_COMPONENTS_NONE, IsExclusive = true },
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item { Text = HPIAResources.Strings.CRITICAL },
            new ComboBoxMultiSelectControl.Item { Text = HPIAResources.Strings.RECOMMENDED },
            new ComboBoxMultiSelectControl.Item { Text = HPIAResources.Strings.RELEASE_TYPE_ROUTINE },
            ComboBoxMultiSelectControl.Separator,
            new ComboBoxMultiSelectControl.Item { Text = HPIAResources.Strings.LIST_HDR_DPB_COMPLIANT },
            new ComboBoxMultiSelectControl.Item { Text = HPIAResources.Strings.SELECT_COMPONENTS_UNATTENDED }
        };
        public IEnumerable<ComboBoxMultiSelectControl.Item> SelectComponentItems
        {
            get
            {
                return _selectComponentItems;
            }
        }

        /// <summary>
        /// Maps the system and OS key to an OS token. Version "10.0" uses the release id with a 32
        /// or 64 prefix, and an unlisted release gives the bare prefix. "6.3" and "6.1" depend only
        /// on architecture, and for "6.1" also on the embedded branch. Any architecture other than
        /// the 32-bit constant counts as 64-bit, and an unlisted OS version gives "wt64". For
        /// example, "6.1" 64-bit on a non-embedded branch gives "w764".
        /// </summary>
        private string GetOSBitness(TRKey trkey)
        {
            // Embedded is true only when the branch equals the embedded constant; it affects only
            // the "6.1" case.
            var isEmbedded = (!String.IsNullOrEmpty(trkey.OSBranch) && trkey.OSBranch == OSWindows.BRANCH_EMBEDDED);
            switch (trkey.OSVersion)
            {
                case "10.0":
                    if (trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32))
                    {
                        switch (trkey.ReleaseId)
                        {
                            case "1507":
                                return "wt32_1507";
                            case "1511":
                                return "wt32_1511";
                            case "1607":
                                return "wt32_1607";
                            case "1703":
                                return "wt32_1703";
                            case "1709":
                                return "wt32_1709";
                            case "1803":
                                return "wt32_1803";
                            case "1809":
                                return "wt32_1809";
                            case "1903":
                                return "wt32_1903";
                            case "1909":
                                return "wt32_1909";
                            case "2004":
                                return "wt32_2004";
                            default:
                                return "wt32";

                        }
                    }
                    else
                    {
                        switch (trkey.ReleaseId)
                        {
                            case "1507":
                                return "wt64_1507";
                            case "1511":
                                return "wt64_1511";
                            case "1607":
                                return "wt64_1607";
                            case "1703":
                                return "wt64_1703";
                            case "1709":
                                return "wt64_1709";
                            case "1803":
                                return "wt64_1803";
                            case "1809":
                                return "wt64_1809";
                            case "1903":
                                return "wt64_1903";
                            case "1909":
                                return "wt64_1909";
                            case "2004":
                                return "wt64_2004";
                            default:
                                return "wt64";

                        }
                    }
                case "6.3":
                    return trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32) ? "w8132" : "w8164";
                case "6.1":
                    if (trkey.OSArchitecture.Equals(OSWindows.ARCHITECTURE_32))
                    {
                        return isEmbedded ? "posready732" : "w732";
                    }
                    else
                    {
                        return isEmbedded ? "posready764" : "w764";
                    }
            }
            return "wt64";
        }
    }
}
