/*
 * Turns knowledge-base BIOS setting entries into BIOS-settings recommendations for an OS
 * migration, then writes the files that apply the chosen settings and reports the outcome.
 * SetupPackage scans the applicable KB items and matches each against the machine's BIOS settings
 * table. Each created solution is stored with its BCU script text in an ordered map that the
 * click, file-writing and report steps all read. On download, the utility and any admin password
 * files are copied into a BIOSSettings subfolder, and after the download event a settings file and
 * a batch script are written there. LastError carries failure from one stage to the next and into
 * the report.
 */
using HPIAResources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;

namespace ImageInfo
{
    /// <summary>
    /// Represents the step to download/install BIOSSettings for OSMigration.
    /// </summary>
    internal class OSMigrationStepUpdateBIOSSettings : OSMigrationStep
    {
        /// <summary>
        /// Name of the BIOSSettings SP download subfolder.
        /// </summary>
        public const string DOWNLOAD_SUBFOLDER = "BIOSSettings";

        /// <summary>
        /// Gets or sets the name of the BAP file
        /// </summary>
        public string BAPFilename { get; private set; }

        /// <summary>
        /// Holds the result of the latest download or file write: empty means that stage succeeded,
        /// a message means it failed, and null means no download has run yet, which makes the later
        /// equality checks skip file creation.
        /// </summary>
        private string LastError { get; set; }

        /// <summary>
        /// Constructor. 
        /// </summary>
        public OSMigrationStepUpdateBIOSSettings()
        {
            Title = Strings.STEP_TITLE_UPDATE_BIOS_SETTINGS;
            Package = Strings.BIOS_CONFIGURATION;
            Notes = Strings.STEP_NOTES_BIOS_SETTINGS;
            BAPFilename = null;
            IsPackageLink = true;

            // The handler is attached to a static event, so each instance built here stays
            // subscribed and will react to every later Downloaded event.
            Solutions.Downloaded += new Solutions.DownloadedEventHandler(Solutions_Downloaded);
        }

        /// <summary>
        /// The settings file name is used three times: as the file written in the subfolder, as the
        /// /set: argument in the batch script, and as the report link target.
        /// </summary>
        public const string BCU_REPSET_FILENAME = "BIOSSettings.txt";
        public const string BCU_SCRIPT_FILENAME = "BCUScript.cmd";

        RecommendationsOSMigration OSMigrationRecommendations;
        /// <summary>
        /// Maps each created SolutionCustom to its raw BCU script text; insertion order is kept, so
        /// the settings file, the report rows and OnPackageClick all follow KB discovery order.
        /// </summary>
        OrderedDictionary SolutionToBCUScript;

        /// <summary>
        /// Reads OSMigrationRecommendations and fills in Recommendations and Solutions as applicable.
        /// </summary>
        /// <param name="recommendations">the recommendation group for migrationToWINx.</param>
        /// <returns>True if success. False if fail.</returns>
        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            // Stored so ProcessOneKBBIOSSetting can look up machine values and add recommendations
            // to the same group.
            this.OSMigrationRecommendations = recommendations;
            recommendations.CheckedUnchecked += CheckedUncheckedEventHandler;
            // Rebuilt on each call, so recommendations from an earlier setup are no longer written
            // or reported.
            this.SolutionToBCUScript = new OrderedDictionary();

            // KB driven processing.
            ProcessSettingsKBs(KnowledgeBase.Items.OSMigrations);

            return true;
        }

        /// <summary>
        /// Walks every KB migration category and item, skipping null arrays at each level, and
        /// forwards only items that carry BIOS settings and pass the applicability check.
        /// </summary>
        void ProcessSettingsKBs(KnowledgeBase.KBOSMigration[] kbs)
        {
            if(kbs != null)
            {
                foreach (KnowledgeBase.KBOSMigration categoryKB in kbs)
                {
                    if(categoryKB.Items != null)
                    {
                        foreach (KnowledgeBase.KBOSMigrationItem kbItem in categoryKB.Items)
                        {
                            if (kbItem.BIOSSettings != null)
                            {
                                if (!KnowledgeBase.Instance.IsApplicable(kbItem))
                                {
                                    continue;
                                }
                                ProcessKBBIOSSettings(kbItem);
                            }
                        }
                    }
                }
            }
        }

