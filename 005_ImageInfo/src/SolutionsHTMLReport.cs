/*
 * Writes HTML report sections, each a card holding a table, about how solutions were downloaded
 * and installed, using the card, table and cell writers of ReportHTML. The table methods follow
 * one pattern: walk the solutions and key each row on the upper-cased Info.Id so that an Id is
 * listed once. They gather that Id's distinct components with ComponentsFromSolution and skip
 * entries that have no components or no recommendation. Cells for the downloaded and installed
 * tables come from two virtual row hooks, which subclasses fill using SolutionNameLink,
 * LocalReleaseNotesLink, Comments and InstallationStatus. Each section is written as StartCard,
 * StartTable, rows, EndTable and EndCard, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using static ImageInfo.Solution;
using System.Linq;
using HPIAResources;

namespace ImageInfo
{
    /// <summary>
    /// Base class for creating Reports.
    /// </summary>
    public class SolutionsHTMLReport : ReportHTML
    {
        /// <summary>
        /// Column headers for the downloaded table, taken from the constructor; when null,
        /// SuccessfullyDownloadedSolutions returns null and writes nothing.
        /// </summary>
        protected string[] ck;
        /// <summary>
        /// Column headers for the installation table; it defaults to null, and then
        /// SuccessfullyDownloadedAndInstalledSolutions writes nothing and returns null.
        /// </summary>
        protected string[] cl;

        /// <summary>
        /// Hook that writes the cells of one downloaded row between TableRowStart and TableRowEnd;
        /// it writes nothing here, so rows stay empty unless a subclass overrides it.
        /// </summary>
        protected virtual void DownloadedSolutionTableRowEntry(int row, SolutionSoftpaq sol, string solId, string compsHtml, Solutions.JobOperation jobOperation)
        {
        }

        /// <summary>
        /// Hook that writes one installation row and reports its outcome; here both outputs are
        /// false, so every written row counts as failed unless a subclass overrides it.
        /// </summary>
        protected virtual void DownloadedAndInstalledSolutionsTableRowEntry(int row, SolutionSoftpaq sol, string compsHtml, out bool successful, out bool rebootRequired)
        {
            successful = false;
            rebootRequired = false;
        }

        public SolutionsHTMLReport(FileStream fs, string[] downloadedSolutionsCols, string[] downloadedAndInstalledSolutionsCols = null) : base(fs)
        {
            this.ck = downloadedSolutionsCols;
            this.cl = downloadedAndInstalledSolutionsCols;
        }

        /// <summary>
        /// Collects, in first-seen order, the distinct non-empty recommendation components of every
        /// entry whose Id equals sol's Id. The Id match is case-sensitive. For example, three
        /// entries with the same Id and components "Audio", "Audio" and "Video" give ["Audio",
        /// "Video"]. sol itself is matched when it is in the list.
        /// </summary>
        protected List<string> ComponentsFromSolution(SolutionSoftpaq sol, List<SolutionSoftpaq> solutions)
        {
            List<string> comps = new List<string>();
            foreach (SolutionSoftpaq ss in solutions)
            {
                if (ss.Info.Id == sol.Info.Id && ss.TheRecommendation != null && !string.IsNullOrEmpty(ss.TheRecommendation.Component) && !comps.Contains(ss.TheRecommendation.Component))
                {
                    comps.Add(ss.TheRecommendation.Component);
                }
            }
            return comps;
        }

        protected string RelativePath(string downloadedFileOrFolderPath)
        {
            // The cast needs BaseStream to be a FileStream, because links are made relative to the
            // folder that holds the report file.
            FileStream fs = (FileStream)this.BaseStream;
            FileInfo info = new FileInfo(fs.Name);

            return RelativePath(info.Directory.FullName, downloadedFileOrFolderPath);
        }

        /// <summary>
        /// Returns null when the downloaded file is missing, and a path relative to the report for
        /// DownloadOnly. For other operations it returns null when there is no unpack folder. For
        /// example, for "C:\out\sp1.exe" unpacked to "C:\out\sp1" it returns the unpack folder as
        /// given, not relative. A .iso file or a file with no extension keeps the relative path.
        /// </summary>
        public string SolutionNameLink(SolutionSoftpaq sol, Solutions.JobOperation jobOperation)
        {
            string solName = null;
            if (File.Exists(sol.DownloadedPath))
            {
                FileInfo solPathInfo = new FileInfo(sol.DownloadedPath);
                solName = RelativePath(solPathInfo.FullName);

                if (jobOperation != Solutions.JobOperation.DownloadOnly)
                {
                    bool bIsoFile = sol.DownloadedPath.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);

                    if (string.IsNullOrEmpty(sol.UnpackFolderPath))
                    {
                        solName = null;
                    }
                    else if (!bIsoFile && !string.IsNullOrEmpty(solPathInfo.Extension))
                    {
                        solName = sol.UnpackFolderPath;
                    }
                }
            }

            return solName;
        }

        /// <summary>
        /// Starts from the online release-notes URL and only replaces it when the downloaded file
        /// exists.
        /// </summary>
        public string LocalReleaseNotesLink(SolutionSoftpaq sol)
        {
            string localrnh = sol.Info.ReleaseNotesUrl;
            if (File.Exists(sol.DownloadedPath))
            {
                FileInfo fileInfo = new FileInfo(sol.DownloadedPath);
                // Swaps the extension for ".html", so "sp1.exe" becomes "sp1.html"; a name with no
                // extension just gets ".html" appended.
                string solName = fileInfo.Name.Substring(0, fileInfo.Name.Length - fileInfo.Extension.Length) + ".html";
                // Points to the .html beside the downloaded file without checking that it exists.
                localrnh = RelativePath(Path.Combine(fileInfo.DirectoryName, solName));
                // When the package was extracted, the copy inside the unpack folder wins; if that
                // copy is missing the link becomes null rather than falling back to the path
                // beside the download.
                if (sol.SoftpaqExtracted && !string.IsNullOrEmpty(sol.UnpackFolderPath))
                {
                    localrnh = Path.Combine(sol.UnpackFolderPath, solName);
                    if (!File.Exists(localrnh))
                    {
                        localrnh = null;
                    }
                }
            }

            return localrnh; 
        }

        /// <summary>
        /// Picks the first issue that applies, in this order: missing CVA, failed extraction,
        /// missing install command when a script was wanted, and software dependencies. The later
        /// checks therefore appear only when the earlier ones pass. The result is empty when none
        /// applies, and all text is HTML-encoded.
        /// </summary>
        public string Comments(SolutionSoftpaq sol, Solutions.JobOperation jobOperation)
        {
            string comments = string.Empty;
            if (!sol.CVADownloaded)
                comments = string.Format(COMMENT_STATUS_FMT, ITEM_WARNING, HttpUtility.HtmlEncode(Strings.CVA_NOT_AVAILABLE));
            else if (jobOperation != Solutions.JobOperation.DownloadOnly && !sol.SoftpaqExtracted)
                comments = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, HttpUtility.HtmlEncode(Strings.FAILED_TO_FILES_FROM_SOFTPAQ));
            else if (jobOperation != Solutions.JobOperation.DownloadOnly && string.IsNullOrEmpty(sol.InstallCmdMD5) && sol.CreateInstallScript)
                comments = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, HttpUtility.HtmlEncode(Strings.ERR_INSTALL_CMD_CREATE_FAILED));
            else if (!string.IsNullOrEmpty(sol.CVASoftwareDependencies))
                comments = HttpUtility.HtmlEncode(sol.CVASoftwareDependencies);

            return comments;
        }

        /// <summary>
        /// Marks the row good when installation completed and either a reboot is needed or it
        /// succeeded, with the reboot message taking priority. Every other case, including any
        /// status other than INSTALL_COMPLETED, gives the fail message. These resource strings are
        /// inserted without HTML encoding.
        /// </summary>
        protected string Comments(SolutionSoftpaq sol, bool successful, bool rebootRequired)
        {
            string comments;
            if (sol.InstallationStatus == InstallStatus.INSTALL_COMPLETED)
            {
                if (rebootRequired)
                    comments = string.Format(COMMENT_STATUS_FMT, ITEM_GOOD, Strings.INSTALL_STATUS_PASS_MORE_INFO);
                else if (successful)
                    comments = string.Format(COMMENT_STATUS_FMT, ITEM_GOOD, Strings.INSTALL_STATUS_PASS);
                else
                    comments = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, Strings.INSTALL_STATUS_FAIL);
            }
            else
                comments = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, Strings.INSTALL_STATUS_FAIL);
            return comments;
        }

        /// <summary>
        /// Maps the install status to a short encoded message. It returns an empty string for
        /// INSTALL_UNKNOWN and for any status not listed below.
        /// </summary>
        protected string InstallationStatus(SolutionSoftpaq sol, string installRetCodeString, bool successful, bool rebootRequired)
        {
            string retResult = string.Empty;

            if (sol.InstallationStatus != InstallStatus.INSTALL_UNKNOWN)
            {
                if (sol.InstallationStatus == InstallStatus.INSTALL_PREREQ_NOT_MET)
                {
                    retResult = string.Format(HttpUtility.HtmlEncode(HPIAResources.Strings.ERR_INSTALL_PREREQ_NOT_MET));
                }
                else if (sol.InstallationStatus == InstallStatus.INSTALL_SKIPPED_NO_INSTALL_CMD)
                {
                    retResult = string.Format(HttpUtility.HtmlEncode(HPIAResources.Strings.ERR_INSTALL_CMD_CREATE_FAILED));
                }
                else if (sol.InstallationStatus == InstallStatus.INSTALL_SILENT_INSTALL_NOT_SUPPORTED)
                {
                    retResult = string.Format(HttpUtility.HtmlEncode(HPIAResources.Strings.ERR_SOFTPAQ_INSTALLATION_NOT_SUPPORTED));
                }
                else if (sol.InstallationStatus == InstallStatus.INSTALL_TIMED_OUT)
                {
                    retResult = string.Format(HttpUtility.HtmlEncode(HPIAResources.Strings.ERR_SOFTPAQ_INSTALLATION_TIMED_OUT));
                }
                else if (sol.InstallationStatus == InstallStatus.INSTALL_COMPLETED)
                {
                    // A completed install with a blank return-code string yields an empty result.
                    // Otherwise a reboot message takes priority, success gives SPACE, and failure
                    // shows the encoded return code.
                    if (!string.IsNullOrWhiteSpace(installRetCodeString))
                    {
                        if (rebootRequired)
                            retResult = string.Format(HttpUtility.HtmlEncode(HPIAResources.Strings.INSTALL_STATUS_PASS_REBOOT_REQUIRED));
                        else if (successful)
                            retResult = SPACE;
                        else
                            retResult = string.Format(HttpUtility.HtmlEncode(installRetCodeString));
                    }
                }
                else if (sol.InstallationStatus == InstallStatus.INSTALL_SKIPPED_BEAM_ENABLED)
                {
                    retResult = string.Format(HttpUtility.HtmlEncode(HPIAResources.Strings.INSTALL_SKIPPED_BEAM_ENABLED));
                }
            }
            return retResult;
        }

        /// <summary>
        /// Writes the installation-status table and counts the failed rows and the reboot-required
        /// rows reported by the row hook. It returns the entries written as rows, or null when none
        /// qualify. The card and the empty table are still written in that case, as long as the
        /// list is non-empty and cl is set.
        /// </summary>
        public SolutionSoftpaq[] SuccessfullyDownloadedAndInstalledSolutions(List<SolutionSoftpaq> solutions, out int numFailed, out int numRebootRequired)
        {
            numFailed = 0;
            numRebootRequired = 0;
            // The counts are reset before this early return, so callers always see zero when
            // nothing is written.
            if (solutions.Count <= 0 || cl == null) return null;

            StartCard(Strings.INSTALLATION_STATUS, "", true, true, null);
            StartTable(this.cl, false);

            List<string> added = new List<string>();
            List<SolutionSoftpaq> addedSols = new List<SolutionSoftpaq>();
            int row = 0;
            // Rows are listed from highest InstallSequence to lowest; solutions without a
            // recommendation come last.
            var sortedSols = from sol in solutions
                             orderby sol.TheRecommendation?.InstallSequence descending
                             select sol;
            foreach (SolutionSoftpaq sol in sortedSols)
            {
                // Entries with an unknown install status are skipped because they have nothing to
                // report. The upper-cased Id in added keeps one row per solution even when it
                // appears several times with different components.
                if (!string.IsNullOrEmpty(sol.Info.Id) && sol.InstallationStatus != InstallStatus.INSTALL_UNKNOWN && !added.Contains(sol.Info.Id.ToUpper()))
                {
                    List<string> compsList = ComponentsFromSolution(sol, solutions);
                    StringBuilder comps = new StringBuilder();
                    foreach (string comp in compsList)
                    {
                        // NEW_LINE only goes between components, so a single component gets no
                        // separator.
                        if (comps.Length != 0)
                            comps.Append(NEW_LINE);
                        comps.Append(HttpUtility.HtmlEncode(comp));
                    }
                    if (comps.Length > 0 && sol.TheRecommendation != null)
                    {
                        // The displayed version prefers the recommendation's ReferenceVersion and
                        // falls back to Info.Version; name is then not passed on to the row hook.
                        string name = sol.TheRecommendation.ReferenceVersion;
                        if (string.IsNullOrEmpty(name))
                            name = sol.Info.Version;

                        TableRowStart(ref row);

                        //Row content
                        bool successful;
                        bool rebootRequired;
                        DownloadedAndInstalledSolutionsTableRowEntry(row, sol, comps.ToString(), out successful, out rebootRequired);
                        //Row end content
                        TableRowEnd();

                        if (!successful)
                            numFailed++;

                        if (rebootRequired)
                            numRebootRequired++;

                        added.Add(sol.Info.Id.ToUpper());
                        addedSols.Add(sol);
                    }
                }
            }
            EndTable();
            EndCard();
            if (addedSols.Count > 0)
                return addedSols.ToArray();
            else
                return null;
        }

        /// <summary>
        /// Lets each entry that is not a Softpaq, or that has a report delegate, write its own
        /// section through Report, then removes those entries from the caller's list. Later tables
        /// therefore list only plain softpaqs.
        /// </summary>
        public virtual void DownloadedCustomSolutions(List<SolutionSoftpaq> successfullyDownloaded)
        {
            if (successfullyDownloaded.Count <= 0) return;

            List<SolutionSoftpaq> customSolutions = new List<SolutionSoftpaq>();

            foreach (SolutionSoftpaq sol in successfullyDownloaded)
            {
                if (sol.Type != SolutionType.Softpaq || sol.HasCreateReportDelegate)
                {
                    sol.Report(this);
                    customSolutions.Add(sol);
                }
            }

            // Removal happens after the first loop because changing a List while iterating it with
            // foreach throws. RemoveAll drops every entry sharing the Id, including duplicates
            // that were not reported.
            foreach (SolutionSoftpaq sol in customSolutions)
                successfullyDownloaded.RemoveAll(b => b.Info.Id == sol.Info.Id);
        }

        /// <summary>
        /// Writes the downloaded-solutions table and returns the entries listed, or null when there
        /// are none. Unlike the installation table, it does not filter on install status.
        /// </summary>
        public virtual SolutionSoftpaq[] SuccessfullyDownloadedSolutions(List<SolutionSoftpaq> solutions, Solutions.JobOperation jobOperation)
        {
            if (solutions.Count <= 0 || this.ck == null) return null;

            // For DownloadAndInstall the installation table is written first. PopupMsg.ExitApp is
            // then called with InstallFailed if any row failed, otherwise with
            // InstallRebootRequired if any row needed a reboot, so failure takes priority.
            if (jobOperation == Solutions.JobOperation.DownloadAndInstall)
            {
                int numFailed;
                int numRebootRequired;
                SuccessfullyDownloadedAndInstalledSolutions(solutions, out numFailed, out numRebootRequired);
                if (numFailed > 0)
                    PopupMsg.ExitApp(ExitCode.InstallFailed);
                else if (numRebootRequired > 0)
                    PopupMsg.ExitApp(ExitCode.InstallRebootRequired);
            }

            // The fourth StartCard argument is false only in the DownloadAndInstall case, where
            // the installation card was written just before.
            StartCard(Strings.SUCCESSFULLY_DOWNLOADED, "", true, jobOperation != Solutions.JobOperation.DownloadAndInstall, null);
            StartTable(this.ck, false);

            List<string> added = new List<string>();
            List<SolutionSoftpaq> addedSols = new List<SolutionSoftpaq>();
            int row = 0;
            var sortedSols = from sol in solutions
                             orderby sol.TheRecommendation?.InstallSequence descending
                             select sol;
            foreach (SolutionSoftpaq sol in sortedSols)
            {
                if (!string.IsNullOrEmpty(sol.Info.Id) && !added.Contains(sol.Info.Id.ToUpper()))
                {
                    List<string> compsList = ComponentsFromSolution(sol, solutions);
                    StringBuilder comps = new StringBuilder();
                    foreach (string comp in compsList)
                    {
                        if (comps.Length != 0)
                            comps.Append(NEW_LINE);
                        comps.Append(HttpUtility.HtmlEncode(comp));
                    }
                    if (comps.Length > 0 && sol.TheRecommendation != null)
                    {
                        // The upper-cased Id is both the duplicate key and the Id handed to the
                        // row hook.
                        string id = sol.Info.Id.ToUpper();

                        TableRowStart(ref row);

                        //Row content
                        DownloadedSolutionTableRowEntry(row, sol, id, comps.ToString(), jobOperation);
                        //Row end content
                        TableRowEnd();

                        added.Add(id);
                        addedSols.Add(sol);
                    }
                }
            }
            EndTable();
            EndCard();
            if (addedSols.Count > 0)
                return addedSols.ToArray();
            else
                return null;
        }

        /// <summary>
        /// Writes a fixed four-column table of downloads that failed. It keeps the input order with
        /// no sorting and uses the online release-notes URL, since there is no local file.
        /// </summary>
        public void FailedDownloadedSolutions(List<SolutionSoftpaq> solutions)
        {
            if (solutions.Count <= 0) return;

            StartCard(HPIAResources.Strings.FAILED_TO_DOWNLOAD, "", true, true, ITEM_ERROR);
            StartTable(new string[] { HPIAResources.Strings.SOLUTION, HPIAResources.Strings.COMPONENT, HPIAResources.Strings.LIST_HDR_VERSION, HPIAResources.Strings.LIST_HDR_DETAILS }, false);

            List<string> added = new List<string>();
            int row = 0;
            foreach (SolutionSoftpaq sol in solutions)
            {
                if (!string.IsNullOrEmpty(sol.Info.Id) && !added.Contains(sol.Info.Id.ToUpper()))
                {
                    List<string> comps = ComponentsFromSolution(sol, solutions);
                    StringBuilder componentsHtml = new StringBuilder();
                    foreach (string com in comps)
                    {
                        if (componentsHtml.Length != 0)
                            componentsHtml.Append(NEW_LINE);
                        componentsHtml.Append(HttpUtility.HtmlEncode(com));
                    }
                    if (componentsHtml.Length > 0 && sol.TheRecommendation != null)
                    {
                        // As in the installation table, ReferenceVersion is preferred and
                        // Info.Version is the fallback; here the value is shown in the version
                        // column.
                        string name = sol.TheRecommendation.ReferenceVersion;
                        string errCode = string.Empty;
                        if (string.IsNullOrEmpty(name))
                            name = sol.Info.Version;

                        TableRowStart(ref row);

                        //Missing Solution Row Entries
                        TableCellStart(sol.Info.Name, false, true, 0, 0);
                        WriteNewLine();
                        WriteLink(sol.Info.Id.ToUpper(), sol.Info.ReleaseNotesUrl, true);
                        TableCellEnd(false);

                        TableCell(componentsHtml.ToString(), false, false, 0, 0);

                        TableCell(name, false, true, 0, 0);

                        // A download error message takes priority over the signature check. When
                        // both pass, the details cell is written empty so the row still has four
                        // cells.
                        if (!string.IsNullOrEmpty(sol.FailedURIErrMessage))
                            errCode = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, HttpUtility.HtmlEncode(sol.FailedURIErrMessage));
                        else if (!sol.HPSign)
                        {
                            errCode = string.Format(COMMENT_STATUS_FMT, ITEM_ERROR, HttpUtility.HtmlEncode(Strings.ERR_CORRUPTED_SOFTPAQ));
                        }

                        TableCell(errCode, false, false, 0, 0); 

                        TableRowEnd();

                        added.Add(sol.Info.Id.ToUpper());
                    }
                }
            }
            EndTable();
            EndCard();
        }

        /// <summary>
        /// Writes one row per softpaq Id with its CVA return codes. The release-notes link comes
        /// from LocalReleaseNotesLink and may be null when the extracted copy is missing.
        /// </summary>
        public void DownloadedSolutionsReturnCodes(List<SolutionSoftpaq> solutions)
        {
            if (solutions.Count <= 0) return;

            StartCard(Strings.SOFTPAQ_ERROR_CODE, "", true, false);
            StartTable(new string[] { Strings.SOLUTION, Strings.LIST_HDR_ERROR_CODE }, false);

            List<string> added = new List<string>();
            int row = 0;
            foreach (SolutionSoftpaq sol in solutions)
            {
                // Only softpaq entries are listed; the components are built solely to skip
                // solutions that have none and are not shown in this table.
                if (!string.IsNullOrEmpty(sol.Info.Id) && !added.Contains(sol.Info.Id.ToUpper()) && sol.Type == SolutionType.Softpaq)
                {
                    List<string> comps = ComponentsFromSolution(sol, solutions);
                    StringBuilder componentsHtml = new StringBuilder();
                    foreach (string com in comps)
                    {
                        if (componentsHtml.Length != 0)
                            componentsHtml.Append(NEW_LINE);
                        componentsHtml.Append(HttpUtility.HtmlEncode(com));
                    }
                    if (componentsHtml.Length > 0 && sol.TheRecommendation != null)
                    {
                        StringBuilder returnCodes = new StringBuilder();
                        String[] returnCodesArray = sol.CVAReturnCodes;
                        // Return codes are joined with NEW_LINE and written as given, without HTML
                        // encoding. A null or empty array gives an empty cell.
                        if (returnCodesArray != null && returnCodesArray.Length > 0)
                        {
                            foreach (String returnCode in returnCodesArray)
                            {
                                if (returnCodes.Length > 0)
                                    returnCodes.Append(NEW_LINE);
                                returnCodes.Append(returnCode);
                            }
                        }

                        TableRowStart(ref row);

                        TableCellStart(sol.Info.Name, false, true, 0, 0);
                        WriteNewLine();
                        WriteLink(sol.Info.Id.ToUpper(), LocalReleaseNotesLink(sol), false);
                        TableCellEnd(false);

                        TableCell(returnCodes.ToString(), false, false, 0, 0);
                        TableRowEnd();

                        added.Add(sol.Info.Id.ToUpper());
                    }
                }
            }
            EndTable();
            EndCard();
        }
    }
}
