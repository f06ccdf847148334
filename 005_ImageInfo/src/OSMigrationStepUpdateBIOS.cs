/*
 * Finds the first BIOS recommendation, sets its comments from a version comparison taken in the
 * constructor, and flags its solution as needing the BIOS admin password. It also adds BIOS
 * install-script parameters and routes the download into the BIOS subfolder. The report lists
 * downloaded BIOS packages or states that none were downloaded. The comparison is read once from
 * FromTargetInfo.SystemInfo when the step is constructed.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using HPIAResources;

namespace ImageInfo
{
	class OSMigrationStepUpdateBIOS : OSMigrationStep
	{
		/// <summary>
		/// Filled by BIOSVersions in the constructor; only OutOfDate selects the out-of-date
		/// comment, and every other result gives the up-to-date one.
		/// </summary>
		private CompareResultType BIOSComparison;

		private const string BIOS_SUBFOLDER = "BIOS";

		public Recommendation PackageLinkRecommendation { get; private set; }

		public OSMigrationStepUpdateBIOS()
        {
			// Define this step's properties.
			this.Title = Strings.STEP_TITLE_UPDATE_BIOS;
			this.Package = Strings.STEP_PACKAGE_BIOS_UPDATE;
			this.Notes = Strings.STEP_NOTES_UPDATE_BIOS;
			this.IsPackageLink = true;

			// Get the computer's current and available BIOS versions
			string currentBIOSVersion;
			string availableBIOSVersion;
			FromTargetInfo.SystemInfo.BIOSVersions(out currentBIOSVersion, out availableBIOSVersion, out BIOSComparison);

			if (string.IsNullOrEmpty(currentBIOSVersion))
				currentBIOSVersion = Strings.UNKNOWN;

			if (string.IsNullOrEmpty(availableBIOSVersion))
				availableBIOSVersion = Strings.UNKNOWN;
		}

		public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            foreach (Recommendation recommendation in recommendations.Items)
            {
                if (RecommendationCategoryMethods.IsEqualTo(recommendation.Category, RecommendationCategory.BIOS))
                {
                    this.PackageLinkRecommendation = recommendation;

					if (this.BIOSComparison == CompareResultType.OutOfDate)
						recommendation.Comments = Strings.BIOS_OUTOFDATE_COMMENTS;
					else
						recommendation.Comments = Strings.BIOS_UPTODATE_COMMENTS;

					SolutionSoftpaq solution = Solutions.GetSolution(recommendation);

					if (solution != null)
					{
						solution.BIOSAdminPasswordRequired = true;
						// Adds the BIOS parameter method to the solution's InstallScriptParams
						// with +=, leaving anything already attached in place.
						solution.InstallScriptParams += Solution.SetInstallScriptBIOSParams;
						solution.DownloadSubFolder = DownloadFolderFormat(BIOS_SUBFOLDER);
					}
                    // Only the first BIOS recommendation is processed, so later ones get no
                    // comments, folder or password flag.
                    break;
                }
            }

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
			// Always false, unlike the software step, so the click returns just the linked
			// recommendation without asking for the first item in its category.
			selectFirstItemInCategory = false;
			return this.PackageLinkRecommendation;
        }

		#region Report

		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			List<SolutionSoftpaq> BIOS = successfulSoftpaqs[RecommendationCategory.BIOS];

			// The BIOS key must exist in the dictionary; an empty list produces the short
			// nothing-downloaded card.
			if (BIOS.Count != 0)
			{
				rpt.StartCard(ReportTitleFormat(), Strings.STEP_UPDATE_BIOS_REPORT_NOTES, true, true);

				rpt.SuccessfullyDownloadedSolutions(BIOS, Solutions.JobOperation.DownloadAndExtract);

				rpt.EndCard();
			}
			else // No BIOS downloaded
			{
				rpt.StartCard(ReportTitleFormat(), Strings.NO_RECOMMENDATIONS_DOWNLOADED);
				rpt.EndCard();
			}
		}

		#endregion
	}
}
