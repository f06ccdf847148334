using System.Collections.Generic;

namespace ImageInfo
{
	/// <summary>
	/// Implements migration step for backing up user state.
	/// </summary>
	class OSMigrationStepBackupUserState : OSMigrationStep
	{
		#region Public Overrides

		/// <summary>
		/// Initializes a new OSMigrationStep object.
		/// </summary>
		public OSMigrationStepBackupUserState()
		{
			// Init title and stock message.
			Title = HPIAResources.Strings.STEP_TITLE_BACKUP_STATE;

			// There is no package for this step.
			Package = HPIAResources.Strings.NOT_APPLICABLE;

			// Init stock message.
			Notes = HPIAResources.Strings.STEP_NOTES_BACKUP_STATE;
		}

		/// <summary>
		/// Creates the HTML report for the given step.
		/// </summary>
		/// <param name="rpt">Current report.</param>
		/// <param name="successfulSoftpaqs">Succesful softpaqs by recommendaton category.</param>
		public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
		{
			// This step has no package, so the report card holds only its notes.
			rpt.StartCard(this.ReportTitleFormat(), HPIAResources.Strings.STEP_BACKUP_STATE_REPORT_NOTES, false, true);
			rpt.EndCard();
		}
		#endregion Public Overrides
	}
}
