/*
 * Assigns download subfolders to driver-pack, driver and matching software recommendations. It
 * also picks the recommendation that the step's package link opens, builds a custom driver pack
 * from downloaded DPB drivers, and writes the step's report card. The constructor subscribes to
 * Solutions.Downloaded, so Solutions_Downloaded runs whenever that event is raised; it resets
 * LastError and sets it on a failed build. CreateReport later reads LastError to choose the card
 * icon and whether to show an error row. SetupPackage fills PackageLinkRecommendation, which
 * OnPackageClick reads, and it hooks CheckedUnchecked so the driver pack and DPB drivers
 * categories uncheck each other.
 */
using HPIAResources;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

namespace ImageInfo
{
    class OSMigrationStepInjectDrivers : OSMigrationStep
    {
        /// <summary>
        /// Each subfolder name passes through DownloadFolderFormat both when download targets are
        /// assigned and when paths under the download folder are combined, so the same formatted
        /// name is used on both sides.
        /// </summary>
        private const string CUSTOM_DRIVER_PACK_SUBFOLDER = "CustomDriverPack";
        private const string HP_DRIVER_PACK_SUBFOLDER = "HPDriverPack";
        private const string DRIVERS_SUBFOLDER = "Drivers";

        /// <summary>
        /// Empty after a successful or skipped build, set to ERR_DPB_FAILED only when
        /// BuildDriverPack returns false.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// The first driver-pack recommendation, else the first DPB drivers recommendation, else
        /// null, which turns the package link off.
        /// </summary>
        public Recommendation PackageLinkRecommendation { get; private set; }

		public OSMigrationStepInjectDrivers()
        {
			// Define this step's properties.
			this.Title = Strings.STEP_TITLE_INJECT_DRIVERS;
			this.Package = Strings.STEP_PACKAGE_DRIVER_PACK;
			this.Notes = Strings.STEP_NOTES_DRIVERPACK;
			this.IsPackageLink = true;

			// Register event handlers 
			Solutions.Downloaded += Solutions_Downloaded;
		}

		public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
			// Register event handlers
			recommendations.CheckedUnchecked += CheckedUncheckedEventHandler;

  			// Drivers are handled in the following order:
  			// 1) DriverPack - The driver pack from the list
  			// 2) DPB and non-DPB Drivers - go to the drivers folder; the first DPB driver is kept
  			//    as the package link in case there is no driver pack
  			// Software that is also listed as a driver goes to the drivers folder too.

  			Recommendation dpbDriversRec = null;
			// IDs of driver solutions gathered in the first pass; the second pass needs the
			// complete list, which is why software is handled in a separate loop.
			List<string> recSoftwareIds = new List<string>();

			foreach (Recommendation recommendation in recommendations.Items)
			{
				if (RecommendationCategoryMethods.IsEqualTo(recommendation.Category, RecommendationCategory.DriverPack))
				{
					if (this.PackageLinkRecommendation == null) // Only show one driver pack, in case the tool was run multiple times
					{
						this.PackageLinkRecommendation = recommendation;
					}

                    // A recommendation with no solution gets no subfolder but can still have
                    // become the package link above.
                    SolutionSoftpaq solution = Solutions.GetSolution(recommendation);

                    if (solution != null)
					{
						// No install script is created for the driver pack
						solution.CreateInstallScript = false;
						// Driver pack downloads go to their own subfolder, apart from the drivers
						// folder that is later used as the custom pack's assembly folder.
						solution.DownloadSubFolder = DownloadFolderFormat(HP_DRIVER_PACK_SUBFOLDER);
					}
				}
				else if (RecommendationCategoryMethods.IsAny(recommendation.Category, // DPB driver, Non-DPB Driver
					RecommendationCategory.DPBDrivers, RecommendationCategory.NonDPBDrivers))
				{
					// Only the first DPB drivers recommendation is kept as the fallback link;
					// non-DPB drivers never become the link.
					if (dpbDriversRec == null && RecommendationCategoryMethods.IsEqualTo(recommendation.Category, RecommendationCategory.DPBDrivers))
					{
						dpbDriversRec = recommendation;
					}

					SolutionSoftpaq solution = Solutions.GetSolution(recommendation);

					if (solution != null)
					{
						// This is the same folder Solutions_Downloaded passes to BuildDriverPack
						// as the assembly folder.
						solution.DownloadSubFolder = DownloadFolderFormat(DRIVERS_SUBFOLDER);

						// Remember the driver ID, so matching software goes to the drivers folder
						recSoftwareIds.Add(solution.Info.Id);
					}
				}
			}

