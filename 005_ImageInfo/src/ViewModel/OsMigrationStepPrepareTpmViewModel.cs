/*
 * Builds the TPM-preparation step of an OS migration. SetupPackage walks the knowledge base's TPM
 * entries, matches each applicable BIOS setting against the migration's BIOS-settings table, and
 * adds a TPMPrep recommendation per match, recording each new SolutionCustom with its BCU script
 * text in SolutionToBCUScript. Setting names are sorted into unhide or enable kinds, and cached
 * lookups of the target's TPM state pick each recommendation's comments and, on every check or
 * uncheck, its icon. Downloading calls DownloadBIOSSettings, which places BCU and any password
 * files in the PrepareTPM subfolder. The Downloaded event then writes two repset files and two
 * .cmd scripts there, which CreateReport links to.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Web;
using ImageInfo;

namespace ImageInfo.ViewModel
{
    internal class OsMigrationStepPrepareTpmViewModel : OsMigrationStepViewModel
    {
        /// <summary>
        /// Subfolder name passed through DownloadFolderFormat and joined to a download folder;
        /// DownloadBIOSSettings, Solutions_Downloaded and CreateReport each rebuild the path from
        /// it, so they all resolve to the same directory.
        /// </summary>
        public const string DOWNLOAD_SUBFOLDER = @"PrepareTPM";
        /// <summary>
        /// Repset file names. The unhide file gets every selected setting that is not of Enable
        /// kind, and the enable file every selected setting that is not of Unhide kind, so a
        /// setting of UNKNOWN kind is written to both.
        /// </summary>
        public const string BCU_REPSET_FILE_UNHIDE = @"UnhideTPM.txt";
        public const string BCU_REPSET_FILE_ENABLE = @"EnableTPM.txt";
        /// <summary>
        /// Script names; each script runs BCU with /set: on its paired repset file from the same
        /// folder.
        /// </summary>
        public const string BCU_SCRIPT_FILE_UNHIDE = @"UnhideTPM.cmd";
        public const string BCU_SCRIPT_FILE_ENABLE = @"EnableTPM.cmd";

        /// <summary>
        /// UNKNOWN is returned for any name not listed in TPMPrepTypeOf's switch.
        /// </summary>
        private enum TPMPrepType { UNKNOWN, Unhide, Enable };

        private RecommendationsOSMigration OSMigrationRecommendations;
        /// <summary>
        /// Keyed by SolutionCustom, valued by the knowledge base's BCU script text. Insertion order
        /// matters: OnPackageClick returns the first entry's recommendation, and repset lines are
        /// written in this order.
        /// </summary>
        private OrderedDictionary SolutionToBCUScript;
        /// <summary>
        /// Tri-state cache: null means not looked up yet. It stays null when no matching row is
        /// found, so the lookup repeats on later calls and the answer counts as false.
        /// </summary>
        private bool? TPMIsAvailable = null;
        private bool? TPMIsEnabled = null;

        /// <summary>
        /// Password file name added to the scripts as /cpwdfile; null makes the scripts run BCU
        /// without a password. Set only in DownloadBIOSSettings.
        /// </summary>
        public string BAPFilename { get; private set; }

        /// <summary>
        /// Set by Solutions_Downloaded. CreateReport passes it to Path.Combine, which throws on
        /// null, so a download must happen before a report with TPMPrep items is built.
        /// </summary>
        public string DownloadFolder { get; private set; }

        public Recommendation call
        { get; private set; }

        /// <summary>
        /// Both stay null unless SetupPackage found a setting of that kind; if several do, the last
        /// one processed is kept.
        /// </summary>
        public Recommendation UnhideTPMRecommendation { get; private set; }
        public Recommendation EnableTPMRecommendation { get; private set; }

        /// <summary>
        /// Empty string means the last download or file step succeeded; null means no download has
        /// run. Solutions_Downloaded writes files only when this is exactly empty.
        /// </summary>
        private string _lastError;

        private readonly BIOSConfigUtility bcu = BIOSConfigUtility.Instance;

        #region Constructor

        /// <summary>
        /// Subscribing here means repset and script files are generated after each download,
        /// without any further call.
        /// </summary>
        public OsMigrationStepPrepareTpmViewModel()
        {
            Title = HPIAResources.Strings.STEP_TITLE_PREPARE_TPM;
            Package = HPIAResources.Strings.TPM_PREPARATION;
            Notes = HPIAResources.Strings.STEP_NOTES_PREPARE_TPM;

            BAPFilename = null;
            IsPackageLink = true;

            Solutions.Downloaded += Solutions_Downloaded;
        }
        #endregion Constructor

        /// <summary>
        /// Must run before checkbox events or OnPackageClick, since it sets the recommendations and
        /// the fresh script map they rely on. It returns true in every case.
        /// </summary>
        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            OSMigrationRecommendations = recommendations;
            OSMigrationRecommendations.CheckedUnchecked += new Recommendations.CheckedUncheckedEventHandler(CheckedUncheckedEventHandler);
            SolutionToBCUScript = new OrderedDictionary();

            // Process BIOS Settings
            ProcessSettingsKBs(KnowledgeBase.Items.TPMPreparation);

            return true;
        }

        /// <summary>
        /// Null arrays are skipped at both levels; only items that have BIOSSettings and pass the
        /// applicability check are processed.
        /// </summary>
        private void ProcessSettingsKBs(KnowledgeBase.KBBIOSSetting[] kbs)
        {
            if (kbs != null)
            {
                foreach (KnowledgeBase.KBBIOSSetting kbBiosSetting in kbs)
                {
                    if (kbBiosSetting.Items != null)
                    {
                        foreach (KnowledgeBase.KBOSMigrationItem kbItem in kbBiosSetting.Items)
                        {
                            if ((null != kbItem.BIOSSettings) && KnowledgeBase.Instance.IsApplicable(kbItem))
                            {
                                ProcessKBBIOSSettings(kbItem);
                            }
                        }
                    }
                }
            }
        }

        private void ProcessKBBIOSSettings(KnowledgeBase.KBOSMigrationItem kbItem)
        {
            // Comments are localized first so DisplayMsg holds the display text passed on below.
            kbItem.Comments.Localize();
            foreach (KnowledgeBase.KBOSMigrationBIOSSetting kbSetting in kbItem.BIOSSettings)
            {
                if ((kbSetting.Info != null) && KnowledgeBase.Instance.IsApplicable(kbSetting))
                {
                    if (ProcessOneKBBIOSSetting(kbSetting.Info.Name, kbSetting.Info.Path, kbSetting.Info.Value, kbItem.Comments.DisplayMsg, kbSetting.BCUScript))
                    {
                        // Stops at the first applicable setting found in the table, so each
                        // knowledge-base item yields at most one recommendation. For example, if
                        // an item lists "TPM Device" then "Embedded Security Device" and the first
                        // is found, the second is never tried.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the setting's row exists in InfoBIOSSettings; in that case the
        /// row is marked OnlyInBase and a recommendation is added.
        /// </summary>
        private bool ProcessOneKBBIOSSetting(string name, string path, string value, string comments, string bcuScript)
        {
            DataRow row = OSMigrationRecommendations.InfoBIOSSettings.Find(name, null, path);
            if (row != null)
            {
                // The target's current value is compared exactly, case included, with the
                // knowledge base's wanted value.
                string currentValue = row["ValueTarget"].ToString();
                bool matchesCurrent = (currentValue == value);
                row["CompareResultType"] = CompareResultType.OnlyInBase;

                // Builds the display name from path and name, e.g. path "Security" and name "TPM
                // State" give "Security\TPM State". A trailing backslash is not doubled, and an
                // empty path gives just the name.
                string theValueName = path;
                if (String.IsNullOrEmpty(theValueName))
                    theValueName = name;
                else
                {
                    if (!theValueName.EndsWith("\\"))
                        theValueName += "\\";
                    theValueName += name;
                }

                // The solution carries DownloadBIOSSettings as its download callback and
                // CreateReportBIOSSettings as its report callback, and is flagged as needing a
                // BIOS admin password.
                var solCustom = new SolutionCustom(HPIAResources.Strings.BCU_SCRIPT, theValueName, value, DownloadBIOSSettings, CreateReportBIOSSettings);
                solCustom.BIOSAdminPasswordRequired = true;
                // The indexer adds the key, or replaces the script text if the same solution is
                // already present.
                SolutionToBCUScript[solCustom] = bcuScript;
                Recommendation r = OSMigrationRecommendations.Add(solCustom, RecommendationCategory.TPMPrep, CompareResultType.OnlyInBase);
                r.ImageId = CompareResultType.OnlyInBase;
                r.TargetVersion = currentValue;

                // Unhide and Enable settings get comments chosen from the target's current TPM
                // state, not from matchesCurrent. Any other setting gets a matches or mandatory
                // message plus the knowledge base's own comments.
                if (TPMPrepTypeOf(name) == TPMPrepType.Unhide)
                {
                    UnhideTPMRecommendation = r;
                    if (IsTPMAvailableOnTarget())
                        UnhideTPMRecommendation.Comments = HPIAResources.Strings.TPM_AVAILABLE_COMMENTS;
                    else
                        UnhideTPMRecommendation.Comments = HPIAResources.Strings.TPM_HIDDEN_COMMENTS;
                    UnhideTPMRecommendation.Comments += "\n" + HPIAResources.Strings.SEPARATE_REBOOT_AND_PPI;
                }
                else if (TPMPrepTypeOf(name) == TPMPrepType.Enable)
                {
                    EnableTPMRecommendation = r;
                    if (IsTPMEnabledOnTarget())
                        EnableTPMRecommendation.Comments = HPIAResources.Strings.TPM_ENABLED_COMMENTS;
                    else
                        EnableTPMRecommendation.Comments = HPIAResources.Strings.TPM_DISABLED_COMMENTS;
                    EnableTPMRecommendation.Comments += "\n" + HPIAResources.Strings.SEPARATE_REBOOT_AND_PPI;
                }
                else
                {
                    r.Comments = matchesCurrent ? HPIAResources.Strings.BIOS_SETTING_MATCHES : HPIAResources.Strings.MANDATORY_UPDATE_COMMENTS;
                    if (!String.IsNullOrEmpty(comments))
                        r.Comments += "\n" + comments;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the target's BIOS settings, not InfoBIOSSettings, trying three setting names in
        /// order. It tests the value case-insensitively for "available", e.g. "Available" gives
        /// true and "Hidden" gives false.
        /// </summary>
        private bool IsTPMAvailableOnTarget()
        {
            if (TPMIsAvailable == null)
            {
                string state = String.Empty;

                DataRow rowTPM = OsMigrationSrv.FromTargetInfo.BIOSSettings.Find("TPM Device", null, null);

                // Some machines report "Embedded Security Device" instead of "TPM Device"
                if (rowTPM == null)
                {
                    rowTPM = OsMigrationSrv.FromTargetInfo.BIOSSettings.Find("Embedded Security Device", null, null);

                    // Some machines report "Embedded Security Device Availability"
                    if (rowTPM == null)
                    {
                        rowTPM = OsMigrationSrv.FromTargetInfo.BIOSSettings.Find("Embedded Security Device Availability", null, null);
                    }
                }

                if (rowTPM != null)
                {
                    state = rowTPM["ValueTarget"].ToString();
                    TPMIsAvailable = state.ToLower().Contains("available");
                }
            }
            return (TPMIsAvailable == true);
        }

        /// <summary>
        /// Same lookup pattern as IsTPMAvailableOnTarget with the state names. "Enabled" contains
        /// "enable" and gives true; "Disable" does not and gives false.
        /// </summary>
        private bool IsTPMEnabledOnTarget()
        {
            if (TPMIsEnabled == null)
            {
                string state = String.Empty;

                DataRow rowTPM = OsMigrationSrv.FromTargetInfo.BIOSSettings.Find("TPM State", null, null);

                // Some machines report "Activate Embedded Security on Next Boot" instead of "TPM State"
                if (rowTPM == null)
                {
                    rowTPM = OsMigrationSrv.FromTargetInfo.BIOSSettings.Find("Activate Embedded Security on Next Boot", null, null);

                    // Some machines report "Activate TPM on Next Boot"
                    if (rowTPM == null)
                    {
                        rowTPM = OsMigrationSrv.FromTargetInfo.BIOSSettings.Find("Activate TPM on Next Boot", null, null);
                    }
                }

                if (rowTPM != null)
                {
                    state = rowTPM["ValueTarget"].ToString();
                    TPMIsEnabled = state.ToLower().Contains("enable");
                }
            }
            return (TPMIsEnabled == true);
        }

        /// <summary>
        /// Exact, case-sensitive match. It is used both with knowledge-base setting names and with
        /// a recommendation's Component when splitting the repset files.
        /// </summary>
        private TPMPrepType TPMPrepTypeOf(string name)
        {
            TPMPrepType prepType = TPMPrepType.UNKNOWN;

            switch (name)
            {
                case "TPM Device":
                case "Embedded Security Device":
                case "Embedded Security Device Availability":
                    prepType = TPMPrepType.Unhide;
                    break;
                case "TPM State":
                case "Activate TPM on Next Boot":
                case "Activate Embedded Security on Next Boot":
                    prepType = TPMPrepType.Enable;
                    break;
            }

            return prepType;
        }

        /// <summary>
        /// Returns the recommendation of the first solution inserted into SolutionToBCUScript. It
        /// returns null when SetupPackage has not run or nothing matched; selectFirstItemInCategory
        /// is set true either way.
        /// </summary>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out Boolean selectFirstItemInCategory)
        {
            selectFirstItemInCategory = true;

            if ((SolutionToBCUScript != null) && (SolutionToBCUScript.Count > 0))
            {
                SolutionCustom solution = (SolutionCustom)(SolutionToBCUScript.Cast<System.Collections.DictionaryEntry>().ElementAt(0).Key);
                return solution.TheRecommendation;
            }

            return null;
        }

        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // The dictionary indexer requires a TPMPrep key in successfulSoftpaqs. With no
            // successful items, only a short card is written.
            if (successfulSoftpaqs[RecommendationCategory.TPMPrep].Count == 0)
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED);
                rpt.EndCard();
                return;
            }

            // Any error text left by the last download or file step switches the card's status
            // icon to error.
            bool hasError = !String.IsNullOrEmpty(_lastError);

            rpt.StartCard(ReportTitleFormat(), String.Empty, true, true, hasError ? ReportHTML.ITEM_ERROR : ReportHTML.ITEM_GOOD);

            rpt.WriteParagraph(HPIAResources.Strings.STEP_PREPARE_TPM_REPORT_NOTES);

            rpt.StartTable(new string[] { HPIAResources.Strings.SOLUTION,
                                          HPIAResources.Strings.BCU_SCRIPT,
                                          HPIAResources.Strings.TAB_BIOS_SETTINGS,
                                          HPIAResources.Strings.LIST_HDR_COMMENTS });

            // Shared by ref across both rows so row numbering continues from the unhide row to the
            // enable row.
            int rowIndex = 0;

	        // Rebuilt the same way as in Solutions_Downloaded so the links point at the files
	        // written there.
	        string unhideScriptPath = Path.Combine(Path.Combine(DownloadFolder, DownloadFolderFormat(OsMigrationStepPrepareTpmViewModel.DOWNLOAD_SUBFOLDER)), BCU_SCRIPT_FILE_UNHIDE);
	        string unhideRepsetPath = Path.Combine(Path.Combine(DownloadFolder, DownloadFolderFormat(OsMigrationStepPrepareTpmViewModel.DOWNLOAD_SUBFOLDER)), BCU_REPSET_FILE_UNHIDE);

            // A row appears only for a selected recommendation whose script and repset files both
            // exist on disk; otherwise it is left out of the table.
            if ((UnhideTPMRecommendation != null) && UnhideTPMRecommendation.IsSelected  && File.Exists(unhideScriptPath) && File.Exists(unhideRepsetPath))
            {
                rpt.TableRowStart(ref rowIndex);
                rpt.TableCell(HPIAResources.Strings.UNHIDE_TPM);

                // File locations
                // Script File
                rpt.TableCellStart(String.Empty);
                rpt.WriteLink(BCU_SCRIPT_FILE_UNHIDE, unhideScriptPath);
                rpt.TableCellEnd(true);
                // Setting File
                rpt.TableCellStart(String.Empty);
                rpt.WriteLink(BCU_REPSET_FILE_UNHIDE, unhideRepsetPath);
                rpt.TableCellEnd(true);

                rpt.TableCell(""); // Comments

                rpt.TableRowEnd();
            }

            string enableScriptPath = Path.Combine(Path.Combine(DownloadFolder, DownloadFolderFormat(OsMigrationStepPrepareTpmViewModel.DOWNLOAD_SUBFOLDER)), BCU_SCRIPT_FILE_ENABLE);
            string enableRepsetPath = Path.Combine(Path.Combine(DownloadFolder, DownloadFolderFormat(OsMigrationStepPrepareTpmViewModel.DOWNLOAD_SUBFOLDER)), BCU_REPSET_FILE_ENABLE);

            if ((EnableTPMRecommendation != null) && EnableTPMRecommendation.IsSelected && File.Exists(enableScriptPath) && File.Exists(enableRepsetPath))
            {
                rpt.TableRowStart(ref rowIndex);
                rpt.TableCell(HPIAResources.Strings.ENABLE_TPM);

                // File locations
                // Script File
                rpt.TableCellStart(String.Empty);
                rpt.WriteLink(BCU_SCRIPT_FILE_ENABLE, enableScriptPath);
                rpt.TableCellEnd(true);
                // Setting File
                rpt.TableCellStart(String.Empty);
                rpt.WriteLink(BCU_REPSET_FILE_ENABLE, enableRepsetPath);
                rpt.TableCellEnd(true);

                rpt.TableCell(""); // Comments

                rpt.TableRowEnd();
            }
            rpt.EndTable();
            rpt.EndCard();
        }

        /// <summary>
        /// Ignores its arguments and re-checks both TPM recommendations on each check or uncheck.
        /// When the target already reports the TPM available or enabled, that recommendation is
        /// left as it is. Otherwise, selected means OnlyInBase and unselected means OutOfDate, with
        /// the type derived from that image.
        /// </summary>
        public void CheckedUncheckedEventHandler(Recommendations recommendations, Recommendation recommendation, Boolean isChecked)
        {
            if (!IsTPMAvailableOnTarget() && (UnhideTPMRecommendation != null))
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

            if (!IsTPMEnabledOnTarget() && (EnableTPMRecommendation != null))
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

        /// <summary>
        /// Steps run in order and each needs the previous one to return empty error text: create
        /// the subfolder, download and extract BCU, copy BCU into the subfolder, then copy password
        /// files.
        /// </summary>
        private void DownloadBIOSSettings(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            _lastError = String.Empty;

            string prepTPMFolder = Path.Combine(downloadFolder, DownloadFolderFormat(OsMigrationStepPrepareTpmViewModel.DOWNLOAD_SUBFOLDER));
	        Directory.CreateDirectory(prepTPMFolder);

            _lastError = bcu.DownloadAndExtractBCU(downloadFolder, webDownloadJob);

            if (String.IsNullOrEmpty(_lastError))
            {
                _lastError = bcu.CopyTo(prepTPMFolder);
                if (String.IsNullOrEmpty(_lastError))
                {
                    // Check for BCU Password
                    if (sol.BIOSAdminPassword != null)
                    {
                        Logger.Default.WriteLine("Invoking CopyTo() method to copy pwd files to {0}", prepTPMFolder);
                        sol.BIOSAdminPassword.CopyTo(prepTPMFolder);

                        // Use takes the current password file and Set or Change take the new one;
                        // any other usage leaves BAPFilename unchanged. No password object clears
                        // it to null.
                        if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Use)
                            BAPFilename = sol.BIOSAdminPassword.CurrentPwdFileName;
                        else if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Set || sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Change)
                            BAPFilename = sol.BIOSAdminPassword.NewPwdFileName;
                    }
                    else
                        BAPFilename = null;
                }
            }
        }
            
        // Creates the BCU settings files and scripts
        private void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            // Stored before the category check, so the report paths follow the latest download
            // even when it held no TPM items.
            DownloadFolder = downloadFolder;

            bool found = false;
            foreach (Recommendation recommendation in downloadedRecommendations)
            {
                if (recommendation.CategoryInt == RecommendationCategory.TPMPrep)
                {
                    found = true;
                    break;
                } 
            }

           if (found)
           {
                // CreateDirectory returns the existing folder if it is already present. Both file
                // steps are skipped unless _lastError is exactly empty, so a failed download or
                // null error text writes nothing.
                DirectoryInfo di = Directory.CreateDirectory(Path.Combine(downloadFolder, DownloadFolderFormat(OsMigrationStepPrepareTpmViewModel.DOWNLOAD_SUBFOLDER)));

                // Create BCU script settings file
                if (_lastError == String.Empty)
                    CreatBCURepsetFiles(di.FullName);

                // Create BCU script
                if (_lastError == String.Empty)
                    CreateBCUScripts(di.FullName, BAPFilename);
           }
        }

        /// <summary>
        /// With an empty map, no repset file is written. Each file starts with the "BIOSConfig 1.0"
        /// header and a blank line. An exception records and logs its message, and the enable file
        /// is not written if the unhide file fails.
        /// </summary>
        private void CreatBCURepsetFiles(string downloadFolder)
        {
            // Create BCU set file for uHIDE/enable
            if (SolutionToBCUScript.Count > 0)
            {
                try
                {
                    using (StreamWriter unhide = new StreamWriter(Path.Combine(downloadFolder, BCU_REPSET_FILE_UNHIDE)))
                    {
                        unhide.WriteLine("BIOSConfig 1.0");
                        unhide.WriteLine();

                        foreach (SolutionCustom sc in SolutionToBCUScript.Keys)
                        {
                            // Sorted by the recommendation's Component through TPMPrepTypeOf; only
                            // selected recommendations contribute lines.
                            TPMPrepType type = TPMPrepTypeOf(sc.TheRecommendation.Component);
                            if ((type != TPMPrepType.Enable) && sc.TheRecommendation.IsSelected)
                                unhide.WriteLine(((string)SolutionToBCUScript[sc]).Replace("\n", "\r\n").Trim());
                        }
                    }

                    using (StreamWriter enable = new StreamWriter(Path.Combine(downloadFolder, BCU_REPSET_FILE_ENABLE)))
                    {
                        enable.WriteLine("BIOSConfig 1.0");
                        enable.WriteLine();

                        foreach (SolutionCustom sc in SolutionToBCUScript.Keys)
                        {
                            TPMPrepType type = TPMPrepTypeOf(sc.TheRecommendation.Component);
                            if ((type != TPMPrepType.Unhide) && sc.TheRecommendation.IsSelected)
                                enable.WriteLine(((string)SolutionToBCUScript[sc]).Replace("\n", "\r\n").Trim());
                        }
                    }
                }
                catch (Exception e)
                {
                    _lastError = e.Message;
                    Logger.Default.Error(_lastError);
                }
            }
        }
        /// <summary>
        /// Both scripts are written whatever is selected; each names its own repset file, and both
        /// share the password file name.
        /// </summary>
        private void CreateBCUScripts(string sFolderPath, string sBAPFilename)
        {
            CreateBCUScript(sFolderPath, sBAPFilename, OsMigrationStepPrepareTpmViewModel.BCU_SCRIPT_FILE_UNHIDE, OsMigrationStepPrepareTpmViewModel.BCU_REPSET_FILE_UNHIDE);
            CreateBCUScript(sFolderPath, sBAPFilename, OsMigrationStepPrepareTpmViewModel.BCU_SCRIPT_FILE_ENABLE, OsMigrationStepPrepareTpmViewModel.BCU_REPSET_FILE_ENABLE);
        }
        /// <summary>
        /// The generated batch file picks the 64-bit executable when PROCESSOR_ARCHITECTURE is
        /// AMD64. It uses pushd into its own folder so the relative repset and password names
        /// resolve, and passes BCU's ERRORLEVEL back through exit /b. Write failures are stored in
        /// _lastError and logged.
        /// </summary>
        private void CreateBCUScript(string sFolderPath, string sBAPFilename, string sScriptFilename, string sRepsetFilename)
        {
            try
            {
                using (StreamWriter w = new StreamWriter(Path.Combine(sFolderPath, sScriptFilename)))
                {
                    w.WriteLine("@echo OFF");
                    w.WriteLine(":: ---------------------------------------------------------------------------");
                    w.WriteLine("@echo   (C) Copyright 2012-2020 Example Systems Ltd.");
                    w.WriteLine(":: ---------------------------------------------------------------------------");
                    w.WriteLine("");
                    w.WriteLine("set _errorCode=0");
                    w.WriteLine("");
                    w.WriteLine("REM Change into the BCU package folder.");
                    w.WriteLine("set _curPath=%~dp0");
                    w.WriteLine("set _bcu={0}", "BIOSConfigUtility.exe");
                    w.WriteLine("");
                    w.WriteLine("REM Call the appropriate utility binary per the current environment.");
                    w.WriteLine("if /I \"%PROCESSOR_ARCHITECTURE%\" EQU \"AMD64\" set _bcu={0}", "BIOSConfigUtility64.exe");
                    w.WriteLine("");
                    w.WriteLine("@echo Calling %_bcu% . . .");
                    w.WriteLine("");
                    w.WriteLine("pushd \"%_curPath%\"");
                    w.WriteLine("");
                    // Without a password file name, the script omits /cpwdfile.
                    if (String.IsNullOrEmpty(sBAPFilename))
                    {
                        w.WriteLine("\"%_bcu%\" /set:{0}", sRepsetFilename);
                    }
                    else
                    {
                        w.WriteLine("\"%_bcu%\" /set:{0} /cpwdfile:\"{1}\"", sRepsetFilename, sBAPFilename);
                    }
                    w.WriteLine("");
                    w.WriteLine("set _errorCode=%ERRORLEVEL%");
                    w.WriteLine("");
                    w.WriteLine("@echo BCU return code=%_errorCode%");
                    w.WriteLine("");
                    w.WriteLine("popd");
                    w.WriteLine("");
                    w.WriteLine("exit /b %_errorCode%");
                }
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                Logger.Default.Error(_lastError);
            }
        }

        /// <summary>
        /// Report callback given to each SolutionCustom; it writes nothing, since CreateReport
        /// builds this step's whole card.
        /// </summary>
        private void CreateReportBIOSSettings(Solution dummy, SolutionsHTMLReport rpt)
        {
        }
    }
}
