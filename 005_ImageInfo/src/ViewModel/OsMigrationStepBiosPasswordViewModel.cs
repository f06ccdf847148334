using System;
using System.Collections.Generic;
using System.IO;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// OsMigrationStepBiosPasswordViewModel handles the OS Migration BIOS password setup.
    /// </summary>
    public class OsMigrationStepBiosPasswordViewModel : OsMigrationStepViewModel
    {
        #region Members

        /// <summary>
        /// Shared download subfolder name.
        /// </summary>
        const string DOWNLOAD_SUBFOLDER = "BIOSSetupPassword";

        /// <summary>
        /// Micro-script to be generated to make the 'current' BIOS password set/change.
        /// </summary>
        public const string BCU_SCRIPT_FILENAME = "BCUPasswordScript.cmd";

        /// <summary>
        /// Any recorded error.
        /// </summary>
        private string _lastError;

        /// <summary>
        /// Current BIOS password package link in effect at run-time.
        /// </summary>
        public string BCUScriptFullPath { get; private set; }

        /// <summary>
        /// Current BIOS password recommendation link in effect at run-time.
        /// </summary>
        public Recommendation PackageLinkRecommendation { get; private set; }

        /// <summary>
        /// Current BIOS password recommendation.
        /// </summary>
        public Recommendation CurrentPasswordRecommendation { get; private set; }

        /// <summary>
        /// New BIOS password recommendation.
        /// </summary>
        public Recommendation NewPasswordRecommendation { get; private set; }

        /// <summary>
        /// Configured 'Admin' password usage.
        /// </summary>
        public static PasswordBIOSAdmin.Usage BiosAdminPasswordUsage { get; private set; }

        /// <summary>
        /// Our BIOS Config Utility instance.
        /// </summary>
        private readonly BIOSConfigUtility bcu = BIOSConfigUtility.Instance;

        #endregion // Members


        #region Constructor

        /// <summary>
        /// Constructor for <see cref="OsMigrationStepBiosPasswordViewModel" />
        /// </summary>
        public OsMigrationStepBiosPasswordViewModel()
        {
            // Package is shown as a link, so the package column label is collapsed and the link is
            // visible.
            Title = HPIAResources.Strings.BIOS_PASSWORD;
            Package = HPIAResources.Strings.STEP_PACKAGE_BIOS_PASSWORD;
            Notes = HPIAResources.Strings.STEP_NOTES_BIOS_PASSWORD;
            IsPackageLink = true;

            // This is a static property, so constructing a new instance resets the usage shared by
            // every instance to None until the selection handler runs again.
            BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.None;
        }

        #endregion // Constructor


        #region Setup

        /// <summary>
        /// Requests recommendation as part of OS Migration package.
        /// </summary>
        /// <param name="recommendations">Global recommendations context.</param>
        /// <remarks>
        /// Two (2) "solutions" are added to the list.  One for the current password
        /// and one for the change password.  Depends on current password status
        /// which will add one as "Certified" (green-checked), and the other
        /// as "Not Recommended" (orange-circled).  If not currently
        /// password protected, will return the opposite.  This jargon is the usual
        /// way our recommendations, with checkboxes, are supposed to be set.
        /// </remarks>
        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            // A current password counts only when the security center reports it as both available
            // and set. The two recommendations below get opposite priorities based on this flag.
            bool foundPasswordWithUserPermission = OsMigrationSrv.FromTargetInfo.SecurityCenter.IsBIOSSetupPasswordAvailable &&
                                                   OsMigrationSrv.FromTargetInfo.SecurityCenter.IsBIOSSetupPasswordSet;

            SolutionCustom sol = new SolutionCustom(HPIAResources.Strings.STEP_PACKAGE_BIOS_PASSWORD,
                                                    HPIAResources.Strings.SOLUTION_CURRENT_PASSWORD_NAME,
                                                    HPIAResources.Strings.NOT_APPLICABLE,
                                                    DownloadBiosPassword,
                                                    BiosPwCreateReport);

            // When a password exists, "current password" gets priority 1 and "new password" gets
            // priority 3. Without a password, the priorities are swapped.
            CurrentPasswordRecommendation = recommendations.Add(sol,
                                                                RecommendationCategory.BIOSPassword,
                                                                foundPasswordWithUserPermission ? CompareResultType.EqualSecPriority1 : CompareResultType.NotAvailableSecPriority3);
            // This flag is set after Add returns, so it relies on Add keeping this same solution
            // object instead of a copy.
            sol.BIOSAdminPasswordRequired = true;

            SolutionCustom psol = new SolutionCustom(HPIAResources.Strings.STEP_PACKAGE_BIOS_PASSWORD,
                                                     HPIAResources.Strings.SOLUTION_NEW_PASSWORD_NAME,
                                                     HPIAResources.Strings.NOT_APPLICABLE,
                                                     DownloadBiosPassword,
                                                     BiosPwCreateReport);

            NewPasswordRecommendation = recommendations.Add(psol,
                                                            RecommendationCategory.BIOSPassword,
                                                            foundPasswordWithUserPermission ? CompareResultType.NotAvailableSecPriority3 : CompareResultType.EqualSecPriority1);
            psol.BIOSAdminPasswordRequired = true;

            // This helps us toggle with current settings
            recommendations.CheckedUnchecked += RecommendationsCheckedUnchecked;

            // The package link follows whichever recommendation got priority 1. If a password
            // exists, that is "current"; otherwise it is "new".
            if (foundPasswordWithUserPermission)
            {
                CurrentPasswordRecommendation.Comments = HPIAResources.Strings.SOLUTION_CURRENT_PASSWORD_SET_COMMENTS;
                NewPasswordRecommendation.Comments = HPIAResources.Strings.SOLUTION_CHANGE_PASSWORD_COMMENTS;

                // Package link
                PackageLinkRecommendation = CurrentPasswordRecommendation;
            }
            else
            {
                CurrentPasswordRecommendation.Comments = HPIAResources.Strings.SOLUTION_CURRENT_PASSWORD_NOT_SET_COMMENTS;
                NewPasswordRecommendation.Comments = HPIAResources.Strings.SOLUTION_NEW_PASSWORD_COMMENTS;

                // Package link
                PackageLinkRecommendation = NewPasswordRecommendation;
            }
            // This step is always applicable.
            return true;
        }

        #endregion // Setup


        #region Downloader

        /// <summary>
        /// Prepares BIOS password for OS Migration.
        /// </summary>
        /// <param name="sol">Solution, to use, its password object actually.</param>
        /// <param name="downloadFolder">Random 'temp' download folder</param>
        /// <param name="isDownloadAndExtract">Ignored, always download-and-extract.</param>
        /// <param name="webDownloadJob">Download references.</param>
        /// <remarks>
        /// Give a try using our nice BIOS Config Utility.
        /// </remarks>
        private void DownloadBiosPassword(Solution sol, string downloadFolder, bool isDownloadAndExtract, WebDownloadJob webDownloadJob)
        {
            // Without a password object there is nothing to move or script, so both the BCU
            // download and the script are skipped.
            if (sol.BIOSAdminPassword != null)
            {
                // PacBuilder gets into an ACCESS-DENIED loop, failing to generate secure hashes,
                // when the current/use password file is in the same folder as the new one.
                string folder = Path.Combine(downloadFolder, DownloadFolderFormat(DOWNLOAD_SUBFOLDER));
                // The password files move into the step's numbered subfolder, for example
                // "03_BIOSSetupPassword" when Number is 3.
                sol.BIOSAdminPassword.MoveTo(folder);

                // A script is produced only for Set or Change. With Use or None, only the password
                // files are moved.
                if (BiosAdminPasswordUsage == PasswordBIOSAdmin.Usage.Change ||
                    BiosAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set)
                {
                    // Each stage runs only when the previous one returned a null or empty error.
                    // The first failure stays in _lastError for the report.
                    _lastError = bcu.DownloadAndExtractBCU(downloadFolder, webDownloadJob);
                    if (string.IsNullOrEmpty(_lastError))
                    {
                        _lastError = bcu.CopyTo(folder);
                        if (string.IsNullOrEmpty(_lastError))
                        {
                            CreateBcuScript(folder,
                                            sol.BIOSAdminPassword.CurrentPwdFileName,
                                            sol.BIOSAdminPassword.NewPwdFileName);
                        }
                    }
                }
            }
        }

        #endregion // Downloader


        /// <summary>
        /// Apply certain ways to recommendations selection.
        /// </summary>
        /// <param name="recommendations"></param>
        /// <param name="isChecked"></param>
        /// <param name="recommendation"></param>
        private void RecommendationsCheckedUnchecked(Recommendations recommendations, Recommendation recommendation, bool isChecked)
        {
            // Sense possible changes to selection.

            bool currentPwAvailable = OsMigrationSrv.FromTargetInfo.SecurityCenter.IsBIOSSetupPasswordAvailable &&
                                      OsMigrationSrv.FromTargetInfo.SecurityCenter.IsBIOSSetupPasswordSet;
            // The forced selection below applies only when some selected recommendation needs the
            // admin password.
            bool biosAdminPasswordRequired = recommendations.IsBIOSAdminPasswordRequired();

            // Whenever BIOS setup is enabled, force "Current Password" package to be selected.
            if (recommendation != CurrentPasswordRecommendation ||
                (recommendation != null && isChecked))
            {
                // Whenever a current password exists and is needed, the "current password"
                // recommendation is re-checked. This covers any other recommendation changing and
                // this one being checked again.
                if (!CurrentPasswordRecommendation.IsSelected &&
                     currentPwAvailable &&
                     biosAdminPasswordRequired)
                {
                    CurrentPasswordRecommendation.SetCheckBox(RecommendationType.AddCritical);
                }
            }

            // Show as recommended when not selected (witless colors).
            if (currentPwAvailable)
            {
                // When the current password is selected or not needed, it shows as OnlyInBase.
                // Otherwise it shows as OutOfDate to draw attention.
                if (CurrentPasswordRecommendation.IsSelected || !biosAdminPasswordRequired)
                {
                    CurrentPasswordRecommendation.ImageId = CompareResultType.OnlyInBase;
                    CurrentPasswordRecommendation.RecommendationType =
                        Recommendations.RecommendationTypeFromCompareResultType(CurrentPasswordRecommendation.ImageId);
                }
                else
                {
                    CurrentPasswordRecommendation.ImageId = CompareResultType.OutOfDate;
                    CurrentPasswordRecommendation.RecommendationType =
                        Recommendations.RecommendationTypeFromCompareResultType(CurrentPasswordRecommendation.ImageId);
                }
            }

            // Only used as "status" indication in this package.
            BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.None;

            // Whatever is selected is the state
            if (CurrentPasswordRecommendation.IsSelected)
            {
                // The usage comes from the two checkboxes: current only is Use, current plus new
                // is Change, new only is Set, and neither is None.
                BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.Use;
                if (NewPasswordRecommendation.IsSelected)
                {
                    BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.Change;
                }

            }
            else if (NewPasswordRecommendation.IsSelected)
            {
                BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.Set;
                // This branch runs only when current is not selected, so this inner test is never
                // true here.
                if (CurrentPasswordRecommendation.IsSelected)
                {
                    BiosAdminPasswordUsage = PasswordBIOSAdmin.Usage.Change;
                }
            }
        }

        /// <summary>
        /// Returns the recommendation which triggers the package/solution download.
        /// </summary>
        /// <param name="recommendations"></param>
        /// <param name="selectFirstItemInCategory">Ignored for this recommendation.</param>
        /// <returns>Package recommendation.</returns>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            // Only a single recommendation is linked, so the rest of the category is not selected.
            selectFirstItemInCategory = false;
            return PackageLinkRecommendation;
        }

        // Report section

        /// <summary>
        /// Add to this step's report individualized results.
        /// </summary>
        /// <param name="sol">solution</param>
        /// <param name="rpt">report</param>
        private void BiosPwCreateReport(Solution sol, SolutionsHTMLReport rpt)
        {
        }

        #region Script file - Sets/changes the BIOS password

        /// <summary>
        /// Writes a batch file that runs the BCU binary from the script's own folder. It passes the
        /// password files according to BiosAdminPasswordUsage at the time it runs.
        /// </summary>
        private void CreateBcuScript(string sFolderPath,
                                     string sCurrentPwdFile,
                                     string sNewPwdFile)
        {
            try
            {
                string filePath = Path.Combine(sFolderPath, BCU_SCRIPT_FILENAME);
                using (StreamWriter sw = new StreamWriter(filePath))
                {
                    sw.WriteLine("@echo OFF");
                    sw.WriteLine(":: ---------------------------------------------------------------------------");
                    sw.WriteLine("@echo   (C) Copyright 2012-2020 IXVEVO Development Company, L.P.");
                    sw.WriteLine(":: ---------------------------------------------------------------------------");
                    sw.WriteLine("");
                    sw.WriteLine("set _errorCode=0");
                    sw.WriteLine("");
                    sw.WriteLine("REM Change into the BCU package folder.");
                    // %~dp0 expands to the script's drive and folder, so the script works wherever
                    // the folder is copied.
                    sw.WriteLine("set _curPath=%~dp0");
                    sw.WriteLine("set _bcu={0}", "BIOSConfigUtility.exe");
                    sw.WriteLine("");
                    sw.WriteLine("REM Call the appropriate utility binary per the current environment.");
                    // On 64-bit Windows the 64-bit binary is used; otherwise the default 32-bit
                    // name stays.
                    sw.WriteLine("if /I \"%PROCESSOR_ARCHITECTURE%\" EQU \"AMD64\" set _bcu={0}",
                                            "BIOSConfigUtility64.exe");
                    sw.WriteLine("");
                    sw.WriteLine("@echo Calling %_bcu% . . .");
                    sw.WriteLine("");
                    sw.WriteLine("pushd \"%_curPath%\"");
                    sw.WriteLine("");

                    // With usage other than Set or Change, no BCU command is written, and the
                    // script only echoes and exits with code 0.
                    if (BiosAdminPasswordUsage == PasswordBIOSAdmin.Usage.Set)
                    {
                        sw.WriteLine("\"%_bcu%\" /npwdfile:\"{0}\"", sNewPwdFile);
                    }
                    else if (BiosAdminPasswordUsage == PasswordBIOSAdmin.Usage.Change)
                    {
                        sw.WriteLine("\"%_bcu%\" /cpwdfile:\"{0}\" /npwdfile:\"{1}\"", sCurrentPwdFile, sNewPwdFile);
                    }
                    sw.WriteLine("");

                    // ERRORLEVEL is captured right after the BCU call, before the lines that
                    // follow can change it.
                    sw.WriteLine("set _errorCode=%ERRORLEVEL%");
                    sw.WriteLine("");

                    sw.WriteLine("@echo BCU return code=%_errorCode%");
                    sw.WriteLine("");

                    sw.WriteLine("popd");
                    sw.WriteLine("");

                    // The /b switch leaves only this script, not the calling shell, and passes
                    // BCU's return code to the caller.
                    sw.WriteLine("exit /b %_errorCode%");
                }

                // The path is recorded only after the writer has closed without error. On an
                // exception it keeps its earlier value.
                BCUScriptFullPath = filePath;
            }
            catch (Exception exc)
            {
                // A write failure is stored and reported instead of being thrown into the download
                // flow.
                _lastError = exc.Message;
                Logger.Default.Error(_lastError);
            }
        }

        #endregion

        /// <summary>
        /// Every step which produces something, makes a report.
        /// </summary>
        /// <param name="rpt">HTML report instance.</param>
        /// <param name="successfulSoftpaqs">Successful step softpaqs. Key is RecommendationCategory.</param>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // The dictionary indexer throws KeyNotFoundException when there is no BIOSPassword
            // entry. A null list is handled below.
            List<SolutionSoftpaq> softpaqs = successfulSoftpaqs[RecommendationCategory.BIOSPassword];
            if (softpaqs != null && softpaqs.Count != 0)
            {
                // Any recorded error from the download, copy, or script stage marks the whole card
                // as an error.
                bool lastError = !string.IsNullOrEmpty(_lastError);

                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_BIOS_PASSWORD_REPORT_NOTES_P1,
                              true, true, lastError ? ReportHTML.ITEM_ERROR : ReportHTML.ITEM_GOOD);

                // Details for how the Hidden Information script is generated
                rpt.WriteParagraph(HPIAResources.Strings.STEP_BIOS_PASSWORD_REPORT_NOTES_P2);
                rpt.WriteParagraph(HPIAResources.Strings.STEP_BIOS_PASSWORD_REPORT_NOTES_P3);
                rpt.WriteParagraph(HPIAResources.Strings.STEP_BIOS_PASSWORD_REPORT_NOTES_P4);

                rpt.StartTable(new string[] {
                    HPIAResources.Strings.SOLUTION,
                    HPIAResources.Strings.SOLUTION_CURRENT_PASSWORD_NAME,
                    HPIAResources.Strings.SOLUTION_NEW_PASSWORD_NAME,
                    HPIAResources.Strings.LIST_HDR_COMMENTS
                });

                int rowCounter = 0;
                // Only the first successful solution is reported, as a single row.
                Solution psol = softpaqs[0];
                if (psol?.BIOSAdminPassword != null)
                {
                    rpt.TableRowStart(ref rowCounter);

                    // On error, three blank cells are written, followed by the message in the
                    // comments column.
                    if (lastError)
                    {
                        rpt.TableCell(string.Empty, false, true);
                        rpt.TableCell(string.Empty, false, true);
                        rpt.TableCell(string.Empty, false, true);
                        rpt.TableCell(_lastError, false, true, 0, 1);
                    }
                    else
                    {
                        // Helper script
                        if (File.Exists(BCUScriptFullPath))
                        {
                            rpt.TableCellStart(string.Empty, false, false);
                            rpt.WriteLink(HPIAResources.Strings.BCU_SCRIPT, BCUScriptFullPath);
                            rpt.TableCellEnd();
                        }
                        else
                        {
                            rpt.TableCell(string.Empty, false, true);
                        }

                        // Current password
                        if (psol.BIOSAdminPassword.CurrentPwdFileName != null)
                        {
                            // The report shows fixed file names, not the actual CurrentPwdFileName
                            // value.
                            rpt.TableCell("currentbiossetuppwd.bin", false, true);
                        }
                        else
                        {
                            rpt.TableCell(string.Empty, false, true);
                        }

                        // New password
                        if (psol.BIOSAdminPassword.NewPwdFileName != null)
                        {
                            rpt.TableCell("newbiossetuppwd.bin", false, true);
                        }
                        else
                        {
                            rpt.TableCell(string.Empty, false, true);
                        }

                        // Comments
                        rpt.TableCell(string.Empty, false, true);
                    }

                    rpt.TableRowEnd();
                }
                rpt.EndTable();
                rpt.EndCard();
            }
            else
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED, false, true);
                rpt.EndCard();
            }
        }
    }
}
