/*
 * Decides whether a machine's TPM firmware should be updated and, if so, prepares the update. The
 * constructor reads the current TPM version and picks the highest applicable knowledge base
 * firmware for the target spec version. SetNotes turns that comparison into notes and the
 * UpdateNeeded flag. SetupPackage then registers a custom solution whose DownloadTPM and
 * CreateReportTPM callbacks run later. DownloadTPM fetches tools, firmware binaries and signature
 * files into one folder, checks signatures, and writes a command script. Each download stage
 * writes to the shared LastError, later stages are skipped when it is non-empty, and both report
 * methods read it.
 */
using HPIAResources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;


namespace ImageInfo
{
	class OSMigrationStepUpdateTPM : OSMigrationStep
	{
        /// <summary>
        /// Null means no binaries have been found yet; the FirmwareBinFiles getter reruns
        /// IdentifyTPMFirmwareBinFiles on every read while it stays null.
        /// </summary>
        private string[] m_FirmwareBinFiles;
        /// <summary>
        /// Release URL that the firmware file names are joined to when building download paths;
        /// filled by IdentifyTPMFirmwareBinFiles together with the file list.
        /// </summary>
        private string m_FirmwareBinsURL = string.Empty;

        private const string DOWNLOAD_SUBFOLDER = "TPM";

        /// <summary>
        /// Empty string after a stage succeeds; DownloadTPM resets it before downloading, and each
        /// failing step overwrites it, so the reports show the last failure recorded.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Set only by SetNotes, and true only in its final branch, when a different target
        /// firmware with known binaries exists.
        /// </summary>
        public bool UpdateNeeded { get; private set; }

        /// <summary>
        /// Built as TPM Version, an underscore, then ManufacturerVersion, e.g. "2.0" and "7.63"
        /// give "2.0_7.63"; stays empty if either part is missing.
        /// </summary>
        public string CurrentFirmwareVersion { get; private set; }
        /// <summary>
        /// Null when no loaded knowledge base lists TPM releases, empty when releases exist but
        /// none applies to the target spec version, otherwise the highest matching ToVersion.
        /// </summary>
        public string TargetFirmwareVersion { get; private set; }

        /// <summary>
        /// Filled lazily; can still be null after the lookup if no applicable firmware has a
        /// ToVersion equal to TargetFirmwareVersion.
        /// </summary>
        public string[] FirmwareBinFiles
        {
            get
            {
                if (m_FirmwareBinFiles == null)
                {
                    IdentifyTPMFirmwareBinFiles();
                }
                return m_FirmwareBinFiles;
            }
        }

        /// <summary>
        /// Triggers the same lookup as FirmwareBinFiles whenever the stored URL is null or empty.
        /// </summary>
        public string FirmwareBinsURL
        {
            get
            {
                if (string.IsNullOrEmpty(m_FirmwareBinsURL))
                {
                    IdentifyTPMFirmwareBinFiles();
                }
                return m_FirmwareBinsURL;
            }
        }
                
        public RecommendationsOSMigration OSMigrationRecommendations { get; private set; }
        /// <summary>
        /// Returned by OnPackageClick; stays null unless SetupPackage ran while UpdateNeeded was
        /// true.
        /// </summary>
        public Recommendation TPMRecommendationLink { get; private set; }
        /// <summary>
        /// Non-null only when SetupPackage added the hotfix entry; CreateReportTPM then adds an
        /// extra report row for it.
        /// </summary>
        public Recommendation QFERecommendation { get; private set; }

        public const string TPM_SCRIPT_FILENAME = "TPMScript.cmd";
        public const string TPM_CONFIG_FILENAME = "TPMConfig.exe";
        public const string TPM_WRAPPER_FILENAME = "TPMConfigster.exe";

        public const int TPM_STATUS_INVALID_IMAGE_INFO = 275; // 0x00000113

        public const string QFE_2920188 = @"https://support.microsoft.com/en-us/kb/2920188";
        
        /// <summary>
        /// Set by CreateScript before the file is opened, so it holds the path even if writing then
        /// fails.
        /// </summary>
        public string ScriptFileFullPath { get; private set; }
		
