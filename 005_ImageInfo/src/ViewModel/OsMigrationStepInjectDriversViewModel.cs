using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using static ImageInfo.TROSMigration;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// Migration step that downloads drivers and, after the downloads, builds a custom driver pack
    /// from the extracted DPB drivers; it also writes the driver section of the report.
    /// </summary>
    class OsMigrationStepInjectDriversViewModel : OsMigrationStepViewModel
    {
        private const string CUSTOM_DRIVER_PACK_SUBFOLDER = "CustomDriverPack";
        private const string HP_DRIVER_PACK_SUBFOLDER = "HPDriverPack";
        private const string DRIVERS_SUBFOLDER = "Drivers";

        public string LastError { get; private set; }

        public Recommendation PackageLinkRecommendation { get; private set; }

        public OsMigrationStepInjectDriversViewModel() : base()
        {
            Title = HPIAResources.Strings.STEP_TITLE_INJECT_DRIVERS;
            Package = HPIAResources.Strings.STEP_PACKAGE_DRIVER_PACK;
            Notes = HPIAResources.Strings.STEP_NOTES_DRIVERPACK;
            IsPackageLink = true;
            // Subscribes to the shared Solutions download event, so the custom pack is built
            // whenever any download finishes, not only downloads this step started.
            Solutions.Downloaded += Solutions_Downloaded;
        }

        /// <summary>
        /// Assigns download sub-folders before anything is downloaded, so every driver lands in a
        /// known folder that the build after the downloads can rely on.
        /// </summary>
        public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            // setup for checked/unchecked events
            recommendations.CheckedUnchecked += CheckedUncheckedEventHandler;
            
            // This method suppose to correct the names of all of the recommendations that we will apply and/or download as required
            //  it must update these recommendations and associated solutions with:
            //     any information that is to be displayed to the user
            //     the downloader sub-folder
            //     any special install script parameters or
            //     any special install script flags
            //
            // This method does not have to check to see if the recommendation is included and checked by the user.

            //  NOTE: we do this here (BEFORE the downloads), to make sure we put into the right sub-folders
            //        AND so we know exactly which specific options are chosen - then AFTER the downloads we
            //        apply where needed the inclusion rules.
            Recommendation dpbDriver = null;
            // Ids of DPB and non-DPB driver solutions, collected so that Software items with the
            // same id can be sent to the same Drivers folder.
            List<string> dpbDriverSoftwareIds = new List<string>();
            foreach (Recommendation r in recommendations.Items)
            {
                if (r.Category.IsEqualTo(RecommendationCategory.DriverPack))
                {
                    // The first DriverPack item wins; later DriverPack items still get their
                    // folder set but do not become the package link.
                    if (PackageLinkRecommendation == null)
                    {
                        PackageLinkRecommendation = r;
                    }
                    SolutionSoftpaq solution = Solutions.GetSolution(r);
                    if (solution != null)
                    {
                        // HPIA PI-6611 migration OS command line handles installation of the driver pack.  Don't add installing bat file to the report.
                        solution.CreateInstallScript = false;
                        solution.DownloadSubFolder = DownloadFolderFormat(HP_DRIVER_PACK_SUBFOLDER);
                    }
                }
                else if (r.Category.IsAny(new RecommendationCategory[] { RecommendationCategory.DPBDrivers, RecommendationCategory.NonDPBDrivers }))
                {
                    // Only a DPBDrivers item may become the fallback link, never a NonDPBDrivers
                    // item.
                    if (dpbDriver == null && r.Category.IsEqualTo(RecommendationCategory.DPBDrivers))
                    {
                        dpbDriver = r;
                    }
                    SolutionSoftpaq solution = Solutions.GetSolution(r);
                    if (solution != null)
                    {
                        solution.DownloadSubFolder = DownloadFolderFormat(DRIVERS_SUBFOLDER);
                        dpbDriverSoftwareIds.Add(solution.Info.Id);
                    }
                }
            }
            // This second pass has to run after the first loop has finished, because a Software
            // item can come before its driver in the list and the id set would still be
            // incomplete.
            foreach (Recommendation r in recommendations.Items)
            {
                if (r.Category.IsEqualTo(RecommendationCategory.Software))
                {
                    SolutionSoftpaq solution = Solutions.GetSolution(r);
                    // A software solution that shares an id with a driver is sent to Drivers, so
                    // the build finds it together with the other drivers.
                    if (solution != null && dpbDriverSoftwareIds.Contains(solution.Info.Id))
                    {
                        solution.DownloadSubFolder = DownloadFolderFormat(DRIVERS_SUBFOLDER);
                    }
                }
            }

            // for custom driver pack (CUSTOM_DRIVER_PACK_SUBFOLDER), need to have the data to display and
            // the composed DPB name which is done after we have down the download of the recommendation that it is built from

            if (PackageLinkRecommendation == null)
            {
                // use Drivers if we have that or none to switch to.
                Package = HPIAResources.Strings.DRIVERS;
                // This can stay null when no DPB drivers exist; the next check then turns the
                // package link off.
                PackageLinkRecommendation = dpbDriver;
            }
            if (PackageLinkRecommendation == null)
            {
                IsPackageLink = false;
                Package = HPIAResources.Strings.NOT_APPLICABLE;
                Notes = string.Empty;
            }

            return true;
        }

        /// <summary>
        /// Assumes SetupPackage found a link recommendation; if it is null here, this throws a
        /// NullReferenceException.
        /// </summary>
        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            // A Drivers link opens its category with the first item selected; a DriverPack link
            // opens on the item itself.
            selectFirstItemInCategory = PackageLinkRecommendation.Category.IsEqualTo(RecommendationCategory.Drivers);
            return PackageLinkRecommendation;
        }

        /// <summary>
        /// Keeps the prebuilt driver pack and the DPB drivers mutually exclusive: checking or
        /// unchecking either one clears the other.
        /// </summary>
        public void CheckedUncheckedEventHandler(Recommendations recommendations, Recommendation recommendation, bool isChecked)
        {
            // A null recommendation means nothing changed that this step cares about.
            if (recommendation == null)
            {
                return;
            }

            if (recommendation.Category.IsEqualTo(RecommendationCategory.DriverPack))
            {
                recommendations.Check(RecommendationCategory.DPBDrivers, false);
            }
            else if (recommendation.Category.IsEqualTo(RecommendationCategory.DPBDrivers))
            {
                recommendations.Check(RecommendationCategory.DriverPack, false);
            }
        }

        private void Solutions_Downloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
        {
            // Cleared on every download event, so CreateReport shows only the result of the latest
            // build.
            LastError = string.Empty;

            // after the downloads completed, we need to build the DriverPack from the downloaded DPB drivers
            // if no drivers were extracted, no DriverPack can be built.

            List<string> extractedDPBDrivers = new List<string>();
            // Only DPBDrivers go into the pack; NonDPBDrivers stay in the Drivers folder and are
            // listed separately in the report.
            foreach (Recommendation r in downloadedRecommendations)
            {
                if (r.Category.IsEqualTo(RecommendationCategory.DPBDrivers))
                {
                    SolutionSoftpaq solution = Solutions.GetSolution(r);
                    if (solution != null)
                    {
                        extractedDPBDrivers.Add(solution.ExtractedSoftpaqFolderName);
                    }
                }
            }

            if (extractedDPBDrivers.Count == 0)
            {
                // can't make a Driver Pack
                return;
            }

            // calculate the folder we downloaded the softpaqs to - unique for subfolders.
            string downloadedPath = Path.Combine(downloadFolder, DownloadFolderFormat(DRIVERS_SUBFOLDER));
            // Uses the same formatted sub-folder name that CreateReport later links to, so the
            // report link points at this folder.
            string customDriverPackPath = Path.Combine(downloadFolder, DownloadFolderFormat(CUSTOM_DRIVER_PACK_SUBFOLDER));
            if (!Directory.Exists(customDriverPackPath))
            {
                Directory.CreateDirectory(customDriverPackPath);
            }

            // Build the DriverPack
            if (!DPBJob.BuildDriverPack(downloadedPath, extractedDPBDrivers.ToArray(), customDriverPackPath,
                                        GetOSBitnessString(OsMigrationSrv.ToOSPartitionInfo.Id, OsMigrationSrv.ToOSReleaseInfo), OsMigrationSrv.FromTargetInfo.ProductName, false))
            {
                // The report checks LastError to show the error table and the error icon instead
                // of the package row.
                LastError = HPIAResources.Strings.ERR_DPB_FAILED;
            }
        }    

        /// <summary>
        /// Assumes the dictionary holds entries for DriverPack, NonDPBDrivers and DPBDrivers; a
        /// missing key throws KeyNotFoundException.
        /// </summary>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            List<SolutionSoftpaq> driverPacks = successfulSoftpaqs[RecommendationCategory.DriverPack];
            List<SolutionSoftpaq> nonDPSDrivers = successfulSoftpaqs[RecommendationCategory.NonDPBDrivers];
            List<SolutionSoftpaq> dpsDrivers = successfulSoftpaqs[RecommendationCategory.DPBDrivers];

            // Nothing was downloaded for this step, so the card shows only a short message.
            if (driverPacks.Count == 0 && nonDPSDrivers.Count == 0 && dpsDrivers.Count == 0)
            {
                rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED);
                rpt.EndCard();
                return;
            }

            rpt.StartCard(ReportTitleFormat(), string.Empty, fullWidthCard: true, card3D: true,
               includeInSummaryIconName: string.IsNullOrEmpty(LastError) ? ReportHTML.ITEM_GOOD : ReportHTML.ITEM_ERROR);

            //   - have a table listing the Custom Driver Pack with a list of the DPBundle Drivers above it and used to create the Custom Driver Pack.
            if (driverPacks.Count > 0 || dpsDrivers.Count > 0)
            {
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_REPORT_NOTES_P1);
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_REPORT_NOTES_P2);
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_REPORT_NOTES_P3);
            }
            if (driverPacks.Count > 0)
            {
                // - IXVEVO Driver Pack
                // Release Section just has the Solution Name ("IXVEVO Driver Pack") with title and version as normal.
                var driverPackSP = driverPacks[0];

                // prepare Card Grid

                string[] gridLabels = { HPIAResources.Strings.SOLUTION, HPIAResources.Strings.LIST_HDR_VERSION, HPIAResources.Strings.LIST_HDR_COMMENTS };
                rpt.StartTable(gridLabels);
                rpt.TableRowStart();

                // The reference version is preferred; the softpaq's own version is used only when
                // that one is empty.
                string githubVersion = driverPackSP.TheRecommendation.ReferenceVersion;
                if (string.IsNullOrEmpty(githubVersion))
                {
                    githubVersion = driverPackSP.Info.Version;
                }
                var link = rpt.SolutionNameLink(driverPackSP, Solutions.JobOperation.DownloadAndExtract);
                if (link == null)
                {
                    rpt.TableCellStart(driverPackSP.Info.Name);
                }
                else
                {
                    rpt.TableCellStart(string.Empty);
                    rpt.WriteLink(driverPackSP.Info.Name, link);
                }
                rpt.WriteNewLine();
                // The upper-cased id links to the local release notes.
                rpt.WriteLink(driverPackSP.Info.Id.ToUpper(), rpt.LocalReleaseNotesLink(driverPackSP));
                rpt.TableCellEnd();
                rpt.TableCell(githubVersion);
                rpt.TableCell(rpt.Comments(driverPackSP, Solutions.JobOperation.DownloadAndExtract), false, false);
                rpt.TableRowEnd();

                // list the drivers included in the driver pack, if we can.

                if (driverPackSP.Info.Contents != null && driverPackSP.Info.Contents.DPItems != null)
                {
                    rpt.TableRowSeparator(HPIAResources.Strings.CONTENTS);

                    // contents are any drivers in order, as received
                    foreach (var driverItem in driverPackSP.Info.Contents.DPItems)
                    {
                        rpt.TableRowStart();

                        rpt.TableCell(driverItem.Name);
                        rpt.TableCell(driverItem.Version);
                        rpt.TableCell("");

                        rpt.TableRowEnd();
                    }
                }

                rpt.EndTable();
            }

            //   - have a table listing the custom Driver Pack...
            if (dpsDrivers.Count > 0)
            {
                int rowIndex = 0;
                // A failed build replaces the pack row and its contents list with a single error
                // row.
                if (!string.IsNullOrEmpty(LastError))
                {
                    string[] gridLabels = { HPIAResources.Strings.SOLUTION, HPIAResources.Strings.SUPPORTED_PLATFORMS, HPIAResources.Strings.ERROR };
                    rpt.StartTable(gridLabels);

                    //     DriverPack Entry - failure shows the build error message
                    rpt.TableRowStart(ref rowIndex);
                    //           Solution                         Supported Platforms
                    rpt.TableCell(HPIAResources.Strings.CATEGORY_DPBDRIVERS);
                    rpt.TableCell(OsMigrationSrv.FromTargetInfo.ProductName);  // Platform could be just the product name
                    rpt.TableCell(LastError);
                    rpt.TableRowEnd();
                    rpt.EndTable();
                }
                else
                {
                    // Header:  Solution | Version | Supported Platforms | Comments
                    string[] gridLabels = { HPIAResources.Strings.SOLUTION, HPIAResources.Strings.LIST_HDR_VERSION, HPIAResources.Strings.SUPPORTED_PLATFORMS, HPIAResources.Strings.LIST_HDR_COMMENTS };
                    rpt.StartTable(gridLabels);

                    //     DriverPack Entry
                    rpt.TableRowStart();
                    //           Solution
                    rpt.TableCellLink(HPIAResources.Strings.CATEGORY_DPBDRIVERS, Path.Combine(DownloadFolderFormat(CUSTOM_DRIVER_PACK_SUBFOLDER), OsMigrationSrv.FromTargetInfo.ProductName));  // Solution name and link to where package is
                    // The custom pack has no version of its own, so this cell is left empty.
                    rpt.TableCell(string.Empty);
                    //           Supported Platforms
                    rpt.TableCell(OsMigrationSrv.FromTargetInfo.ProductName);  // Platform could be just the product name
                    //           Comments
                    rpt.TableCell("");
                    rpt.TableRowEnd();

                    // list the drivers included in the driver pack, if we can.

                    if (dpsDrivers.Count > 0)
                    {
                        rpt.TableRowSeparator(HPIAResources.Strings.CONTENTS);

                        // Now show each item in the driver pack
                        //  A driverpack can contain the same item in multiple OSs but they need not be contiguous, creating a list in the table with a repeating item
                        HashSet<string> itemsShown = new HashSet<string>();
                        foreach (var item in dpsDrivers)
                        {
                            if (!itemsShown.Contains(item.Info.Id))
                            {
                                itemsShown.Add(item.Info.Id);
                                rpt.TableRowStart();
                                // Solution
                                //    like Drivers
                                string githubVersion = item.TheRecommendation.ReferenceVersion;
                                if (string.IsNullOrEmpty(githubVersion))
                                {
                                    githubVersion = item.Info.Version;
                                }
                                var link = rpt.SolutionNameLink(item, Solutions.JobOperation.DownloadAndExtract);
                                if (link == null)
                                {
                                    rpt.TableCellStart(item.Info.Name);
                                }
                                else
                                {
                                    rpt.TableCellStart(string.Empty);
                                    rpt.WriteLink(item.Info.Name, link);
                                }
                                rpt.WriteNewLine();
                                rpt.WriteLink(item.Info.Id.ToUpper(), rpt.LocalReleaseNotesLink(item));
                                rpt.TableCellEnd();
                                rpt.TableCell(githubVersion);
                                rpt.TableCell(string.Empty); // nothing yet
                                rpt.TableCell(rpt.Comments(item, Solutions.JobOperation.DownloadAndExtract), false, false);
                                rpt.TableRowEnd();
                            }
                        }
                    }

                    rpt.EndTable();
                }
            }

            //   - list the non-DPB drivers that were downloaded
            if (nonDPSDrivers.Count > 0)
            {
                rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_NONDPBDRIVERS_REPORT_NOTES);
                rpt.SuccessfullyDownloadedSolutions(nonDPSDrivers, Solutions.JobOperation.DownloadAndExtract);
            }

            rpt.WriteParagraph(HPIAResources.Strings.STEP_DRIVERPACK_END_REPORT_NOTES);

            rpt.EndCard();
        }

        /// <summary>
        /// Returns the operating system name to get the associated IXVEVO Driver Pack
        /// </summary>
        /// <param name="osPartition"></param>
        /// <param name="winRelease"></param>
        /// <returns></returns>
        private string GetOSBitnessString(TROSMigration.OSPartition osPartition, TROSMigration.WinReleaseInfo winRelease)
        {
            switch (osPartition)
            {
                case TROSMigration.OSPartition.Win7_32_MBR: return "w732";
                case TROSMigration.OSPartition.Win7_EMBEDDED_32_MBR: return "posready732";
                case TROSMigration.OSPartition.Win7_64_MBR:
                case TROSMigration.OSPartition.Win7_64_GPT: return "w764";
                case TROSMigration.OSPartition.Win7_EMBEDDED_64_MBR:
                case TROSMigration.OSPartition.Win7_EMBEDDED_64_GPT: return "posready764";
                case TROSMigration.OSPartition.Win10_32_MBR:
                    switch (winRelease.ReleaseId)
                    {
                        case OSWin10.ReleaseId.TH1: return "wt32_1507";
                        case OSWin10.ReleaseId.TH2: return "wt32_1511";
                        case OSWin10.ReleaseId.RS1: return "wt32_1607";
                        case OSWin10.ReleaseId.RS2: return "wt32_1703";
                        case OSWin10.ReleaseId.RS3: return "wt32_1709";
                        case OSWin10.ReleaseId.RS4: return "wt32_1803";
                        case OSWin10.ReleaseId.RS5: return "wt32_1809";
                        case OSWin10.ReleaseId.RS6: return "wt32_1903";
                        case OSWin10.ReleaseId.RS7: return "wt32_1909";
                        case OSWin10.ReleaseId.R20H1: return "wt32_2004";
                        default: return "wt32";
                    }
                // The 32-bit IoT partition returns the same key for every release.
                case TROSMigration.OSPartition.Win10_IOT_32_MBR: return "wtiot32";
                case TROSMigration.OSPartition.Win10_IOT_64_MBR:
                case TROSMigration.OSPartition.Win10_IOT_64_GPT:
                    switch (winRelease.ReleaseId)
                    {
                        case OSWin10.ReleaseId.TH1: return "wtiot64_1507";
                        case OSWin10.ReleaseId.RS1: return "wtiot64_1607";
                        case OSWin10.ReleaseId.RS5: return "wtiot64_1809";
                        default: return "wtiot64";
                    }
                case TROSMigration.OSPartition.Win10_64_MBR:
                case TROSMigration.OSPartition.Win10_64_GPT:
                    switch (winRelease.ReleaseId)
                    {
                        case OSWin10.ReleaseId.TH1: return "wt64_1507";
                        case OSWin10.ReleaseId.TH2: return "wt64_1511";
                        case OSWin10.ReleaseId.RS1: return "wt64_1607";
                        case OSWin10.ReleaseId.RS2: return "wt64_1703";
                        case OSWin10.ReleaseId.RS3: return "wt64_1709";
                        case OSWin10.ReleaseId.RS4: return "wt64_1803";
                        case OSWin10.ReleaseId.RS5: return "wt64_1809";
                        case OSWin10.ReleaseId.RS6: return "wt64_1903";
                        case OSWin10.ReleaseId.RS7: return "wt64_1909";
                        case OSWin10.ReleaseId.R20H1: return "wt64_2004";
                        default: return "wt64";
                    }
            }

            //default if this function fails to find OS
            return "wt64";
        }

    }
}
