using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace ImageInfo
{
	/// <summary>
	/// Implements migration step for firmware.
	/// </summary>
	class OSMigrationStepUpdateFirmware : OSMigrationStep
	{
		#region Private Overrides

		/// <summary>
		/// Indicates that the step will be downloaded to a subfolder.
		/// </summary>
		private const string FIRMWARE_SUBFOLDER = "Firmware";
		#endregion Private Overrides

		#region Public Properties

		/// <summary>
		/// The softpaq or XML recommendation to display when the package link is clicked.
		/// </summary>
		public Recommendation PackageLinkRecommendation { get; private set; } = null;

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		/// Initializes a new OSMigrationStep object.
		/// </summary>
		public OSMigrationStepUpdateFirmware()
		{
			// Init title and stock message.
			Title = HPIAResources.Strings.STEP_TITLE_UPDATE_FIRMWARE;

			// Create the list of recommendations that will be associated with this step.
			Package = HPIAResources.Strings.FIRMWARE;

			// Indicate that this package is a link to other packages in the image.
			IsPackageLink = true;

			// Init title and stock message.
			Notes = HPIAResources.Strings.STEP_NOTES_FIRMWARE;
		}

		/// <summary>
		/// Setup migration step to be displayed on the UI.
		/// </summary>
		/// <returns>True if successfule, false otherwise.</returns>
		public override bool SetupPackage(RecommendationsOSMigration recommendations)
		{
			// The first Firmware recommendation becomes the link target; later ones only get their
			// download subfolder set.
			foreach (Recommendation recommendation in recommendations.Items)
			{
				if (RecommendationCategoryMethods.IsEqualTo(recommendation.Category, RecommendationCategory.Firmware))
				{
					if (this.PackageLinkRecommendation == null)
					{
						this.PackageLinkRecommendation = recommendation;
					}

					SolutionSoftpaq sol = Solutions.GetSolution(recommendation);
					// A subfolder that is already set is kept, so this step never overrides a
					// folder chosen earlier.
					if (sol != null && string.IsNullOrEmpty(sol.DownloadSubFolder) == true)
					{
						sol.DownloadSubFolder = this.DownloadFolderFormat(FIRMWARE_SUBFOLDER);
					}
				}
			}

			// If there are no recommendations, make sure this step is not displayed.
			if (this.PackageLinkRecommendation == null)
			{
				// Don't show the recommendation.
				this.IsPackageLink = false;
				// With no firmware recommendations, the step changes to plain text marked not
				// applicable, and its link is hidden.
				this.Package = HPIAResources.Strings.NOT_APPLICABLE;
				this.Notes = string.Empty;
			}

			// Tell the caller.
			return true;
		}

		/// <summary>
		/// Called when the user clicks the package link.
		/// </summary>
		/// <param name="recommendations">Recommendations list.</param>
		/// <returns>Recommendation that the caller should show to get to the link.</returns>
		public override Recommendation OnPackageClick(RecommendationsOSMigration recommendations, out bool selectFirstItemInCategory)
		{
			// Start at the first recommendation in the category.
			selectFirstItemInCategory = true;

			// Return recommendation.
			return this.PackageLinkRecommendation;
		}
		#endregion Public Methods

		#region Public Overrides

		/// <summary>
		/// Creates the HTML report for the given step.
		/// </summary>
		/// <param name="rpt">Current report.</param>
		/// <param name="successfulSoftpaqs">Succesful softpaqs by recommendaton category.</param>
		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			// Display if we have some recommendations.
			List<SolutionSoftpaq> packages = successfulSoftpaqs[RecommendationCategory.Firmware];
			// Unlike the other steps, a null list is not checked here, so the Firmware key must
			// map to a list.
			if (packages.Count != 0)
			{
				// Start the step card.
				rpt.StartCard(this.ReportTitleFormat(), HPIAResources.Strings.STEP_FIRMWARE_REPORT_NOTES, true, true);

				// Show the package softpaqs downloaded successfully.
				rpt.SuccessfullyDownloadedSolutions(packages, Solutions.JobOperation.DownloadAndExtract);

				// End the step card.
				rpt.EndCard();
			}
			else
			{
				// Nothing downloaded.
				rpt.StartCard(this.ReportTitleFormat(), HPIAResources.Strings.NO_RECOMMENDATIONS_DOWNLOADED, false, true);
				rpt.EndCard();
			}
		}
		#endregion Public Overrides
	}
}