        /// <summary>
        /// Both versions are computed before SetNotes runs, because every branch there reads them;
        /// the defaults assigned first are what SetNotes sees when TPM data is absent.
        /// </summary>
        public OSMigrationStepUpdateTPM()
		{
            m_FirmwareBinFiles = null;
            m_FirmwareBinsURL = string.Empty;
            CurrentFirmwareVersion = string.Empty;
            TargetFirmwareVersion = string.Empty;
            QFERecommendation = null;

            Title = Strings.STEP_TITLE_UPDATE_TPM;
			Package = Strings.NOT_APPLICABLE;

            // Current version
            if (FromTargetInfo.SystemInfo.TPM != null)
            {
                // Both parts are required; with only one, CurrentFirmwareVersion stays empty and
                // SetNotes reports the current version as unavailable.
                if (!string.IsNullOrEmpty(FromTargetInfo.SystemInfo.TPM.Version) && !string.IsNullOrEmpty(FromTargetInfo.SystemInfo.TPM.ManufacturerVersion))
                {
                    CurrentFirmwareVersion = FromTargetInfo.SystemInfo.TPM.Version;
                    CurrentFirmwareVersion += "_" + FromTargetInfo.SystemInfo.TPM.ManufacturerVersion;
                }
            }

            // Target version
            TargetFirmwareVersion = GetLatestFirmwareVersion(ToTpmVersionInfo.Version);

            SetNotes();
		}