			// Software that is also listed as a driver is downloaded into the drivers folder.

			foreach (Recommendation recommendation in recommendations.Items)
			{
                if (RecommendationCategoryMethods.IsEqualTo(recommendation.Category, RecommendationCategory.Software))
                {
                    SolutionSoftpaq solution = Solutions.GetSolution(recommendation);

                    // Only software whose ID matches a driver ID is moved. Whichever step runs
                    // SetupPackage first, the folder ends up as Drivers, because the software step
                    // only fills an empty subfolder and this assignment overwrites.
                    if (solution != null && recSoftwareIds.Contains(solution.Info.Id))
                    {
                        solution.DownloadSubFolder = DownloadFolderFormat(DRIVERS_SUBFOLDER);
                    }
                }
            }

            // With no driver pack, the label switches to the drivers string and the link falls
            // back to the first DPB drivers recommendation, which can itself be null.
            if (this.PackageLinkRecommendation == null)
            {
                Package = Strings.DRIVERS;
                PackageLinkRecommendation = dpbDriversRec;
            }

            // Reached only when neither a driver pack nor a DPB drivers recommendation was found;
            // the step then shows not applicable with no notes.
            if (this.PackageLinkRecommendation == null)
            {
                IsPackageLink = false;
                Package = Strings.NOT_APPLICABLE;
                Notes = string.Empty;
            }
            
            return true;
        }

        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
            // Requires SetupPackage to have set PackageLinkRecommendation; the flag is true only
            // when the link's category equals Drivers.
            selectFirstItemInCategory = 
            	RecommendationCategoryMethods.IsEqualTo(this.PackageLinkRecommendation.Category, RecommendationCategory.Drivers);

