/*
 * Plans the TPM firmware step of an OS migration. The constructor reads the target's current TPM
 * firmware, picks the newest applicable knowledge-base firmware for the destination TPM spec
 * version, and SetNotes turns the outcome into notes and an UpdateNeeded flag. Only when an update
 * is needed does SetupPackage add a custom solution, plus a hotfix recommendation in one TPM 2.0
 * case. Running that solution calls DownloadTPM, which fetches tools, firmware binaries and
 * signature files into one subfolder, verifies them and writes a batch script; CreateReportTPM and
 * CreateReport then describe the result. LastError is the state shared along this path: each
 * download stage runs only while it is empty, and both reports choose their layout from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImageInfo.ViewModel
{
    internal class OsMigrationStepUpdateTpmViewModel : OsMigrationStepViewModel
    {
        /// <summary>
        /// This stays null until IdentifyTPMFirmwareBinFiles finds a firmware matching the target
        /// version, and it remains null when none matches, which SetNotes and the download treat as
        /// firmware not available.
        /// </summary>
        private string[] m_FirmwareBinFiles;
        /// <summary>
        /// Set by the same search as the bin files; when several releases match, the last one's URL
        /// is kept.
        /// </summary>
        private string m_FirmwareBinsURL = string.Empty;

        /// <summary>
        /// Used as the download subfolder name and also prefixed to the spec version to form the
        /// wrapper's argument, for example TPM2.0.
        /// </summary>
        private const string DOWNLOAD_SUBFOLDER = "TPM";

        public string LastError { get; private set; }

        public bool UpdateNeeded { get; private set; }

        public string CurrentFirmwareVersion { get; private set; }
        public string TargetFirmwareVersion { get; private set; }

        public string[] FirmwareBinFiles
        {
            get
            {
                // The first read runs the search; while no match exists, each later read searches
                // again.
                if (m_FirmwareBinFiles == null)
                {
                    IdentifyTPMFirmwareBinFiles();
                }
                return m_FirmwareBinFiles;
            }
        }

        public string FirmwareBinsURL
        {
            get
            {
                // The search runs whenever the URL is still empty, whether or not the bin files
                // have already been loaded.
                if (string.IsNullOrEmpty(m_FirmwareBinsURL))
                {
                    IdentifyTPMFirmwareBinFiles();
                }
                return m_FirmwareBinsURL;
            }
        }

        public RecommendationsOSMigration OSMigrationRecommendations { get; private set; }
        public Recommendation TPMRecommendationLink { get; private set; }
        public Recommendation QFERecommendation { get; private set; }

        public const string TPM_SCRIPT_FILENAME = "TPMScript.cmd";
        public const string TPM_CONFIG_FILENAME = "TPMConfig.exe";
        public const string TPM_WRAPPER_FILENAME = "TPMConfigster.exe";

        public const int TPM_STATUS_INVALID_IMAGE_INFO = 275; // 0x00000113

        public const string QFE_2920188 = @"https://support.microsoft.com/en-us/kb/2920188";

        public string ScriptFileFullPath { get; private set; }

        public OsMigrationStepUpdateTpmViewModel()
        {
            m_FirmwareBinFiles = null;
            m_FirmwareBinsURL = string.Empty;
            CurrentFirmwareVersion = string.Empty;
            TargetFirmwareVersion = string.Empty;
            QFERecommendation = null;

            Title = HPIAResources.Strings.STEP_TITLE_UPDATE_TPM;
            Package = HPIAResources.Strings.NOT_APPLICABLE;

            // The current version is set only when both the spec version and the manufacturer
            // version are known, joined with an underscore (2.0 and 7.2 give 2.0_7.2), so SetNotes
            // can compare it with a firmware ToVersion by string equality.
            if (OsMigrationSrv.FromTargetInfo.SystemInfo.TPM != null)
            {
                if (!string.IsNullOrEmpty(OsMigrationSrv.FromTargetInfo.SystemInfo.TPM.Version) && !string.IsNullOrEmpty(OsMigrationSrv.FromTargetInfo.SystemInfo.TPM.ManufacturerVersion))
                {
                    CurrentFirmwareVersion = OsMigrationSrv.FromTargetInfo.SystemInfo.TPM.Version;
                    CurrentFirmwareVersion += "_" + OsMigrationSrv.FromTargetInfo.SystemInfo.TPM.ManufacturerVersion;
                }
            }

            // This must be computed before SetNotes reads it: null means no knowledge base lists
            // TPM firmware, while empty means some do but none applies.
            TargetFirmwareVersion = GetLatestFirmwareVersion(OsMigrationSrv.ToTpmVersionInfo.Version);

            SetNotes();
        }

        /// <summary>
        /// Every firmware of every release is scanned, keeping the greatest ToVersion, by
        /// CompareFirmwareVersions, among those that are applicable and start with the spec
        /// version; spec 2.0 accepts 2.0_7.62 but not 1.2_5.81. The first candidate is compared
        /// against null.
        /// </summary>
        private string GetLatestFirmwareVersion(string sSpecVersion)
        {
            string latestFirmwareVersion = null;

            foreach (KnowledgeBase.KBTPMFirmwareRelease release in KnowledgeBase.Items.TPMFirmwareReleases)
            {
                foreach (KnowledgeBase.KBTPMFirmware firmware in release.TPMFirmwares)
                {
                    if (
                            KnowledgeBase.Instance.IsApplicable(firmware)
                            &&
                            firmware.ToVersion.StartsWith(sSpecVersion)
                            &&
                            OSMigrationStepUpdateTPM.CompareFirmwareVersions(firmware.ToVersion, latestFirmwareVersion) > 0
                        )
                    {
                        latestFirmwareVersion = firmware.ToVersion;
                    }
                }
            }
            // With no candidate, the result becomes empty rather than null when any loaded
            // knowledge base carries TPM firmware releases, which SetNotes reports as no
            // recommendation instead of no firmware.
            if (latestFirmwareVersion == null)
            {
                if (KnowledgeBase.Instance.AllKBs != null)
                {
                    foreach (KnowledgeBase.KBRoot kb in KnowledgeBase.Instance.AllKBs)
                    {
                        if (kb.KB != null && kb.KB.TPMFirmwareReleases != null)
                        {
                            latestFirmwareVersion = string.Empty;
                            break;
                        }
                    }
                }
            }

            return latestFirmwareVersion;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins: BIOS not numbered or unknown,
        /// current version unknown, no firmware in any knowledge base, none applicable, already
        /// current, bins not found. Only when all pass is the step marked as needing an update,
        /// with a package link.
        /// </summary>
        private void SetNotes()
        {
            UpdateNeeded = false;
            IsPackageLink = false;
            bool? bGondorBIOS = OsMigrationSrv.FromTargetInfo.IsGondorBIOS();

            // IsGondorBIOS is null when nothing follows "Ver." in the BIOS version, and false when
            // that text starts with a non-digit; both cases end here.
            if (!bGondorBIOS.HasValue || !bGondorBIOS.Value)
            {
                this.Notes = HPIAResources.Strings.TPM_NON_GONDOR;
            }
            else if (string.IsNullOrEmpty(this.CurrentFirmwareVersion))
            {
                this.Notes = HPIAResources.Strings.TPM_CURRENT_VERSION_UNAVAILABLE;
            }
            else if (this.TargetFirmwareVersion == null)
            {
                this.Notes = HPIAResources.Strings.TPM_NO_FIRMWARE;
            }
            else if (this.TargetFirmwareVersion == string.Empty)
            {
                this.Notes = HPIAResources.Strings.RECOMMENDATIONS_NONE;
            }
            else if (this.CurrentFirmwareVersion == this.TargetFirmwareVersion)
            {
                this.Notes = HPIAResources.Strings.TPM_UP_TO_DATE;
            }
            else if (this.FirmwareBinFiles == null)
            {
                this.Notes = string.Format(HPIAResources.Strings.TPM_FIRMWARE_NOT_AVAILABLE2, TargetFirmwareVersion);
            }
            else
            {
                this.Package = HPIAResources.Strings.STEP_PACKAGE_TPM_UPDATE;
                UpdateNeeded = true;
                IsPackageLink = true;
                this.Notes = HPIAResources.Strings.STEP_TPM_NOTES;
            }
        }

        /// <summary>
        /// The recommendations list is recorded even when no update is needed. The solution carries
        /// DownloadTPM and CreateReportTPM as its download and report callbacks and requires a BIOS
        /// administrator password.
        /// </summary>
        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            this.OSMigrationRecommendations = recommendations;

            if (UpdateNeeded)
            {
                SolutionCustom sol = new SolutionCustom(HPIAResources.Strings.STEP_PACKAGE_TPM_UPDATE, HPIAResources.Strings.SOLUTION_UPDATE_TPM_FW, "TPM "+OsMigrationSrv.ToTpmVersionInfo.Version, DownloadTPM, CreateReportTPM);
                sol.BIOSAdminPasswordRequired = true;
                // Category TPM is the key CreateReport later reads from successfulSoftpaqs, and
                // the recommendation is kept for OnPackageClick.
                Recommendation recommendation = recommendations.Add(sol, RecommendationCategory.TPM, CompareResultType.OnlyInBase);
                recommendation.Comments = String.Format(HPIAResources.Strings.STEP_TO_VERSION_FMT, TargetFirmwareVersion);
                recommendation.Comments += "\n" + HPIAResources.Strings.STEP_TPM_NOTES;
                this.TPMRecommendationLink = recommendation;

                // The hotfix is added only for a TPM 2.0 destination whose partition info has Id
                // 0, and its checkbox is hidden.
                if (OsMigrationSrv.ToTpmVersionInfo.Version == "2.0" && OsMigrationSrv.ToOSPartitionInfo.Id == 0)
                {
                    SolutionMSKB sol2 = new SolutionMSKB("KB2920188", HPIAResources.Strings.REC_QFE_FOR_TPM_20_ON_WIN7, QFE_2920188, null, null);
                    this.QFERecommendation = recommendations.Add(sol2, RecommendationCategory.TPM, CompareResultType.OnlyInBase);
                    this.QFERecommendation.CheckBoxVisibility = Recommendation.CheckBoxVisibilityMode.Hidden;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null when SetupPackage added nothing, and never asks for the category's first
        /// item to be selected.
        /// </summary>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            selectFirstItemInCategory = false;
            return this.TPMRecommendationLink;
        }

        /// <summary>
        /// Stages run in order, and each later stage runs only while LastError is still empty, so a
        /// failed tool download skips the firmware and the script. The script receives the password
        /// file name that matches the password's usage, or null when no password was given.
        /// </summary>
        private void DownloadTPM(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            this.LastError = string.Empty;

            // The full path of this folder is passed to every stage; creating it also succeeds
            // when it already exists.
            DirectoryInfo di = Directory.CreateDirectory(Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)));

            DownloadTPMTools(di.FullName, webDownloadJob);

            if(this.LastError == string.Empty)
            {
                DownloadTPMFirmwareBins(di.FullName, webDownloadJob);
            }

            if(this.LastError == string.Empty)
            {
                string biosAdminPasswordFilename = string.Empty;
                if (sol.BIOSAdminPassword != null)
                {
                    // This path is rebuilt from the same parts as di, so the password files land
                    // beside the tools.
                    string tmpFolder = Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER));
                    Logger.Default.WriteLine("Invoking CopyTo() method to copy pwd files to {0}", tmpFolder);
                    sol.BIOSAdminPassword.CopyTo(tmpFolder);
                    // Use passes the current password file and Set or Change pass the new one; any
                    // other usage leaves the name empty, which CreateScript omits just as it omits
                    // null.
                    if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Use)
                    {
                        biosAdminPasswordFilename = sol.BIOSAdminPassword.CurrentPwdFileName;
                    }
                    else if (sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Set || sol.BIOSAdminPassword.For == PasswordBIOSAdmin.Usage.Change)
                    {
                        biosAdminPasswordFilename = sol.BIOSAdminPassword.NewPwdFileName;
                    }
                }
                else
                {
                    biosAdminPasswordFilename = null;
                }

                CreateScript(di.FullName, biosAdminPasswordFilename);
            }
        }

        /// <summary>
        /// Fetches the configuration tool, its signature file and the wrapper tool, each by a
        /// relative path from the knowledge base's download map. A tool whose signature check fails
        /// is deleted. Each failure only sets LastError and the method continues, so the message of
        /// the last failing step is the one kept.
        /// </summary>
        private void DownloadTPMTools(string downloadFolder, WebDownloadJob webDownloadJob)
        {
            string relativeUrl = string.Empty;
            bool bVerificationResult;

            bVerificationResult = true;
            // FileMode.Create empties any file left from an earlier run, and the using block
            // closes the stream before Softpaq opens the file.
            using (FileStream fs = new FileStream(Path.Combine(downloadFolder, TPM_CONFIG_FILENAME), FileMode.Create))
            {
                KnowledgeBase.DownloadPathURLMap.TryGetValue("TPMConfig", out relativeUrl);

                if (string.IsNullOrEmpty(relativeUrl))
                {
                    this.LastError = "No path for 'TPMConfig' found in KB";
                    Logger.Default.Error(this.LastError);
                    bVerificationResult = false;
                }
                else
                {
                    if (!webDownloadJob.Download(relativeUrl, fs))
                    {
                        this.LastError = string.Format("Failed to download TPMConfig tool.  Relative path: {0}", relativeUrl);
                        Logger.Default.Error(this.LastError);
                        bVerificationResult = false;
                    }
                }
            }
            // The signature check runs only when a path was found and the download succeeded;
            // delete errors are swallowed so the remaining downloads still run.
            if (bVerificationResult)
            {
                Softpaq sp = new Softpaq(Path.Combine(downloadFolder, TPM_CONFIG_FILENAME));
                if (!sp.IsSignedByHP)
                {
                    this.LastError = string.Format("TPMConfig tool signature verification failed.  Relative path: {0}", relativeUrl);
                    Logger.Default.Error(this.LastError);
                    try
                    {
                        File.Delete(sp.FileInfo.FullName);
                    }
                    catch { }
                }
            }

            // The signature file comes from the tool's relative path with the signature extension
            // appended, and no check follows it here.
            bVerificationResult = true;
            relativeUrl = string.Empty;
            using (FileStream fs = new FileStream(Path.Combine(downloadFolder, TPM_CONFIG_FILENAME + WebDownloadJob.DOWNLOAD_FILE_HPSIGN_EXT), FileMode.Create))
            {
                KnowledgeBase.DownloadPathURLMap.TryGetValue("TPMConfig", out relativeUrl);

                if (string.IsNullOrEmpty(relativeUrl))
                {
                    this.LastError = "No path for 'TPMConfig' found in KB";
                    Logger.Default.Error(this.LastError);
                }
                else
                {
                    relativeUrl += WebDownloadJob.DOWNLOAD_FILE_HPSIGN_EXT;
                    if (!webDownloadJob.Download(relativeUrl, fs))
                    {
                        this.LastError = string.Format("Failed to download TPMConfig tool.  Relative path: {0}", relativeUrl);
                        Logger.Default.Error(this.LastError);
                    }
                }
            }

            bVerificationResult = true;
            relativeUrl = string.Empty;
            // The wrapper has its own map key and gets the same download-then-check sequence as
            // the configuration tool.
            using (FileStream fs = new FileStream(Path.Combine(downloadFolder, TPM_WRAPPER_FILENAME), FileMode.Create))
            {
                KnowledgeBase.DownloadPathURLMap.TryGetValue("TPMWrapper", out relativeUrl);
                if (string.IsNullOrEmpty(relativeUrl))
                {
                    this.LastError = "No path for 'TPMWrapper' found in KB";
                    Logger.Default.Error(this.LastError);
                    bVerificationResult = false;
                }
                else
                {
                    if (!webDownloadJob.Download(relativeUrl, fs))
                    {
                        this.LastError = string.Format("Failed to download TPM wrapper tool.  Relative path: {0}", relativeUrl);
                        Logger.Default.Error(this.LastError);
                        bVerificationResult = false;
                    }
                }
            }
            if (bVerificationResult)
            {
                Softpaq sp = new Softpaq(Path.Combine(downloadFolder, TPM_WRAPPER_FILENAME));
                if (!sp.IsSignedByHP)
                {
                    this.LastError = string.Format("TPMConfigster tool signature verification failed.  Relative path: {0}", relativeUrl);
                    Logger.Default.Error(this.LastError);
                    try
                    {
                        File.Delete(sp.FileInfo.FullName);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// For each bin file, this downloads the bin, then its signature file, then verifies the
        /// bin against it. A failed signature download deletes the bin, and a failed verification
        /// deletes both files. Each failure sets LastError and moves on to the next file.
        /// </summary>
        private void DownloadTPMFirmwareBins(string downloadFolder, WebDownloadJob webDownloadJob)
        {
            // With no matching firmware, the stage ends with the not-available message naming the
            // target version.
            if (this.FirmwareBinFiles == null)
            {
                this.LastError = string.Format(HPIAResources.Strings.TPM_FIRMWARE_NOT_AVAILABLE2, this.TargetFirmwareVersion);
                return;
            }
            foreach (string fileName in this.FirmwareBinFiles)
            {
                bool bVerificationResult;
                bVerificationResult = true;
                using (FileStream fs = new FileStream(Path.Combine(downloadFolder, fileName), FileMode.Create))
                {
                    // Each relative path is the release URL joined to the file name with
                    // Path.Combine.
                    string relativePath = Path.Combine(FirmwareBinsURL, fileName);
                    if (!webDownloadJob.Download(relativePath, fs))
                    {
                        this.LastError = string.Format("Failed to download TPM Firmware.  Relative path: {0}", relativePath);
                        Logger.Default.Error(this.LastError);
                        bVerificationResult = false;
                    }
                }
                if (bVerificationResult)
                {
                    using (FileStream fs = new FileStream(Path.Combine(downloadFolder, fileName + WebDownloadJob.DOWNLOAD_FILE_HPSIGN_EXT), FileMode.Create))
                    {
                        string relativePath = Path.Combine(FirmwareBinsURL, fileName + WebDownloadJob.DOWNLOAD_FILE_HPSIGN_EXT);
                        if (!webDownloadJob.Download(relativePath, fs))
                        {
                            this.LastError = string.Format("Failed to download TPM Firmware signature.  Relative path: {0}", relativePath);
                            Logger.Default.Error(this.LastError);
                            bVerificationResult = false;

                            try
                            {
                                File.Delete(Path.Combine(downloadFolder, fileName));
                            }
                            catch { }
                        }
                    }
                }
                if (bVerificationResult)
                {
                    string relativePath = Path.Combine(FirmwareBinsURL, fileName);
                    if (!WebDownloadJob.VerifyWithHPExternalSignature(Path.Combine(downloadFolder, fileName)))
                    {
                        this.LastError = string.Format("TPM Firmware signature failed.  Relative path: {0}", relativePath);
                        Logger.Default.Error(this.LastError);
                        try
                        {
                            File.Delete(Path.Combine(downloadFolder, fileName));
                            File.Delete(Path.Combine(downloadFolder, fileName + WebDownloadJob.DOWNLOAD_FILE_HPSIGN_EXT));
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the bins of every applicable firmware whose ToVersion equals
        /// TargetFirmwareVersion exactly, concatenating them across matches: two matches with bins
        /// {a} and {b} give {a, b} and the URL of the last match. With no match, both fields keep
        /// their values.
        /// </summary>
        private void IdentifyTPMFirmwareBinFiles()
        {
            foreach (KnowledgeBase.KBTPMFirmwareRelease release in KnowledgeBase.Items.TPMFirmwareReleases)
            {
                foreach (KnowledgeBase.KBTPMFirmware firmware in release.TPMFirmwares)
                {
                    if (KnowledgeBase.Instance.IsApplicable(firmware)
                        && firmware.ToVersion == this.TargetFirmwareVersion
                        )
                    {
                        this.m_FirmwareBinsURL = release.URL;
                        if (m_FirmwareBinFiles == null)
                        {
                            m_FirmwareBinFiles = firmware.BinFiles;
                        }
                        else
                        {
                             m_FirmwareBinFiles = m_FirmwareBinFiles.Concat(firmware.BinFiles).ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a batch file that runs the wrapper with the subfolder-plus-version argument and,
        /// when given, the quoted password file name. An empty first bin entry leaves out the
        /// header and command lines, and no bins at all leaves the file empty. Any exception is
        /// caught into LastError.
        /// </summary>
        private void CreateScript(string sFolderPath, string sBAPFilename)
        {
            try
            {
                this.ScriptFileFullPath = Path.Combine(sFolderPath, TPM_SCRIPT_FILENAME);
                using (StreamWriter sw = new StreamWriter(this.ScriptFileFullPath))
                {
                    if (this.FirmwareBinFiles != null && this.FirmwareBinFiles.Length > 0)
                    {
                        if (!string.IsNullOrEmpty(this.FirmwareBinFiles[0]))
                        {
                            sw.WriteLine("@echo OFF");
                            sw.WriteLine(":: ---------------------------------------------------------------------------");
                            sw.WriteLine("@echo   (C) Copyright 2012-2018 Sample Vendor Inc.");
                            sw.WriteLine(":: ---------------------------------------------------------------------------");
                            string sCommandLine = string.Format("{0} {1}",TPM_WRAPPER_FILENAME,DOWNLOAD_SUBFOLDER + OsMigrationSrv.ToTpmVersionInfo.Version);
                            if (!string.IsNullOrEmpty(sBAPFilename))
                            {
                                sCommandLine += string.Format(" \"{0}\"", sBAPFilename);
                            }
                            sw.WriteLine(sCommandLine);
                        }
                        // This line is written whenever bins exist and prints the wrapper's name
                        // with any non-zero exit code.
                        sw.WriteLine("if ERRORLEVEL 1 echo {0} failed with exit code %ERRORLEVEL%", TPM_WRAPPER_FILENAME);
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }

        /// <summary>
        /// When LastError is set, the table has one error row naming the solution. Otherwise it
        /// links the script and, if a hotfix was recommended, adds a row linking the hotfix.
        /// </summary>
        private void CreateReportTPM(Solution sol, SolutionsHTMLReport rpt)
        {
            int i = 0;

            if (!string.IsNullOrEmpty(LastError))
            {
                rpt.StartTable(
                    new string[]
                    {
                        HPIAResources.Strings.SOLUTION,
                        HPIAResources.Strings.LIST_HDR_DESCRIPTION,
                        HPIAResources.Strings.ERROR
                    },
                    false // runInPowerShell plays no role for solutions
                    );
                rpt.TableRowStart(ref i);
                rpt.TableCell("[Error]", false);
                rpt.TableCell(sol.Info.Name);
                rpt.TableCell(LastError);
                rpt.TableRowEnd();
                rpt.EndTable();
            }
            else
            {
                rpt.StartTable(
                    new string[]
                    {
                        HPIAResources.Strings.SOLUTION,
                        HPIAResources.Strings.LIST_HDR_DESCRIPTION,
                        HPIAResources.Strings.NOTES
                    },
                    false // runInPowerShell plays no role for solutions
                    );

                rpt.TableRowStart(ref i);
                rpt.TableCellStart();
                // The link is built from the same subfolder name DownloadTPM used, relative to the
                // download folder rather than an absolute path.
                string scriptPath = DownloadFolderFormat(DOWNLOAD_SUBFOLDER) + "\\" + TPM_SCRIPT_FILENAME;
                rpt.WriteLink(HPIAResources.Strings.TPM_SCRIPT, scriptPath);
                rpt.TableCellEnd();
                rpt.TableCell(sol.Info.Name);
                rpt.TableCell(HPIAResources.Strings.TPM_SCRIPT_DESCRIPTION);
                rpt.TableRowEnd();

                if (this.QFERecommendation != null)
                {
                    rpt.TableRowStart(ref i);
                    rpt.TableCellStart();
                    rpt.WriteLink("KB 2920188", @"https://support.microsoft.com/en-us/kb/2920188");
                    rpt.TableCellEnd();
                    rpt.TableCell("Microsoft Hotfix");
                    rpt.TableCell(HPIAResources.Strings.REC_QFE_FOR_TPM_20_ON_WIN7);
                    rpt.TableRowEnd();
                }

                rpt.EndTable();
            }
        }

        /// <summary>
        /// Indexing successfulSoftpaqs by TPM throws KeyNotFoundException when that key is absent.
        /// An empty list yields a card saying nothing was downloaded; otherwise the card's status
        /// icon follows LastError.
        /// </summary>
        override public void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            List<SolutionSoftpaq> sols = successfulSoftpaqs[RecommendationCategory.TPM];

            if (sols.Count == 0)
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED, false);
                rpt.EndCard();
            }
            else
            {
                bool bWasError = !string.IsNullOrEmpty(this.LastError);
                rpt.StartCard(ReportTitleFormat(), "", true, true,
                    bWasError ? ReportHTML.ITEM_ERROR : ReportHTML.ITEM_GOOD);

                rpt.WriteParagraph(HPIAResources.Strings.STEP_UPDATE_TPM_REPORT_NOTES_P1);
                rpt.WriteParagraph(HPIAResources.Strings.STEP_UPDATE_TPM_REPORT_NOTES_P2);

                rpt.DownloadedCustomSolutions(sols);
                rpt.SuccessfullyDownloadedSolutions(sols, Solutions.JobOperation.DownloadAndExtract);
                rpt.EndCard();
            }
        }
    }
}
