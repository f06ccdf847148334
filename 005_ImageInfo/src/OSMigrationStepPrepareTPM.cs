/*
 * Builds the TPM preparation step of an OS migration. SetupPackage walks the TPM preparation
 * knowledge-base entries and, for each applicable item, turns the first BIOS setting found in the
 * recommendations' BIOS-settings table into a custom solution and recommendation, keeping its BCU
 * script text in SolutionToBCUScript. Device-type settings become the unhide recommendation and
 * state-type settings the enable recommendation. Their comments and later image type depend on
 * whether the target already reports the TPM as available or enabled, which is read from
 * FromTargetInfo and cached. Downloading fetches BCU and password files into the PrepareTPM
 * subfolder and records LastError; once the Downloaded event reports a TPM recommendation, two
 * repset files and two scripts are written there from the selected solutions, and CreateReport
 * links whichever pairs exist on disk.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace ImageInfo
{
    /// <summary>
    /// SetupPackage must run before downloads or reports, because it creates SolutionToBCUScript
    /// and the recommendations that the later paths read.
    /// </summary>
    class OSMigrationStepPrepareTPM : OSMigrationStep
    {
        /// <summary>
        /// Subfolder name, passed through DownloadFolderFormat, under the download folder; BCU,
        /// password files, repset files and scripts all go there.
        /// </summary>
        public const string DOWNLOAD_SUBFOLDER = "PrepareTPM";
        /// <summary>
        /// The unhide repset gets every selected setting that is not of enable type, and the enable
        /// repset every selected one that is not of unhide type, so settings of unknown type are
        /// written to both.
        /// </summary>
        public const string BCU_REPSET_FILE_UNHIDE = @"UnhideTPM.txt";
        public const string BCU_REPSET_FILE_ENABLE = @"EnableTPM.txt";
        /// <summary>
        /// Each script applies the repset file of the same kind.
        /// </summary>
        public const string BCU_SCRIPT_FILE_UNHIDE = @"UnhideTPM.cmd";
        public const string BCU_SCRIPT_FILE_ENABLE = @"EnableTPM.cmd";

        /// <summary>
        /// UNKNOWN covers every setting name that TPMPrepTypeOf does not list.
        /// </summary>
        private enum TPMPrepType { UNKNOWN, Unhide, Enable }

        private BIOSConfigUtility bcu = BIOSConfigUtility.Instance;
        private RecommendationsOSMigration OSMigrationRecommendations = null;
        /// <summary>
        /// Maps each SolutionCustom made in ProcessOneKBBIOSSetting to its knowledge-base BCU
        /// script text; the ordering lets OnPackageClick return the first one added and keeps
        /// repset lines in insertion order.
        /// </summary>
        private OrderedDictionary SolutionToBCUScript = null;

        /// <summary>
        /// Password file name handed to the scripts with /cpwdfile, chosen during download; null
        /// when the solution carries no password.
        /// </summary>
        public string BAPFilename { get; private set; }
        /// <summary>
        /// Folder from the latest Downloaded event; CreateReport builds its file paths from it.
        /// </summary>
        public string DownloadFolder { get; private set; }
        public Recommendation call { get; private set; }
        /// <summary>
        /// Holds the last recommendation made for a setting of that kind; stays null when no such
        /// setting matched.
        /// </summary>
        public Recommendation UnhideTPMRecommendation { get; private set; }
        public Recommendation EnableTPMRecommendation { get; private set; }

        /// <summary>
        /// Null means either not read yet or no matching row found; in the second case the lookup
        /// is repeated on every call.
        /// </summary>
        private bool? TPMIsAvailable = null;
        private bool? TPMIsEnabled = null;

        /// <summary>
        /// Null until a download runs, where it is reset to empty; only an empty value lets the
        /// repset files and scripts be written, and a message here marks the report card as an
        /// error.
        /// </summary>
        private string LastError = null;

        public OSMigrationStepPrepareTPM() : base()
        {
            Title = HPIAResources.Strings.STEP_TITLE_PREPARE_TPM;
            Package = HPIAResources.Strings.TPM_PREPARATION;
            Notes = HPIAResources.Strings.STEP_NOTES_PREPARE_TPM;

            BAPFilename = null;
            IsPackageLink = true;

            // Script files are written from this handler once the step's solutions have
            // downloaded.
            Solutions.Downloaded += Solutions_Downloaded;
        }
        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            OSMigrationRecommendations = recommendations;
            // Lets the unhide and enable recommendations update their image whenever any
            // recommendation is checked or unchecked.
            OSMigrationRecommendations.CheckedUnchecked += CheckedUncheckedEventHandler;

            SolutionToBCUScript = new OrderedDictionary();

            ProcessSettingsKBs(KnowledgeBase.Items.TPMPreparation);
            return true;
        }
        /// <summary>
        /// Null lists are skipped at each level, and only items that have BIOS settings and that
        /// the knowledge base finds applicable go on.
        /// </summary>
        private void ProcessSettingsKBs(KnowledgeBase.KBBIOSSetting[] kbs)
        {
            if (kbs != null)
            {
                foreach (var kb in kbs)
                {
                    if (kb.Items != null)
                    {
                        foreach (var kbItem in kb.Items)
                        {
                            if (kbItem.BIOSSettings != null && KnowledgeBase.Instance.IsApplicable(kbItem))
                            {
                                ProcessKBBIOSSettings(kbItem);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Comments are localized first so DisplayMsg can be passed on. Settings are tried in order
        /// and the loop stops at the first one found in the BIOS-settings table, so each item adds
        /// at most one recommendation.
        /// </summary>
        private void ProcessKBBIOSSettings(KnowledgeBase.KBOSMigrationItem kbItem)
        {
            kbItem.Comments.Localize();
            foreach (var kbBS in kbItem.BIOSSettings)
            {
                if (kbBS.Info != null && KnowledgeBase.Instance.IsApplicable(kbBS))
                {
                    if (ProcessOneKBBIOSSetting(kbBS.Info.Name, kbBS.Info.Path, kbBS.Info.Value, kbItem.Comments.DisplayMsg, kbBS.BCUScript))
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Returns false when the name and path are not in the recommendations' BIOS-settings
        /// table; otherwise it builds a solution and a recommendation for the setting and returns
        /// true.
        /// </summary>
        private bool ProcessOneKBBIOSSetting(string name, string path, string value, string comments, string bcuScript)
        {
            var rowInSATrain = OSMigrationRecommendations.InfoBIOSSettings.Find(name, null, path);
            if (rowInSATrain != null)
            {
                // ValueTarget holds the target value; when it equals the knowledge-base value the
                // setting is current, which affects only the comment of settings of unknown type.
                var softpaqVersion = rowInSATrain["ValueTarget"].ToString();
                var isCurrent = softpaqVersion == value;
                // Marks the row as handled.
                rowInSATrain["CompareResultType"] = (int)CompareResultType.NotInBaseline;

                // Joins path and name with a backslash added only when the path lacks one, e.g.
                // path "Security" and name "TPM State" give "Security\TPM State"; with no path the
                // name alone is used.
                string filterText = path;
                if (String.IsNullOrEmpty(filterText))
                {
                    filterText = name;
                }
                else
                {
                    if (!filterText.EndsWith(@"\"))
                    {
                        filterText += @"\";
                    }
                    filterText += name;
                }
                var solution = new SolutionCustom(HPIAResources.Strings.BCU_SCRIPT, filterText, value, DownloadBIOSSettings, CreateReportBIOSSettings)
                {
                    BIOSAdminPasswordRequired = true
                };
                // Keyed by the solution object so the repset writer can later pair each selected
                // recommendation with its script text.
                SolutionToBCUScript[solution] = bcuScript;

                var recommendation = OSMigrationRecommendations.Add(solution, RecommendationCategory.TPMPrep, CompareResultType.OnlyInBase);

                // Starts as OnlyInBase; CheckedUncheckedEventHandler moves unhide and enable
                // recommendations between this and OutOfDate.
                recommendation.ImageId = CompareResultType.OnlyInBase;
                recommendation.TargetVersion = softpaqVersion;
                // When several settings map to the same kind, the last one processed replaces the
                // earlier in this property.
                if (TPMPrepTypeOf(name) == TPMPrepType.Unhide)
                {
                    UnhideTPMRecommendation = recommendation;
                    if (IsTPMAvailableOnTarget())
                    {
                        UnhideTPMRecommendation.Comments = HPIAResources.Strings.TPM_AVAILABLE_COMMENTS;
                    }
                    else
                    {
                        UnhideTPMRecommendation.Comments = HPIAResources.Strings.TPM_HIDDEN_COMMENTS;
                    }
                    UnhideTPMRecommendation.Comments += '\n' + HPIAResources.Strings.SEPARATE_REBOOT_AND_PPI;
                }
                else if (TPMPrepTypeOf(name) == TPMPrepType.Enable)
                {
                    EnableTPMRecommendation = recommendation;
                    if (IsTPMEnabledOnTarget())
                    {
                        EnableTPMRecommendation.Comments = HPIAResources.Strings.TPM_ENABLED_COMMENTS;
                    }
                    else
                    {
                        EnableTPMRecommendation.Comments = HPIAResources.Strings.TPM_DISABLED_COMMENTS;
                    }
                    EnableTPMRecommendation.Comments += '\n' + HPIAResources.Strings.SEPARATE_REBOOT_AND_PPI;
                }
                else
                {
                    // Settings of unknown type are commented as matching or as a mandatory update,
                    // followed by the knowledge-base comment when one is given.
                    recommendation.Comments =
                        isCurrent ? HPIAResources.Strings.BIOS_SETTING_MATCHES : HPIAResources.Strings.MANDATORY_UPDATE_COMMENTS;
                    if (!String.IsNullOrEmpty(comments))
                    {
                        recommendation.Comments += '\n' + comments;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tries three setting names in order and uses the first row found; the TPM counts as
        /// available when the target value contains "available" ignoring case, e.g. "Available"
        /// gives true and "Hidden" false. With no row the result is false and is not cached.
        /// </summary>
        private bool IsTPMAvailableOnTarget()
        {
            if (!TPMIsAvailable.HasValue)
            {
                string valStr = string.Empty;
                DataRow row = FromTargetInfo.BIOSSettings.Find("TPM Device", null, null);
                if (row == null)
                {
                    row = FromTargetInfo.BIOSSettings.Find("Embedded Security Device", null, null);
                    if (row == null)
                    {
                        row = FromTargetInfo.BIOSSettings.Find("Embedded Security Device Availability", null, null);
                    }
                }
                if (row != null)
                {
                    valStr = row["ValueTarget"].ToString();
                    TPMIsAvailable = valStr.ToLower().Contains("available");
                }
            }
            return TPMIsAvailable == true;
        }
        /// <summary>
        /// Same pattern as availability: the first of three names found decides, and a target value
        /// containing "enable" ignoring case, e.g. "Enable", gives true while "Disable" gives
        /// false.
        /// </summary>
        private bool IsTPMEnabledOnTarget()
        {
            if (!TPMIsEnabled.HasValue)
            {
                string valStr = string.Empty;
                DataRow row = FromTargetInfo.BIOSSettings.Find("TPM State", null, null);
                if (row == null)
                {
                    row = FromTargetInfo.BIOSSettings.Find("Activate Embedded Security on Next Boot", null, null);
                    if (row == null)
                    {
                        row = FromTargetInfo.BIOSSettings.Find("Activate TPM on Next Boot", null, null);
                    }
                }
                if (row != null)
                {
                    valStr = row["ValueTarget"].ToString();
                    TPMIsEnabled = valStr.ToLower().Contains("enable");
                }
            }
            return TPMIsEnabled == true;
        }
        /// <summary>
        /// Names match exactly and case-sensitively; the three names read for availability map to
        /// Unhide and the three read for state map to Enable.
        /// </summary>
        private TPMPrepType TPMPrepTypeOf(string name)
        {
            var tpmpType = TPMPrepType.UNKNOWN;
            switch(name)
            {
            case "TPM Device":
            case "Embedded Security Device":
            case "Embedded Security Device Availability":
                tpmpType = TPMPrepType.Unhide;
                break;
            case "TPM State":
            case "Activate TPM on Next Boot":
            case "Activate Embedded Security on Next Boot":
                tpmpType = TPMPrepType.Enable;
                break;
            }
            return tpmpType;
        }
        /// <summary>
        /// Returns the recommendation of the first solution added, or null before SetupPackage or
        /// when no setting matched; selectFirstItemInCategory is set to true in every case.
        /// </summary>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            selectFirstItemInCategory = true;
            if (SolutionToBCUScript != null && SolutionToBCUScript.Count > 0)
            {
                return ((SolutionCustom)SolutionToBCUScript.Cast<DictionaryEntry>().ElementAt(0).Key).TheRecommendation;
            }
            return null;
        }
        public void CheckedUncheckedEventHandler(Recommendations recommendations, Recommendation recommendation, bool isChecked)
        {
            // Acts only when the target lacks the TPM state in question: a selected recommendation
            // shows as OnlyInBase and an unchecked one as OutOfDate, with the type rederived from
            // the image each time.
            if (!IsTPMAvailableOnTarget())
            {
                if (UnhideTPMRecommendation != null)
                {
                    if (UnhideTPMRecommendation.IsSelected)
                    {
                        UnhideTPMRecommendation.ImageId = CompareResultType.OnlyInBase;
                        UnhideTPMRecommendation.RecommendationType = Recommendations.RecommendationTypeFromCompareResultType(UnhideTPMRecommendation.ImageId);
                    }
                    else
                    {
                        UnhideTPMRecommendation.ImageId = CompareResultType.OutOfDate;
                        UnhideTPMRecommendation.RecommendationType = Recommendations.RecommendationTypeFromCompareResultType(UnhideTPMRecommendation.ImageId);
                    }
                }
            }
            if (!IsTPMEnabledOnTarget())
            {
                if (EnableTPMRecommendation != null)
                {
                    if (EnableTPMRecommendation.IsSelected)
                    {
                        EnableTPMRecommendation.ImageId = CompareResultType.OnlyInBase;
                        EnableTPMRecommendation.RecommendationType = Recommendations.RecommendationTypeFromCompareResultType(EnableTPMRecommendation.ImageId);
                    }
                    else
                    {
                        EnableTPMRecommendation.ImageId = CompareResultType.OutOfDate;
                        EnableTPMRecommendation.RecommendationType = Recommendations.RecommendationTypeFromCompareResultType(EnableTPMRecommendation.ImageId);
                    }
                }
            }
        }
        /// <summary>
        /// Stops at the first failing stage: download and extract BCU into the download folder,
        /// copy it into the PrepareTPM subfolder, then copy password files. A null or empty return
        /// counts as success.
        /// </summary>
        private void DownloadBIOSSettings(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            LastError = string.Empty;

            string BCUDownloadFolder = Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER));
            Directory.CreateDirectory(BCUDownloadFolder);

            LastError = bcu.DownloadAndExtractBCU(downloadFolder, webDownloadJob);
            if (String.IsNullOrEmpty(LastError))
            {
                LastError = bcu.CopyTo(BCUDownloadFolder);
            }
            if (String.IsNullOrEmpty(LastError))
            {
                // A password to use passes the current password file; one to set or change passes
                // the new file; other usages leave BAPFilename unchanged, and no password clears
                // it.
                if (sol.BIOSAdminPassword != null)
                {
                    Logger.Default.WriteLine("Invoking CopyTo() method to copy pwd files to {0}", BCUDownloadFolder);

                    sol.BIOSAdminPassword.CopyTo(BCUDownloadFolder);
                    if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Use)
                    {
                        BAPFilename = sol.BIOSAdminPassword.CurrentPwdFileName;
                    }
                    else if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Set ||
                             sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Change)
                    {
                        BAPFilename = sol.BIOSAdminPassword.NewPwdFileName;
                    }
                }
                else
                {
                    BAPFilename = null;
                }
            }
        }
        /// <summary>
        /// Files are written only when a downloaded recommendation is in the TPM category and
        /// LastError is empty, so a failed download, or no download at all with LastError still
        /// null, writes nothing.
        /// </summary>
        private void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            DownloadFolder = downloadFolder;
            bool needToCreateBCUScriptsNow = false;
            foreach (var r in downloadedRecommendations)
            {
                if (r.CategoryInt == RecommendationCategory.TPMPrep)
                {
                    needToCreateBCUScriptsNow = true;
                    break;
                }
            }
            if (needToCreateBCUScriptsNow)
            {
                // CreateDirectory also returns an existing folder, giving its full path to the
                // writers.
                var dif = Directory.CreateDirectory(Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)));
                if (LastError == string.Empty)
                {
                    CreatBCURepsetFiles(dif.FullName);
                }
                // Checked again because writing the repset files can set LastError.
                if (LastError == string.Empty)
                {
                    CreateBCUScripts(dif.FullName, BAPFilename);
                }
            }
        }
        /// <summary>
        /// Each repset file starts with the BIOSConfig 1.0 header and a blank line, then the script
        /// text of each selected solution in insertion order, with line feeds turned into CR LF and
        /// outer whitespace trimmed. An exception stops writing and is kept in LastError; nothing
        /// is written when no solution was added.
        /// </summary>
        private void CreatBCURepsetFiles(string downloadFolder)
        {
            if (SolutionToBCUScript.Count > 0)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(downloadFolder, BCU_REPSET_FILE_UNHIDE)))
                    {
                        sw.WriteLine("BIOSConfig 1.0");
                        sw.WriteLine();
                        foreach (SolutionCustom sol in SolutionToBCUScript.Keys)
                        {
                            // The recommendation's Component is classified like a setting name, so
                            // unhide and unknown-type settings land here.
                            if (TPMPrepTypeOf(sol.TheRecommendation.Component) != TPMPrepType.Enable &&
                                sol.TheRecommendation.IsSelected)
                            {
                                sw.WriteLine(((string)SolutionToBCUScript[sol]).Replace("\n", "\r\n").Trim());
                            }
                        }
                    }
                    using (StreamWriter sw = new StreamWriter(Path.Combine(downloadFolder, BCU_REPSET_FILE_ENABLE)))
                    {
                        sw.WriteLine("BIOSConfig 1.0");
                        sw.WriteLine();
                        foreach (SolutionCustom sol in SolutionToBCUScript.Keys)
                        {
                            if (TPMPrepTypeOf(sol.TheRecommendation.Component) != TPMPrepType.Unhide &&
                                sol.TheRecommendation.IsSelected)
                            {
                                sw.WriteLine(((string)SolutionToBCUScript[sol]).Replace("\n", "\r\n").Trim());
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                    Logger.Default.Error(LastError);
                }
            }
        }
        /// <summary>
        /// Both scripts use the same password file name.
        /// </summary>
        private void CreateBCUScripts(string sFolderPath, string sBAPFilename)
        {
            CreateBCUScript(sFolderPath, sBAPFilename, BCU_SCRIPT_FILE_UNHIDE, BCU_REPSET_FILE_UNHIDE);
            CreateBCUScript(sFolderPath, sBAPFilename, BCU_SCRIPT_FILE_ENABLE, BCU_REPSET_FILE_ENABLE);
        }
        /// <summary>
        /// Writes a batch script that runs BCU from the script's own folder, applies the repset
        /// with /set, adds /cpwdfile only when a password file name is given, and exits with BCU's
        /// error level. An exception is kept in LastError.
        /// </summary>
        private void CreateBCUScript(string sFolderPath, string sBAPFilename, string sScriptFilename, string sRepsetFilename)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(sFolderPath, sScriptFilename)))
                {
	                sw.WriteLine(@"@echo OFF");
	                sw.WriteLine(@":: ---------------------------------------------------------------------------");
	                sw.WriteLine(@"@echo   (C) Copyright 2012-2018 Example Hardware Corp.");
	                sw.WriteLine(@":: ---------------------------------------------------------------------------");
	                sw.WriteLine(@"");
	                sw.WriteLine(@"set _errorCode=0");
	                sw.WriteLine(@"");
	                sw.WriteLine(@"REM Change into the BCU package folder.");
	                sw.WriteLine(@"set _curPath=%~dp0");
	                sw.WriteLine(@"set _bcu={0}", "BIOSConfigUtility.exe");
	                sw.WriteLine(@"");
	                sw.WriteLine(@"REM Call the appropriate utility binary per the current environment.");
	                // The 64-bit executable replaces the default only when the architecture is
	                // AMD64, compared without case.
	                sw.WriteLine(@"if /I ""%PROCESSOR_ARCHITECTURE%"" EQU ""AMD64"" set _bcu={0}", "BIOSConfigUtility64.exe");
	                sw.WriteLine(@"");
	                sw.WriteLine(@"@echo Calling %_bcu% . . .");
	                sw.WriteLine(@"");
	                // pushd makes the relative repset and password file names resolve in the
	                // script folder; popd restores the caller's folder before exit.
	                sw.WriteLine(@"pushd ""%_curPath%""");
	                sw.WriteLine(@"");
                    if (String.IsNullOrEmpty(sBAPFilename))
                    {
                        sw.WriteLine(@"""%_bcu%"" /set:{0}", sRepsetFilename);
                    }
                    else
                    {
                        sw.WriteLine(@"""%_bcu%"" /set:{0} /cpwdfile:""{1}""", sRepsetFilename, sBAPFilename);
                    }
	                sw.WriteLine(@"");
	                // Captured right after BCU runs and returned by exit /b, so the script's exit
	                // code is BCU's.
	                sw.WriteLine(@"set _errorCode=%ERRORLEVEL%");
	                sw.WriteLine(@"");
	                sw.WriteLine(@"@echo BCU return code=%_errorCode%");
	                sw.WriteLine(@"");
	                sw.WriteLine(@"popd");
	                sw.WriteLine(@"");
	                sw.WriteLine(@"exit /b %_errorCode%");
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                Logger.Default.Error(LastError);
            }
        }
        /// <summary>
        /// Writes nothing; this step's rows come from CreateReport.
        /// </summary>
        private void CreateReportBIOSSettings(Solution dummy, SolutionsHTMLReport rpt)
        {
        }
        /// <summary>
        /// Expects a TPMPrep key in successfulSoftpaqs. An empty list gives a no-downloads card;
        /// otherwise the card is marked as an error when LastError is set and gets one row per kind
        /// whose recommendation is selected and whose script and repset both exist under
        /// DownloadFolder.
        /// </summary>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            if (successfulSoftpaqs[RecommendationCategory.TPMPrep].Count == 0)
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED, false, true);
                rpt.EndCard();
            }
            else
            {
                bool hasError = !String.IsNullOrEmpty(LastError);
                rpt.StartCard(ReportTitleFormat(), String.Empty, true, true, (hasError ? ReportHTML.ITEM_ERROR : ReportHTML.ITEM_GOOD));

                rpt.WriteParagraph(HPIAResources.Strings.STEP_PREPARE_TPM_REPORT_NOTES);

                rpt.StartTable(new string[] { HPIAResources.Strings.SOLUTION, HPIAResources.Strings.BCU_SCRIPT, HPIAResources.Strings.TAB_BIOS_SETTINGS, HPIAResources.Strings.LIST_HDR_COMMENTS });
                int row = 0;

                string BCUScriptPath = Path.Combine(Path.Combine(DownloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)), BCU_SCRIPT_FILE_UNHIDE);
                string BCURepsetPath = Path.Combine(Path.Combine(DownloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)), BCU_REPSET_FILE_UNHIDE);
                // A row is shown only when the recommendation exists, is checked and both its files
                // exist on disk.
                if (UnhideTPMRecommendation != null && UnhideTPMRecommendation.IsSelected && File.Exists(BCUScriptPath) && File.Exists(BCURepsetPath))
                {
                    rpt.TableRowStart(ref row);
                    rpt.TableCell(HPIAResources.Strings.UNHIDE_TPM, makeBold: true);
                    rpt.TableCellStart(string.Empty);
                    rpt.WriteLink(BCU_SCRIPT_FILE_UNHIDE, BCUScriptPath);
                    rpt.TableCellEnd();
                    rpt.TableCellStart(string.Empty);
                    rpt.WriteLink(BCU_REPSET_FILE_UNHIDE, BCURepsetPath);
                    rpt.TableCellEnd();
                    rpt.TableCell("");
                    rpt.TableRowEnd();
                }
                // Same check for the enable pair; with neither row the table has only its header.
                BCUScriptPath = Path.Combine(Path.Combine(DownloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)), BCU_SCRIPT_FILE_ENABLE);
                BCURepsetPath = Path.Combine(Path.Combine(DownloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)), BCU_REPSET_FILE_ENABLE);
                if (EnableTPMRecommendation != null && EnableTPMRecommendation.IsSelected && File.Exists(BCUScriptPath) && File.Exists(BCURepsetPath))
                {
                    rpt.TableRowStart(ref row);
                    rpt.TableCell(HPIAResources.Strings.ENABLE_TPM, makeBold: true);
                    rpt.TableCellStart(string.Empty);
                    rpt.WriteLink(BCU_SCRIPT_FILE_ENABLE, BCUScriptPath);
                    rpt.TableCellEnd();
                    rpt.TableCellStart(string.Empty);
                    rpt.WriteLink(BCU_REPSET_FILE_ENABLE, BCURepsetPath);
                    rpt.TableCellEnd();
                    rpt.TableCell("");
                    rpt.TableRowEnd();
                }
                rpt.EndTable();

                rpt.EndCard();
            }
        }
    }
}