        private void ProcessKBBIOSSettings(KnowledgeBase.KBOSMigrationItem kbItem)
        {
            // Comments are localized before the loop so the DisplayMsg passed on is already in the
            // display language.
            kbItem.Comments.Localize();

            foreach (KnowledgeBase.KBOSMigrationBIOSSetting bSetting in kbItem.BIOSSettings)
            {
                if (bSetting.Info == null)
                {
                    continue;
                }
                if (!KnowledgeBase.Instance.IsApplicable(bSetting))
                {
                    continue;
                }
                // Stops at the first setting that produced a recommendation; settings with no
                // matching row on the machine do not count and the loop moves on.
                if (ProcessOneKBBIOSSetting(bSetting.Info.Name, bSetting.Info.Path, bSetting.Info.Value, kbItem.Comments.DisplayMsg, bSetting.BCUScript))
                {
                    break;       // for now, we only allow one setting per OSMigrationItem.
                }
            }
        }

        private bool ProcessOneKBBIOSSetting(string name, string path, string value, string comments, string bcuScript)
        {
            // A null row means the machine does not report this setting, in which case nothing is
            // added and false is returned.
            DataRow rowBIOSSetting = OSMigrationRecommendations.InfoBIOSSettings.Find(name, null, path);
            if (rowBIOSSetting != null)
            {
                string targetValue = rowBIOSSetting["ValueTarget"].ToString();
                bool matches = ((targetValue == value) ? true : false);
                // The matched row is marked NotInBaseline whether or not the target value already
                // equals the KB value.
                rowBIOSSetting["CompareResultType"] = (int)CompareResultType.NotInBaseline;
   
                // Builds a backslash-joined display name, for example path "Security\Boot" and
                // name "Secure Boot" give "Security\Boot\Secure Boot"; a path already ending in a
                // backslash gets none added, and an empty path yields just the name.
                string fullItemName = path;
                if (string.IsNullOrEmpty(fullItemName))
                {
                    fullItemName = name;
                }
                else
                {
                    if (!fullItemName.EndsWith(@"\"))
                    {
                        fullItemName += @"\";
                    }
                    fullItemName += name;
                }

                // The download and report callbacks passed here are what later drive
                // DownloadBIOSSettings and CreateReportBIOSSettings for this solution.
                SolutionCustom solution = new SolutionCustom(Strings.BCU_SCRIPT, fullItemName, value, DownloadBIOSSettings, CreateReportBIOSSettings);
                solution.BIOSAdminPasswordRequired = true;
                Recommendation recommendation = OSMigrationRecommendations.Add(solution, RecommendationCategory.BIOSSettings, CompareResultType.OnlyInBase);
                recommendation.ImageId = CompareResultType.OnlyInBase;
                recommendation.TargetVersion = targetValue;
                // A recommendation is still added when the current value already matches; only the
                // comment text differs.
                recommendation.Comments = (matches ? Strings.BIOS_SETTING_MATCHES : Strings.MANDATORY_UPDATE_COMMENTS);                
                if (!string.IsNullOrEmpty(comments))
                {
                    recommendation.Comments += "\n" + comments;
                }
                // Each call creates a new solution object, so this adds a new entry rather than
                // replacing one.
                this.SolutionToBCUScript[solution] = bcuScript;
                return true;
            }
            return false;
        }

        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            selectFirstItemInCategory = true;

            if (this.SolutionToBCUScript != null && this.SolutionToBCUScript.Count > 0)
            {
                // Returns the recommendation of the first stored solution, or null when
                // SetupPackage found nothing.
                DictionaryEntry de = this.SolutionToBCUScript.Cast<DictionaryEntry>().ElementAt(0);
                return ((SolutionCustom)de.Key).TheRecommendation;
            }
            return null;
        }

        public void CheckedUncheckedEventHandler(Recommendations recommendations, Recommendation recommendation, bool isChecked)
        {
            if (recommendation != null && recommendation.CategoryInt == RecommendationCategory.BIOSSettings)
            {
                // Every solution here is built with Strings.BCU_SCRIPT as its first argument, and
                // that shared title, not the clicked recommendation, is what is passed to Check.
                recommendations.Check(Strings.BCU_SCRIPT, isChecked);
            }
        }

        BIOSConfigUtility bcu = BIOSConfigUtility.Instance;

        private void DownloadBIOSSettings(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            // Reset first so an error from a previous run does not block the files written after
            // this download.
            this.LastError = string.Empty;

            string subFolder = Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER));
            Directory.CreateDirectory(subFolder);

