/*
 * Builds the BIOS-settings step of an OS migration from the knowledge base. Setup scans applicable
 * knowledge-base items for BIOS settings the target actually has, turns each one into a custom
 * recommendation, and stores that setting's script text in an insertion-ordered map. The
 * per-solution download callback fetches the utility and copies it and any password files into a
 * step subfolder. The Downloaded event then writes a settings file from the selected entries and a
 * batch file that runs the utility on it. _lastError carries failures from download through file
 * writing into the report, and SetupPackage must run first because it creates the map.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;

namespace ImageInfo.ViewModel
{
    internal class OsMigrationStepUpdateBiosSettingsViewModel : OsMigrationStepViewModel
    {
        /// <summary>
        /// Passed through DownloadFolderFormat in the download, file-writing and report code, so
        /// all three resolve to the same subfolder.
        /// </summary>
        public const string DOWNLOAD_SUBFOLDER = "BIOSSettings";
        /// <summary>
        /// The report links spell this name and the script name out literally, so renaming either
        /// constant also means changing CreateReport.
        /// </summary>
        public const string BCU_REPSET_FILENAME = "BIOSSettings.txt";
        public const string BCU_SCRIPT_FILENAME = "BCUScript.cmd";

        private RecommendationsOSMigration OSMigrationRecommendations;

        /// <summary>
        /// Keys are the SolutionCustom objects and values are the raw script text from the
        /// knowledge base; insertion order fixes the order of lines in the settings file, the order
        /// of report rows and which entry OnPackageClick returns.
        /// </summary>
        private OrderedDictionary SolutionToBCUScript;

        /// <summary>
        /// Null before any download, reset to empty at the start of DownloadBIOSSettings and set to
        /// a message when a step fails; the file writers only run while it is exactly empty, and
        /// the report treats any non-empty value as an error.
        /// </summary>
        private string _lastError;

        /// <summary>
        /// Password file name handed to the generated script as /cpwdfile; null or empty makes the
        /// script call the utility without it.
        /// </summary>
        public string BAPFilename { get; private set; }

        private BIOSConfigUtility bcu = BIOSConfigUtility.Instance;

        public OsMigrationStepUpdateBiosSettingsViewModel() : base()
        {
            Title = HPIAResources.Strings.STEP_TITLE_UPDATE_BIOS_SETTINGS;
            Package = HPIAResources.Strings.BIOS_CONFIGURATION;
            Notes = HPIAResources.Strings.STEP_NOTES_BIOS_SETTINGS;
            BAPFilename = null;
            IsPackageLink = true;
            // The settings and script files are written from this handler, after downloads finish,
            // rather than inside the per-solution download callback.
            Solutions.Downloaded += Solutions_Downloaded;
        }

        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            OSMigrationRecommendations = recommendations;
            // Links the check state of the script entry to every BIOS-settings recommendation.
            recommendations.CheckedUnchecked += CheckedUncheckedEventHandler;
            // A fresh map on each setup, so solutions from an earlier setup are dropped.
            SolutionToBCUScript = new OrderedDictionary();
            ProcessSettingsKBs(KnowledgeBase.Items.OSMigrations);
            return true;
        }

        /// <summary>
        /// Null arrays at either level are skipped, and an item is processed only if it has BIOS
        /// settings and the knowledge base reports it applicable.
        /// </summary>
        private void ProcessSettingsKBs(KnowledgeBase.KBOSMigration[] kbs)
        {
            if (kbs != null)
            {
                foreach (KnowledgeBase.KBOSMigration kb in kbs)
                {
                    if (kb.Items != null)
                    {
                        foreach (KnowledgeBase.KBOSMigrationItem kbItem in kb.Items)
                        {
                            if (kbItem.BIOSSettings != null)
                            {
                                if (KnowledgeBase.Instance.IsApplicable(kbItem))
                                {
                                    ProcessKBBIOSSettings(kbItem);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ProcessKBBIOSSettings(KnowledgeBase.KBOSMigrationItem kbItem)
        {
            // Localizing fills DisplayMsg, which is appended to each recommendation's comments.
            kbItem.Comments.Localize();
            foreach (KnowledgeBase.KBOSMigrationBIOSSetting setting in kbItem.BIOSSettings)
            {
                if (setting.Info != null)
                {
                    if (KnowledgeBase.Instance.IsApplicable(setting))
                    {
                        // Stops at the first applicable setting present in the target's table, so
                        // one item adds at most one recommendation; if the first setting's name is
                        // missing on the target, the next one is tried.
                        if (ProcessOneKBBIOSSetting(setting.Info.Name, setting.Info.Path, setting.Info.Value, kbItem.Comments.DisplayMsg, setting.BCUScript))
                        {
                            break;
                        }
                    }
                }
            }
        }

        private bool ProcessOneKBBIOSSetting(string name, string path, string value, string comments, string bcuScript)
        {
            // Searched by name and path with the middle key null; a null result means the target
            // lacks the setting and nothing is added.
            DataRow settingInOS = OSMigrationRecommendations.InfoBIOSSettings.Find(name, null, path);
            if (settingInOS != null)
            {
                string valueInOS = settingInOS["ValueTarget"].ToString();
                // Exact string comparison, so a difference in case or spacing counts as a
                // mismatch.
                bool valueMatches = valueInOS == value;
                settingInOS["CompareResultType"] = (int)CompareResultType.NotInBaseline;
                // Display path joins path and name: "Security" and "Boot Order" give
                // "Security\Boot Order", a path already ending in a backslash gets no second one,
                // and an empty path gives just the name.
                string fullPath = path;
                if (string.IsNullOrEmpty(fullPath))
                {
                    fullPath = name;
                }
                else
                {
                    if (!fullPath.EndsWith("\\"))
                        fullPath += "\\";
                    fullPath += name;
                }
                // The solution carries the display path, the wanted value and both callbacks, and
                // asks for an admin password that DownloadBIOSSettings later copies.
                SolutionCustom sol = new SolutionCustom(
                    HPIAResources.Strings.BCU_SCRIPT,
                    fullPath,
                    value,
                    DownloadBIOSSettings,
                    CreateReportBIOSSettings
                    ) { BIOSAdminPasswordRequired = true };
                Recommendation rec = OSMigrationRecommendations.Add(sol, RecommendationCategory.BIOSSettings, CompareResultType.OnlyInBase);
                rec.ImageId = CompareResultType.OnlyInBase;
                rec.TargetVersion = valueInOS;
                // The comment states whether the target already holds the wanted value;
                // knowledge-base text goes on a new line after it.
                rec.Comments = valueMatches ? HPIAResources.Strings.BIOS_SETTING_MATCHES : HPIAResources.Strings.MANDATORY_UPDATE_COMMENTS;
                if (!string.IsNullOrEmpty(comments))
                {
                    rec.Comments += "\n" + comments;
                }
                // The indexer adds the entry, or replaces the script text if the same key is
                // stored again.
                SolutionToBCUScript[sol] = bcuScript;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the recommendation of the first-added solution, or null when no setting was
        /// added or setup has not run.
        /// </summary>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            selectFirstItemInCategory = true;
            if (SolutionToBCUScript != null && SolutionToBCUScript.Count > 0)
            {
                return ((SolutionCustom)SolutionToBCUScript.Cast<System.Collections.DictionaryEntry>().ElementAt(0).Key).TheRecommendation;
            }
            return null;
        }

        /// <summary>
        /// Any check or uncheck of a BIOS-settings recommendation passes the same state to Check
        /// for the entry named by the script resource string.
        /// </summary>
        public void CheckedUncheckedEventHandler(Recommendations recommendations, Recommendation recommendation, bool isChecked)
        {
            if (recommendation != null && recommendation.CategoryInt == RecommendationCategory.BIOSSettings)
            {
                recommendations.Check(HPIAResources.Strings.BCU_SCRIPT, isChecked);
            }
        }

        /// <summary>
        /// Each step runs only if the one before left _lastError empty: download and extract the
        /// utility into the download root, copy it into the subfolder, then copy password files.
        /// </summary>
        private void DownloadBIOSSettings(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            // Cleared so an error from an earlier download does not block file writing in this
            // run.
            _lastError = string.Empty;
            string dir = Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER));
            Directory.CreateDirectory(dir);
            _lastError = bcu.DownloadAndExtractBCU(downloadFolder, webDownloadJob);
            if (string.IsNullOrEmpty(_lastError))
            {
                _lastError = bcu.CopyTo(dir);
                if (string.IsNullOrEmpty(_lastError))
                {
                    if (sol.BIOSAdminPassword != null)
                    {
                        Logger.Default.WriteLine("Invoking CopyTo() method to copy pwd files to {0}", dir);
                        sol.BIOSAdminPassword.CopyTo(dir);
                        // Use picks the current password file and Set or Change pick the new one;
                        // any other usage leaves BAPFilename unchanged.
                        if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Use)
                        {
                            BAPFilename = sol.BIOSAdminPassword.CurrentPwdFileName;
                        }
                        else if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Set || sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Change)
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
        }

        /// <summary>
        /// Writes files only when at least one downloaded recommendation is in the BIOS-settings
        /// category.
        /// </summary>
        private void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            // Check whether BIOSSettings are selected
            bool biosSettingsSelected = false;
            foreach (Recommendation rec in downloadedRecommendations)
            {
                if (rec.CategoryInt == RecommendationCategory.BIOSSettings)
                {
                    biosSettingsSelected = true;
                    break;
                }
            }

            if (biosSettingsSelected)
            {
                // CreateDirectory returns the existing directory when it is already there.
                DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)));

                if (_lastError == string.Empty)
                {
                    CreatBCURepsetFile(dir.FullName);
                }

                // Checked again so a failure while writing the settings file skips the script.
                if (_lastError == string.Empty)
                {
                    CreateBCUScript(dir.FullName, BAPFilename);
                }

            }

        }

        /// <summary>
        /// Writes a header line, a blank line, then each selected entry's script text in insertion
        /// order; "A\nB\n" becomes "A\r\nB" after line endings are converted and the text trimmed.
        /// With an empty map no settings file is written.
        /// </summary>
        private void CreatBCURepsetFile(string downloadFolder)
        {
            if (SolutionToBCUScript.Count > 0)
            {
                try
                {
                    using (var writer = new StreamWriter(Path.Combine(downloadFolder, BCU_REPSET_FILENAME)))
                    {
                        writer.WriteLine("BIOSConfig 1.0");
                        writer.WriteLine();
                        foreach (SolutionCustom key in SolutionToBCUScript.Keys)
                        {
                            if (key.TheRecommendation.IsSelected)
                            {
                                string script = (string)SolutionToBCUScript[key];
                                writer.WriteLine(script.Replace("\n", "\r\n").Trim());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Recording the message stops CreateBCUScript from running and makes the
                    // report show the error.
                    _lastError = ex.Message;
                    Logger.Default.Error(_lastError);
                }
            }
        }

        /// <summary>
        /// The script picks the 64-bit executable on AMD64, moves into its own folder through %~dp0
        /// so the relative settings and password file names resolve, runs the utility, and returns
        /// its exit code through exit /b.
        /// </summary>
        private void CreateBCUScript(string sFolderPath, string sBAPFilename)
        {
            try
            {
                using (var writer = new StreamWriter(Path.Combine(sFolderPath, BCU_SCRIPT_FILENAME)))
                {
                    writer.WriteLine("@echo OFF");
                    writer.WriteLine(":: ---------------------------------------------------------------------------");
                    writer.WriteLine("@echo   (C) Copyright 2012-2020 Fabrikam Systems Ltd.");
                    writer.WriteLine(":: ---------------------------------------------------------------------------");
                    writer.WriteLine("");
                    writer.WriteLine("set _errorCode=0");
                    writer.WriteLine("");
                    writer.WriteLine("REM Change into the BCU package folder.");
                    writer.WriteLine("set _curPath=%~dp0");
                    writer.WriteLine("set _bcu={0}", "BIOSConfigUtility.exe");
                    writer.WriteLine("");
                    writer.WriteLine("REM Call the appropriate utility binary per the current environment.");
                    writer.WriteLine("if /I \"%PROCESSOR_ARCHITECTURE%\" EQU \"AMD64\" set _bcu={0}", "BIOSConfigUtility64.exe");
                    writer.WriteLine("");
                    writer.WriteLine("@echo Calling %_bcu% . . .");
                    writer.WriteLine("");
                    writer.WriteLine("pushd \"%_curPath%\"");
                    writer.WriteLine("");
                    // Without a password file name the utility is called with the settings file
                    // alone.
                    if (string.IsNullOrEmpty(sBAPFilename))
                    {
                        writer.WriteLine("\"%_bcu%\" /set:{0}", BCU_REPSET_FILENAME);
                    }
                    else
                    {
                        writer.WriteLine("\"%_bcu%\" /set:{0} /cpwdfile:\"{1}\"", BCU_REPSET_FILENAME, sBAPFilename);
                    }
                    writer.WriteLine("");
                    // ERRORLEVEL is captured straight after the utility call, before popd and echo
                    // run.
                    writer.WriteLine("set _errorCode=%ERRORLEVEL%");
                    writer.WriteLine("");
                    writer.WriteLine("@echo BCU return code=%_errorCode%");
                    writer.WriteLine("");
                    writer.WriteLine("popd");
                    writer.WriteLine("");
                    writer.WriteLine("exit /b %_errorCode%");
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                Logger.Default.Error(_lastError);
            }
        }

        private void CreateReportBIOSSettings(Solution dummy, SolutionsHTMLReport rpt)
        {
        }

        /// <summary>
        /// The category key must be present in successfulSoftpaqs, since the dictionary indexer
        /// throws otherwise; an empty list produces a card saying nothing was downloaded.
        /// </summary>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // Check for no recommendations

            if (successfulSoftpaqs[RecommendationCategory.BIOSSettings].Count == 0)
            {
                rpt.StartCard(ReportTitleFormat(),
                    HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED,
                    false,
                    true);
                rpt.EndCard();
                return;
            }

            // Any error recorded during download or file writing marks the whole card as an error.
            bool errors = !string.IsNullOrEmpty(_lastError);

            rpt.StartCard(ReportTitleFormat(),
                    "",
                    true,
                    true,
                    errors ? ReportHTML.ITEM_ERROR : ReportHTML.ITEM_GOOD);

            // notes

            rpt.WriteParagraph(HPIAResources.Strings.STEP_BIOS_SETTINGS_REPORT_NOTES_P1);
            rpt.WriteParagraph(HPIAResources.Strings.STEP_BIOS_SETTINGS_REPORT_NOTES_P2);

            rpt.StartTable(new string[] {
                HPIAResources.Strings.SOLUTION,
                HPIAResources.Strings.BIOS_SETTING_NAME,
                HPIAResources.Strings.BIOS_SETTING_VALUE,
                HPIAResources.Strings.LIST_HDR_COMMENTS
            });

            int cnt = 0;

            // Only selected entries get rows, in insertion order.
            foreach (SolutionCustom sol in SolutionToBCUScript.Keys)
            {
                if (sol.TheRecommendation.IsSelected)
                {
                    // cnt is passed by reference and compared with 1 below, so only the first
                    // selected row gets the solution cell holding either the error or the links to
                    // both generated files.
                    rpt.TableRowStart(ref cnt);
                    if (cnt == 1)
                    {
                        if (errors)
                        {
                            rpt.TableCell(HPIAResources.Strings.BCU_SCRIPT, false, true, 0, SolutionToBCUScript.Count);
                            rpt.TableCell(sol.Info.Name, false, true);
                            rpt.TableCell(sol.TheRecommendation.ReferenceVersion, false, true);
                            // On error the message goes in the comments column of the first row
                            // only; without errors each row gets a blank spacer cell instead.
                            rpt.TableCell(_lastError, false, true, 0, SolutionToBCUScript.Count);
                        }
                        else
                        {
                            rpt.TableCellStart(string.Empty, false, false, 0, SolutionToBCUScript.Count);
                            // Relative links, so they resolve from the report's location against
                            // the formatted subfolder.
                            rpt.WriteLink(HPIAResources.Strings.BCU_SCRIPT, DownloadFolderFormat(DOWNLOAD_SUBFOLDER) + "\\BCUScript.cmd");
                            rpt.WriteNewLine();
                            rpt.WriteLink(HPIAResources.Strings.TAB_BIOS_SETTINGS, DownloadFolderFormat(DOWNLOAD_SUBFOLDER) + "\\BIOSSettings.txt");
                            rpt.TableCellEnd(false);
                            rpt.TableCell(sol.Info.Name, false, true);
                            rpt.TableCell(sol.TheRecommendation.ReferenceVersion, false, true);
                        }
                    }
                    else
                    {
                        rpt.TableCell(sol.Info.Name, false, true);
                        rpt.TableCell(sol.TheRecommendation.ReferenceVersion, false, true);
                    }
                    if (!errors)
                    {
                        rpt.TableCell(ReportHTML.SPACE, false, false);
                    }
                    rpt.TableRowEnd();
                }
            }

            rpt.EndTable();

            rpt.EndCard();
        }

    }
}
