/*
 * Routes each Software recommendation's download into the software subfolder unless one was
 * already set, keeps the first such recommendation as the package link, and writes a card listing
 * downloaded software. SetupPackage must run before OnPackageClick, which returns that link and
 * always asks for the first item in its category to be selected.
 */
using HPIAResources;
using System.Collections.Generic;

namespace ImageInfo
{
	class OSMigrationStepInjectSoftware : OSMigrationStep
	{
		private const string SOFTWARE_SUBFOLDER = "Software";

		public Recommendation PackageLinkRecommendation { get; private set; }

		public OSMigrationStepInjectSoftware()
        {
			this.Title = Strings.STEP_TITLE_INJECT_SOFTWARE;
			this.Package = Strings.STEP_PACKAGE_SOFTWARE;
			this.IsPackageLink = true;
			this.Notes = Strings.STEP_NOTES_SOFTWARE; 

		}

		public override bool SetupPackage(RecommendationsOSMigration recommendations)
        {
            foreach (Recommendation recommendation in recommendations.Items)
            {
                if (RecommendationCategoryMethods.IsEqualTo(recommendation.Category, RecommendationCategory.Software))
                {
					if (this.PackageLinkRecommendation == null) // Only show one software dependency, in case the tool was run multiple times
					{
						this.PackageLinkRecommendation = recommendation;
					}

					SolutionSoftpaq solution = Solutions.GetSolution(recommendation);

					if (solution != null)
					{
						// An existing subfolder is kept, so software the drivers step has routed
						// into its drivers folder stays there.
						if (string.IsNullOrEmpty(solution.DownloadSubFolder))
						{
							solution.DownloadSubFolder = DownloadFolderFormat(SOFTWARE_SUBFOLDER);
						}
					}
                }
            }

			// With no software recommendations, the link is turned off and the step shows not
			// applicable with no notes.
			if (this.PackageLinkRecommendation == null)
			{
				this.IsPackageLink = false;
				this.Package = Strings.NOT_APPLICABLE;
				this.Notes = string.Empty;
			}

			return true;
        }

        public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
        {
                selectFirstItemInCategory = true;

                return this.PackageLinkRecommendation;
        }

		#region Report

		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			List<SolutionSoftpaq> software = successfulSoftpaqs[RecommendationCategory.Software];

			// A null list and an empty list both produce the short nothing-downloaded card.
			if (software == null || software.Count == 0)
			{
				rpt.StartCard(ReportTitleFormat(), Strings.NO_RECOMMENDATIONS_DOWNLOADED);
				rpt.EndCard();

				return;
			}

			rpt.StartCard(ReportTitleFormat(), Strings.STEP_SOFTWARE_REPORT_NOTES, true, true);

			rpt.SuccessfullyDownloadedSolutions(software, Solutions.JobOperation.DownloadAndExtract);

			rpt.WriteParagraph(Strings.STEP_DRIVERPACK_END_REPORT_NOTES);

			rpt.EndCard();
		}

		#endregion
	}
}