        /// <summary>
        /// Scans every firmware entry in every release and keeps the highest ToVersion that is
        /// applicable and starts with the given spec version. The first candidate always wins
        /// because CompareFirmwareVersions ranks the initial null below any string. For spec "2.0",
        /// entries "2.0_7.2" and "2.0_7.63" yield "2.0_7.63", while "1.2_6.40" is ignored.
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
                            CompareFirmwareVersions(firmware.ToVersion, latestFirmwareVersion) > 0 
                        )
                    {
                        latestFirmwareVersion = firmware.ToVersion;
                    }
                }
            }
            // With no match, the result becomes empty if at least one loaded KB has a TPM release
            // list, and stays null if none has one or AllKBs is null; SetNotes treats these as
            // different cases.
            if (latestFirmwareVersion == null)
            {
                if (KnowledgeBase.Instance.AllKBs != null)
                {
                    foreach (KnowledgeBase.KBRoot kb in KnowledgeBase.Instance.AllKBs)
                    {
                        if (kb.KB != null && kb.KB.TPMFirmwareReleases != null)
                        {
                            // Returns an empty string, which is interpreted as a meaningful 
                            // result (no TPM firmware updates exist for the target configuration).
                            latestFirmwareVersion = string.Empty;
                            break;
                        }
                    }
                }
            }

            return latestFirmwareVersion;
        }

        /// <summary>
        /// Splits both strings on dots and underscores and compares piece by piece: numerically
        /// when both pieces parse as long, otherwise as strings. Example: "2.0_7.63" against
        /// "2.0_7.2" gives pieces 2,0,7,63 and 2,0,7,2, so 63 &gt; 2 returns positive. If all
        /// shared pieces tie, the one with more pieces is greater, so "1.2" ranks below "1.2.1".
        /// </summary>
        internal static int CompareFirmwareVersions(string a, string b)
        {
            // string.Compare orders null before any non-null string, so a null b makes any
            // non-null a greater.
            if (a == null || b == null)
            {
                return string.Compare(a, b);
            }
            string[] pa = a.Split('.', '_');
            string[] pb = b.Split('.', '_');
            for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
            {
                long na, nb;
                int c = (long.TryParse(pa[i], out na) && long.TryParse(pb[i], out nb)) ? na.CompareTo(nb) : string.Compare(pa[i], pb[i]);
                if (c != 0)
                {
                    return c;
                }
            }
            return pa.Length.CompareTo(pb.Length);
        }

        /// <summary>
        /// Conditions are checked in order and the first match sets Notes. Only the last branch
        /// marks an update as needed and switches Package to the update package link. Reaching the
        /// FirmwareBinFiles test triggers the lazy bin lookup, so that lookup runs here only when
        /// the two versions differ.
        /// </summary>
        private void SetNotes()
        {
            UpdateNeeded = false;
            IsPackageLink = false;
            bool? bGondorBIOS = FromTargetInfo.IsGondorBIOS();
                       
            // A null IsGondorBIOS result is treated the same as false.
            if (!bGondorBIOS.HasValue || !bGondorBIOS.Value)
            {
                this.Notes = Strings.TPM_NON_GONDOR;
            }
            else if (string.IsNullOrEmpty(this.CurrentFirmwareVersion))
            {
                this.Notes = Strings.TPM_CURRENT_VERSION_UNAVAILABLE;
            }
            else if (this.TargetFirmwareVersion == null)
            {
                this.Notes = Strings.TPM_NO_FIRMWARE;
            }
            else if (this.TargetFirmwareVersion == string.Empty)
            {
                this.Notes = Strings.RECOMMENDATIONS_NONE;
            }
            else if (this.CurrentFirmwareVersion == this.TargetFirmwareVersion)
            {
                // Plain string equality, so the current version counts as up to date only when it
                // has exactly the same text as the knowledge base ToVersion.
                this.Notes = Strings.TPM_UP_TO_DATE;
            }
            else if (this.FirmwareBinFiles == null)
            {
                this.Notes = string.Format(Strings.TPM_FIRMWARE_NOT_AVAILABLE2, TargetFirmwareVersion);
            }
            else
            {
                this.Package = Strings.STEP_PACKAGE_TPM_UPDATE;
                UpdateNeeded = true;
                IsPackageLink = true;
                this.Notes = Strings.STEP_TPM_NOTES;
            }
        }

        /// <summary>
        /// Adds recommendations only when SetNotes decided an update is needed, and returns true
        /// either way. The custom solution carries DownloadTPM and CreateReportTPM as callbacks,
        /// requires a BIOS admin password, and is labelled with the target spec version, e.g. "TPM
        /// 2.0".
        /// </summary>
        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            this.OSMigrationRecommendations = recommendations;

            if (UpdateNeeded)
            {
                SolutionCustom sol = new SolutionCustom(Strings.STEP_PACKAGE_TPM_UPDATE, Strings.SOLUTION_UPDATE_TPM_FW, "TPM "+ToTpmVersionInfo.Version, DownloadTPM, CreateReportTPM);
                sol.BIOSAdminPasswordRequired = true;
                Recommendation recommendation = recommendations.Add(sol, RecommendationCategory.TPM, CompareResultType.OnlyInBase);
                recommendation.Comments = String.Format(Strings.STEP_TO_VERSION_FMT, TargetFirmwareVersion);
                recommendation.Comments += "\n" + Strings.STEP_TPM_NOTES;
                this.TPMRecommendationLink = recommendation;

                // The hotfix entry is added only for a target TPM spec of exactly "2.0" and a
                // target OS partition Id of 0, and its checkbox is hidden.
                if (ToTpmVersionInfo.Version == "2.0" && ToOSPartitionInfo.Id == 0)
                {
                    SolutionMSKB sol2 = new SolutionMSKB("KB2920188", Strings.REC_QFE_FOR_TPM_20_ON_WIN7, QFE_2920188, null, null);
                    this.QFERecommendation = recommendations.Add(sol2, RecommendationCategory.TPM, CompareResultType.OnlyInBase);
                    this.QFERecommendation.CheckBoxVisibility = Recommendation.CheckBoxVisibilityMode.Hidden;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the stored TPM recommendation, which is null when SetupPackage added none.
        /// </summary>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            selectFirstItemInCategory = false;
            return this.TPMRecommendationLink;
        }

        /// <summary>
        /// Stages run in order: tools, then firmware binaries, then password files and the script.
        /// Each later stage runs only if LastError is still empty. All files go into the one
        /// subfolder named by DownloadFolderFormat("TPM").
        /// </summary>
        private void DownloadTPM(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            this.LastError = string.Empty;

            // CreateDirectory also succeeds when the folder already exists, so a repeated download
            // reuses it.
            DirectoryInfo di = Directory.CreateDirectory(Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER)));

            DownloadTPMTools(di.FullName, webDownloadJob);

            if(this.LastError == string.Empty)
            {
                DownloadTPMFirmwareBins(di.FullName, webDownloadJob);
            }

            if(this.LastError == string.Empty)
            {
                string biosAdminPasswordFilename = string.Empty;
                // Password files are copied into the same TPM folder. Use picks the current
                // password file, Set or Change picks the new one, and any other usage leaves the
                // name empty, so the script gets no password argument.
                if (sol.BIOSAdminPassword != null)
                {
                    string tmpFolder = Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER));
                    Logger.Default.WriteLine("Invoking CopyTo() method to copy pwd files to {0}", tmpFolder);
                    sol.BIOSAdminPassword.CopyTo(tmpFolder);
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
        /// Each tool is written to disk first, and its signature is checked through Softpaq after
        /// the stream is closed; a failed check deletes the file, ignoring delete errors. Every
        /// failure overwrites LastError, but the method still goes on to the next tool.
        /// </summary>
        private void DownloadTPMTools(string downloadFolder, WebDownloadJob webDownloadJob)
        {
            string relativeUrl = string.Empty;
            bool bVerificationResult;

            // TPM config
            bVerificationResult = true;
            // FileMode.Create creates or truncates the target before the URL lookup, so the file
            // exists on disk even when no URL is found.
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
            if (bVerificationResult)
            {
                // Runs after the using block so the file is closed before Softpaq opens it.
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

            // TPM config signature
            bVerificationResult = true;
            relativeUrl = string.Empty;
            // The signature file uses the same KB entry as the tool, with the signature extension
            // added to both the local name and the URL.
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

            // TPM wrapper
            bVerificationResult = true;
            relativeUrl = string.Empty;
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
        /// Depends on FirmwareBinFiles and FirmwareBinsURL from IdentifyTPMFirmwareBinFiles. For
        /// each binary it downloads the file, then its signature file, then runs the signature
        /// check. A failed step deletes what was fetched for that file, records LastError, and
        /// moves on to the next file.
        /// </summary>
        private void DownloadTPMFirmwareBins(string downloadFolder, WebDownloadJob webDownloadJob)
        {
            // With no file list there is nothing to fetch, so the same not-available message that
            // SetNotes uses becomes the error.
            if (this.FirmwareBinFiles == null)
            {
                this.LastError = string.Format(Strings.TPM_FIRMWARE_NOT_AVAILABLE2, this.TargetFirmwareVersion);
                return;
            }
            foreach (string fileName in this.FirmwareBinFiles)
            {
                bool bVerificationResult;
                bVerificationResult = true;
                using (FileStream fs = new FileStream(Path.Combine(downloadFolder, fileName), FileMode.Create))
                {
                    // The remote path is the release URL joined with the file name.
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
                    // Get the tpm bin signature
                    using (FileStream fs = new FileStream(Path.Combine(downloadFolder, fileName + WebDownloadJob.DOWNLOAD_FILE_HPSIGN_EXT), FileMode.Create))
                    {
                        string relativePath = Path.Combine(FirmwareBinsURL, fileName + WebDownloadJob.DOWNLOAD_FILE_HPSIGN_EXT);
                        if (!webDownloadJob.Download(relativePath, fs))
                        {
                            this.LastError = string.Format("Failed to download TPM Firmware signature.  Relative path: {0}", relativePath);
                            Logger.Default.Error(this.LastError);
                            bVerificationResult = false;

                            // The binary is removed because its signature file could not be
                            // fetched.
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
                    // Verify the tpm bin contents with the hpsign
                    string relativePath = Path.Combine(FirmwareBinsURL, fileName);
                    // Checks the downloaded binary by its local path; on failure both the binary
                    // and its signature file are deleted.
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
        /// Collects binaries from every applicable firmware entry, across all releases, whose
        /// ToVersion equals TargetFirmwareVersion exactly. File lists are concatenated in scan
        /// order, but the URL is overwritten, so it ends as the URL of the last matching release.
        /// With no match, both fields are left unchanged.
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
        /// Writes TPMScript.cmd into the download folder. With no binaries the file is created
        /// empty. With binaries, the wrapper command is written only if the first file name is
        /// non-empty, but the ERRORLEVEL line is written either way. Any exception is caught and
        /// its message stored in LastError.
        /// </summary>
        private void CreateScript(string sFolderPath, string sBAPFilename)
        {
            // Write the TPMScript.cmd file...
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
                            // The wrapper gets "TPM" plus the target spec version as its argument,
                            // e.g. "TPM2.0", followed by the quoted password file name when one
                            // was chosen.
                            string sCommandLine = string.Format("{0} {1}",TPM_WRAPPER_FILENAME,DOWNLOAD_SUBFOLDER + ToTpmVersionInfo.Version);
                            if (!string.IsNullOrEmpty(sBAPFilename))
                            {
                                sCommandLine += string.Format(" \"{0}\"", sBAPFilename);
                            }
                            sw.WriteLine(sCommandLine);
                        }
                        // Batch check that prints the wrapper's exit code when it is 1 or higher.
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
        /// Report callback for the custom solution. A non-empty LastError yields a single error
        /// row. Otherwise it writes a row linking the script by its path relative to the report,
        /// plus a hotfix row when QFERecommendation exists. The counter i is passed by reference to
        /// each TableRowStart call.
        /// </summary>
        private void CreateReportTPM(Solution sol, SolutionsHTMLReport rpt)
        {
            int i = 0;

            if (!string.IsNullOrEmpty(LastError))
            {
                rpt.StartTable(
                    new string[] 
                    {
                        Strings.SOLUTION,
                        Strings.LIST_HDR_DESCRIPTION,
                        Strings.ERROR 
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
                        Strings.SOLUTION,
                        Strings.LIST_HDR_DESCRIPTION,
                        Strings.NOTES
                    },
                    false // runInPowerShell plays no role for solutions
                    );

                rpt.TableRowStart(ref i);
                rpt.TableCellStart();
                // Relative path matching the folder and file name that DownloadTPM and
                // CreateScript write to.
                string scriptPath = DownloadFolderFormat(DOWNLOAD_SUBFOLDER) + "\\" + TPM_SCRIPT_FILENAME;
                rpt.WriteLink(Strings.TPM_SCRIPT, scriptPath);
                rpt.TableCellEnd();
                rpt.TableCell(sol.Info.Name);
                rpt.TableCell(Strings.TPM_SCRIPT_DESCRIPTION);
                rpt.TableRowEnd();

                if (this.QFERecommendation != null)
                {
                    rpt.TableRowStart(ref i);
                    rpt.TableCellStart();
                    rpt.WriteLink("KB 2920188", @"https://support.microsoft.com/en-us/kb/2920188");
                    rpt.TableCellEnd();
                    rpt.TableCell("Microsoft Hotfix");
                    rpt.TableCell(Strings.REC_QFE_FOR_TPM_20_ON_WIN7);
                    rpt.TableRowEnd();
                }

                rpt.EndTable();
            }
        }

        /// <summary>
        /// Reads the TPM list with the dictionary indexer, which throws if the TPM key is absent.
        /// An empty list gives a card saying nothing was downloaded. Otherwise the card's status is
        /// error or good depending on LastError, followed by the notes and the downloaded-solution
        /// lists.
        /// </summary>
        override public void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            List<SolutionSoftpaq> sols = successfulSoftpaqs[RecommendationCategory.TPM];

            if (sols.Count == 0)
            {
                rpt.StartCard(ReportTitleFormat(), Strings.NO_RECOMMENDATIONS_DOWNLOADED, false);
                rpt.EndCard();
            }
            else
            {
                bool bWasError = !string.IsNullOrEmpty(this.LastError);
                rpt.StartCard(ReportTitleFormat(), "", true, true,
                    bWasError ? ReportHTML.ITEM_ERROR : ReportHTML.ITEM_GOOD);

                rpt.WriteParagraph(Strings.STEP_UPDATE_TPM_REPORT_NOTES_P1);
                rpt.WriteParagraph(Strings.STEP_UPDATE_TPM_REPORT_NOTES_P2);
          
                rpt.DownloadedCustomSolutions(sols);
                rpt.SuccessfullyDownloadedSolutions(sols, Solutions.JobOperation.DownloadAndExtract);
                rpt.EndCard();
            }
        }
	}
}
