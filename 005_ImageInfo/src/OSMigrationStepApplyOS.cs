using System.Collections.Generic;
using System.Windows;

namespace ImageInfo
{
	/// <summary>
	/// Implements migration step for applying the OS.
	/// </summary>
	class OSMigrationStepApplyOS : OSMigrationStep
	{
		#region Public Overrides

		/// <summary>
		/// Initializes a new OSMigrationStep object.
		/// </summary>
		public OSMigrationStepApplyOS()
		{
			// Init title and stock message.
			Title = HPIAResources.Strings.STEP_TITLE_APPLY_OS;

			// Create the list of recommendations that will be associated with this step.
			Package = HPIAResources.Strings.NOT_APPLICABLE;

			// Init title and stock message.
			Notes = HPIAResources.Strings.USE_STANDARD_MICROSOFT_REC;
		}

		/// <summary>
		/// Creates the HTML report for the given step.
		/// </summary>
		/// <param name="rpt">Current report.</param>
		/// <param name="successfulSoftpaqs">Succesful softpaqs by recommendaton category.</param>
		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			// This step downloads nothing, so the card holds only the notes.
			rpt.StartCard(this.ReportTitleFormat(), HPIAResources.Strings.STEP_APPLY_OS_REPORT_NOTES, false, true);
			rpt.EndCard();
		}
		#endregion Public Overrides
	}
}