            // The utility is fetched into the main download folder and then copied into the
            // subfolder; a non-empty message from either step stops the remaining steps and is
            // kept in LastError.
            this.LastError = bcu.DownloadAndExtractBCU(downloadFolder, webDownloadJob);
            if (string.IsNullOrEmpty(this.LastError))
            {
                this.LastError = bcu.CopyTo(subFolder);
                if (string.IsNullOrEmpty(this.LastError))
                {
                    if (sol.BIOSAdminPassword != null)
                    {
                        Logger.Default.WriteLine("Invoking CopyTo() method to copy pwd files to {0}", subFolder);
                        sol.BIOSAdminPassword.CopyTo(subFolder);
                        // Chooses which password file the batch script will pass: the current one
                        // when an existing password is being used, the new one when a password is
                        // set or changed; any other usage leaves BAPFilename as it was.
                        if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Use)
                        {
                            this.BAPFilename = sol.BIOSAdminPassword.CurrentPwdFileName;
                        }
                        else if ((sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Set) || 
                                 (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Change))
                        {
                            this.BAPFilename = sol.BIOSAdminPassword.NewPwdFileName;
                        }
                    }
                    else
                    {
                        this.BAPFilename = null;
                    }
                }
            }
        }
        /// <summary>
        /// Runs after a batch of downloads; files are written only if at least one downloaded
        /// recommendation is in the BIOS settings category.
        /// </summary>
        private void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            // force creation of the folder in case there are no SPWs for this solution
            bool found = false;
            foreach (Recommendation recommendation in downloadedRecommendations)
            {
                if (recommendation.CategoryInt == RecommendationCategory.BIOSSettings)
                {
                    found = true;
                    break;
                }
            }
            if(found)
            {
                // CreateDirectory also returns an existing folder, so this is harmless when
                // DownloadBIOSSettings already made it.
                DirectoryInfo di = Directory.CreateDirectory(Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)));

                if (this.LastError == string.Empty)
                {
                    CreatBCURepsetFile(di.FullName);
                }
                if (this.LastError == string.Empty)
                {
                    // The script is written only if the settings file write above left LastError
                    // empty, so a failed settings file never gets a script pointing at it.
                    CreateBCUScript(di.FullName, this.BAPFilename);
                }
            }
        }

        private void CreatBCURepsetFile(string downloadFolder)
        {
            // Only selected recommendations are written, so the file can hold just the header and
            // blank line when none are selected.
            if (this.SolutionToBCUScript.Count > 0)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(downloadFolder, BCU_REPSET_FILENAME)))
                    {
                        sw.WriteLine("BIOSConfig 1.0");  // version header
                        sw.WriteLine();                 // empty line to match the example in UG
                        foreach (SolutionCustom sol in this.SolutionToBCUScript.Keys)
                        {
                            if (sol.TheRecommendation.IsSelected)
                            {
                                // The KB script text has bare newlines converted to the platform
                                // newline and surrounding whitespace trimmed before it is
                                // appended.
                                sw.WriteLine(((string)SolutionToBCUScript[sol]).Replace("\n", Environment.NewLine).Trim());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A write failure is recorded rather than thrown, which stops CreateBCUScript
                    // from running and marks the report card as an error.
                    this.LastError = ex.Message;
                    Logger.Default.Error(this.LastError);
                }
            }
        }

        private void CreateBCUScript(string sFolderPath, string sBAPFilename)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(sFolderPath, BCU_SCRIPT_FILENAME)))
                {
                    sw.WriteLine("@echo OFF");
                    sw.WriteLine(":: ---------------------------------------------------------------------------");
                    sw.WriteLine("@echo   (C) Copyright 2012-2018 Example Systems Ltd.");
                    sw.WriteLine(":: ---------------------------------------------------------------------------");
                    sw.WriteLine("");
                    sw.WriteLine("set _errorCode=0");
                    sw.WriteLine("");
                    sw.WriteLine("REM Change into the BCU package folder.");
                    // %~dp0 is the folder holding the script, so pushd below makes the relative
                    // settings file name resolve next to the utility.
                    sw.WriteLine("set _curPath=%~dp0");
                    sw.WriteLine("set _bcu={0}", "BIOSConfigUtility.exe");
                    sw.WriteLine("");
                    sw.WriteLine("REM Call the appropriate utility binary per the current environment.");
                    // Switches to the 64-bit utility when the processor architecture is AMD64,
                    // otherwise the 32-bit name set above is used.
                    sw.WriteLine("if /I \"%PROCESSOR_ARCHITECTURE%\" EQU \"AMD64\" set _bcu={0}", "BIOSConfigUtility64.exe");
                    sw.WriteLine("");
                    sw.WriteLine("@echo Calling %_bcu% . . .");
                    sw.WriteLine("");
                    sw.WriteLine("pushd \"%_curPath%\"");
                    sw.WriteLine("");
                    // Without a password file name the utility is called with only the settings
                    // file; otherwise the chosen password file is added with /cpwdfile.
                    if (string.IsNullOrEmpty(sBAPFilename))
                    {
                        sw.WriteLine("\"%_bcu%\" /set:{0}", BCU_REPSET_FILENAME);
                    }
                    else
                    {
                        sw.WriteLine("\"%_bcu%\" /set:{0} /cpwdfile:\"{1}\"", BCU_REPSET_FILENAME, sBAPFilename);
                    }
                    sw.WriteLine("");
                    // ERRORLEVEL is captured immediately after the utility runs, then returned
                    // with exit /b so the caller sees the utility's own code.
                    sw.WriteLine("set _errorCode=%ERRORLEVEL%");
                    sw.WriteLine("");
                    sw.WriteLine("@echo BCU return code=%_errorCode%");
                    sw.WriteLine("");
                    sw.WriteLine("popd");
                    sw.WriteLine("");
                    sw.WriteLine("exit /b %_errorCode%");
                }
            }
            catch (Exception ex)
            {
                this.LastError = ex.Message;
                Logger.Default.Error(this.LastError);
            }
        }

        private void CreateReportBIOSSettings(Solution dummy, SolutionsHTMLReport rpt)
        {
            // we don't do a LaunchSoftpaq at this time.
        }

        /// <summary>
        /// Create the report.
        /// </summary>
        /// <param name="rpt">The report object to use.</param>
        /// <param name="successfulSoftpaqs">the list of successfully processed solutions.</param>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // Expects the dictionary to contain a BIOSSettings key; an empty list there produces
            // the "nothing downloaded" card instead of a table.
            if (successfulSoftpaqs[RecommendationCategory.BIOSSettings].Count == 0)
            {
                rpt.StartCard(ReportTitleFormat(), Strings.NO_RECOMMENDATIONS_DOWNLOADED);
                rpt.EndCard();
            }
            else
            {
                bool lastErrorFound = !string.IsNullOrEmpty(LastError);
                // The card is flagged as an error whenever LastError holds text, even if downloads
                // succeeded.
                rpt.StartCard(ReportTitleFormat(), "", true, true, lastErrorFound ? ReportHTML.ITEM_ERROR : ReportHTML.ITEM_GOOD);
                rpt.WriteParagraph(Strings.STEP_BIOS_SETTINGS_REPORT_NOTES_P1);
                rpt.WriteParagraph(Strings.STEP_BIOS_SETTINGS_REPORT_NOTES_P2);
                rpt.StartTable(new string[] { Strings.SOLUTION, Strings.BIOS_SETTING_NAME, 
                        Strings.BIOS_SETTING_VALUE, Strings.LIST_HDR_COMMENTS }, false);
                int rowCount = 0;
                foreach (SolutionCustom sc in SolutionToBCUScript.Keys)
                {
                    if (sc.TheRecommendation.IsSelected)
                    {
                        rpt.TableRowStart(ref rowCount);
                        // Only the first written row holds the row-spanning cells; later rows add
                        // just the name and value under them.
                        if (rowCount == 1)
                        {
                            if (lastErrorFound)
                            {
                                // On error the first and last columns span all stored entries, and
                                // the error message replaces the per-row comment cell.
                                rpt.TableCell(Strings.BCU_SCRIPT, false, true, 0, SolutionToBCUScript.Count);
                                rpt.TableCell(sc.Info.Name, false, true, 0, 0);
                                rpt.TableCell(sc.TheRecommendation.ReferenceVersion, false, true, 0, 0);
                                rpt.TableCell(LastError, false, true, 0, SolutionToBCUScript.Count);
                            }
                            else
                            {
                                // Without an error the first column spans all rows and links to
                                // the script and the settings file in the download subfolder.
                                rpt.TableCellStart(string.Empty, false, false, 0, SolutionToBCUScript.Count);
                                rpt.WriteLink(Strings.BCU_SCRIPT, DownloadFolderFormat(DOWNLOAD_SUBFOLDER) + @"\BCUScript.cmd");
                                rpt.WriteNewLine();
                                rpt.WriteLink(Strings.TAB_BIOS_SETTINGS, DownloadFolderFormat(DOWNLOAD_SUBFOLDER) + @"\" + BCU_REPSET_FILENAME);
                                rpt.TableCellEnd(false);
                                rpt.TableCell(sc.Info.Name, false, true, 0, 0);
                                rpt.TableCell(sc.TheRecommendation.ReferenceVersion, false, true, 0, 0);
                            }
                        }
                        else
                        {
                            rpt.TableCell(sc.Info.Name, false, true, 0, 0);
                            rpt.TableCell(sc.TheRecommendation.ReferenceVersion, false, true, 0, 0);
                        }
                        // Without an error each row ends with a blank comment cell; with an error
                        // that column is already covered by the spanning message cell.
                        if (!lastErrorFound)
                        {
                            rpt.TableCell(ReportHTML.SPACE);
                        }
                        rpt.TableRowEnd();
                    }
                }
                rpt.EndTable();
                rpt.EndCard();
            }
        }
    }
}
