using System.Collections.Generic;

namespace ImageInfo.ViewModel
{
    /// <summary>
    /// Backup user state for OS Migration.
    /// </summary>
    internal class OsMigrationStepBackupUserStateViewModel : OsMigrationStepViewModel
    {
        /// <summary>
        /// Step with no package. It only contributes a note card to the report.
        /// </summary>
        public OsMigrationStepBackupUserStateViewModel()
        {
            Title = HPIAResources.Strings.STEP_TITLE_BACKUP_STATE;
            Package = HPIAResources.Strings.NOT_APPLICABLE;
            Notes = HPIAResources.Strings.STEP_NOTES_BACKUP_STATE;
        }
 
        /// <summary>
        /// Every step which produces something, makes a report.
        /// </summary>
        /// <param name="rpt">HTML report instance.</param>
        /// <param name="successfulSoftpaqs">Successful step softpaqs. Key is RecommendationCategory.</param>
        public override void CreateReport(SolutionsHTMLReport rpt, Dictionary<RecommendationCategory, List<SolutionSoftpaq>> successfulSoftpaqs)
        {
            // The card is always written, whatever was downloaded.
            rpt.StartCard(ReportTitleFormat(), HPIAResources.Strings.STEP_BACKUP_STATE_REPORT_NOTES, false, true);
            rpt.EndCard();
        }
    }
}