            return this.PackageLinkRecommendation;
        }
		#region Checked/Unchecked event

		public void CheckedUncheckedEventHandler(
			Recommendations recommendations,
			Recommendation recommendation,
			bool isChecked)
		{
			// A null recommendation is ignored.
			if (recommendation == null)
			{
				return;
			}

			// If a user explicitly checks a DriverPack, set the 
			// DPB Driver Category to unchecked. 
			if (RecommendationCategoryMethods.IsEqualTo(recommendation.Category, RecommendationCategory.DriverPack))
			{
				recommendations.Check(RecommendationCategory.DPBDrivers,
					check: false);
			}
            else if (RecommendationCategoryMethods.IsEqualTo(recommendation.Category, RecommendationCategory.DPBDrivers))
            {
                // isChecked is not consulted, so unchecking either category also unchecks the
                // other, just as checking does.
                recommendations.Check(RecommendationCategory.DriverPack,
                    check: false);
            }
        }
		#endregion

		#region DriverPack Creation

		private void Solutions_Downloaded(
			Recommendation[] downloadedRecommendations,
			string downloadFolder,
			bool isDownloadAndExtract)
		{
			// Cleared first so a failure from an earlier download does not carry into the next
			// report.
			LastError = string.Empty;

			// Gather the DPB folders for DPBBuilder
			List<string> dpbFolders = new List<string>();
			
			// Only DPB drivers among the downloaded recommendations contribute; their extracted
			// softpaq folder names are what the builder assembles.
			foreach (Recommendation rec in downloadedRecommendations)
			{
				if (RecommendationCategoryMethods.IsEqualTo(rec.Category, RecommendationCategory.DPBDrivers))
				{
					SolutionSoftpaq sp = Solutions.GetSolution(rec);

					if (sp != null)
					{
						// Get the folder to assemble in the custom driver pack
						dpbFolders.Add(sp.ExtractedSoftpaqFolderName);
					}
				}
			}

			// If no DPB folders were added, no need to build a custom driver pack
			if (dpbFolders.Count == 0)
            {
                return;
            }

			// For a download folder D, the assembly folder is D plus the formatted Drivers name
			// and the output is D plus the formatted CustomDriverPack name; the output folder is
			// created if absent.
			string dpbAssemblyFolder = Path.Combine(downloadFolder, DownloadFolderFormat(DRIVERS_SUBFOLDER));
			string dpbDestinationFolder = Path.Combine(downloadFolder, DownloadFolderFormat(CUSTOM_DRIVER_PACK_SUBFOLDER));

			if (!Directory.Exists(dpbDestinationFolder))
				Directory.CreateDirectory(dpbDestinationFolder);

			// Passes the assembly folder, the extracted folder names, the output folder, the OS
			// string from GetOSBitnessString for the target partition and release, the product
			// name, and false as the last flag.
			bool isSuccessful = DPBJob.BuildDriverPack(
									dpbAssemblyFolder, 
									dpbFolders.ToArray(),
									dpbDestinationFolder, 
									GetOSBitnessString(ToOSPartitionInfo.Id, ToOSReleaseInfo),
									FromTargetInfo.ProductName,
									false);

			if (!isSuccessful)
				LastError = Strings.ERR_DPB_FAILED;
		}

		#endregion

		#region Report

		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			// The indexer throws if a key is missing, so the dictionary must contain all three
			// driver categories, even with empty lists.
			List<SolutionSoftpaq> driverPack = successfulSoftpaqs[RecommendationCategory.DriverPack];
			List<SolutionSoftpaq> nonDPBDrivers = successfulSoftpaqs[RecommendationCategory.NonDPBDrivers];
            List<SolutionSoftpaq> DPBDrivers = successfulSoftpaqs[RecommendationCategory.DPBDrivers];

			// With nothing downloaded in any of the three categories, only a short card is
			// written.
			if (driverPack.Count == 0 && nonDPBDrivers.Count == 0 && DPBDrivers.Count == 0)
			{
				rpt.StartCard(ReportTitleFormat(), Strings.NO_RECOMMENDATIONS_DOWNLOADED);
				rpt.EndCard();

				return;
			}

			// The summary icon reflects only whether the custom driver pack build failed, not the
			// individual downloads.
			rpt.StartCard(ReportTitleFormat(), string.Empty, true, card3D: true,
				includeInSummaryIconName: (string.IsNullOrEmpty(LastError)) ? ReportHTML.ITEM_GOOD : ReportHTML.ITEM_ERROR);

			if (driverPack.Count != 0 || DPBDrivers.Count != 0)
            {
                rpt.WriteParagraph(Strings.STEP_DRIVERPACK_REPORT_NOTES_P1);
                rpt.WriteParagraph(Strings.STEP_DRIVERPACK_REPORT_NOTES_P2);
                rpt.WriteParagraph(Strings.STEP_DRIVERPACK_REPORT_NOTES_P3);
            }

            if (driverPack.Count != 0)
            {
                SolutionSoftpaq solution = driverPack[0]; // Will only be one driver pack
				rpt.StartTable(new[]{Strings.SOLUTION, Strings.LIST_HDR_VERSION,
					Strings.LIST_HDR_COMMENTS});

				rpt.TableRowStart();
				// The recommendation's reference version wins; the solution's own version is used
				// when it is null or empty.
				string version = solution.TheRecommendation.ReferenceVersion;
				
				if (string.IsNullOrEmpty(version))
				{
					version = solution.Info.Version;
				}

				// A null link means the name is written as plain text in the cell.
				string hyperlink = rpt.SolutionNameLink(solution, Solutions.JobOperation.DownloadAndExtract);

				if (hyperlink == null)
				{
					rpt.TableCellStart(solution.Info.Name, false, true);;
				}
				else
				{
					rpt.TableCellStart(string.Empty, false, true);
					rpt.WriteLink(solution.Info.Name, hyperlink);
				}

				// Always give them the ID link
				rpt.WriteNewLine();
				rpt.WriteLink(solution.Info.Id.ToUpper(), rpt.LocalReleaseNotesLink(solution));
				rpt.TableCellEnd(false);

				rpt.TableCell(version, false, true);
				rpt.TableCell(rpt.Comments(solution, Solutions.JobOperation.DownloadAndExtract), false, false);
				rpt.TableRowEnd();

				// Driver pack contents
				if (solution.Info.Contents != null && solution.Info.Contents.DPItems != null)
				{
					// Each driver pack item gets a row with its name and version and an empty
					// comments cell.
					rpt.TableRowSeparator(Strings.CONTENTS);

					foreach (Solution.UpdateInfoContent.DPItem item in solution.Info.Contents.DPItems)
					{
						rpt.TableRowStart();
						rpt.TableCell(item.Name, false, true);
						rpt.TableCell(item.Version, false, true);
						rpt.TableCell(string.Empty, false, true);
						rpt.TableRowEnd();
					}
				}

				rpt.EndTable();
			}

            if (DPBDrivers.Count != 0)
            {
                int counter = 0;

                // A build error replaces the DPB contents table with one row naming the category,
                // product and error text.
                if (!string.IsNullOrEmpty(LastError))
                {
                    rpt.StartTable(
                        new[] { Strings.SOLUTION, Strings.SUPPORTED_PLATFORMS, Strings.ERROR });
                    rpt.TableRowStart(ref counter);
                    rpt.TableCell(Strings.CATEGORY_DPBDRIVERS, makeBold: false, alignLeft: true);
                    rpt.TableCell(FromTargetInfo.ProductName, makeBold: false, alignLeft: true);
                    rpt.TableCell(LastError, makeBold: false, alignLeft: true);
                    rpt.TableRowEnd();
                    rpt.EndTable();
                }
				else
				{
					rpt.StartTable(
						new[] { Strings.SOLUTION, Strings.LIST_HDR_VERSION, Strings.SUPPORTED_PLATFORMS, 
							Strings.LIST_HDR_COMMENTS });
					rpt.TableRowStart();

					// Link to the custom driver pack built for this product.
					rpt.TableCellLink(Strings.CATEGORY_DPBDRIVERS,
						Path.Combine(DownloadFolderFormat(CUSTOM_DRIVER_PACK_SUBFOLDER), FromTargetInfo.ProductName), null);
					// Version and comments cells stay empty; the link cell above points to the
					// product's folder under the custom driver pack subfolder.
					rpt.TableCell(string.Empty, false, true);
					rpt.TableCell(FromTargetInfo.ProductName, false, true);
					rpt.TableCell(string.Empty, false, true);
					rpt.TableRowEnd();

					// Write out the contents for clarity
					rpt.TableRowSeparator(Strings.CONTENTS);

					// Written IDs, to ensure we don't write out
					// duplicates
					HashSet<string> writtenItems = new HashSet<string>();

					// Rows are deduplicated by ID: two downloaded DPB solutions with ID X produce
					// one row.
					foreach (SolutionSoftpaq solution in DPBDrivers)
					{
						if (!writtenItems.Contains(solution.Info.Id))
						{
							writtenItems.Add(solution.Info.Id);
							rpt.TableRowStart();

							string version = solution.TheRecommendation.ReferenceVersion;

							if (string.IsNullOrEmpty(version))
							{
								version = solution.Info.Version;
							}

							string hyperlink = rpt.SolutionNameLink(solution, Solutions.JobOperation.DownloadAndExtract);

							if (hyperlink == null)
							{
								rpt.TableCellStart(solution.Info.Name, false, true);
							}
							else
							{
								rpt.TableCellStart(string.Empty, false, true);
								rpt.WriteLink(solution.Info.Name, hyperlink);
							}

							// Always give them the ID link
							rpt.WriteNewLine();
							rpt.WriteLink(solution.Info.Id.ToUpper(), rpt.LocalReleaseNotesLink(solution));
							rpt.TableCellEnd(false);

							rpt.TableCell(version, false, true);
							rpt.TableCell(string.Empty, false, true);
							rpt.TableCell(rpt.Comments(solution, Solutions.JobOperation.DownloadAndExtract), false, false);
							rpt.TableRowEnd();
						}
					}

					rpt.EndTable();
				}
            }

            // Non-DPB drivers are not built into the custom pack, so they get their own note and
            // the standard list of downloads.
            if (nonDPBDrivers.Count != 0)
            {
                rpt.WriteParagraph(Strings.STEP_DRIVERPACK_NONDPBDRIVERS_REPORT_NOTES);
                rpt.SuccessfullyDownloadedSolutions(nonDPBDrivers, Solutions.JobOperation.DownloadAndExtract);
            }

            // The closing paragraph appears on every card that reached this point.
            rpt.WriteParagraph(Strings.STEP_DRIVERPACK_END_REPORT_NOTES);

			rpt.EndCard();
		}

		#endregion

		#region Helpers

		/// <summary>
		///     Helper method for operating system driver pack
		/// </summary>
		/// <param name="osPartition">OS Partition enumeration</param>
		/// <param name="winRelease">Windows release information</param>
		/// <returns>Driver pack string ids</returns>
		private string GetOSBitnessString(TROSMigration.OSPartition osPartition, TROSMigration.WinReleaseInfo winRelease)
		{
			// For Windows 10 partitions the release ID selects a suffixed string, e.g.
			// Win10_64_GPT with RS5 gives "wt64_1809". Releases not listed and any unlisted
			// partition fall back to an unsuffixed string, and Win10_IOT_32_MBR ignores the
			// release.
			switch (osPartition)
			{
				case TROSMigration.OSPartition.Win7_32_MBR:
					return "w732";

				case TROSMigration.OSPartition.Win7_EMBEDDED_32_MBR:
					return "posready732";

				case TROSMigration.OSPartition.Win7_64_GPT:
				case TROSMigration.OSPartition.Win7_64_MBR:
					return "w764";

				case TROSMigration.OSPartition.Win7_EMBEDDED_64_GPT:
				case TROSMigration.OSPartition.Win7_EMBEDDED_64_MBR:
					return "posready764";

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
						case OSWin10.ReleaseId.RS7:
						default:
							return "wt32";
					}

				case TROSMigration.OSPartition.Win10_IOT_32_MBR:
					return "wtiot32";

				case TROSMigration.OSPartition.Win10_IOT_64_GPT:
				case TROSMigration.OSPartition.Win10_IOT_64_MBR:
					// IoT 64-bit has only three release-specific strings; any other release, such
					// as TH2, returns "wtiot64".
					switch (winRelease.ReleaseId)
					{
						case OSWin10.ReleaseId.TH1: return "wtiot64_1507";
						case OSWin10.ReleaseId.RS1: return "wtiot64_1607";
						case OSWin10.ReleaseId.RS5: return "wtiot64_1809";
						default:
							return "wtiot64";
					}
				case TROSMigration.OSPartition.Win10_64_GPT:
				case TROSMigration.OSPartition.Win10_64_MBR:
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
						case OSWin10.ReleaseId.RS7:
						default:
							return "wt64";
					}
				default:
					return "wt64";
			}
		}

		#endregion
	}
}
